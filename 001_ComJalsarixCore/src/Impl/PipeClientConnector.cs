/*
 * Connects to a named pipe on the local machine, with "." as the server name, and waits up to five
 * seconds. The pipe is then wrapped in counting typed streams for the protocol engines.
 */
using System.IO.Pipes;
using log4net;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// The client end of a named pipe on this machine.
    /// </summary>
    public class PipeClientConnector : Connector
    {
        private const int CONNECT_TIMEOUT = 5000;
        private readonly string pipeName;
        private NamedPipeClientStream pipe;

        public PipeClientConnector(ILog logger, string pipeName) : base(logger)
        {
            this.pipeName = pipeName;
        }

        public void Connect()
        {
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            pipe.Connect(CONNECT_TIMEOUT);
            InputStream = new MonitoringDataInputStream(pipe, false);
            OutputStream = new MonitoringDataOutputStream(pipe, false);
        }

        public override void Disconnect()
        {
            // The null check and the reset let Disconnect run more than once, or before Connect,
            // without failing.
            if (pipe != null)
            {
                pipe.Close();
                pipe = null;
            }
        }
    }
}
