/*
 * Opens a TCP connection to port 19912 at a given address and exchanges ASCII text commands with
 * the server. Connect waits up to six seconds for the server's first message and throws it away,
 * marks the client connected, then sends "switch_to". SendCommand writes one command and reads one
 * reply of at most 1024 bytes under a lock. It then strips the echoed first word of the command
 * from the reply or marks the reply invalid. I/O errors and a zero-byte read clear the shared
 * connected flag, after which SendCommand returns marker strings without using the socket.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace TauDebugger {
    public class TauTCPClient {
        // Data buffer for incoming data.  
        private byte[] data = new byte[1024];
        private string stringData;
        private int recv;

        private TcpClient server;
        private NetworkStream ns;

        public bool connected;

        private readonly object requestLock = new object();

        /// <summary>
        /// Returns "" when the address is empty, the connection fails or the first read times out,
        /// and in each of those cases leaves connected false.
        /// </summary>
        public string Connect(string _ip) {
            if(_ip == "") {
                Console.WriteLine("Unable to connect to server: empty ip");
                connected = false;
                return "";
            }

            try {
                server = new TcpClient(_ip, 19912);
            } catch(SocketException e) {
                Console.WriteLine("Unable to connect to server");
                connected = false;
                Console.WriteLine(e);
                return "";
            }
            ns = server.GetStream();
            // A silent server then raises IOException on a read after 6000 ms instead of blocking
            // forever, both here and in SendCommand.
            ns.ReadTimeout = 6000;

            // Discard first message because no async
            try {
                ns.Read(data, 0, data.Length);
            } catch(IOException) {
                Console.WriteLine("Unable to connect to server: timeout");
                connected = false;
                server.Close();
                return "";
            }
            
            stringData = Encoding.ASCII.GetString(data, 0, recv);
            // Must be set before SendCommand, which returns "[DISCONNECTED]" while the flag is
            // false.
            connected = true;
            Console.WriteLine(SendCommand("switch_to"));

            return stringData;
        }

        /// <summary>
        /// A reply is a single Read, so a reply longer than 1024 bytes, or one split across
        /// packets, is returned only in part.
        /// </summary>
        public string SendCommand(string _command) {
            if(!connected) {
                return "[DISCONNECTED]";
            }

            var verifyCommand = true;
            // A ping reply is returned whole, without the echo check below.
            if(_command.StartsWith("ping"))
                verifyCommand = false;

            // Keeps each write, its read and the decoding of the reply together so concurrent
            // callers cannot take each other's replies.
            lock(requestLock) {
                try {
                    ns.Write(Encoding.ASCII.GetBytes(_command), 0, _command.Length);
                    ns.Flush();
                } catch(IOException e) {
                    Console.WriteLine(e);
                    connected = false;
                    return "[IOException]";
                } catch(ObjectDisposedException) {
                    // Happens when socket is closed
                }

                // After a swallowed ObjectDisposedException, this stops the read when Disconnect
                // has already cleared the flag.
                if(!connected) {
                    return "[DISCONNECTED]";
                }

                data = new byte[1024];
                try {
                    recv = ns.Read(data, 0, data.Length);
                } catch(IOException e) {
                    Console.WriteLine(e);
                    connected = false;
                    return "[IOException]";
                } catch(ObjectDisposedException) {
                    // Happens when socket is closed
                    return "[DISCONNECTED]";
                }
                // A read of 0 bytes means the server has closed the connection.
                if(recv == 0) {
                    connected = false;
                    return "[DISCONNECTED]";
                }

                stringData = Encoding.ASCII.GetString(data, 0, recv);

                if(verifyCommand) {
                    // Only the first word is expected back: "break main" needs a reply that starts
                    // with "break".
                    string commandSubstring = _command.Split(' ')[0];
                    // Drops the echoed word plus one separator, so "step 3" answered with "step ok"
                    // returns "ok"; a reply of the word alone gives "".
                    if(stringData.StartsWith(commandSubstring))
                        stringData = stringData.Remove(0, Math.Min(commandSubstring.Length + 1, stringData.Length));
                    else
                        stringData = "[INVALID] " + stringData;
                }
            
                return stringData;
            }
        }

        /// <summary>
        /// The null checks allow a call before any successful Connect.
        /// </summary>
        public void Disconnect() {
            connected = false;
            if(ns != null)
                ns.Close();
            if(server != null)
                server.Close();
        }
    }
}
