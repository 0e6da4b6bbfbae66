using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TauPlugin.TauObjects;
using System.IO;

namespace TauPlugin
{
    /// <summary>
    /// Receives paged UDP datagrams, reassembles them and parses them into shared packets.
    /// connectionStatus goes 0→1 in Connect and 1→2→0 in Disconnect. A background thread handles
    /// connecting and keep-alives, while receive callbacks run on thread-pool threads.
    /// </summary>
    public class TauNetwork
    {
        public UdpClient thetaClient = new UdpClient();
        public IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);

        private const UInt16 announcePort = 16061;

        private const string thetaNetName = "ttracker.local";
        private const ushort thetaPort = 19920;

        // connectionStatus:
        // 0 - never attempted connection, 1 - connecting, 2 - disconnecting
        // switching connection status pending
        private bool reconnectPending = false;
        public int connectionStatus { get; set; }

        private Thread mainThread;

        /// <summary>
        /// Holds only the current datagram and is refilled on every call.
        /// </summary>
        private BinaryReader rcvBufReader = new BinaryReader(new MemoryStream());
        /// <summary>
        /// Collects the payloads of all pages that share one packet id until the last page arrives.
        /// </summary>
        private BinaryReader packetBufReader = new BinaryReader(new MemoryStream());

        /// <summary>
        /// Parsing goes into the _temp instance, which is then copied into the published one under
        /// DataLocker. Readers that take DataLocker never see a half-parsed packet.
        /// </summary>
        private DataPacket datapacket = new DataPacket();
        private DataPacket datapacket_temp = new DataPacket();

        private DebugPacket debugpacket = new DebugPacket();
        private DebugPacket debugpacket_temp = new DebugPacket();

        private MappingPacket mappingpacket = new MappingPacket();

        AnnouncerDataObj announce_packet;

        // lost page flag
        bool pageLost = false;

        /// <summary>
        /// preserved by attribute and page parsing functions for init verification
        /// </summary>

        // id uint16 (0xFFFF max)
        int prevPacketId = 0;
        int packetId = 0;
        // pg uint8 (0xFF max)
        int pagesTotal = 0;
        int prevPage = 0;
        int pageCur = 0;

        // locks
        public object DataLocker = new object();
        public object MappingLocker = new object();
        public object LogsLocker = new object();
        public object DebugLocker = new object();

