/*
 * Keeps the modules of the latest observation section and renders them as text. ParseUpdate reads
 * the section from a reader positioned at its start and names each module from the MappingPacket's
 * signals. CopyFrom builds a copy with its own module and reading lists, and ToString prints one
 * line per module.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TauPlugin.TauObjects
{
    /// <summary>
    /// The observation section: the modules of the last packet and their readings.
    /// </summary>
    public class DataPacket
    {
        public bool initialized;
        public List<Module> modules = new List<Module>();

        // Both packet kinds (dp, a2) share one layout: module count, then per module its serial,
        // the number of readings and the readings.
        public void ParseUpdate(int packType, BinaryReader reader, MappingPacket mapping)
        {
            // The new list replaces modules only after the whole section is read, so a reader that
            // runs out midway throws and leaves the previous modules and flag as they were.
            List<Module> read = new List<Module>();
            // Both counts are single bytes, so a section holds at most 255 modules of at most 255
            // readings each.
            byte count = reader.ReadByte();
            for (int i = 0; i < count; i++)
            {
                Module m = new Module();
                m.serial = reader.ReadUInt16();
                byte n = reader.ReadByte();
                for (int j = 0; j < n; j++)
                {
                    m.readings.Add(reader.ReadSingle());
                }
                if (mapping != null)
                {
                    // Serial 0x1a is looked up as "1a"; with no entry, signal becomes null and
                    // ToString prints no brackets.
                    mapping.signals.TryGetValue(m.serial.ToString("x"), out m.signal);
                }
                read.Add(m);
            }
            modules = read;
            initialized = true;
        }

        public void CopyFrom(DataPacket other)
        {
            modules = other.modules.Select(m => new Module
            {
                serial = m.serial,
                readings = new List<float>(m.readings),
                signal = m.signal,
            }).ToList();
            initialized = other.initialized;
        }

        public override string ToString()
        {
            List<string> lines = new List<string> { $"modules: {modules.Count}" };
            foreach (Module m in modules)
            {
                string signal = m.signal != null ? $" [{m.signal}]" : "";
                // Readings always show a sign and two decimals with a dot, whatever the culture:
                // 0.5 gives +0.50, 0 gives +0.00, -0.25 gives -0.25.
                string readings = string.Join(" ", m.readings.Select(r => r.ToString("+0.00;-0.00", CultureInfo.InvariantCulture)));
                lines.Add($"module {m.serial:x}{signal}: {readings}");
            }
            return string.Join("\n", lines);
        }
    }
}
