/*
 * Opens a TcpClient to host:port. When the appSettings name a proxy type other than None, it
 * connects to the proxy first and then goes through the client that ProxyClientFactory builds for
 * that type. Both paths use ConnectTcp, which limits the connect to timeoutMs.
 */
using System;
using System.Configuration;
using System.Net.Sockets;
using log4net;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// Opens the TCP connection to the device: directly, or through the proxy that the
    /// application's .config names in its appSettings (ProxyType None/Http/Socks4/Socks4a/Socks5,
    /// ProxyHost, ProxyPort, ProxyUsername, ProxyPassword).
    /// </summary>
    public class ProxyHelper
    {
        private readonly ILog logger;

        public ProxyHelper(ILog logger)
        {
            this.logger = logger;
        }

        public TcpClient ConnectProxyIfConfigured(string host, int port, int timeoutMs)
        {
            var settings = ConfigurationManager.AppSettings;
            ProxyType type = ProxyType.None;
            // A missing ProxyType means a direct connection. A present one is matched without
            // regard to case, so "socks5" gives Socks5, and a name outside the enum makes
            // Enum.Parse throw.
            if (settings["ProxyType"] != null)
            {
                type = (ProxyType)Enum.Parse(typeof(ProxyType), settings["ProxyType"], true);
            }
            if (type == ProxyType.None)
            {
                return ConnectTcp(host, port, timeoutMs);
            }
            string proxyHost = settings["ProxyHost"];
            // int.Parse throws when ProxyPort is missing or not a number.
            int proxyPort = int.Parse(settings["ProxyPort"]);
            logger.InfoFormat("Using {0} proxy {1}:{2}", type, proxyHost, proxyPort);
            TcpClient tcp = ConnectTcp(proxyHost, proxyPort, timeoutMs);
            return new ProxyClientFactory(logger)
                .CreateProxyClient(type, tcp, proxyHost, proxyPort, settings["ProxyUsername"], settings["ProxyPassword"])
                .CreateConnection(host, port);
        }

        private static TcpClient ConnectTcp(string host, int port, int timeoutMs)
        {
            TcpClient tcp = new TcpClient();
            // On a timeout the socket is closed and TimeoutException is thrown; a refused or
            // failed connect surfaces from EndConnect instead.
            IAsyncResult r = tcp.BeginConnect(host, port, null, null);
            if (!r.AsyncWaitHandle.WaitOne(timeoutMs))
            {
                tcp.Close();
                throw new TimeoutException(String.Format(T._("Connection to {0}:{1} timed out"), host, port));
            }
            tcp.EndConnect(r);
            return tcp;
        }
    }
}
