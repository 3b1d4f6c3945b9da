using System;
using System.IO.Pipes;
using log4net;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// The server end of a named pipe; the pipe exists from construction on, so a client may
    /// connect before Accept is called.
    /// </summary>
    public class PipeServerAcceptor : Connector
    {
        private NamedPipeServerStream pipe;

        public PipeServerAcceptor(ILog logger, string pipeName) : base(logger)
        {
            pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        public void Accept(int timeoutMs)
        {
            IAsyncResult r = pipe.BeginWaitForConnection(null, null);
            if (!r.AsyncWaitHandle.WaitOne(timeoutMs))
            {
                throw new TimeoutException(T._("No client connected to the pipe"));
            }
            pipe.EndWaitForConnection(r);
            InputStream = new MonitoringDataInputStream(pipe, false);
            OutputStream = new MonitoringDataOutputStream(pipe, false);
        }

        public override void Disconnect()
        {
            pipe.Close();
        }
    }
}