        /// <summary>
        /// Pages of one packet share an id and carry their index and the total count. With a count
        /// of 3, pages 0, 1 and 2 must arrive in that order, and only page 2 triggers parsing of
        /// the joined payload. Any gap or repeated page skips the whole packet.
        /// </summary>
        public void parsePacket(byte[] packet)
        {
            // Truncating also clamps Position to 0, so the write starts at the front. Position is
            // rewound afterwards for reading.
            rcvBufReader.BaseStream.SetLength(0);
            rcvBufReader.BaseStream.Write(packet, 0, packet.Length); //syncing buffers
            rcvBufReader.BaseStream.Position = 0;

            // parsing page header
            byte marker1;
            byte marker2;
            int packType = -1;

            // type uint 16b

            if (packet.Length < 2)
            {
                Console.WriteLine("bad packet");
                return;
            }

            // Header is two marker chars, a uint16 id, a page index byte and a page count byte.
            // BinaryReader reads the id little-endian.
            marker1 = rcvBufReader.ReadByte();
            marker2 = rcvBufReader.ReadByte();

            // ok marker
            // always at the end but course-correction if happens
            if (marker1 == 'o' && marker2 == 'k')
            {
                return;
            }

            if (marker1 == 'd' && marker2 == 'p')
            {
                packType = 0;
            }
            else if (marker1 == 'a' && marker2 == '2')
            {
                packType = 1;
            }
            else
            {
                // bad package (e.g. head offset)
                Console.WriteLine("bad packet");
                return;
            }

            // page header is 6 bytes: marker, id, pg, pc
            if (packet.Length < 6)
            {
                Console.WriteLine("bad packet");
                return;
            }

            // id uint16 (0xFFFF max)
            packetId = rcvBufReader.ReadUInt16();

            // pg uint8 (0xFF max)
            pageCur = rcvBufReader.ReadByte();

            // pc uint8 (0xFF max)
            pagesTotal = rcvBufReader.ReadByte();

            // A new id discards any unfinished packet. Setting prevPage to -1 makes page 0 the
            // expected first page. A repeated id keeps appending to the same buffer.
            if (packetId != prevPacketId)
            {
                pageLost = false;
                prevPage = -1;
                // MemoryStream clamps Position to the new length, so this id's first page is
                // written from offset 0.
                packetBufReader.BaseStream.SetLength(0);

            }

            prevPacketId = packetId;

            // writing data to packetBufReader
            packetBufReader.BaseStream.Write(packet, 6, packet.Length - 6);

            //
            // page completion check
            //
            if (pageCur != prevPage + 1)
            {
                pageLost = true;
                Console.WriteLine("page lost!");
            }

            // Once pageLost is set it stays set until a different id arrives. The remaining pages
            // of this id are buffered but never parsed.
            prevPage = pageCur;

            //
            // page complete actions
            // parse packet
            if (pagesTotal == (pageCur + 1) && !pageLost)
            {
                packetBufReader.BaseStream.Position = 0;

                // The header has three count bytes, then a uint16 byte size only for each nonzero
                // count. Counts 2, 0, 1 give a 3 + 2 + 2 = 7-byte header. Sections follow in slot
                // order: observations, debug, mapping.
                byte[] attribute_lengths = new byte[3];
                ushort[] attribute_bytes = new ushort[3];

                // attribute_lengths reading
                for (int i = 0; i < 3; i++)
                {
                    attribute_lengths[i] = packetBufReader.ReadByte();
                }

                // attribute_bytes reading
                for (int i = 0; i < 3; i++)
                {
                    if (attribute_lengths[i] > 0)
                    {
                        attribute_bytes[i] = packetBufReader.ReadUInt16();
                    } else
                    {
                        attribute_bytes[i] = 0;
                    }
                }

                byte observations_n = attribute_lengths[0];
                ushort observations_b = attribute_bytes[0];
                byte debug_n = attribute_lengths[1];
                ushort debug_b = attribute_bytes[1];
                byte mapping_n = attribute_lengths[2];
                ushort mapping_b = attribute_bytes[2];

                // observations
                if (observations_n > 0)
                {
                    // Holding MappingLocker stops the mapping from being replaced mid-parse.
                    // Without an initialized mapping, null is passed instead.
                    if (mappingpacket != null && mappingpacket.initialized)
                    {
                        // checking mappingpacket existence before datapacket parse
                        // observations.signal is parsed only if mappingpacket is initialized
                        // error can be thrown if data has changed after first mappingpacket receipt
                        lock (MappingLocker)
                        {
                            datapacket_temp.ParseUpdate(packType, packetBufReader, mappingpacket);
                        }
                    } else
                    {
                        datapacket_temp.ParseUpdate(packType, packetBufReader, null);
                    }

                    lock(DataLocker)
                    {
                        // Only the copy runs under DataLocker, so readers wait for the copy, not
                        // for the parse.
                        datapacket.CopyFrom(datapacket_temp);
                    }
                }

                // debug section is not read: skipping its bytes so the mapping starts at its own offset
                if (debug_n > 0)
                {
                    packetBufReader.BaseStream.Position += debug_b;
                }

                if (mapping_n > 0)
                {
                    // ReadBytes returns fewer bytes at end of stream instead of throwing, so a
                    // short mapping section reaches Parse truncated.
                    lock (MappingLocker)
                    {
                        // parsing large
                        mappingpacket.Parse( packetBufReader.ReadBytes(mapping_b) );
                    }
                }

            }
        }

        /// <summary>
        /// A socket error only sets reconnectPending, and the worker thread acts on it in its next
        /// 5 s round. Reads past the assembled payload throw EndOfStreamException and drop that
        /// packet. In both cases receiving is re-armed.
        /// </summary>
        public void OnDataCallback(IAsyncResult result)
        {
            UdpClient socket = result.AsyncState as UdpClient;

            // points towards whoever had sent the message
            // gets assigned shortly after BeginReceive is called

            try
            {
                // Overwrites remoteEP with the sender's endpoint.
                Byte[] packet = socket.EndReceive(result, ref remoteEP);

                parsePacket(packet);
            } catch (SocketException)
            {
                // socket is broken - need reconnect
                reconnectPending = true;
            } catch (EndOfStreamException)
            {
                // truncated packet content - drop it and keep receiving
                Console.WriteLine("bad packet");
            }

            // schedules the next receive operation once reading is done
            socket.BeginReceive(new AsyncCallback(OnDataCallback), socket);
        }

        /// <summary>
        /// The payload is ignored. Only the sender's address is kept as the fallback hub address,
        /// and each datagram on the announce port replaces it.
        /// </summary>
        public void OnAnnounceCallback(IAsyncResult result)
        {
            UdpClient socket = result.AsyncState as UdpClient;
            IPEndPoint remoteEP = new IPEndPoint(0, 0);
            socket.EndReceive(result, ref remoteEP);

            announce_packet = new AnnouncerDataObj();
            announce_packet.HubIP = remoteEP.Address.ToString();

            // schedules the next receive operation once reading is done:
            socket.BeginReceive(new AsyncCallback(OnAnnounceCallback), socket);
        }

        /// <summary>
        /// Returns the shared instance, not a copy. parsePacket updates it under DataLocker, so
        /// readers should hold that lock while using it.
        /// </summary>
        public DataPacket GetDataPacket()
        {
            if (datapacket != null && datapacket.initialized)
            {
                return datapacket;
            } else
            {
                return null;
            }
        }

        //
        // network functions!!!
        //

