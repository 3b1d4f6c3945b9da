/*
 * Declares the entry point of the smart card API. Callers list the available card readers, then
 * open a reader session toward a host and port with one of two factories.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using static Com.Jalsarix.Core.NotificationHandler;
using Com.Jalsarix.SmartCard.Impl;

namespace Com.Jalsarix.SmartCard
{
    /// <summary>
    /// The central interface to the SmartCard API.
    /// </summary>
    public interface ISmartCardCore
    {
        List<string> GetAvailableSmartCardReaders();

        /// <summary>
        /// Both factories take the same connection arguments, control and tag, and differ only in
        /// the string that identifies the session: rdmSession here, ericKey in the next one.
        /// </summary>
        ISmartCardReaderSession CreateCardReaderSessionWithRdmSessionId(string cardReaderName, string host, int port, bool sslMode, uint rfbSessionId, int msindex,
            string rdmSession, Control control, string tag);

        ISmartCardReaderSession CreateCardReaderSessionWithEricKey(string cardReaderName, string host, int port, bool sslMode, uint rfbSessionId, int msindex,
            string ericKey, Control control, string tag);
    }
}
