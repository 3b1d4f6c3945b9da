/*
 * Builds the PC/SC client module and one CardAccessManager over it, which every session created
 * here shares; reader lists come straight from PC/SC.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Com.Jalsarix.SmartCard.Impl {
    /// <summary>
    /// The smart-card core that SmartCardCoreFactory loads: the local readers and the sessions that
    /// mount one of them on the device.
    /// </summary>
    class SmartCardCoreImpl : ISmartCardCore {
        private readonly SmartCardClientModule _clientModule;
        private readonly CardAccessManager _cardAccessManager;

        public SmartCardCoreImpl() {
            try {
                // A missing winscard.dll or entry point surfaces from the first P/Invoke in the
                // client module's constructor and becomes a SmartCardInitException with
                // NATIVE_LIBRARY_ERROR; PC/SC error codes pass on as RaiseException made them.
                _clientModule = new SmartCardClientModule();
            } catch (DllNotFoundException e) {
                throw new SmartCardInitException(SmartCardInitException.ExceptionCause.NATIVE_LIBRARY_ERROR, e);
            } catch (EntryPointNotFoundException e) {
                throw new SmartCardInitException(SmartCardInitException.ExceptionCause.NATIVE_LIBRARY_ERROR, e);
            }
            _cardAccessManager = new CardAccessManager(_clientModule);
        }

        public List<string> GetAvailableSmartCardReaders() {
            return _clientModule.GetSmartCardReaders(true);
        }

        public ISmartCardReaderSession CreateCardReaderSessionWithRdmSessionId(string cardReaderName, string host, int port, bool sslMode, uint rfbSessionId, int msindex,
            string rdmSession, Control control, string tag) {
            // The two factory methods differ only in the credential: this one passes the RDM
            // session and a null eric key, the other the reverse.
            return new SmartCardReaderSessionImpl(cardReaderName, host, port, sslMode, rfbSessionId, msindex, rdmSession, null, control, tag, _cardAccessManager);
        }

        public ISmartCardReaderSession CreateCardReaderSessionWithEricKey(string cardReaderName, string host, int port, bool sslMode, uint rfbSessionId, int msindex,
            string ericKey, Control control, string tag) {
            return new SmartCardReaderSessionImpl(cardReaderName, host, port, sslMode, rfbSessionId, msindex, null, ericKey, control, tag, _cardAccessManager);
        }
    }
}
