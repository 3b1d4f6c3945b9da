/*
 * Builds an IProxyClient for a chosen ProxyType, creating an HTTP, SOCKS4, SOCKS4a or SOCKS5
 * client and handing each the factory's logger. The overloads differ only in what they pass on: an
 * existing TcpClient, the proxy host and port, or the host and port with credentials.
 * ProxyType.None raises ArgumentOutOfRangeException before the switch, and any other value without
 * a case raises ProxyException. The last overload builds the client from host, port and
 * credentials and only then sets its TcpClient.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics.Contracts;
using log4net;
using Com.Jalsarix.Core.Impl.Proxy;

namespace Com.Jalsarix.Core
{
    public class ProxyClientFactory
    {
        /// <summary>
        /// The same logger instance is passed to every client this factory creates.
        /// </summary>
        private ILog logger;

        public ProxyClientFactory(ILog logger)
        {
            this.logger = logger;
        }

        public IProxyClient CreateProxyClient(ProxyType type)
        {
            // None is rejected separately, so it fails with an argument error rather than with the
            // unknown-type ProxyException below.
            if (type == ProxyType.None)
            {
                throw new ArgumentOutOfRangeException("type");
            }

            switch(type)
            {
                case ProxyType.Http:
                    return new HttpProxyClient(logger);
                case ProxyType.Socks4:
                    return new Socks4ProxyClient(logger);
                case ProxyType.Socks4a:
                    return new Socks4aProxyClient(logger);
                case ProxyType.Socks5:
                    return new Socks5ProxyClient(logger);
                default:
                    // Reached for any ProxyType value not handled by the cases above.
                    throw new ProxyException(string.Format("Unknown proxy type {0}.", type.ToString()));
            }
        }

        public IProxyClient CreateProxyClient(ProxyType type, TcpClient tcpClient)
        {
            if (type == ProxyType.None)
            {
                throw new ArgumentOutOfRangeException("type");
            }

            switch(type)
            {
                case ProxyType.Http:
                    return new HttpProxyClient(logger, tcpClient);
                case ProxyType.Socks4:
                    return new Socks4ProxyClient(logger, tcpClient);
                case ProxyType.Socks4a:
                    return new Socks4aProxyClient(logger, tcpClient);
                case ProxyType.Socks5:
                    return new Socks5ProxyClient(logger, tcpClient);
                default:
                    throw new ProxyException(string.Format("Unknown proxy type {0}.", type.ToString()));
            }
        }

        public IProxyClient CreateProxyClient(ProxyType type, string proxyHost, int proxyPort)
        {
            if (type == ProxyType.None)
            {
                throw new ArgumentOutOfRangeException("type");
            }

            switch(type)
            {
                case ProxyType.Http:
                    return new HttpProxyClient(logger, proxyHost, proxyPort);
                case ProxyType.Socks4:
                    return new Socks4ProxyClient(logger, proxyHost, proxyPort);
                case ProxyType.Socks4a:
                    return new Socks4aProxyClient(logger, proxyHost, proxyPort);
                case ProxyType.Socks5:
                    return new Socks5ProxyClient(logger, proxyHost, proxyPort);
                default:
                    throw new ProxyException(string.Format("Unknown proxy type {0}.", type.ToString()));
            }
        }

        public IProxyClient CreateProxyClient(ProxyType type, string proxyHost, int proxyPort, string proxyUsername, string proxyPassword)
        {
            if (type == ProxyType.None)
            {
                throw new ArgumentOutOfRangeException("type");
            }

            switch(type)
            {
                case ProxyType.Http:
                    return new HttpProxyClient(logger, proxyHost, proxyPort); // no credentials
                case ProxyType.Socks4:
                    // SOCKS4 and SOCKS4a receive only the username; the password reaches SOCKS5
                    // alone.
                    return new Socks4ProxyClient(logger, proxyHost, proxyPort, proxyUsername);
                case ProxyType.Socks4a:
                    return new Socks4aProxyClient(logger, proxyHost, proxyPort, proxyUsername);
                case ProxyType.Socks5:
                    return new Socks5ProxyClient(logger, proxyHost, proxyPort, proxyUsername, proxyPassword);
                default:
                    throw new ProxyException(string.Format("Unknown proxy type {0}.", type.ToString()));
            }
        }

        public IProxyClient CreateProxyClient(ProxyType type, TcpClient tcpClient, string proxyHost, int proxyPort, string proxyUsername, string proxyPassword)
        {
            // Inherits the credential handling above, so an HTTP type still loses both username
            // and password.
            IProxyClient p = CreateProxyClient(type, proxyHost, proxyPort, proxyUsername, proxyPassword);
            // Set after construction, so None or an unknown type throws before the TcpClient is
            // ever assigned.
            p.TcpClient = tcpClient;
            return p;
        }
    }
}
