/*
 * Runs one scan session: it opens the network connection, runs the RSP handshake and
 * authentication through RspHandler, and requests scanning on the given port ids. It also receives
 * the handler's events through EventsListenerManager. Start and Close are each effective once;
 * they coordinate through the state field and the handleRef slot so that a quit message is sent at
 * most once, even when Close races with a Start that is still connecting. Disconnects and quit or
 * error notifications close the handler and the connector.
 */
using System;
using log4net;
using System.Windows.Forms;
using Com.Jalsarix.RcCore.Scan.Impl.Rsp;
using Com.Jalsarix.Core.Impl;
using System.Threading;
using Com.Jalsarix.RcCore.Scan.Impl.Commands;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Scan.Impl
{
    /// <summary>
    /// Class that implements ScanSession interface
    /// </summary>
    class ScanSessionImpl : CoreImpl, ScanSession, EventsListenerManager
    {
        /// <summary>
        /// The state only moves forward: Start requires NOT_STARTED, and Close sets CLOSE_CALLED
        /// from any state.
        /// </summary>
        private const int NOT_STARTED = 0;
        private const int START_CALLED = 1;
        private const int CLOSE_CALLED = 2;

        private string host = null;
        private int port = 0;
        private bool sslMode = false;
        private string rdmSessionID = null;
        private string ericKey = null;
        private string userName = null;
        private string password = null;
        private string proxyConnectionId = null;
        private bool proxyUseSSL = false;

        /// <summary>
        /// Rendezvous slot between Start and Close: null at first; Start stores a plain object once
        /// its requests are sent, and Close may store bool.TrueString. Whichever side arrives
        /// second sends the quit.
        /// </summary>
        private Object handleRef = null;
        private int state = NOT_STARTED;
        private RspHandler protoHandler = null;

        /// <summary>
        /// Any disconnect, local or remote, closes the protocol handler and then the connector.
        /// </summary>
        private void OnDisconnected(object sender, bool disconnectedLocally, Exception e)
        {
            logger.Info("disconnect received", e);
            protoHandler.Close();
            connector.Disconnect();
        }

        private void OnReceivedNotification(object sender, NotificationEvent evt)
        {
            // Only quit and error notifications end the session; other notifications pass through
            // untouched.
            if (evt.IsQuit() || evt.IsError())
            {
                logger.Info("Trace of Quit", new Exception("TRACE FOR DEBUG"));
                logger.Info("Reason for Quit - " + evt.GetMessage());
                protoHandler.Close();
                connector.Disconnect();
            }
        }

        public ScanSessionImpl(ILog logger, Control parentControl, string host, int port, bool sslMode, 
            string rdmSessionID, string ericKey, string userName, string password, string proxyConnectionId, bool proxyUseSSL)
            : base(logger, parentControl)
        {
            this.host = host;
            this.port = port;
            this.sslMode = sslMode;
            this.rdmSessionID = rdmSessionID;
            this.ericKey = ericKey;
            this.userName = userName;
            this.password = password;
            this.proxyConnectionId = proxyConnectionId;
            this.proxyUseSSL = proxyUseSSL;
            // The session passes itself as the event sink, so handler events come back through the
            // EventsListenerManager methods.
            this.protoHandler = new RspHandler(this);
        }

        /// <summary>
        /// Unsubscribing is harmless even if Start never subscribed the handlers.
        /// </summary>
        public override void Dispose()
        {
            Disconnected -= OnDisconnected;
            ReceivedNotification -= OnReceivedNotification;
            base.Dispose();
        }

        public void Start(string[] portIds)
        {
            // Only the first Start proceeds; a Start after Close also returns, because Close has
            // already moved the state away from NOT_STARTED.
            if(Interlocked.CompareExchange(ref this.state, START_CALLED, NOT_STARTED) != NOT_STARTED)
            {
                return;
            }

            // Handlers are subscribed before connecting, so a failure during the handshake still
            // tears the session down.
            Disconnected += OnDisconnected;
            ReceivedNotification += OnReceivedNotification;

            ConnectNetwork(this.host, this.port, this.sslMode, this.proxyConnectionId, this.proxyUseSSL);

            try
            {
                // If Init or Connect throws, the connector is disconnected and the exception is
                // rethrown to the caller.
                protoHandler.Init(connector, logger, this);
                protoHandler.Connect(this.userName, this.password, this.ericKey, this.rdmSessionID);
            }
            catch
            {
                this.connector.Disconnect();
                throw;
            }
            protoHandler.ExecuteClientCommands(new ScanSessionRequest(portIds));

            // If Close has already stored its marker, Start sends the quit itself now that the
            // session exists; otherwise its own marker tells a later Close to send it.
            if (Interlocked.CompareExchange(ref this.handleRef, new Object(), null) != null)
            {
                logger.Info("Cleaning up");
                protoHandler.ExecuteClientCommands(new QuitMessageFromClient());
            }
        }

        public void Close()
        {
            // Close acts only if Start has been called; a Close before Start just blocks any later
            // Start.
            if (Interlocked.Exchange(ref this.state, CLOSE_CALLED) == START_CALLED)
            {
                // The comparand is a fresh object that matches no stored reference, so this reads
                // handleRef without changing it.
                var res = Interlocked.CompareExchange(ref this.handleRef, null, new Object());
                // A TrueString here means an earlier Close already claimed the slot, so nothing
                // more is done.
                if (bool.TrueString.Equals(res))
                {
                    return;
                }
                // If Start has finished, or finishes before TrueString can be stored, Close sends
                // the quit; if TrueString is stored, the still-running Start sends it instead.
                if ((res != null) || ((res = Interlocked.CompareExchange(ref this.handleRef, bool.TrueString, null)) != null))
                {
                    protoHandler.ExecuteClientCommands(new QuitMessageFromClient());
                }
            }
        }

        protected override string GetCoreType()
        {
            return "Scan";
        }

        /// <summary>
        /// The connector receives the base class's certificate validation callback for SSL
        /// connections.
        /// </summary>
        protected override NetworkConnector LoadDeviceConnector()
        {
            return new NetworkConnector(logger, remoteCertificateValidationCallback);
        }

        public event ScanSessionEventsHandler.ScanSessionCreatedHandler ScanSessionCreated;

        /// <summary>
        /// Raises ScanSessionCreated with the referral id through the base class's Handle helper.
        /// </summary>
        public void HandleInvokeScanSessionCreated(int referralId)
        {
            this.Handle(this.ScanSessionCreated, referralId);
        }

        #region ScanSession interface implementation

        /// <summary>
        /// ScanCore session is closed.
        /// </summary>
        /// <remarks>If the close were called locally, then e will be null else e will hold the error.</remarks>
        event ConnectionEventHandler.DisconnectedHandler ScanSession.Disconnected
        {
            add { this.Disconnected += value; }
            remove { this.Disconnected -= value; }
        }

        /// <summary>
        /// ScanCore device sent a message.
        /// </summary>
        event NotificationHandler.ReceivedNotificationHandler ScanSession.ReceivedNotification
        {
            add { this.ReceivedNotification += value; }
            remove { this.ReceivedNotification -= value; }
        }
        #endregion

        #region EventsListenerManager interface implementation

        /// <summary>
        /// The explicit interface members forward the handler's events to the base class, which
        /// raises them to subscribers.
        /// </summary>
        void EventsListenerManager.HandleReceivedNotification(NotificationEvent evt)
        {
            this.HandleReceivedNotification(evt);
        }

        void EventsListenerManager.HandleDisconnected(bool disconnectedLocally, Exception e)
        {
            this.HandleDisconnected(disconnectedLocally, e);
        }
        #endregion
    }
}
