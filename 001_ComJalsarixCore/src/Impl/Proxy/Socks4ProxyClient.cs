/*
 * Builds a SOCKS4 CONNECT request from the destination's locally resolved IPv4 address, the port
 * and the user id, then checks the proxy's 8-byte reply. DestinationAddress is virtual, so the
 * SOCKS4a subclass can send a host name instead.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using log4net;

namespace Com.Jalsarix.Core.Impl.Proxy
{
    /// <summary>
    /// SOCKS4: a CONNECT request with the destination's IPv4 address and a user id.
    /// </summary>
    public class Socks4ProxyClient : ProxyClientBase
    {
        public string ProxyUserId { get; set; }

        public Socks4ProxyClient(ILog logger) : base(logger, null, null, 1080) { }
        public Socks4ProxyClient(ILog logger, TcpClient tcpClient) : base(logger, tcpClient, null, 1080) { }
        public Socks4ProxyClient(ILog logger, string proxyHost, int proxyPort) : base(logger, null, proxyHost, proxyPort) { }
        public Socks4ProxyClient(ILog logger, string proxyHost, int proxyPort, string proxyUserId) : base(logger, null, proxyHost, proxyPort)
        {
            ProxyUserId = proxyUserId;
        }

        public override string ProxyName { get { return "SOCKS4"; } }

        /// <summary>
        /// The address field of the request and the host name that follows the user id, if any.
        /// </summary>
        protected virtual byte[] DestinationAddress(string destinationHost, out byte[] hostName)
        {
            hostName = null;
            // The name is resolved locally and the first IPv4 address is used; a host with only
            // IPv6 addresses throws.
            foreach (IPAddress a in Dns.GetHostAddresses(destinationHost))
            {
                if (a.AddressFamily == AddressFamily.InterNetwork)
                {
                    return a.GetAddressBytes();
                }
            }
            throw new ProxyException("No IPv4 address for " + destinationHost);
        }

        protected override void SendRequest(NetworkStream stream, string destinationHost, int destinationPort)
        {
            byte[] hostName;
            byte[] address = DestinationAddress(destinationHost, out hostName);
            byte[] user = Encoding.ASCII.GetBytes(ProxyUserId ?? "");
            // Eight fixed bytes, then the user id and its zero byte, then the host name and its
            // zero when there is one. User "ab" with no host name gives 8 + 2 + 1 = 11 bytes.
            int len = 8 + user.Length + 1 + (hostName == null ? 0 : hostName.Length + 1);
            byte[] request = new byte[len];
            // Version 4 and command 1 for CONNECT, then the port high byte first. The zero
            // terminators are the array's default zeros and are never written.
            request[0] = 4;
            request[1] = 1;
            request[2] = (byte)(destinationPort >> 8);
            request[3] = (byte)destinationPort;
            Array.Copy(address, 0, request, 4, 4);
            Array.Copy(user, 0, request, 8, user.Length);
            if (hostName != null)
            {
                Array.Copy(hostName, 0, request, 9 + user.Length, hostName.Length);
            }
            stream.Write(request, 0, request.Length);
            byte[] reply = ReadExactly(stream, 8);
            // The second reply byte is the status, and 90 means granted; the remaining reply bytes
            // are read but not used.
            if (reply[1] != 90)
            {
                throw new ProxyException(string.Format("{0} proxy refused the connection to {1}:{2} (code {3})", ProxyName, destinationHost, destinationPort, reply[1]));
            }
        }
    }
}
