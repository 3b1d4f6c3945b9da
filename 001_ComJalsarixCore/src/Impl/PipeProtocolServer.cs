using System;
using System.Threading;
using log4net;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// A protocol engine that serves one client on a named pipe.
    /// </summary>
    public abstract class PipeProtocolServer : ProtocolHandler
    {
        protected PipeServerAcceptor acceptor;

        public void Init(PipeServerAcceptor acceptor, ILog logger)
        {
            this.acceptor = acceptor;
            this.logger = logger;
            this.inInitialHandshake = true;
            LoadPdus();
        }

        /// <summary>
        /// Returns at once; a background thread waits up to timeoutMs for the client, then serves it.
        /// </summary>
        public void StartListening(int timeoutMs)
        {
            connected = shouldRun = true;
            Thread t = new Thread(() =>
            {
                try
                {
                    acceptor.Accept(timeoutMs);
                }
                catch (Exception e)
                {
                    connected = false;
                    Disconnected(!shouldRun, e);
                    return;
                }
                sIn = acceptor.InputStream;
                sOut = acceptor.OutputStream;
                RunProtocol();
            });
            t.IsBackground = true;
            t.Name = GetProtocolName() + " server";
            t.Start();
        }

        public override void Close()
        {
            base.Close();
            acceptor.Disconnect();
        }
    }
}