        // respawning client since we might run into resolution issues between ttracker.local and static ip on known-hosts routers (Keenetic, etc)
        void RespawnClient()
        {
            // With 2000 ms timeouts, a Receive that gets no reply throws SocketException instead
            // of blocking. That exception drives the retry and fallback below.
            thetaClient = new UdpClient();
            thetaClient.Client.SendTimeout = 2000;
            thetaClient.Client.ReceiveTimeout = 2000;
        }

        void ConnectInitialization()
        {
            // annonuncer listener
            IPEndPoint announcerEP = new IPEndPoint(IPAddress.Any, announcePort);

            UdpClient announcer = new UdpClient();
            announcer.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            //// To allow more than one app to share the same socket,
            //// call SetSocketOption with the ReuseAddress flag.
            //// Call before Bind.
            announcer.ExclusiveAddressUse = false;

            announcer.Client.Bind(announcerEP);
            announcer.BeginReceive(new AsyncCallback(OnAnnounceCallback), announcer);

            IPEndPoint remoteEP = new IPEndPoint(0, 0);
            // This is the same request that MainThreadTask repeats as a keep-alive.
            string sendString = "drq101";
            byte[] sendBytes = Encoding.ASCII.GetBytes(sendString);

            RespawnClient();

            // desired until successful attempt or disconnect requested
            while (!thetaClient.Client.Connected && connectionStatus == 1)
            {
                // For UDP, Connect only fixes the default peer and marks the socket Connected. The
                // client stays connected only if Receive gets a reply in time, because any
                // exception respawns it unconnected.
                try
                {
                    // only triggered if client was not connected
                    RespawnClient();

                    thetaClient.Connect(thetaNetName, thetaPort);
                    thetaClient.Send(sendBytes, sendBytes.Length);
                    thetaClient.Receive(ref remoteEP);
                }
                catch (SocketException)
                {
                    // fallback to ip address

                    // only triggered if client was not connected
                    // (a failed attempt may leave it connected, so it is respawned unconnected)
                    RespawnClient();

                    try
                    {
                        // If no announcement has been heard there is no fallback address, and the
                        // loop just waits and retries.
                        if (announce_packet != null)
                        {
                            thetaClient.Connect(announce_packet.HubIP, thetaPort);
                            thetaClient.Send(sendBytes, sendBytes.Length);
                            thetaClient.Receive(ref remoteEP);
                        }
                    }
                    catch (SocketException)
                    {
                        // failed with fallback connection as well - continue looping unconnected
                        RespawnClient();
                    }
                }
                // connectionStatus is rechecked each round, so Disconnect ends the loop even when
                // no host answers.
                Thread.Sleep(100);
            }

            // connection successful - let receiver run
            if (thetaClient.Client.Connected)
            {
                // This is skipped when the loop ended because of a disconnect, so no receive is
                // armed in that case.
                thetaClient.BeginReceive(new AsyncCallback(OnDataCallback), thetaClient);
            }
        }

        /// <summary>
        /// Worker thread body. It connects, then resends the request every 5 s, and reconnects when
        /// a receive callback reports a socket error.
        /// </summary>
        public void MainThreadTask()
        {
            string sendString = "drq101";
            byte[] sendBytes = Encoding.ASCII.GetBytes(sendString);

            ConnectInitialization();

            // desired until disconnect requested
            while (connectionStatus == 1)
            {
                if (reconnectPending)
                {
                    // can't be pending when disc state is active!
                    reconnectPending = false;
                    ConnectInitialization();
                }
                else
                {
                    thetaClient.Send(sendBytes, sendBytes.Length);
                }
                // This sleep also bounds how long Disconnect waits: up to one 5 s sleep plus any
                // connect attempt in progress.
                Thread.Sleep(5000);
            }
        }
        /// <summary>
        /// Returns 0 when a worker thread was started, 1 if already connecting, 2 if a disconnect
        /// is in progress. Only status 0 starts a thread.
        /// </summary>
        public int Connect()
        {
            if (connectionStatus == 0)
            {
                connectionStatus = 1;
                // The thread is marked as background, so it does not keep the process alive on
                // exit.
                mainThread = new Thread( () => { MainThreadTask(); } );
                mainThread.IsBackground = true;
                mainThread.Start();
                return 0;
            }
            else if (connectionStatus == 1)
            {
                return 1;
            }
            else if (connectionStatus == 2)
            {
                return 2;
            }
            else
            {
                throw new Exception("TauNetwork.Connect: ConnectionStatus unexpected value");
            }
        }

        /// <summary>
        /// Blocks the caller, polling every 5 ms, until the worker thread exits. Returns 0 when
        /// done, 1 if already idle, 2 if another disconnect is in progress.
        /// </summary>
        public int Disconnect()
        {
            if (connectionStatus == 1)
            {
                connectionStatus = 2;
                while (mainThread.IsAlive)
                {
                    Thread.Sleep(5);
                }
                connectionStatus = 0;
                return 0;
            }
            else if (connectionStatus == 0)
            {
                return 1;
            }
            else if (connectionStatus == 2)
            {
                return 2;
            }
            else
            {
                throw new Exception("TauNetwork.Disconnect: ConnectionStatus unexpected value");
            }
        }
    }
}
