/*
 * Builds scan sessions from one credential set each, either an RDM session id, a key or a user
 * name and password, by calling ScanSessionImpl with the unused credentials set to null.
 */
using log4net;
using System.Windows.Forms;
using Com.Jalsarix.RcCore.Impl.Rfb;


namespace Com.Jalsarix.RcCore.Scan.Impl
{
    /// <summary>
    /// Implementation of ScanCore class
    /// </summary>
    class ScanCoreImpl : ScanCore
    {
        public ScanSession CreateScanSessionWithRdmSessionID(ILog logger, Control parentControl, string host, int port, bool sslMode, 
            string rdmSessionID, string proxyConnectionId, bool proxyUseSSL)
        {
            // Only this variant passes the proxy connection id and proxy SSL flag; the others pass
            // null and false.
            return new ScanSessionImpl(logger, parentControl, host, port, sslMode, rdmSessionID, null, null, null, proxyConnectionId, proxyUseSSL);
        }

        public ScanSession CreateScanSessionWithEricKey(ILog logger, Control parentControl, string host, int port, bool sslMode, 
            string ericKey)
        {
            return new ScanSessionImpl(logger, parentControl, host, port, sslMode, null, ericKey, null, null, null, false);
        }

        public ScanSession CreateScanSessionWithUsernameAndPassword(ILog logger, Control parentControl, string host, int port, bool sslMode, 
            string userName, string password)
        {
            return new ScanSessionImpl(logger, parentControl, host, port, sslMode, null, null, userName, password, null, false);
        }
    }
}
