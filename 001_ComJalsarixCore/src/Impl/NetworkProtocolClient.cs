/*
 * Binds a protocol engine to a connector's streams and runs it. Init takes the streams and loads
 * the message definitions. Connect stores the login data, negotiates the version on the calling
 * thread if none is set yet, and starts a background reader that runs the protocol loop. When a
 * core object was given, it is told when the handshake ends and when the connection drops, the
 * drop at most once per Connect.
 */
using System;
using System.Threading;
using log4net;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// A protocol engine on a network connection: the version negotiation, the authentication data
    /// and a reader thread that runs the protocol loop.
    /// </summary>
    public abstract class NetworkProtocolClient : ProtocolHandler
    {
        protected NetworkConnector connector;
        protected CoreImpl coreImpl;
        protected string username;
        protected string password;
        protected string httpSessionID;
        protected string rdmSessionID;
        /// <summary>
        /// Stays 0 until the disconnect has been passed on; Connect resets it so that a new
        /// connection can report again.
        /// </summary>
        private int disconnectReported;

        public void Init(NetworkConnector connector, ILog logger)
        {
            Init(connector, logger, null);
        }

        public void Init(NetworkConnector connector, ILog logger, CoreImpl coreImpl)
        {
            this.connector = connector;
            this.logger = logger;
            this.coreImpl = coreImpl;
            this.sIn = connector.InputStream;
            this.sOut = connector.OutputStream;
            this.inInitialHandshake = true;
            LoadPdus();
        }

        protected abstract ProtocolException LoadException(string s);
        protected abstract void NegotiateProtocolVersion();

        /// <summary>
        /// Negotiates the version when none is known yet, then starts the protocol loop on its own
        /// thread.
        /// </summary>
        public void Connect(string username, string password, string httpSessionID, string rdmSessionID)
        {
            this.username = username;
            this.password = password;
            this.httpSessionID = httpSessionID;
            this.rdmSessionID = rdmSessionID;
            disconnectReported = 0;
            connected = shouldRun = true;
            // versionMajor starts at -1, so the first Connect negotiates and later ones keep the
            // version already agreed.
            if (versionMajor < 0)
            {
                NegotiateProtocolVersion();
            }
            Thread t = new Thread(RunProtocol);
            t.IsBackground = true;
            t.Name = GetProtocolName() + " reader";
            t.Start();
        }

        protected void EnsureMessage(ProtocolMessage m)
        {
            // A null message means the agreed version has no such message; the error names the
            // protocol and the version, for example 01.28.
            if (m == null)
            {
                throw LoadException(String.Format(T._("Message not supported by {0} version {1}"),
                    GetProtocolName(), GetVersionString(versionMajor, versionMinor, '.')));
            }
        }

        public string GetChallengeResponse(byte[] challenge, DigestFactory.Digest digest)
        {
            return Util.GetChallengeResponse(challenge, digest, httpSessionID);
        }

        /// <summary>
        /// The handshake read timeout ends here and the core's Connected event is raised.
        /// </summary>
        protected override void InitialHandshakeFinished()
        {
            base.InitialHandshakeFinished();
            // Runs after the base has cleared inInitialHandshake, so the handshake state is
            // already finished when the core is told it is connected.
            connector.SetSocketTimeout(0);
            if (coreImpl != null)
            {
                coreImpl.HandleConnected();
            }
        }

        protected override void Disconnected(bool disconnectedLocally, Exception e)
        {
            // The exchange lets only the first of possibly concurrent reports through, and no
            // report goes anywhere when no core was given.
            if (Interlocked.Exchange(ref disconnectReported, 1) == 0 && coreImpl != null)
            {
                coreImpl.HandleDisconnected(disconnectedLocally, e);
            }
        }

        public void Close(bool disconnectedLocally)
        {
            // The base clears shouldRun before the connector closes, so the reader loop's
            // resulting failure is logged as no error and reported as a local disconnect.
            base.Close();
            if (connector != null)
            {
                connector.Disconnect();
            }
        }

        public override void Close()
        {
            Close(true);
        }
    }
}
