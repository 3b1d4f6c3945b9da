/*
 * Extends the base network connector so that, while connected, a one-second timer reports traffic
 * figures to the owning core object. Connect opens the base connection first and only then starts
 * the timer. Disconnect stops and disposes the timer before the base teardown, so no tick fires
 * during it.
 */
using log4net;
using System.Net.Security;
using System.Timers;

using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Impl
{
	class MonitoringNetworkConnector : NetworkConnector
    {
        private RcCoreImpl rcCoreImpl;
        private System.Timers.Timer timer;

        public MonitoringNetworkConnector(ILog logger, RemoteCertificateValidationCallback certValidationCb, RcCoreImpl rcCoreImpl)
            :base(logger, certValidationCb)
        {
            this.rcCoreImpl = rcCoreImpl;
        }

        /// <summary>
        /// Runs on a timer thread. Each stream is checked for null, so a tick that comes while a
        /// stream is absent sends nothing for that direction.
        /// </summary>
        private void Monitor(object source, ElapsedEventArgs e)
        {
            if (InputStream != null) {
                rcCoreImpl.HandleIncomingTrafficSpeed(InputStream.GetAndClearIn());
            }
            if (OutputStream != null) {
                rcCoreImpl.HandleOutgoingTrafficSpeed(OutputStream.GetAndClearOut());
            }
        }

        public override void Connect(string host, int port, bool ssl, int timeout) {
            base.Connect(host, port, ssl, timeout);
            // The interval is in milliseconds, so Monitor fires about once per second.
            timer = new System.Timers.Timer(1000);

            timer.Elapsed += new ElapsedEventHandler(Monitor);
            timer.Start();
        }
        
        public override void Disconnect() {
            // The null check lets Disconnect run even when Connect never started a timer.
            if (timer != null) {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }

            base.Disconnect();
        }
    }
}
