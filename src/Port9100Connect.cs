using System;
using System.IO;
using System.Net.Sockets;

namespace LSManagementTool {
    internal static class Port9100Connect {
        private const int Destport = 9100;
        private const byte FormFeed = 0x0C;

        public enum Port9100Result { Success = 0 }

        /// <summary>
        /// Sends raw bytes to TCP port 9100 and optionally reads the reply. Returns 0 on success,
        /// the socket error code for socket failures, or -1 otherwise. readbackdata stays null
        /// unless a reply was read.
        /// </summary>
        public static int DoPort9100Connect(String addr, byte[] senddata, bool breadback, out byte[] readbackdata) {
            readbackdata = null;
            try {
                using (var client = new TcpClient(addr, Destport))
                using (var stream = client.GetStream()) {
                    // 60-second limits. A timeout surfaces as an IOException and is mapped through
                    // the catch blocks.
                    stream.ReadTimeout = 60000;
                    stream.WriteTimeout = 60000;
                    stream.Write(senddata, 0, senddata.Length);
                    if (!breadback) {
                        return 0;
                    }
                    using (var memstream = new MemoryStream()) {
                        var tmpbuf = new byte[256];
                        // A PJL reply ends with a form feed; until then more of it is still coming.
                        do {
                            var read = stream.Read(tmpbuf, 0, tmpbuf.Length);
                            // The peer closed the connection; keep what arrived even if no form
                            // feed was seen.
                            if (read == 0) {
                                break;
                            }
                            memstream.Write(tmpbuf, 0, read);
                        } while (stream.DataAvailable || memstream.GetBuffer()[memstream.Length - 1] != FormFeed);
                        readbackdata = memstream.ToArray();
                    }
                    return 0;
                }
            } catch (SocketException sockex) {
                return sockex.ErrorCode;
            } catch (IOException ioex) {
                if (ioex.InnerException is SocketException) {
                    return ((SocketException)ioex.InnerException).ErrorCode;
                } else {
                    return -1;
                }
            } catch (Exception) {
                return -1;
            }
        }
    }
}
