/*
 * Drives the shared steps of opening a device session. It reports progress as a text notification,
 * gets a connector from the subclass, connects it with fixed timeouts, and for proxy mode sends a
 * connection-ID prefix and can upgrade the socket to SSL. Subclasses supply the core type name and
 * the connector. Notification, connect and disconnect events are raised through the base
 * dispatcher's Handle calls. Dispose only drops event subscribers and the certificate callback.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using log4net;
using System.Windows.Forms;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace Com.Jalsarix.Core.Impl
{
    public abstract class CoreImpl : EventDispatcher, IDisposable
    {
        public const int CONNECT_TIMEOUT = 5000;
        /// <summary>
        /// Read timeout of 15 seconds, applied to the socket right after connecting so it covers
        /// the handshake phase.
        /// </summary>
        public const int READ_TIMEOUT_IN_HANDSHAKE = 15 * 1000;

        protected ILog logger;
        protected RemoteCertificateValidationCallback remoteCertificateValidationCallback = null;
        protected NetworkConnector connector;

        public CoreImpl(ILog logger, Control parentControl) :
            base(parentControl)
        {
            // A null logger is replaced by a named log4net logger whose level is set to Fatal, so
            // messages below Fatal are filtered out. The cast assumes the log4net hierarchy
            // repository.
            if (null == logger)
            {
                logger = LogManager.GetLogger("KVM Client");
                ((Logger)logger.Logger).Level = Level.Fatal;
            }
            this.logger = logger;
        }

        public virtual void Dispose()
        {
            this.remoteCertificateValidationCallback = null;
            this.Disconnected = null;
            this.Connected = null;
            this.ReceivedNotification = null;
            this.TextNotification = null;
        }

        public void SetCertificateValidationCallback(RemoteCertificateValidationCallback cb)
        {
            remoteCertificateValidationCallback = cb;
        }

        protected void ConnectNetwork(String host, int port, bool sslMode, String proxyId, bool proxySSL)
        {
            HandleTextNotification(String.Format(T._("Connecting {0} session to {1}..."), GetCoreType(), host));
            connector = LoadDeviceConnector();
            connector.Connect(host, port, sslMode, CONNECT_TIMEOUT);
            connector.SetSocketTimeout(READ_TIMEOUT_IN_HANDSHAKE);
            // The prefix is written on whatever stream Connect produced, so with sslMode true it
            // is sent inside the SSL session and otherwise in plaintext.
            if (null != proxyId)
            {
                WriteCCSGproxyModePrefix(proxyId);
            }
            if (!sslMode && null != proxyId)
            {
                // ProxyMode detected, but SSL not requested - start SSLIfPossible 
                // if device OK - connection well be upgraded to SSL
                if (proxySSL)
                {
                    logger.Info(String.Format("CC-Proxy[{0}] mode: SSL enabled ..", GetCoreType()));
                    // Calling Connect again with ssl true wraps the connector's existing stream
                    // instead of opening a new socket, so the TLS handshake runs over the same
                    // connection right after the plaintext prefix.
                    connector.Connect(host, port, true, CONNECT_TIMEOUT);
                }
                else
                {
                    logger.Info(String.Format("CC-Proxy[{0}] mode: plaintext ..", GetCoreType()));
                }
            }
        }

        private void WriteCCSGproxyModePrefix(String connectionId)
        {
            byte[] msg = StringEncoding.StringToAnsi("<CSC_Connect ConnectionID=\"" + connectionId + "\"/>");
            // The length counts the 4-byte length field itself, the ANSI message and the trailing
            // zero byte. A 40-byte message gives 45.
            int len = 4 + msg.Length + 1; /* int + msg + NULL */
            connector.OutputStream.WriteInt(len);
            connector.OutputStream.Write(msg);
            connector.OutputStream.WriteByte(0);
            connector.OutputStream.Flush();
        }

        protected abstract String GetCoreType();
        protected abstract NetworkConnector LoadDeviceConnector();

        public event NotificationHandler.ReceivedNotificationHandler ReceivedNotification;

        public void HandleReceivedNotification(NotificationEvent evt)
        {
            Handle(ReceivedNotification, evt.Clone());
        }

        public event NotificationHandler.TextNotificationHandler TextNotification;

        public void HandleTextNotification(String text)
        {
            Handle(TextNotification, String.Copy(text));
        }

        public event ConnectionEventHandler.DisconnectedHandler Disconnected;

        public void HandleDisconnected(bool disconnectedLocally, Exception e)
        {
            Handle(Disconnected, disconnectedLocally, e);
        }

        public event ConnectionEventHandler.ConnectedHandler Connected;

        public void HandleConnected()
        {
            Handle(Connected);
        }


    }
}
