/*
 * Declares three factory methods that each open a scan session to a host and port with a logger, a
 * parent control and an SSL flag. They differ only in credentials: an RDM session with proxy
 * settings, an ericKey string, or a user name and password.
 */
using System;
using System.Windows.Forms;
using log4net;

namespace Com.Jalsarix.RcCore.Scan
{
    public interface ScanCore
    {
        ScanSession CreateScanSessionWithRdmSessionID(ILog logger, Control parentControl, String host, int port, bool sslMode, String rdmSession, String proxyConnectionId, bool proxyUseSSL);
        ScanSession CreateScanSessionWithEricKey(ILog logger, Control parentControl, String host, int port, bool sslMode, String ericKey);
        ScanSession CreateScanSessionWithUsernameAndPassword(ILog logger, Control parentControl, String host, int port, bool sslMode, String userName, String password);
    }
} // namespace Com.Jalsarix.RcCore.Scan
