/*
 * Asks an HTTP proxy, by default on port 8080, to open a tunnel with a CONNECT request. It checks
 * the status code of the answer before the stream carries the tunnelled data.
 */
using System.Net.Sockets;
using System.Text;
using log4net;

namespace Com.Jalsarix.Core.Impl.Proxy
{
    /// <summary>
    /// Tunnels through an HTTP proxy with CONNECT.
    /// </summary>
    public class HttpProxyClient : ProxyClientBase
    {
        public HttpProxyClient(ILog logger) : base(logger, null, null, 8080) { }
        public HttpProxyClient(ILog logger, TcpClient tcpClient) : base(logger, tcpClient, null, 8080) { }
        public HttpProxyClient(ILog logger, string proxyHost, int proxyPort) : base(logger, null, proxyHost, proxyPort) { }

        public override string ProxyName { get { return "HTTP"; } }

        protected override void SendRequest(NetworkStream stream, string destinationHost, int destinationPort)
        {
            // The target has the form host:port and is used both in the request line and in the
            // Host header.
            string target = destinationHost + ":" + destinationPort;
            byte[] request = Encoding.ASCII.GetBytes("CONNECT " + target + " HTTP/1.0\r\nHost: " + target + "\r\n\r\n");
            stream.Write(request, 0, request.Length);
            // Reads the answer up to its blank line, byte by byte, so nothing of the tunnel is taken.
            StringBuilder answer = new StringBuilder();
            while (!answer.ToString().EndsWith("\r\n\r\n"))
            {
                answer.Append((char)ReadExactly(stream, 1)[0]);
            }
            // The status line splits on spaces, so "HTTP/1.0 200 Connection established" gives
            // "200" at index 1. Any other code fails, with the answer's first line in the message.
            string[] status = answer.ToString().Split(' ');
            if (status.Length < 2 || status[1] != "200")
            {
                throw new ProxyException(string.Format("HTTP proxy refused the connection to {0}: {1}", target, answer.ToString().Split('\r')[0]));
            }
        }
    }
}
