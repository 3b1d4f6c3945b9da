/*
 * Holds the proxy address and connection shared by the HTTP and SOCKS clients, and runs their
 * common connect path. CreateConnection checks the destination, opens a TcpClient to the proxy
 * when none is set, and calls the subclass's SendRequest on its stream. CreateConnectionAsync runs
 * the same path on the thread pool and reports through an event. ReadExactly gives subclasses
 * whole replies or a ProxyException.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using log4net;

namespace Com.Jalsarix.Core.Impl.Proxy
{
    /// <summary>
    /// What the proxy clients share: the proxy address, the connection to it and the asynchronous
    /// form of CreateConnection. Each subclass speaks its proxy's request.
    /// </summary>
    public abstract class ProxyClientBase : IProxyClient
    {
        protected ILog logger;

        protected ProxyClientBase(ILog logger, TcpClient tcpClient, string proxyHost, int proxyPort)
        {
            this.logger = logger;
            TcpClient = tcpClient;
            ProxyHost = proxyHost;
            ProxyPort = proxyPort;
        }

        public event EventHandler<CreateConnectionAsyncCompletedEventArgs> CreateConnectionAsyncCompleted;
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public abstract string ProxyName { get; }
        public TcpClient TcpClient { get; set; }

        /// <summary>
        /// Opens the connection to the proxy unless one was given, then asks it for the destination.
        /// </summary>
        public TcpClient CreateConnection(string destinationHost, int destinationPort)
        {
            if (string.IsNullOrEmpty(destinationHost))
            {
                throw new ArgumentNullException("destinationHost");
            }
            // Ports outside 1 to 65535 are rejected, so both 0 and 65536 throw.
            if (destinationPort <= 0 || destinationPort > 65535)
            {
                throw new ArgumentOutOfRangeException("destinationPort");
            }
            if (TcpClient == null)
            {
                if (string.IsNullOrEmpty(ProxyHost))
                {
                    throw new ProxyException("ProxyHost property must contain a value.");
                }
                // The new client is stored in TcpClient, so a later call reuses this proxy
                // connection instead of opening another.
                TcpClient = new TcpClient(ProxyHost, ProxyPort);
            }
            logger.InfoFormat("Connecting to {0}:{1} through {2} proxy {3}:{4}", destinationHost, destinationPort, ProxyName, ProxyHost, ProxyPort);
            try
            {
                SendRequest(TcpClient.GetStream(), destinationHost, destinationPort);
            }
            catch (IOException e)
            {
                // Only I/O errors are wrapped here; a ProxyException from SendRequest, such as a
                // refusal, passes through unchanged.
                throw new ProxyException(string.Format("Connection to {0}:{1} through {2} proxy failed: {3}", destinationHost, destinationPort, ProxyName, e.Message));
            }
            return TcpClient;
        }

        public void CreateConnectionAsync(string destinationHost, int destinationPort)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                TcpClient result = null;
                Exception error = null;
                try
                {
                    result = CreateConnection(destinationHost, destinationPort);
                }
                catch (Exception e)
                {
                    error = e;
                }
                // The handler is copied first, so an unsubscribe on another thread cannot leave a
                // null between the check and the call. It runs on the pool thread, with a null
                // result on failure and cancelled always false.
                EventHandler<CreateConnectionAsyncCompletedEventArgs> h = CreateConnectionAsyncCompleted;
                if (h != null)
                {
                    h(this, new CreateConnectionAsyncCompletedEventArgs(error, false, result));
                }
            });
        }

        protected abstract void SendRequest(NetworkStream stream, string destinationHost, int destinationPort);

        protected static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] b = new byte[count];
            int off = 0;
            while (off < count)
            {
                // A stream read may return fewer bytes than asked for, so this loops; a return of
                // 0 means the proxy closed the connection.
                int n = stream.Read(b, off, count - off);
                if (n <= 0)
                {
                    throw new ProxyException("The proxy closed the connection.");
                }
                off += n;
            }
            return b;
        }
    }
}
