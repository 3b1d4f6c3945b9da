/*
 * Opens a TCP connection to a device, through a proxy helper when one is configured, and can wrap
 * it in an SslStream that negotiates TLS as a client. The public Connect picks the plain or SSL
 * path and turns a failed attempt into an IOException carrying the last socket error. On success
 * it wraps the stream in monitoring input and output streams. If a plain stream already exists
 * when SSL is requested, the SSL path upgrades it in place.
 */
using System;
using System.Net.Security;
using System.Security.Authentication;
using log4net;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Com.Jalsarix.Core.Impl
{
    public class NetworkConnector : Connector
    {
        private RemoteCertificateValidationCallback certValidationCb = null;

        private TcpClient tcpClient = null;
        private Stream stream;

        public string Host { get; private set; }

        public static bool TrustAllCallback(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// This default validator is used when no callback was supplied. It accepts the server
        /// certificate only if the platform reported no policy errors.
        /// </summary>
        private static bool ValidateServerCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Message of the last failed connect attempt, used in the IOException text.
        /// </summary>
        private String sockerr = "";

        public NetworkConnector(ILog logger, RemoteCertificateValidationCallback certValidationCb)
            : base(logger)
        {
            this.certValidationCb = certValidationCb;
        }

        /// <summary>
        /// Returns null instead of throwing on failure and records the exception message in
        /// sockerr, so the caller decides how to report it.
        /// </summary>
        private Stream Connect(string host, int port, int timeout)
        {
            string address = host + ":" + port;


            logger.InfoFormat(T._("Trying connection to {0}"), address);

            Stream returnStream = null;

            try
            {
                ProxyHelper proxyHelper = new ProxyHelper(logger);
                tcpClient = proxyHelper.ConnectProxyIfConfigured(host, port, timeout);
                returnStream = tcpClient.GetStream();
                logger.InfoFormat(T._("Successfully connected to {0}"), address);
            }
            catch (Exception e)
            {
                logger.FatalFormat(T._("Connection to {0} FAILED: {1}"), address, e.Message);
                this.sockerr = e.Message;
            }

            return returnStream;
        }

        private Stream ConnectSsl(string host, int port, int timeout)
        {
            string address = host + ":" + port;

            logger.InfoFormat(T._("Trying SSL connection to {0}"), address);

            // Starting from the current stream lets a later SSL request reuse a socket that was
            // opened in plaintext. A new TCP connection is made only when no stream exists.
            Stream returnStream = this.stream;

            // Create an SSL stream that will close the client's stream.
            if (certValidationCb == null)
            {
                certValidationCb = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            }

            try
            {
                // Connect to the existing socket stream
                if (returnStream == null)
                {
                    returnStream = Connect(host, port, timeout);
                    if (returnStream == null)
                        return null;
                }
                returnStream = new SslStream(returnStream, false, certValidationCb);
                logger.InfoFormat(T._("SSL connected successfully to {0}"), address);


                // The server name must match the name on the server certificate.
                logger.Debug(T._("SSL authenticating..."));

                // Builds a flag set of every SslProtocols member whose name begins with Tls, so
                // all TLS versions the framework defines are offered and no SSL versions are. With
                // Tls, Tls11 and Tls12 defined, the result is their bitwise OR.
                SslProtocols targetProto = SslProtocols.None;
                foreach (SslProtocols proto in Enum.GetValues(typeof (SslProtocols)))
                {
                    if (proto.ToString().StartsWith("Tls"))
                    {
                        targetProto |= proto;
                    }
                }
                ((SslStream)returnStream).AuthenticateAsClient(host, null /*No certificate from the client yet*/, targetProto, false);
                logger.Debug(T._("SSL authentication successful"));
            }
            catch (Exception e)
            {
                logger.FatalFormat(T._("SSL Connection to {0} FAILED: {1}"), address, e.Message);
                this.sockerr = e.Message;
                // Any stream built so far is closed. For an SslStream created with
                // leaveInnerStreamOpen false this also closes the inner stream. Null is then
                // returned so the caller reports sockerr.
                if (returnStream != null)
                {
                    returnStream.Close();
                    returnStream.Dispose();
                }
                returnStream = null;
            }

            return returnStream;
        }

        public virtual void Connect(string host, int port, bool ssl, int timeout)
        {
            if (ssl)
            {
                this.stream = ConnectSsl(host, port, timeout);
            }
            else
            {
                this.stream = Connect(host, port, timeout);
            }
            // Both helpers return null rather than throwing, so this is the one place where a
            // failed connection becomes an IOException.
            if (this.stream == null)
            {
                throw new IOException(String.Format(T._("Cannot connect to device: {0}"), sockerr));
            }
            this.InputStream = new MonitoringDataInputStream(this.stream, false);
            this.OutputStream = new MonitoringDataOutputStream(this.stream, false);
            this.Host = host;
        }

        public override void Disconnect()
        {
            // Each resource is closed and its field cleared, so a repeated Disconnect skips it. An
            // IOException from any close is swallowed.
            try
            {
                if (InputStream != null)
                {
                    InputStream.Close();
                    InputStream = null;
                }
                if (OutputStream != null)
                {
                    OutputStream.Close();
                    OutputStream = null;
                }
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
                if (tcpClient != null)
                {
                    tcpClient.Close();
                    tcpClient = null;
                }
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Acts on the TCP client from the last plain connect, so it needs a prior successful
        /// Connect.
        /// </summary>
        public void SetSocketTimeout(int timeoutMs)
        {
            this.tcpClient.ReceiveTimeout = timeoutMs;
        }

        public void SetTcpNoDelay(bool noDelay)
        {
            this.tcpClient.NoDelay = noDelay;
        }
    }
}
