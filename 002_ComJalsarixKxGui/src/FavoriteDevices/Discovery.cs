using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using log4net;

namespace Com.Jalsarix.KxGui.FavoriteDevices
{
    /// <summary>
    /// Finds devices: through a device that knows the others (server discovery), or by a UDP
    /// broadcast that the devices of the local network answer with their CSC information.
    /// </summary>
    internal static class Discovery
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Discovery));
        private const int TimeoutMs = 3000;
        private static readonly byte[] Request = Encoding.ASCII.GetBytes("CSC_Discover");

        /// <summary>
        /// Asks the device at serverIp:port for the devices it knows; the answer is a line per
        /// device, "&lt;ip&gt; &lt;CSC information&gt;". Null when the device can't be asked.
        /// </summary>
        public static string ServerDiscovery(string serverIp, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult r = client.BeginConnect(serverIp, port, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(TimeoutMs))
                    {
                        return null;
                    }
                    client.EndConnect(r);
                    client.ReceiveTimeout = TimeoutMs;
                    NetworkStream s = client.GetStream();
                    s.Write(Request, 0, Request.Length);
                    using (StreamReader reader = new StreamReader(s, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Info("Server discovery at " + serverIp + ":" + port + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Broadcasts the request on the port and collects the answers that arrive within the time
        /// limit: the CSC information of each answering device, by its address.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> ClientDiscovery(int broadcastPort)
        {
            Dictionary<string, Dictionary<string, string>> found = new Dictionary<string, Dictionary<string, string>>();
            try
            {
                using (UdpClient udp = new UdpClient())
                {
                    udp.EnableBroadcast = true;
                    udp.Client.ReceiveTimeout = TimeoutMs;
                    udp.Send(Request, Request.Length, new IPEndPoint(IPAddress.Broadcast, broadcastPort));
                    DateTime end = DateTime.Now.AddMilliseconds(TimeoutMs);
                    while (DateTime.Now < end)
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] answer = udp.Receive(ref from);
                        Dictionary<string, string> info = FDUtils.GetParsedCSCInfo(Encoding.UTF8.GetString(answer));
                        if (info != null)
                        {
                            found[from.Address.ToString()] = info;
                        }
                    }
                }
            }
            catch (SocketException)
            {
                // time limit reached, or no network to broadcast on
            }
            return found;
        }
    }
}
