using System;
using System.Net.Sockets;

namespace Com.Jalsarix.Core
{
    /// <summary>
    /// ProxyClient interface
    /// </summary>
    public interface IProxyClient
    {
        /// <summary>
        /// CreateConnectionCompleted event handler.
        /// </summary>
        event EventHandler<CreateConnectionAsyncCompletedEventArgs> CreateConnectionAsyncCompleted;

        /// <summary>
        /// Gets or sets the proxy host name.
        /// </summary>
        /// <value>The proxy host.</value>
        string ProxyHost { get; set; }

        /// <summary>
        /// Gets or sets the proxy port number.
        /// </summary>
        /// <value>The proxy port.</value>
        int ProxyPort { get; set; }

        /// <summary>
        /// Gets the name of the proxy.
        /// </summary>
        /// <value>The name of the proxy.</value>
        string ProxyName { get; }

        /// <summary>
        /// Gets or sets the TCP client.
        /// </summary>
        /// <value>The TCP client.</value>
        TcpClient TcpClient { get; set; }

        /// <summary>
        /// Creates new remote connection with given host and port number.
        /// </summary>
        /// <param name="destinationHost">The destination host.</param>
        /// <param name="destinationPort">The destination port.</param>
        /// <returns>TCP Client object.</returns>
        TcpClient CreateConnection(string destinationHost, int destinationPort);

        /// <summary>
        /// Creates new remote connection with given host and port number.
        /// </summary>
        /// <param name="destinationHost">The destination host name.</param>
        /// <param name="destinationPort">The destination port number.</param>
        void CreateConnectionAsync(string destinationHost, int destinationPort);
    }

    /// <summary>
    /// Supported Proxy type
    /// </summary>
    public enum ProxyType
    {
        /// <summary>
        /// None is 0, the default value, so an unset ProxyType field means no proxy.
        /// </summary>
        None = 0,
        /// <summary>
        /// Later members take implicit values 1 to 4 in declaration order. Inserting or reordering
        /// one renumbers every member after it, which changes the meaning of any value stored or
        /// passed as an integer.
        /// </summary>
        Http,
        Socks4,
        Socks4a,
        Socks5,
    }
}
