/*
 * Builds hub datagrams by hand and feeds them to TauNetwork.parsePacket, checking the DataPacket
 * through its text. Body writes the section counts and the observation length. It writes the debug
 * and mapping lengths only when those sections are present, then the sections. Pages splits a body
 * into datagrams, each with a two-letter marker, the packet id, its page index and the page count.
 * The tests cover reassembly, a mapping that keeps naming modules in later packets, a debug
 * section in between, dropped broken datagrams and the a2 marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TauPlugin;
using Xunit;

namespace TauDebugger.Tests
{
    /// <summary>The module data job: datagrams read through TauNetwork.parsePacket.</summary>
    public class PacketTests
    {
        // Body as the protocol page describes it: section counts, section lengths, sections.
        private static byte[] Body(string mapping, params (ushort serial, float[] readings)[] modules) =>
            Body(mapping, new byte[0], modules);

        private static byte[] Body(string mapping, byte[] debug, params (ushort serial, float[] readings)[] modules)
        {
            MemoryStream observations = new MemoryStream();
            BinaryWriter w = new BinaryWriter(observations);
            w.Write((byte)modules.Length);
            foreach (var m in modules)
            {
                w.Write(m.serial);
                w.Write((byte)m.readings.Length);
                foreach (float r in m.readings)
                    w.Write(r);
            }
            byte[] mappingBytes = Encoding.UTF8.GetBytes(mapping);
            // The count is the number of non-empty lines, so "ff=left_arm\n" counts 1 and ""
            // counts 0, in which case no mapping length is written.
            int mappingCount = mapping.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;

            MemoryStream body = new MemoryStream();
            w = new BinaryWriter(body);
            w.Write(new byte[] { (byte)modules.Length, (byte)debug.Length, (byte)mappingCount });
            w.Write((ushort)observations.Length);
            if (debug.Length > 0)
                w.Write((ushort)debug.Length);
            if (mappingCount > 0)
                w.Write((ushort)mappingBytes.Length);
            w.Write(observations.ToArray());
            w.Write(debug);
            w.Write(mappingBytes);
            return body.ToArray();
        }

        private static List<byte[]> Pages(string marker, ushort id, byte[] body, int pageCount)
        {
            // The slice rounds up so the pages cover the whole body. A 28-byte body in 3 pages
            // gives slices of 10, 10 and 8.
            int slice = (body.Length + pageCount - 1) / pageCount;
            return Enumerable.Range(0, pageCount).Select(i =>
                Encoding.ASCII.GetBytes(marker)
                    .Concat(BitConverter.GetBytes(id))
                    .Concat(new[] { (byte)i, (byte)pageCount })
                    .Concat(body.Skip(i * slice).Take(slice)).ToArray()).ToList();
        }

        private static readonly (ushort, float[]) moduleA = (0x1a, new[] { 0.5f, -0.25f });
        private static readonly (ushort, float[]) moduleB = (0xff, new[] { 1f, 0f });

        [Fact]
        public void DataPacketShowsModulesAndThenTheirMappedNames()
        {
            TauNetwork network = new TauNetwork();
            // The two pages of packet 1 must be joined before the body is parsed.
            Pages("dp", 1, Body("", moduleA, moduleB), 2).ForEach(network.parsePacket);

            Assert.Equal(2, network.GetDataPacket().modules.Count);
            Assert.Equal("modules: 2\nmodule 1a: +0.50 -0.25\nmodule ff: +1.00 +0.00", network.GetDataPacket().ToString());

            Pages("dp", 2, Body("ff=left_arm\n", moduleA, moduleB), 3).ForEach(network.parsePacket);
            // Packet 3 has no mapping section, yet ff keeps its name, so the mapping last received
            // stays in force.
            Pages("dp", 3, Body("", moduleA, moduleB), 2).ForEach(network.parsePacket);
            Assert.Contains("module ff [left_arm]: +1.00 +0.00", network.GetDataPacket().ToString());
            // Module 1a has no mapping entry and shows no brackets.
            Assert.Contains("module 1a: +0.50", network.GetDataPacket().ToString());

            // A debug section sits between the observations and the mapping.
            Pages("dp", 4, Body("ff=right_arm\n", new byte[] { 9, 9, 9 }, moduleA, moduleB), 3).ForEach(network.parsePacket);
            Pages("dp", 5, Body("", moduleA, moduleB), 2).ForEach(network.parsePacket);
            // right_arm shows only if the three debug bytes were skipped by their declared length
            // before the mapping was read.
            Assert.Contains("module ff [right_arm]:", network.GetDataPacket().ToString());
        }

        [Fact]
        public void BrokenDatagramsAreDroppedAndA2PacketsRead()
        {
            TauNetwork network = new TauNetwork();
            Pages("dp", 1, Body("", moduleA), 2).ForEach(network.parsePacket);
            string before = network.GetDataPacket().ToString();

            List<byte[]> pages = Pages("dp", 2, Body("", moduleA, moduleB), 3);
            // Packet 2 arrives without its middle page, so it must not replace packet 1's modules.
            network.parsePacket(pages[0]);
            network.parsePacket(pages[2]);
            // Five bytes are one short of the six-byte page header.
            network.parsePacket(new byte[] { (byte)'d', (byte)'p', 3, 0, 0 });
            // An unknown marker is ignored even though the body inside is well formed.
            network.parsePacket(Pages("zz", 4, Body("", moduleB), 1)[0]);
            // The Hub answers data requests with "ok", which must not be taken as data.
            network.parsePacket(Encoding.ASCII.GetBytes("ok"));
            Assert.Equal(before, network.GetDataPacket().ToString());

            // Pages marked a2 are read like dp ones.
            Pages("a2", 5, Body("", moduleB), 2).ForEach(network.parsePacket);
            Assert.Equal("modules: 1\nmodule ff: +1.00 +0.00", network.GetDataPacket().ToString());
        }
    }
}
