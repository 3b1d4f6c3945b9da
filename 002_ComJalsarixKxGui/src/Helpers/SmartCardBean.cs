using log4net;

namespace Com.Jalsarix.KxGui.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;

    using Com.Jalsarix.Core;
    using static Com.Jalsarix.Core.NotificationHandler;
    using Com.Jalsarix.SmartCard;

    /// <summary>
    /// Holds one smart-card reader session plus its transient session, and routes reader, card and
    /// server events through a single PropertyChangeSupport whose first subscriber is
    /// LastInNotifier.
    /// </summary>
    internal class SmartCardBean
    {
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(SmartCardBean));

        public const string PROPERTY_CARD_READER_MOUNTED = "CARD_READER_MOUNTED";
        public const string PROPERTY_CARD_STATUS = "CARD_CARD_STATUS";

        public const string PROPERTY_CARD_READER_SESSION = "CARD_READER_SESSION";

        public const string PROPERTY_QUIT_ISSUED = "QUIT_ISSUED";
        public const string PROPERTY_CANCEL_ISSUED = "CANCEL_ISSUED";
        public const string PROPERTY_QUIT_NOTIFICATION_FROM_SERVER = "QUIT_NOTIFICATION";
        public const string PROPERTY_DISCONNECTED = "DISCONNECTED";
	    public const string PROPERTY_CARD_READER_STATUS = "CARD_READER_STATUS";
        public const string PROPERTY_NO_PROTO_SPPORTED = "NO_PROTO_SPPORTED";


        public const string PROPERTY_NOTIFICATION_FROM_SERVER = "NOTIFICATION_FROM_SERVER";

        readonly private string _host;

        readonly private int _port;

        readonly private bool _sslMode;
        readonly private string _rdmSession;
        readonly private string _ericKey;
        private uint _rfbSessionId;

        private int _msindex;

        private string _tag;

	    private ISmartCardReaderSession _session;

        private ISmartCardReaderSession _transientSession;

        private Form _statusDialog;
	    private string _cardReaderName;

        readonly PropertyChangeSupport _propChangeSupport;

        /// <summary>
        /// Polling listeners are kept per property name in a stack; only the top one, the most
        /// recently added, is invoked for an event.
        /// </summary>
        private readonly Dictionary<string, Stack<System.ComponentModel.PropertyChangedEventHandler>> _listeners =
    new Dictionary<string, Stack<System.ComponentModel.PropertyChangedEventHandler>>();

        private Scrl _scrl = null;

        private ReceivedNotificationHandler _nl = null;
        
        private ISmartCardSessionEventsListener _scsel = null;
        
        private ICardAccessErrorsListener _cael = null;

        private readonly ISmartCardErrorsAndMessagesHandler _smartCardErrorsAndMessagesHandler;

        public SmartCardBean(string host, int port, bool sslMode, string rdmSession, string ericKey, ISmartCardErrorsAndMessagesHandler smartCardErrorsAndMessagesHandler)
        {
            _host = host;
            _port = port;
            _sslMode = sslMode;
            _rdmSession = rdmSession;
            _ericKey = ericKey;
            _smartCardErrorsAndMessagesHandler = smartCardErrorsAndMessagesHandler;

            _propChangeSupport = new PropertyChangeSupport(this);
            // LastInNotifier is subscribed first, so it runs before any listener added later
            // through AddPropertyChangeListener and can reset the bean before they see the event.
            _propChangeSupport.PropertyChanged += new LastInNotifier(this).PropertyChanged;
        }

        /// <summary>
        /// Send the SmartCardReaderSession.
        /// The sent object ISmartCardReaderSession can be null if no session is available.
        /// </summary>
        public ISmartCardReaderSession GetSession()
        {
            return _session;
        }

        /// <summary>
        ///  Quit the session.    
        ///  UI Disconnect Button
        ///  It should eventually close the connection to card reader.
        ///  The return value will be null after this call
        ///  This method shouldn't be called from the ActionThread pool due to a deadlock that can happen when we are trying to cancel the session from inside the notification handler of the session 
        /// </summary>
        public void QuitSession()
        {
            ISmartCardReaderSession tmpSession = GetSession();
            if (tmpSession != null)
            {
                // The session is cleared before Close so that events raised while closing no
                // longer match the current session and are not fired for it.
                SetSession(null);
                tmpSession.Close();
                // Firing QUIT_ISSUED makes LastInNotifier reset the card reader name, both
                // sessions and all listener references held here.
                _propChangeSupport.FirePropertyChange(PROPERTY_QUIT_ISSUED, null, "Quit");
            }
        }

        /// <summary>
        ///  Cancel a session.    
        ///  UI Cancel button
        ///  It should NOT close the connection to card reader.
        ///  ISmartCardReaderSession.isAlive() should return true after this call and getCardReaderName() should NOT return a null value.
        ///  SmartCardReaderManager is still able to return a session and in this case it will be set as "primary session events receiver".  (See P1.2)
        ///  It should emit the propertyChange "CANCEL_ISSUED" to whom is registered to these properties
        /// </summary>
        public void CancelSession()
        {
            // There is no null check here, unlike QuitSession, so a transient session must be set
            // before this is called.
            ISmartCardReaderSession tmpSession = GetTransientSession();
            SetTransientSession(null);
            tmpSession.Close();
            _propChangeSupport.FirePropertyChange(PROPERTY_CANCEL_ISSUED, null, "Cancel");
        }
        

        /// <summary>
        ///  Sets the SmartCardReaderSession. ISmartCardReaderSession can be null.
        ///  Before you install a new SmartCardReaderListener using ISmartCardReaderSession.setSmartCardReaderListener(), 
        ///  remove all SmartCardReaderListener that were installed by us.
        ///  If we should have shown a dialog that says "card reader unplugged", we should cancel. We lost the session.
        ///  setSession(null) sets transient to null too.
        /// </summary>
        /// <param name="session"></param>
        public void SetSession(ISmartCardReaderSession session)
        {
            // Setting the same session again changes nothing and fires no event.
            if (session == _session)
            {
                return;
            }
            // session has changed. Any transient session is not valid anymore
            SetTransientSession(null);
            // fire property change
            var old = _session;
            _session = session;
            // The event fires only when old and new differ by reference, which the check above
            // already guarantees.
            _propChangeSupport.FirePropertyChange(PROPERTY_CARD_READER_SESSION, old, _session);
        }

        /// <summary>
        ///  This Property should be set only for old kernels that don't provide the card reader name during the connection
        /// </summary>
        /// <param name="cardReaderName"></param>
        public void SetCardReaderName(string cardReaderName)
        {
            _cardReaderName = cardReaderName;
        }

        public string GetCardReaderName()
        {
            return _cardReaderName;
        }

        /// <summary>
        /// Host of the service providing the VM (usually the KX hosting the VM accessed)
        /// </summary>
        public String GetHost()
        {
            return _host;
        }

        /// <summary>
        /// Port of the service
        /// </summary>
        public int GetPort()
        {
            return _port;
        }

        /// <summary>
        /// True if TLSViewer, false if NGViewer
        /// </summary>
        public bool IsSslMode()
        {
            return _sslMode;
        }

        /// <summary>
        /// RFB Session Id. This not 0 for VM (NG,DVM,HTML5) but for VM related devices (Smart Card) without VM this is 0
        /// This value should be sent to the kernel during Smart Card connections automatically, if set.
        /// </summary>
        public uint GetRfbSessionId()
        {
            return _rfbSessionId;
        }

        /// <summary>
        /// MSINDEX to be sent to kernel while connecting, if not set we should default to 3 (usb standard port)
        /// </summary>
        public int GetMsindex()
        {
            return _msindex;
        }

        /// <summary>
        /// RDB Session required by HTML5 Viewers, this is null if TLS Viewer
        /// </summary>
        public string GetRdmSession()
        {
            return _rdmSession;
        }

        /// <summary>
        /// Thin CLient connection Key, this is null if not required
        /// </summary>
        public String GetEricKey()
        {
            return _ericKey;
        }

        /// <summary>
        /// Return the specified tag as KVM Client command line expects it.
        /// </summary>
        public string GetTag()
        {
            return _tag;
        }

        public Form GetStatusDialog()
        {
            return _statusDialog;
        }

        public void SetStatusDialog(Form statusDialog)
        {
            _statusDialog = statusDialog;
        }

        /// <summary>
        /// Becomes a "priority" listener if they are polling listener types
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="listener"></param>
        public void AddPropertyChangeListener(String propertyName, System.ComponentModel.PropertyChangedEventHandler listener)
        {
            //these listeners are polling listener types
            if (propertyName.Equals(PROPERTY_QUIT_NOTIFICATION_FROM_SERVER) || 
                propertyName.Equals(PROPERTY_NOTIFICATION_FROM_SERVER) || 
                propertyName.Equals(PROPERTY_DISCONNECTED) || 
                propertyName.Equals(PROPERTY_NO_PROTO_SPPORTED) || 
                propertyName.Equals(PROPERTY_CARD_READER_STATUS))
            {
                Stack<System.ComponentModel.PropertyChangedEventHandler> listeners = null;

                if (_listeners.ContainsKey(propertyName))
                {
                    listeners = _listeners[propertyName];
                }
                else
                {
                    listeners = new Stack<System.ComponentModel.PropertyChangedEventHandler>();
                    _listeners[propertyName] = listeners;
                }

                listeners.Push(listener);        
            }
            else //other non polling listeners
            {
                _propChangeSupport.PropertyChanged += listener;
            }
        }

        /// <summary>
        /// Become a non "priority" listener if they are polling listener types
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="listener"></param>
        public void RemovePropertyChangeListener(String propertyName, System.ComponentModel.PropertyChangedEventHandler listener)
        {
            //these are polling listener types
            if (propertyName.Equals(PROPERTY_QUIT_NOTIFICATION_FROM_SERVER) || 
                propertyName.Equals(PROPERTY_NOTIFICATION_FROM_SERVER) || 
                propertyName.Equals(PROPERTY_DISCONNECTED) || 
                propertyName.Equals(PROPERTY_NO_PROTO_SPPORTED) || 
                propertyName.Equals(PROPERTY_CARD_READER_STATUS)) {
                Stack<System.ComponentModel.PropertyChangedEventHandler> listeners;
                _listeners.TryGetValue(propertyName, out listeners);

                if (listeners != null && listeners.Contains(listener))
                {
                    // Except removes every occurrence of the listener and also collapses other
                    // duplicates; enumerating a Stack yields top first, so Reverse restores the
                    // push order and the old top stays on top. For example, pushes A, B, C with B
                    // removed enumerate as C, A, reverse to A, C, and leave C on top.
                    listeners = new Stack<System.ComponentModel.PropertyChangedEventHandler>((listeners.Except(new System.ComponentModel.PropertyChangedEventHandler[] { listener })).Reverse());

                    // An empty stack is removed from the map so that a later Add creates a fresh
                    // one.
                    if (listeners.Count == 0)
                        _listeners.Remove(propertyName);
                    else
                        _listeners[propertyName] = listeners;
                }          
            }
            else //other non polling listeners
            {
                _propChangeSupport.PropertyChanged -= listener;
            }
        }

        /// <summary>
        /// Installed by us
        /// Before a SmartCardReaderListener can be installed using ISmartCardReaderSession.setSmartCardReaderListener(),
        /// remove all SmartCardReaderListener that were installed by us.
        /// </summary>
        public ISmartCardReaderListener GetNewSmartCardReaderListener(ISmartCardReaderSession session)
        {
            // Only the newest listener is kept, and IsCardInserted reads its state.
            _scrl = new Scrl(session, this);
            return _scrl;
        }

        /// <summary>
        /// Installed by us
        /// Before a ReceivedNotificationHandler can be installed using ISmartCardReaderSession.setNotificationListener(),
        /// remove all ReceivedNotificationHandler that were installed by us.
        /// There could be other ReceivedNotificationHandler installed by other components. 
        /// If more than one handler is installed, all of them are called one by one, in the order the handlers are installed. 
        /// </summary>
        public ReceivedNotificationHandler GetNewNotificationListener(ISmartCardReaderSession session)
        {
            _nl = new ReceivedNotificationHandler(new Nl(session, this).ReceivedNotification);
            return _nl;
        }

        /// <summary>
        /// Installed by us
        /// Before a ISmartCardSessionEventsListener can be installed using ISmartCardReaderSession.setSmartCardSessionEventsListener(),
        /// remove all ISmartCardSessionEventsListener installed by us.
        /// </summary>
        public ISmartCardSessionEventsListener GetNewSmartCardSessionEventsListener(ISmartCardReaderSession session)
        {
            _scsel = new Scsel(session, this);
            return _scsel;
        }

        /// <summary>
        /// Installed by us
        /// Before a ICardAccessErrorsListener can be installed using ISmartCardReaderSession.setCardAccessErrorsListener(),
        /// remove all ICardAccessErrorsListener installed by us.
        /// </summary>
        public ICardAccessErrorsListener GetNewCardAccessErrorsListener(ISmartCardReaderSession session)
        {
            _cael = new Cael(session, this);
            return _cael;
        }

        //Internal Handle (Not Exported) Methods

        /// <summary>
        ///  This call merely resets the installed SmartCardReaderListener in the bean but does not reinstall it in the session.
        ///  After you have cleanup the old SmartCardReaderListener instance from ISmartCardReaderSession installed by you instance,
        ///  this method allows you to reset the last SmartCardReaderListener installed by your instance.
        ///  So Call this method whenever you remove the installed SmartCardReaderListener instance by you from the session.
        /// </summary>
        public void ResetSmartCardReaderListener()
        {
            _scrl = null;
        }

        /// <summary>
        ///  This call merely resets the installed ReceivedNotificationHandler(notification listener) in the bean but does not reinstall it in the session.
        ///  After you have cleanup the old ReceivedNotificationHandler(notification listener) instance from ISmartCardReaderSession installed by you instance,
        ///  this method allows you to reset the last ReceivedNotificationHandler(notification listener) installed by your instance.
        ///  So Call this method whenever you remove the installed ReceivedNotificationHandler(notification listener) instance by you from the session.
        /// </summary>
        public void ResetNotificationListener()
        {
            _nl = null;
        }

        /// <summary>
        ///  This call merely resets the installed ISmartCardSessionEventsListener in the bean but does not reinstall it in the session.
        ///  After you have cleanup the old ISmartCardSessionEventsListener instance from ISmartCardReaderSession installed by you instance,
        ///  this method allows you to reset the last ISmartCardSessionEventsListener installed by your instance.
        ///  So Call this method whenever you remove the installed ISmartCardSessionEventsListener instance by you from the session.
        /// </summary>
        public void ResetSmartCardSessionEventsListener()
        {
            _scsel = null;
        }

        /// <summary>
        ///  This call merely resets the installed ICardAccessErrorsListener in the bean but does not reinstall it in the session.
        ///  After you have cleanup the old ICardAccessErrorsListener instance from ISmartCardReaderSession installed by you instance,
        ///  this method allows you to reset the last ICardAccessErrorsListener installed by your instance.
        ///  So Call this method whenever you remove the installed ICardAccessErrorsListener instance by you from the session.
        /// </summary>
        public void ResetCardAccessErrorsListener()
        {
            _cael = null;
        }

        public bool IsCardInserted()
        {
            return _scrl != null && _scrl.IsCardInserted();
        }

        /// <summary>
        /// Check if the session as the listener is the expected one
        /// </summary>
        /// <param name="session">The current session</param>
        /// <returns> true if the listener should fire the new event</returns>
        private bool IsCorrectSessionToFireListener(ISmartCardReaderSession session)
        {
            // Events from listeners of a replaced session are dropped; the transient session also
            // counts as a match.
            bool isCurrentSession = GetSession() == session;
            bool isTransientSession = GetTransientSession() == session;
            return isCurrentSession || isTransientSession;
        }

        /// <summary>
        /// Sets rfbSessionId
        /// </summary>
        /// <param name="rfbSessionId"></param>
        public void SetRfbSessionId(uint rfbSessionId)
        {
            _rfbSessionId = rfbSessionId;
        }
        /// <summary>
        ///  Sets the MSINDEX to be sent to kernel while connecting, if not set we should default to 3 (usb standard port)
        /// </summary>
        /// <param name="msindex"></param>
        public void SetMsindex(int msindex)
        {
            _msindex = msindex;
        }

        /// <summary>
        /// Sets Tag
        /// </summary>
        /// <param name="tag"></param>
        public void SetTag(string tag)
        {
            _tag = tag;
        }

        public void ErrorOrMessage(SmartCardUIErrorCodes errorCode, object obj, Form parent, string title)
        {
            _smartCardErrorsAndMessagesHandler.ErrorOrMessage(errorCode, obj, parent, title);
        }

        public void NotificationReceived(NotificationEvent evt, Form parent, string title)
        {
            _smartCardErrorsAndMessagesHandler.NotificationReceived(evt, parent, title);
        }

        // Getter and Setter Internal methods    
        /// <summary>
        ///  Send the transient SmartCardReaderSession.
        /// 
        ///  The transient SmartCardReaderSession gives some limited information about the card or cardreader, i.e.
        ///  getCardInserted() and getCardReaderName() but not all information is guaranteed to be correct or valid,
        /// 
        ///  The sent object ISmartCardReaderSession can be null if no session is available.
        /// </summary>
        /// <returns>The transitentSession</returns>
        internal ISmartCardReaderSession GetTransientSession()
        {
            return _transientSession;
        }

        /// <summary>
        ///  Sets the transient SmartCardReaderSession.
        ///  See #ref(#getTransientSession()).
        /// </summary>
        /// <param name="transientSession">The transientSession to set</param>
        internal void SetTransientSession(ISmartCardReaderSession transientSession)
        {
            _transientSession = transientSession;
        }

        public override string ToString()
        {
            return "host : " + _host + " port : " + _port + " msindex : " + _msindex + " rfbSessionId : " + _rfbSessionId;
        }

        #region Helper Classes

        private class PropertyChangeSupport : System.ComponentModel.INotifyPropertyChanged
        {
            readonly private object _src;

            public PropertyChangeSupport(object src)
            {
                _src = src;
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            public void FirePropertyChange(String propName, object oldVal, object newVal)
            {
                // This compares references, so boxed values such as false and true always differ
                // and those events always fire; a null to null change fires nothing.
                if (oldVal != newVal)
                {
                    // This throws NullReferenceException if there are no subscribers, although the
                    // constructor always adds LastInNotifier.
                    PropertyChanged(_src, new PropertyChangedEventArgsWithValue(propName, oldVal, newVal));
                }
            }
        }

        internal class PropertyChangedEventArgsWithValue : System.ComponentModel.PropertyChangedEventArgs
        {
            readonly private object _oldVal;
            readonly private object _newVal;

            public PropertyChangedEventArgsWithValue(string propertyName, object oldVal, object newVal)
                : base(propertyName)
            {
                _oldVal = oldVal;
                _newVal = newVal;
            }

            public object NewVal { get { return _newVal; } }

            public object OldVal { get { return _oldVal; } }
        }

        private class Scrl : ISmartCardReaderListener
        {
            private bool _cardInserted = false;

            private bool _cardReaderRemoved = false;

            readonly private ISmartCardReaderSession _owningSession;

            readonly private SmartCardBean _parent;

            public Scrl(ISmartCardReaderSession session, SmartCardBean parent)
            {
                _owningSession = session;
                _parent = parent;
            }

            /// <summary>
            /// The inserted state is recorded even when the session no longer matches, so
            /// IsCardInserted stays accurate for this listener.
            /// </summary>
            public void CardInserted(String cardReaderName, IntPtr hContext)
            {
                _cardInserted = true;

                if (_parent.IsCorrectSessionToFireListener(_owningSession))
                {
                    _parent._propChangeSupport.FirePropertyChange(PROPERTY_CARD_STATUS, false, true);
                }
            }

            public void CardReaderRemoved(String cardReaderName)
            {
                _cardReaderRemoved = true;

                if (_parent.IsCorrectSessionToFireListener(_owningSession))
                {
                    _parent._propChangeSupport.FirePropertyChange(PROPERTY_CARD_READER_STATUS, true, false);
                }
            }

            public void CardRemoved(String cardReaderName)
            {
                _cardInserted = false;

                if (_parent.IsCorrectSessionToFireListener(_owningSession)) {
                    _parent._propChangeSupport.FirePropertyChange(PROPERTY_CARD_STATUS, true, false);
                }
            }

            public bool IsCardInserted()
            {
                // Once the reader is removed, this listener never reports a card as inserted
                // again, because nothing clears _cardReaderRemoved.
                return !_cardReaderRemoved && _cardInserted;
            }
        }

        private class Nl
        {
            readonly private ISmartCardReaderSession _owningSession;
            readonly private SmartCardBean _parent;

            public Nl(ISmartCardReaderSession session, SmartCardBean parent)
            {
                _owningSession = session;
                _parent = parent;
            }

            public void ReceivedNotification(object sender, NotificationEvent evt)
            {
                if (_parent.IsCorrectSessionToFireListener(_owningSession))
                {
                    // Quit and error notifications are routed to their own property, which also
                    // resets the bean in LastInNotifier.
                    if (evt.IsQuit() || evt.IsError())
                    {
                        
                        _parent._propChangeSupport.FirePropertyChange(PROPERTY_QUIT_NOTIFICATION_FROM_SERVER, null, evt);
                    }
                    else
                    {
                        _parent._propChangeSupport.FirePropertyChange(PROPERTY_NOTIFICATION_FROM_SERVER, null, evt);
                    }
                }
            }
        }

        private class Scsel : ISmartCardSessionEventsListener
        {
            readonly private ISmartCardReaderSession _owningSession;
            readonly private SmartCardBean _parent;

            public Scsel(ISmartCardReaderSession session, SmartCardBean parent)
            {
                _owningSession = session;
                _parent = parent;
            }

            public void CardReaderMounted(string cardReaderName)
            {
                if (_parent.IsCorrectSessionToFireListener(_owningSession))
                {
                    _parent._propChangeSupport.FirePropertyChange(PROPERTY_CARD_READER_MOUNTED, null, cardReaderName);
                }
            }

            public void Disconnected(bool disconnectedLocaly, Exception e)
            {
                if (_parent.IsCorrectSessionToFireListener(_owningSession))
                {
                    // The exception may be null, for example when disconnected locally.
                    _parent._propChangeSupport.FirePropertyChange(PROPERTY_DISCONNECTED, null, e);//can be both null or e as exception objects
                }
            }
        }

        private class Cael : ICardAccessErrorsListener
        {
            readonly private ISmartCardReaderSession _owningSession;
            readonly private SmartCardBean _parent;

            public Cael(ISmartCardReaderSession session, SmartCardBean parent)
            {
                _owningSession = session;
                _parent = parent;
            }

            /// <summary>
            /// Card access errors raise no event.
            /// </summary>
            public void ErrorOnAccessingCard (string cardReaderName)
            {
            }

            public void NoProtocolSupported(String cardReaderName)
            {
                if (_parent.IsCorrectSessionToFireListener(_owningSession)) {
                    _parent._propChangeSupport.FirePropertyChange(PROPERTY_NO_PROTO_SPPORTED, null, cardReaderName);
                }
            }
        }

        private class LastInNotifier
        {
            readonly private SmartCardBean _parent;

            public LastInNotifier(SmartCardBean parent)
            {
                _parent = parent;
            }

            public void PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs evt)
            {

                var propName = evt.PropertyName;
                //Get session and transientSession in an atomic way from their smartCardBean shared variables
                ISmartCardReaderSession session = _parent.GetSession();
                ISmartCardReaderSession transientSession = _parent.GetTransientSession();
                //if the event ends the session reset the bean 
                if (propName.Equals(PROPERTY_QUIT_NOTIFICATION_FROM_SERVER)
                        || propName.Equals(PROPERTY_DISCONNECTED)
                        || propName.Equals(PROPERTY_QUIT_ISSUED)
                        || (propName.Equals(PROPERTY_CANCEL_ISSUED) && session == null)
                        || propName.Equals(PROPERTY_CARD_READER_STATUS))
                {
                    _parent.SetCardReaderName(null);
                    // SetSession(null) fires CARD_READER_SESSION, which re-enters this handler;
                    // with both sessions cleared by then, the nested call does nothing.
                    _parent.SetSession(null);
                    _parent.SetTransientSession(null);
                    //reset the listener installed by us, they are not installed anymore com.jalsarix.session
                    _parent.ResetSmartCardReaderListener();
                    _parent.ResetNotificationListener();
                    _parent.ResetSmartCardSessionEventsListener();
                    _parent.ResetCardAccessErrorsListener();
                }
                // If smartcard is available
                if (session != null || transientSession != null)
                {
                    if (propName.Equals(PROPERTY_QUIT_NOTIFICATION_FROM_SERVER) ||
                        propName.Equals(PROPERTY_NOTIFICATION_FROM_SERVER) ||
                        propName.Equals(PROPERTY_DISCONNECTED) ||
                        propName.Equals(PROPERTY_NO_PROTO_SPPORTED) ||
                        propName.Equals(PROPERTY_CARD_READER_STATUS))
                    {
                        //polling call
                        if (_parent._listeners.ContainsKey(propName))
                        {
                            var listeners = _parent._listeners[propName];

                            if (listeners != null)
                            {
                                //fire polling listeners in LIFO order
                                //we explicity allow also for TransientSession to fire these polling events
                                listeners.Peek().Invoke(sender, evt);
                            }
                        }
                    }
                }
            }
        }
        #endregion

    }
}
