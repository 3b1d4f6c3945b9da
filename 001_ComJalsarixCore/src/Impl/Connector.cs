/*
 * Base for device connections: it holds a logger and exposes input and output streams that
 * subclasses assign, plus an abstract Disconnect.
 */
using log4net;

namespace Com.Jalsarix.Core.Impl
{
    public abstract class Connector
    {
        protected ILog logger;

        protected Connector(ILog logger)
        {
            this.logger = logger;
        }

        public MonitoringDataInputStream InputStream { get; protected set; }
        public MonitoringDataOutputStream OutputStream { get; protected set; }

        public abstract void Disconnect();
    }
}
