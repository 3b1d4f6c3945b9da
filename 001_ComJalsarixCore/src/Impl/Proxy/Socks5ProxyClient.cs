/*
 * Runs a SOCKS5 exchange in three steps on the proxy stream. First the method greeting, then the
 * user name and password subnegotiation when the proxy picks it, then a CONNECT request that sends
 * the host by name. Each reply is read with ReadExactly. The bound address at the end of the last
 * reply is read and dropped, which leaves the stream at the tunnel data.
 */
using System;
using System.Net.Sockets;
using System.Text;
using log4net;

namespace Com.Jalsarix.Core.Impl.Proxy
{
    /// <summary>
    /// SOCKS5 (RFC 1928) with no authentication or user name and password (RFC 1929); the proxy
    /// resolves the host name.
    /// </summary>
    public class Socks5ProxyClient : ProxyClientBase
    {
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }

        public Socks5ProxyClient(ILog logger) : base(logger, null, null, 1080) { }
        public Socks5ProxyClient(ILog logger, TcpClient tcpClient) : base(logger, tcpClient, null, 1080) { }
        public Socks5ProxyClient(ILog logger, string proxyHost, int proxyPort) : base(logger, null, proxyHost, proxyPort) { }
        public Socks5ProxyClient(ILog logger, string proxyHost, int proxyPort, string proxyUserName, string proxyPassword) : base(logger, null, proxyHost, proxyPort)
        {
            ProxyUserName = proxyUserName;
            ProxyPassword = proxyPassword;
        }

        public override string ProxyName { get { return "SOCKS5"; } }

        protected override void SendRequest(NetworkStream stream, string destinationHost, int destinationPort)
        {
            bool withPassword = !string.IsNullOrEmpty(ProxyUserName);
            // Version 5, then the number of methods and the methods themselves: 0 for none and 2
            // for user name and password, which is offered only when a user name is set.
            byte[] greeting = withPassword ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 };
            stream.Write(greeting, 0, greeting.Length);
            byte[] choice = ReadExactly(stream, 2);
            // The proxy's pick is in the second byte; a pick of 2 without a user name falls to the
            // else branch and throws.
            if (choice[1] == 2 && withPassword)
            {
                byte[] user = Encoding.ASCII.GetBytes(ProxyUserName);
                byte[] pass = Encoding.ASCII.GetBytes(ProxyPassword ?? "");
                // Subnegotiation version 1, then each field after a one-byte length; user "u" and
                // password "pw" give 3 + 1 + 2 = 6 bytes.
                byte[] auth = new byte[3 + user.Length + pass.Length];
                auth[0] = 1;
                auth[1] = (byte)user.Length;
                Array.Copy(user, 0, auth, 2, user.Length);
                auth[2 + user.Length] = (byte)pass.Length;
                Array.Copy(pass, 0, auth, 3 + user.Length, pass.Length);
                stream.Write(auth, 0, auth.Length);
                if (ReadExactly(stream, 2)[1] != 0)
                {
                    throw new ProxyException("SOCKS5 proxy refused the user name and password.");
                }
            }
            else if (choice[1] != 0)
            {
                throw new ProxyException("SOCKS5 proxy accepts none of the offered authentication methods.");
            }
            byte[] host = Encoding.ASCII.GetBytes(destinationHost);
            // Version, command 1 for CONNECT, a reserved byte left at zero, address type 3 for a
            // domain name, its length, the name, then the big-endian port; a 9-byte name makes 16
            // bytes.
            byte[] request = new byte[7 + host.Length];
            request[0] = 5;
            request[1] = 1;
            request[3] = 3;
            request[4] = (byte)host.Length;
            Array.Copy(host, 0, request, 5, host.Length);
            request[5 + host.Length] = (byte)(destinationPort >> 8);
            request[6 + host.Length] = (byte)destinationPort;
            stream.Write(request, 0, request.Length);
            byte[] reply = ReadExactly(stream, 4);
            if (reply[1] != 0)
            {
                throw new ProxyException(string.Format("SOCKS5 proxy refused the connection to {0}:{1} (code {2})", destinationHost, destinationPort, reply[1]));
            }
            // The bound address that closes the reply: IPv4, a name or IPv6.
            int rest = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : ReadExactly(stream, 1)[0];
            // Skips the address and the two port bytes; an IPv4 reply reads 6 more bytes.
            ReadExactly(stream, rest + 2);
        }
    }
}
