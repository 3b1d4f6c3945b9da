using System.Net.Sockets;
using System.Text;
using log4net;

namespace Com.Jalsarix.Core.Impl.Proxy
{
    /// <summary>
    /// SOCKS4a: the proxy resolves the host name, sent after the user id with the address 0.0.0.1.
    /// </summary>
    public class Socks4aProxyClient : Socks4ProxyClient
    {
        public Socks4aProxyClient(ILog logger) : base(logger) { }
        public Socks4aProxyClient(ILog logger, TcpClient tcpClient) : base(logger, tcpClient) { }
        public Socks4aProxyClient(ILog logger, string proxyHost, int proxyPort) : base(logger, proxyHost, proxyPort) { }
        public Socks4aProxyClient(ILog logger, string proxyHost, int proxyPort, string proxyUserId) : base(logger, proxyHost, proxyPort, proxyUserId) { }

        public override string ProxyName { get { return "SOCKS4a"; } }

        protected override byte[] DestinationAddress(string destinationHost, out byte[] hostName)
        {
            // Passed back through hostName so the base adds it, with its own zero, after the user
            // id's zero byte. A 9-byte name and an empty user give 8 + 1 + 10 = 19 bytes.
            hostName = Encoding.ASCII.GetBytes(destinationHost);
            return new byte[] { 0, 0, 0, 1 };
        }
    }
}
