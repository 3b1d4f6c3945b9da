/*
 * Runs one remote smart card reader session. Start connects a NetworkConnector, runs a CRPHandler
 * protocol over it and mounts the local reader through the CardAccessManager. The session is the
 * listener for that mount and protocol, and fans each event out to caller-registered lists,
 * marshalled onto the given control's UI thread when needed. _state lets Start run once and Close
 * act only after Start, while _handle goes from null to a mount handle to a closed marker, so the
 * mount is undone by one path only. A remote quit, error or disconnect closes without delay; a
 * caller Close disconnects only after the cleanup timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Threading;
using System.Windows.Forms;
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;
using static Com.Jalsarix.Core.NotificationHandler;
using Com.Jalsarix.SmartCard.Impl.Crp;
using log4net;

namespace Com.Jalsarix.SmartCard.Impl
{
	internal class SmartCardReaderSessionImpl : ISmartCardReaderSession, ISmartCardReaderListener, ICardAccessErrorsListener, ISmartCardSessionEventsListener
	{
		private delegate void CardNameArgDel(string cardReaderName);

		private delegate void CardNameAndContextPtrArgsDel(string cardReaderName, IntPtr hContext);

		private delegate void BoolExceptionArgDel(bool disconnectedLocally, Exception e);

		private const string LOGGER_NAME = "Com.Jalsarix.SmartCard";

		/// <summary>
		/// Milliseconds before Cleanup disconnects the connector after a caller Close unmounts the
		/// reader.
		/// </summary>
		private const int CLEANUP_WAIT_TIME = 60000;

		/// <summary>
		/// Values of _state: Start moves it from 0 to 1 only when it is still 0, and Close swaps in
		/// 2.
		/// </summary>
		private const int NOT_STARTED = 0;

		private const int START_CALLED = 1;

		private const int CLOSE_CALLED = 2;

		private static readonly ILog LOGGER = LogManager.GetLogger(typeof(SmartCardReaderSessionImpl));

		private readonly string _cardReaderName;

		private readonly string _host;

		private readonly int _port;

		private readonly bool _sslMode;

		private readonly uint _rfbSessionId;

		private readonly string _rdmSessionId;

		private readonly string _ericKey;

		private readonly Control _control;

		private readonly string _tag;

		private readonly CardAccessManager _cardAccessManager;

		private readonly CRPHandler _protoHandler;

		private readonly int _msindex;

		private readonly SynchronizedCollection<ReceivedNotificationHandler> _notificationEventListenerList;

		private readonly SynchronizedCollection<ISmartCardReaderListener> _cardStateListenerList;

		private readonly SynchronizedCollection<ICardAccessErrorsListener> _cardAccessErrorsListenerList;

		private readonly SynchronizedCollection<ISmartCardSessionEventsListener> _smartCardSessionEventsListenerList;

		/// <summary>
		/// Null before mounting, then the CardAccessManager.Handle, then the bool.TrueString string
		/// as a closed marker; changed only through Interlocked calls.
		/// </summary>
		private object _handle;

		private int _state;

		/// <summary>
		/// Volatile because Cleanup reads it on a timer thread and protocol callbacks read it after
		/// Start sets it.
		/// </summary>
		private volatile NetworkConnector _deviceConnector;

		/// <summary>
		/// The Timer(callback) constructor passes the timer itself as state, which Cleanup casts to
		/// dispose it; a due time with period -1 fires once.
		/// </summary>
		private void StartCleanupTimer()
		{
			System.Threading.Timer timer = new System.Threading.Timer(Cleanup);
			timer.Change(CLEANUP_WAIT_TIME, -1);
		}

		private void Cleanup(object state)
		{
			LOGGER.Info("Cleaning up");
			_deviceConnector.Disconnect();
			((System.Threading.Timer)state).Dispose();
		}

		/// <summary>
		/// Copies under the collection's lock so listeners added or removed during dispatch do not
		/// disturb the loop.
		/// </summary>
		private static T[] GetListeners<T>(SynchronizedCollection<T> collection)
		{
			lock (collection.SyncRoot)
			{
				T[] array = new T[collection.Count];
				collection.CopyTo(array, 0);
				return array;
			}
		}

		/// <summary>
		/// From a non-UI thread the call is queued with BeginInvoke and does not wait; on the UI
		/// thread it runs at once.
		/// </summary>
		private void InvokeListener(Delegate del, object[] args)
		{
			if (_control.InvokeRequired)
			{
				_control.BeginInvoke(del, args);
			}
			else
			{
				del.DynamicInvoke(args);
			}
		}

		/// <summary>
		/// Forwards with the same argument array to a snapshot of card-state listeners; the
		/// forwarders below follow this pattern.
		/// </summary>
		public void CardInserted(string cardReaderName, IntPtr hContext)
		{
			object[] args = new object[2] { cardReaderName, hContext };
			ISmartCardReaderListener[] listeners = GetListeners(_cardStateListenerList);
			foreach (ISmartCardReaderListener smartCardReaderListener in listeners)
			{
				InvokeListener(new CardNameAndContextPtrArgsDel(smartCardReaderListener.CardInserted), args);
			}
		}

		public void CardRemoved(string cardReaderName)
		{
			object[] args = new object[1] { cardReaderName };
			ISmartCardReaderListener[] listeners = GetListeners(_cardStateListenerList);
			foreach (ISmartCardReaderListener smartCardReaderListener in listeners)
			{
				InvokeListener(new CardNameArgDel(smartCardReaderListener.CardRemoved), args);
			}
		}

		public void CardReaderRemoved(string cardReaderName)
		{
			object[] args = new object[1] { cardReaderName };
			ISmartCardReaderListener[] listeners = GetListeners(_cardStateListenerList);
			foreach (ISmartCardReaderListener smartCardReaderListener in listeners)
			{
				InvokeListener(new CardNameArgDel(smartCardReaderListener.CardReaderRemoved), args);
			}
		}

		public void NoProtocolSupported(string cardReaderName)
		{
			object[] args = new object[1] { cardReaderName };
			ICardAccessErrorsListener[] listeners = GetListeners(_cardAccessErrorsListenerList);
			foreach (ICardAccessErrorsListener cardAccessErrorsListener in listeners)
			{
				InvokeListener(new CardNameArgDel(cardAccessErrorsListener.NoProtocolSupported), args);
			}
		}

		public void ErrorOnAccessingCard(string cardReaderName)
		{
			object[] args = new object[1] { cardReaderName };
			ICardAccessErrorsListener[] listeners = GetListeners(_cardAccessErrorsListenerList);
			foreach (ICardAccessErrorsListener cardAccessErrorsListener in listeners)
			{
				InvokeListener(new CardNameArgDel(cardAccessErrorsListener.ErrorOnAccessingCard), args);
			}
		}

		private void ReceivedNotification(object sender, NotificationEvent e)
		{
			// A quit or error ends the session right away, without the delayed cleanup, before
			// listeners hear of it.
			if (e.IsQuit() || e.IsError())
			{
				LOGGER.Info("Trace of Quit", new Exception("TRACE FOR DEBUG"));
				LOGGER.Info("Reason for Quit - " + e.GetMessage());
				Close(startTimer: false);
				_protoHandler.Close();
				_deviceConnector.Disconnect();
			}
			// Listeners receive this session as sender, not the protocol handler.
			object[] args = new object[2] { this, e };
			NotifySmartCardNotificationEvent(args);
		}

		private void NotifySmartCardNotificationEvent(object[] args)
		{
			ReceivedNotificationHandler[] listeners = GetListeners(_notificationEventListenerList);
			foreach (ReceivedNotificationHandler del in listeners)
			{
				InvokeListener(del, args);
			}
		}

		public void CardReaderMounted(string cardReaderName)
		{
			object[] args = new object[1] { cardReaderName };
			ISmartCardSessionEventsListener[] listeners = GetListeners(_smartCardSessionEventsListenerList);
			foreach (ISmartCardSessionEventsListener smartCardSessionEventsListener in listeners)
			{
				InvokeListener(new CardNameArgDel(smartCardSessionEventsListener.CardReaderMounted), args);
			}
		}

		public void Disconnected(bool disconnectedLocally, Exception e)
		{
			LOGGER.Info("disconnect received", e);
			Close(startTimer: false);
			_protoHandler.Close();
			_deviceConnector.Disconnect();
			// Listeners hear only of remote disconnects; local ones still close and disconnect.
			if (!disconnectedLocally)
			{
				object[] args = new object[2] { disconnectedLocally, e };
				ISmartCardSessionEventsListener[] listeners = GetListeners(_smartCardSessionEventsListenerList);
				foreach (ISmartCardSessionEventsListener smartCardSessionEventsListener in listeners)
				{
					InvokeListener(new BoolExceptionArgDel(smartCardSessionEventsListener.Disconnected), args);
				}
			}
		}

		public SmartCardReaderSessionImpl(string cardReaderName, string host, int port, bool sslMode, uint rfbSessionId, int msindex, string rdmSessionID, string ericKey, Control control, string tag, CardAccessManager cardAccessManger)
		{
			_cardReaderName = cardReaderName;
			_host = host;
			_port = port;
			_sslMode = sslMode;
			_rfbSessionId = rfbSessionId;
			_msindex = msindex;
			_rdmSessionId = rdmSessionID;
			_ericKey = ericKey;
			_control = control;
			_tag = tag;
			_cardAccessManager = cardAccessManger;
			_notificationEventListenerList = new SynchronizedCollection<ReceivedNotificationHandler>();
			_cardStateListenerList = new SynchronizedCollection<ISmartCardReaderListener>();
			_cardAccessErrorsListenerList = new SynchronizedCollection<ICardAccessErrorsListener>();
			_smartCardSessionEventsListenerList = new SynchronizedCollection<ISmartCardSessionEventsListener>();
			_protoHandler = new CRPHandler();
		}

		public void Close()
		{
			// Only a session whose Start ran reaches the unmount; a second Close sees 2 and does
			// nothing.
			if (Interlocked.Exchange(ref _state, 2) == 1)
			{
				Close(startTimer: true);
			}
		}

		/// <summary>
		/// Unmounts at most once across Close, Start and the disconnect paths by swapping _handle
		/// to the closed marker.
		/// </summary>
		private void Close(bool startTimer)
		{
			// The comparand is a new object that cannot equal _handle, so this is only an atomic
			// read.
			object currentHandle = Interlocked.CompareExchange(ref _handle, null, new object());
			if (bool.TrueString.Equals(currentHandle))
			{
				return;
			}
			// Not yet mounted: the marker is stored so Start sees it after mounting and unmounts
			// itself. If the swap lost to Start, the handle it stored is closed below.
			if (currentHandle == null)
			{
				currentHandle = Interlocked.CompareExchange(ref _handle, bool.TrueString, null);
				if (currentHandle == null)
				{
					return;
				}
			}
			// Only the caller whose swap replaces the handle goes on; a concurrent closer returns
			// here.
			if (bool.TrueString.Equals(currentHandle) || Interlocked.CompareExchange(ref _handle, bool.TrueString, currentHandle) != currentHandle)
			{
				return;
			}
			_cardAccessManager.UnmountSmartCardReader((CardAccessManager.Handle)currentHandle);
			if (startTimer)
			{
				StartCleanupTimer();
			}
		}

		public void Start(ISmartCardReaderListener smartCardReaderListener, ICardAccessErrorsListener cardAccessErrorsListener, ReceivedNotificationHandler receivedNotificationHandler, ISmartCardSessionEventsListener smartCardSessionEventsListener)
		{
			// Only the first call from the not-started state proceeds; later calls return
			// silently.
			if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
			{
				return;
			}
			NetworkConnector networkConnector = new NetworkConnector(LogManager.GetLogger(LOGGER_NAME), (RemoteCertificateValidationCallback)null);
			// A connection failure propagates with nothing yet stored; later failures disconnect
			// before rethrowing.
			try
			{
				networkConnector.Connect(_host, _port, _sslMode, 5000);
			}
			catch (IOException ex)
			{
				throw ex;
			}
			_deviceConnector = networkConnector;
			try
			{
				_protoHandler.Init(networkConnector, LogManager.GetLogger(LOGGER_NAME));
			}
			catch (IOException ex)
			{
				networkConnector.Disconnect();
				throw ex;
			}
			// The session and its notification method are registered before the protocol connects,
			// so a quit or disconnect during connection is handled.
			_protoHandler.AddListener(typeof(ISmartCardSessionEventsListener), (ISmartCardSessionEventsListener)this);
			_protoHandler.AddListener(typeof(ReceivedNotificationHandler), new ReceivedNotificationHandler(ReceivedNotification));
			if (receivedNotificationHandler != null)
			{
				_notificationEventListenerList.Add(receivedNotificationHandler);
			}
			if (smartCardSessionEventsListener != null)
			{
				_smartCardSessionEventsListenerList.Add(smartCardSessionEventsListener);
			}
			try
			{
				_protoHandler.Connect(null, null, _ericKey, _rdmSessionId);
			}
			catch (IOException ex)
			{
				networkConnector.Disconnect();
				throw ex;
			}
			catch (SmartCardException ex)
			{
				networkConnector.Disconnect();
				throw ex;
			}
			// Card-state and card-error listeners are added only once the protocol connect has
			// succeeded.
			if (smartCardReaderListener != null)
			{
				_cardStateListenerList.Add(smartCardReaderListener);
			}
			if (cardAccessErrorsListener != null)
			{
				_cardAccessErrorsListenerList.Add(cardAccessErrorsListener);
			}
			// The session itself is passed as the reader and card-error listener, so mount events
			// reach the lists above.
			CardAccessManager.Handle handle = _cardAccessManager.MountSmartCardReader(_cardReaderName, _tag, new ServerCardEventsListenerImpl(_protoHandler, _rfbSessionId, _msindex, _protoHandler), this, this, _protoHandler);
			// A non-null value means Close already set the marker, so this mount is undone here
			// and the connector is disconnected after the delay.
			if (Interlocked.CompareExchange(ref _handle, handle, null) != null)
			{
				LOGGER.Info("Cleaning up");
				_cardAccessManager.UnmountSmartCardReader(handle);
				StartCleanupTimer();
			}
		}

		public void AddSmartCardReaderListener(ISmartCardReaderListener l)
		{
			if (l != null)
			{
				_cardStateListenerList.Add(l);
			}
		}

		public void RemoveSmartCardReaderListener(ISmartCardReaderListener l)
		{
			_cardStateListenerList.Remove(l);
		}

		public void RemoveCardAccessErrorsListener(ICardAccessErrorsListener l)
		{
			_cardAccessErrorsListenerList.Remove(l);
		}

		public void RemoveReceivedNotificationHandler(ReceivedNotificationHandler l)
		{
			_notificationEventListenerList.Remove(l);
		}

		public void RemoveSmartCardSessionEventsListener(ISmartCardSessionEventsListener l)
		{
			_smartCardSessionEventsListenerList.Remove(l);
		}

		public void SimulateRemoveAndReinsert()
		{
			object currentHandle = Interlocked.CompareExchange(ref _handle, null, new object());
			// Acts only on a mounted handle, not on null or the closed marker.
			if (currentHandle != null && currentHandle.GetType().Equals(typeof(CardAccessManager.Handle)))
			{
				_cardAccessManager.SimulateRemoveAndReinsert((CardAccessManager.Handle)currentHandle);
			}
		}
	}
}
