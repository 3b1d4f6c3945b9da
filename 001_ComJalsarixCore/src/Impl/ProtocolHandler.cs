using System;
using log4net;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// Common base of the protocol engines: the typed streams, the run and handshake state and the
    /// version the peer agreed on.
    /// </summary>
    public abstract class ProtocolHandler : IDisposable
    {
        protected ILog logger;
        protected MonitoringDataInputStream sIn;
        protected MonitoringDataOutputStream sOut;
        protected volatile bool shouldRun;
        protected volatile bool connected;
        protected volatile bool inInitialHandshake;
        protected int versionMajor = -1;
        protected int versionMinor = -1;
        protected object writeMtx = new object();

        /// <summary>
        /// The version as two zero-padded numbers, e.g. "01_28" or "01.28".
        /// </summary>
        public static string GetVersionString(int major, int minor, char sep)
        {
            return major.ToString("00") + sep + minor.ToString("00");
        }

        protected abstract string GetProtocolName();
        protected abstract void LoadPdus();
        protected abstract void ProcessProtocol();

        protected virtual void ProcessInitialHandshake(byte msgType)
        {
        }

        protected virtual void InitialHandshakeFinished()
        {
            inInitialHandshake = false;
        }

        protected byte ReadServerMessageType()
        {
            return sIn.ReadByte();
        }

        protected virtual void Disconnected(bool disconnectedLocally, Exception e)
        {
        }

        /// <summary>
        /// Runs the protocol loop until it ends, then reports the disconnect once.
        /// </summary>
        protected void RunProtocol()
        {
            Exception error = null;
            try
            {
                ProcessProtocol();
            }
            catch (Exception e)
            {
                error = e;
                if (shouldRun)
                {
                    logger.Error(GetProtocolName() + " connection ended: " + e.Message);
                }
            }
            connected = false;
            Disconnected(!shouldRun, error);
        }

        public virtual void Close()
        {
            shouldRun = false;
            connected = false;
        }

        public virtual void Dispose()
        {
            shouldRun = false;
            connected = false;
        }
    }
}
