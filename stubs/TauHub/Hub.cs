// Stand-in for the motion-tracking hub device, so that TauDebugger can be run and tested without
// one. It follows shared/hub-protocol.md: announcements to 127.0.0.1:16061, the data stream on
// UDP 19920 and the command server on TCP 19912, all on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TauHub
{
    public class Hub
    {
        private const int announcePort = 16061;
        private const int dataPort = 19920;
        private const int commandPort = 19912;
        private const int sliceBytes = 32;
        private const double calibrationSeconds = 2;

        private readonly ushort[] serials;
        private readonly SortedDictionary<string, string> mapping = new SortedDictionary<string, string>();
        private readonly Dictionary<IPEndPoint, DateTime> clients = new Dictionary<IPEndPoint, DateTime>();
        private readonly object stateLock = new object();
        private readonly DateTime started = DateTime.Now;

        private UdpClient dataSocket;
        private ushort packetId = 0;
        private int requests = 0;
        private int pagesSent = 0;
        private DateTime calibrationEnd = DateTime.MinValue;

        public Hub(ushort[] serials)
        {
            this.serials = serials;
        }

        public void Start()
        {
            dataSocket = new UdpClient(new IPEndPoint(IPAddress.Loopback, dataPort));
            TcpListener listener = new TcpListener(IPAddress.Loopback, commandPort);
            listener.Start();

            Run(Announce);
            Run(ReceiveRequests);
            Run(Stream);
            Run(() => {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Run(() => Serve(client));
                }
            });
        }

        private static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        private void Announce()
        {
            UdpClient announcer = new UdpClient();
            byte[] hello = Encoding.ASCII.GetBytes("tauhub");
            while (true)
            {
                announcer.Send(hello, hello.Length, new IPEndPoint(IPAddress.Loopback, announcePort));
                Thread.Sleep(1000);
            }
        }

        private void ReceiveRequests()
        {
            byte[] ok = Encoding.ASCII.GetBytes("ok");
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request;
                try
                {
                    request = dataSocket.Receive(ref from);
                }
                catch (SocketException)
                {
                    // an unreachable client (ICMP) surfaces here; keep serving the others
                    continue;
                }
                if (Encoding.ASCII.GetString(request) != "drq101")
                    continue;
                lock (stateLock)
                {
                    clients[from] = DateTime.Now;
                    requests++;
                }
                dataSocket.Send(ok, ok.Length, from);
            }
        }

        private void Stream()
        {
            while (true)
            {
                Thread.Sleep(50);
                List<byte[]> pages;
                IPEndPoint[] targets;
                lock (stateLock)
                {
                    targets = clients.Where(c => DateTime.Now - c.Value < TimeSpan.FromSeconds(10)).Select(c => c.Key).ToArray();
                    if (targets.Length == 0)
                        continue;
                    packetId = (ushort)(packetId % ushort.MaxValue + 1);
                    pages = Pages(packetId, Body());
                    pagesSent += pages.Count * targets.Length;
                }
                foreach (IPEndPoint target in targets)
                    foreach (byte[] page in pages)
                        dataSocket.Send(page, page.Length, target);
            }
        }

        // Counts of the observation, debug and mapping sections, the lengths of those not empty,
        // then the sections.
        private byte[] Body()
        {
            double t = (DateTime.Now - started).TotalSeconds;
            MemoryStream observations = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(observations);
            writer.Write((byte)serials.Length);
            for (int i = 0; i < serials.Length; i++)
            {
                writer.Write(serials[i]);
                writer.Write((byte)2);
                writer.Write((float)Math.Sin(t + i));
                writer.Write((float)Math.Cos(t + i));
            }
            byte[] mappingBytes = Encoding.UTF8.GetBytes(MappingText());

            MemoryStream body = new MemoryStream();
            writer = new BinaryWriter(body);
            writer.Write((byte)serials.Length);
            writer.Write((byte)0);
            writer.Write((byte)mapping.Count);
            writer.Write((ushort)observations.Length);
            if (mapping.Count > 0)
                writer.Write((ushort)mappingBytes.Length);
            writer.Write(observations.ToArray());
            writer.Write(mappingBytes);
            return body.ToArray();
        }

        private static List<byte[]> Pages(ushort id, byte[] body)
        {
            int count = (body.Length + sliceBytes - 1) / sliceBytes;
            List<byte[]> pages = new List<byte[]>();
            for (int i = 0; i < count; i++)
            {
                MemoryStream page = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(page);
                writer.Write(Encoding.ASCII.GetBytes("dp"));
                writer.Write(id);
                writer.Write((byte)i);
                writer.Write((byte)count);
                writer.Write(body, i * sliceBytes, Math.Min(sliceBytes, body.Length - i * sliceBytes));
                pages.Add(page.ToArray());
            }
            return pages;
        }

        private string MappingText()
        {
            return string.Join("\n", mapping.Select(m => $"{m.Key}={m.Value}"));
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[1024];
                try
                {
                    Write(stream, "TauHub stand-in command server");
                    int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        Write(stream, Answer(Encoding.ASCII.GetString(buffer, 0, n)));
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        private static void Write(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // Every answer but the unknown command's begins with the command's first word and a space.
        private string Answer(string command)
        {
            string word = command.Split(' ')[0];
            string argument = command.Length > word.Length ? command.Substring(word.Length + 1) : "";
            string answer;
            lock (stateLock)
            {
                switch (word)
                {
                    case "switch_to": answer = "ok"; break;
                    case "ping": answer = "pong"; break;
                    case "cmd_list":
                        answer = "switch_to\nping\ncmd_list\nmodule_list\nmodule_errors\ntheta_rf_stats\ntheta_reset\n"
                            + "calibration_init\ncalibration_status\nmapping_get\nmapping_templates_list\nmapping_add\nmapping_remove";
                        break;
                    case "module_list": answer = string.Join("\n", serials.Select(s => s.ToString("x"))); break;
                    case "module_errors": answer = string.Join("\n", serials.Select(s => $"{s:x}: 0")); break;
                    case "theta_rf_stats": answer = $"requests: {requests}\npages sent: {pagesSent}"; break;
                    case "theta_reset":
                        requests = 0;
                        pagesSent = 0;
                        answer = "ok";
                        break;
                    case "calibration_init":
                        calibrationEnd = DateTime.Now.AddSeconds(calibrationSeconds);
                        answer = "started";
                        break;
                    case "calibration_status":
                        double left = (calibrationEnd - DateTime.Now).TotalSeconds;
                        answer = left > 0 ? $"CALIBRATING {(int)((calibrationSeconds - left) / calibrationSeconds * 100)}%" : "IDLE";
                        break;
                    case "mapping_get": answer = MappingText(); break;
                    case "mapping_templates_list": answer = "left_arm\nright_arm"; break;
                    case "mapping_add":
                        string[] entry = argument.Split('=', 2);
                        if (entry.Length < 2)
                            return "mapping_add expects <module>=<name>";
                        mapping[entry[0]] = entry[1];
                        answer = "ok";
                        break;
                    case "mapping_remove":
                        mapping.Remove(argument);
                        answer = "ok";
                        break;
                    default: return "unknown command";
                }
            }
            return word + " " + answer;
        }
    }
}
