/*
 * Opens one user-scope PC/SC context and shares its handle with the reader monitor and every
 * CardInserted call. Listeners are kept per reader name beside a set of readers holding a card,
 * both under the _listeners lock. A reader's first listener starts monitoring it and its last one
 * stops it. Monitor events update the card set, then reach a copy of that reader's listeners,
 * called with the lock released.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Com.Jalsarix.SmartCard.Impl {
    /// <summary>
    /// Owns the PC/SC context, lists the readers and fans the events of its one reader monitor out
    /// to the listeners of each reader. A listener added while a card is in its reader is told of
    /// the card at once.
    /// </summary>
    class SmartCardClientModule : ISmartCardReaderListener {
        private readonly IntPtr _hContext;
        private readonly SmartCardReaderMonitor _monitor;
        private readonly Dictionary<string, List<ISmartCardReaderListener>> _listeners = new Dictionary<string, List<ISmartCardReaderListener>>();
        /// <summary>
        /// Readers whose last monitor event was an insertion; a removal, a reader removal or the
        /// loss of the reader's last listener takes a reader out.
        /// </summary>
        private readonly HashSet<string> _readersWithCard = new HashSet<string>();

        public SmartCardClientModule() {
            uint rc = WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out _hContext);
            if (rc != WinSCard.SCARD_S_SUCCESS) {
                throw WinSCard.RaiseException(rc);
            }
            _monitor = new SmartCardReaderMonitor(_hContext, this);
        }

        /// <param name="refresh">unused: the list is asked of PC/SC on every call</param>
        public List<string> GetSmartCardReaders(bool refresh) {
            List<string> readers = new List<string>();
            uint len = 0;
            // With no buffer the call only sets len to the size needed, in bytes for this ANSI
            // entry point; having no readers at all gives an empty list, not an exception.
            uint rc = WinSCard.SCardListReaders(_hContext, null, null, ref len);
            if (rc == (uint)WinSCard.SmartCardReturnValues.SCARD_E_NO_READERS_AVAILABLE) {
                return readers;
            }
            if (rc != WinSCard.SCARD_S_SUCCESS) {
                throw WinSCard.RaiseException(rc);
            }
            byte[] buf = new byte[len];
            rc = WinSCard.SCardListReaders(_hContext, null, buf, ref len);
            if (rc != WinSCard.SCARD_S_SUCCESS) {
                throw WinSCard.RaiseException(rc);
            }
            // A multi-string: names ended by a zero each, and one more zero at the end.
            foreach (string name in Encoding.Default.GetString(buf, 0, (int)len).Split('\0')) {
                // Empty pieces from the closing zeros are skipped: the bytes A, zero, B, zero,
                // zero split into A, B and two empty strings, giving two names.
                if (name.Length > 0) readers.Add(name);
            }
            return readers;
        }

        public void MonitorSmartCardReader(string reader, ISmartCardReaderListener listener) {
            bool first, cardIn;
            lock (_listeners) {
                List<ISmartCardReaderListener> list;
                first = !_listeners.TryGetValue(reader, out list);
                if (first) {
                    list = new List<ISmartCardReaderListener>();
                    _listeners[reader] = list;
                }
                list.Add(listener);
                cardIn = _readersWithCard.Contains(reader);
            }
            // Both calls run after the lock is released. A first listener hears of a card only
            // through the monitor's own event; a later listener is told at once of a card already
            // recorded.
            if (first) {
                _monitor.Monitor(reader);
            } else if (cardIn) {
                listener.CardInserted(reader, _hContext);
            }
        }

        public void UnmonitorSmartCardReader(string reader, ISmartCardReaderListener listener) {
            bool last = false;
            lock (_listeners) {
                List<ISmartCardReaderListener> list;
                // Removes one entry of the listener, which may have been added more than once;
                // only an emptied list drops the reader from both collections and stops its
                // monitoring.
                if (_listeners.TryGetValue(reader, out list) && list.Remove(listener) && list.Count == 0) {
                    _listeners.Remove(reader);
                    _readersWithCard.Remove(reader);
                    last = true;
                }
            }
            if (last) {
                _monitor.Unmonitor(reader);
            }
        }

        /// <summary>The listeners of a reader, taken together with the change of its card state.</summary>
        private ISmartCardReaderListener[] Listeners(string reader, bool? cardIn) {
            lock (_listeners) {
                // The set changes even for a reader with no listeners. The returned array is a
                // copy, so a listener may add or remove listeners while it is being called.
                if (cardIn == true) _readersWithCard.Add(reader);
                else if (cardIn == false) _readersWithCard.Remove(reader);
                List<ISmartCardReaderListener> list;
                return _listeners.TryGetValue(reader, out list) ? list.ToArray() : new ISmartCardReaderListener[0];
            }
        }

        public void CardInserted(string reader, IntPtr hContext) {
            foreach (ISmartCardReaderListener l in Listeners(reader, true)) l.CardInserted(reader, hContext);
        }

        public void CardRemoved(string reader) {
            foreach (ISmartCardReaderListener l in Listeners(reader, false)) l.CardRemoved(reader);
        }

        public void CardReaderRemoved(string reader) {
            foreach (ISmartCardReaderListener l in Listeners(reader, false)) l.CardReaderRemoved(reader);
        }
    }
}
