/*
 * Cycles a read-only remote console connection through a list of KVM ports, showing each one for a
 * while and reporting progress through the events inherited from ScanEventHandler. For each port,
 * CreateAndConnectRcCore builds and connects an RcCore. Its switch-completed notification starts
 * the scan timer. When that timer expires, a snapshot is taken, the connection is dropped and the
 * switch timer starts; when the switch timer expires, the scan moves to the next port and connects
 * again. Recoverable errors skip to the next port after a random short delay, while authentication
 * or protocol failures and failed connect calls abort the scan. Start, Stop, Pause and the Resume
 * variants drive the cycle from outside, and _paused makes repeated calls harmless.
 */
using System;
using System.Collections.Generic;
using Com.Jalsarix.Core;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.RcCore;
using log4net;
using Com.Jalsarix.KxGui.Preferences;
using System.Windows.Forms;
using System.Drawing;
using System.Timers;

namespace Com.Jalsarix.KxGui.Scan {
	class ScanConnector : ScanEventHandler, IDisposable {
		/// <summary>
		/// Passed to SetScaleToFit for each new core, so live video is scaled to fit 320 by 240.
		/// </summary>
		private static Size SCALE_DIMENSION = new Size(320, 240);

		/// <summary>
		/// The setter also writes through to the scan timer, so a new dwell time takes effect the
		/// next time that timer starts.
		/// </summary>
		public int ScanInterval {
			set {
                _scanInterval = value;
				_scanIntervalTimer.Interval = _scanInterval;
			}
			get {
				return _scanInterval;
			}
		}

		/// <summary>
		/// Only the field is stored here. The switch timer picks the value up when
		/// RestartSwitchIntervalTimer next sets its interval, either as the fixed delay after a
		/// scan or as the upper bound of the random delay after an error.
		/// </summary>
		public int SwitchInterval {
			set {
				_switchInterval = value;
			}
			get {
				return _switchInterval;
			}
		}

		private int _scanInterval;
		private int _switchInterval;
        private readonly DeviceConnectionParams _deviceConnectionParams;
        private readonly DevicePreferencesManager _devPrefsMgr;
		private readonly KvmPort[] _ports;
		private readonly ILog _logger;
		/// <summary>
		/// The port being shown or connected. It is null until the first connect, which then falls
		/// back to _ports[0]. Pause leaves it set, so a later Resume reconnects the same port.
		/// </summary>
		private KvmPort _currentPort;
		private readonly System.Timers.Timer _scanIntervalTimer;
		private readonly System.Timers.Timer _switchIntervalTimer;
		/// <summary>
		/// Connection to the current port, null between ports and while paused. The event handlers
		/// compare their sender against it so that late events from a core that was already cleaned
		/// up are ignored.
		/// </summary>
		private RcCore.RcCore _rccore;
		private readonly Random _switchIntervalRandomizer = new Random();
		private void Dbg(string s) {
		}

		/// <summary>
		/// Nothing connects here; the scan begins only with Start or a Resume call, because _paused
		/// starts out true.
		/// </summary>
		public ScanConnector(Control parentControl, ILog logger, DeviceConnectionParams deviceConnectionParams, DevicePreferencesManager devPrefsMgr, KvmPort[] ports, int scanInterval, int switchInterval) : base(parentControl){
			_logger = logger;
			_deviceConnectionParams = deviceConnectionParams;
            _devPrefsMgr = devPrefsMgr;
			_ports = ports;
			_scanInterval = scanInterval;
			_switchInterval = switchInterval;
			// SynchronizingObject makes Elapsed run on the parent control's thread, the same
			// thread that shows the message box and raises UI events.
			_scanIntervalTimer = new System.Timers.Timer { Interval = _scanInterval, SynchronizingObject = parentControl };
			_scanIntervalTimer.Elapsed += new ElapsedEventHandler(ScanIntervalExpired);
			_switchIntervalTimer = new System.Timers.Timer { Interval = _switchInterval, SynchronizingObject = parentControl };
			_switchIntervalTimer.Elapsed += new ElapsedEventHandler(SwitchIntervalTimerExpired);
		}

		/// <summary>
		/// Stops both timers and tears down any open connection before the timers themselves are
		/// disposed.
		/// </summary>
		public void Dispose() {
			Cleanup();
			_scanIntervalTimer.Dispose();
			_switchIntervalTimer.Dispose();
		}

		/// <summary>
		/// Matches a port either by reference or by Equals. Returns null when the port is not in
		/// the list, and ResumeAt and ResumeAfter then do nothing.
		/// </summary>
		private int? GetPortIndex(KvmPort port) {
			for (int i = 0; i < _ports.Length; i++) {
				if ((_ports[i] == port) || (_ports[i].Equals(port))) {
					return i;
				}
			}
			return null;
		}

		/// <summary>
		/// Wraps around at the end of the list: with four ports, index 3 becomes 4, which is &gt;=
		/// Length, so the result is 0.
		/// </summary>
		private int? GetNextPortIndex(KvmPort port) {
			int? curr = GetPortIndex(port);
			if (curr != null) {
				int? next = curr + 1;
				if (next.Value >= _ports.Length) {
					next = 0;
				}
				return next;
			}
			return null;
		}

		/// <summary>
		/// Returns the first port when nothing has been shown yet, and otherwise the port after the
		/// current one.
		/// </summary>
		private KvmPort GetNextPort() {
			if (_currentPort == null) {
				return _ports[0];
			} else {
				return _ports[(int)GetNextPortIndex(_currentPort)];
			}
		}

		/// <summary>
		/// Starts true, so the first Start or Resume connects; Pause and the Resume methods check
		/// it so that repeated calls have no effect.
		/// </summary>
		private bool _paused = true;
        /// <summary>
        /// Sent to the device as the scan reference property in SetParameters; it stays -1 unless
        /// Start supplied one.
        /// </summary>
        private int _scanReferralId = -1;
		public void Pause() {
			if (!_paused) {
				_paused = true;
				// Enabled is read before Stop clears it. A running scan timer means the switch
				// completed and video is live, so a snapshot is taken; otherwise the port ends
				// with null and its thumbnail keeps its previous image.
				bool scanintervaltimerrunning = _scanIntervalTimer.Enabled;
				_scanIntervalTimer.Stop();
				_switchIntervalTimer.Stop();
				if (_rccore != null) {
					if (scanintervaltimerrunning) {
						HandleDisplayVideoEnd(_currentPort, _rccore.GetSnapshot());
					} else {
						HandleDisplayVideoEnd(_currentPort, null);
					}
					CleanupRcCore();
				}
			}
		}

		/// <summary>
		/// Moves one port past the current one, wrapping at the end of the list, before resuming.
		/// </summary>
		public void ResumeAtNext() {
			if (_paused) {
				_currentPort = GetNextPort();
				Resume();
			}
		}

		public void Resume() {
			if (_paused) {
				_paused = false;
				CreateAndConnectRcCore();
			}
		}

		/// <summary>
		/// Resumes at the port that follows the given one; a port that is not in the list leaves
		/// the scanner paused.
		/// </summary>
		public void ResumeAfter(KvmPort port) {
			if (_paused) {
				int? portIndex = GetNextPortIndex(port);
				if (portIndex != null) {
					SeekPort((int)portIndex);
					Resume();
				}
			}
		}

		public void ResumeAt(KvmPort port) {
			if (_paused) {
				int? portIndex = GetPortIndex(port);
				if (portIndex != null) {
					SeekPort((int)portIndex);
					Resume();
				}
			}
		}

		/// <summary>
		/// Behaves like Pause; the current port is kept, so a later Resume picks up there.
		/// </summary>
		public void Stop() {
			Pause();
		}

		/// <summary>
		/// The id is stored before connecting because SetParameters reads it while it configures
		/// the new core.
		/// </summary>
		public void Start(int referalId) {
            _scanReferralId = referalId;
			Resume();
		}

		private void SeekPort(int index) {
			_currentPort = _ports[index];
		}

		/// <summary>
		/// The core is configured and its handlers are attached before
		/// HandleVideoComponentAvailable and the connect call, so listeners receive the component
		/// first and the connect's notifications reach the handlers.
		/// </summary>
		private void CreateAndConnectRcCore() {
			Dbg("Creating up RcCore.");
			if (_currentPort == null) {
				_currentPort = _ports[0];
			}
			Control component;

			_rccore = RcCoreFactory.LoadGraphicalReadOnlyRcCore(_logger, parentControl,out component);

			_rccore.SetScaleToFit(true, true, SCALE_DIMENSION);
			_rccore.SetInterpolation(RcCoreConstants.Interpolation.GOOD);
			SetParameters(_rccore);

			// SwitchSuccessNotification unsubscribes itself after the first switch-completed
			// notification, so only that first one starts the scan timer for this core.
			_rccore.ReceivedNotification += SwitchSuccessNotification;
			_rccore.ReceivedNotification += ReceivedNotification;
			_rccore.Connected += CoreConnected;
			_rccore.Disconnected += CoreDisconnected;
			_rccore.OsdMessageReceived += CoreOsdMessageReceived;
			_rccore.VideoStatusChanged += CoreVideoStatusChanged;
			_rccore.ResolutionChanged += CoreVideoResolutionChanged;

			HandleVideoComponentAvailable(_currentPort, component);

			try {
				Dbg("Connecting up RcCore.");
                // An EricKey takes precedence. Otherwise a per-port RDM session, looked up by the
                // port's unique id, is needed along with that port's proxy connection id.
                if (_deviceConnectionParams.EricKey != null) 
                {
                    _rccore.ConnectRcWithEricKey(_deviceConnectionParams.Host, _deviceConnectionParams.TcpPort, _deviceConnectionParams.Ssl, _currentPort.UniquePortId, _deviceConnectionParams.EricKey);
                }
                else if (_deviceConnectionParams.GetRdmSession(_currentPort.UniquePortId) != null)
                {
                    _rccore.ConnectRcWithRdmSession(_deviceConnectionParams.Host, _deviceConnectionParams.TcpPort, _deviceConnectionParams.Ssl, _currentPort.UniquePortId, _deviceConnectionParams.GetRdmSession(_currentPort.UniquePortId), _deviceConnectionParams.GetProxyConnectionId(_currentPort.UniquePortId), _deviceConnectionParams.ProxyUseSsl);
                }
                else
                {
					throw new Exception("Authentication parameters missing");
				}
			} catch (Exception ex) {
				_logger.Fatal("Exception on Connection", ex);
				MsgBox.Show(parentControl, "Error connecting to device", KxGuiResources.Scan_Window_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
				HandleDisplayVideoCommunicationError(_currentPort);
				AbortScan();
			}
		}

		/// <summary>
		/// ColorDepth is applied only together with ConnectionSpeed. Without a speed, non-default
		/// preferences switch to automatic encoding, and default ones leave the core's encoding
		/// unchanged; Smoothing is applied independently of both.
		/// </summary>
		private void SetParameters(RcCore.RcCore rccore) {
			DevicePreferences config = _devPrefsMgr.DevicePreferences;
			if (config != null) {
				if (config.ConnectionSpeed != null) {
					rccore.SetEncodingCompression(config.ConnectionSpeed.Value, true);
					if (config.ColorDepth != null) {
						rccore.SetEncodingColorDepth(config.ColorDepth.Value, true);
					}
				} else if (!config.IsDefault) {
					rccore.SetEncodingToAuto();
				}
				if (config.Smoothing != null) {
					rccore.SetSmoothing(config.Smoothing.Value);
				}
			}
			Dictionary<RcCoreConstants.ClientSessionInitProperties, string> properties = new Dictionary<RcCoreConstants.ClientSessionInitProperties, string>();
			properties[RcCoreConstants.ClientSessionInitProperties.SCAN_REFEENCE_ID] = _scanReferralId.ToString();
			rccore.SetClientSessionInitProperties(properties);
		}

		/// <summary>
		/// Used when the connect call itself fails; the overload below handles failures that the
		/// device reports as notifications.
		/// </summary>
		private void AbortScan() {
			Cleanup();
			HandleScanAbortedOnConnectError();
		}

		private void AbortScan(NotificationEvent evt) {
			Cleanup();
			HandleScanAborted(evt);
		}

		private void Cleanup() {
			_scanIntervalTimer.Stop();
			_switchIntervalTimer.Stop();
			CleanupRcCore();
		}

		/// <summary>
		/// The null check lets Pause, Cleanup and the error paths call this more than once without
		/// effect.
		/// </summary>
		private void CleanupRcCore() {
			Dbg("Cleaning up RcCore.");
			if (_rccore != null) {
				_rccore.Disconnect(true);
				_rccore.Dispose();
				_rccore = null;
			}
		}

		/// <summary>
		/// The dwell time on this port is over: its last frame is captured, the connection is
		/// dropped, and the scan waits the full switch interval before the next port.
		/// </summary>
		private void ScanIntervalExpired(object sender, EventArgs e) {
			Dbg("Scan timer expired.");
			_scanIntervalTimer.Stop();
			if (_rccore != null) {
				HandleDisplayVideoEnd(_currentPort, _rccore.GetSnapshot());
				CleanupRcCore();
			}
            RestartSwitchIntervalTimer(_switchInterval);
		}

		/// <summary>
		/// Connects to the next port, wrapping at the end of the list; the next dwell period starts
		/// when that core reports that the switch completed.
		/// </summary>
		private void SwitchIntervalTimerExpired(object sender, EventArgs e) {
			Dbg("Switch timer expired.");
			_switchIntervalTimer.Stop();
			_currentPort = GetNextPort();
			CreateAndConnectRcCore();
		}

		/// <summary>
		/// The interval is set on every restart, so callers can pass either the fixed switch
		/// interval or a random one.
		/// </summary>
		private void RestartSwitchIntervalTimer(int interval) {
			Dbg("Restarting switch timer with interval "+interval);
			_switchIntervalTimer.Stop();
			_switchIntervalTimer.Interval = interval;
			_switchIntervalTimer.Start();
		}

		private void SwitchSuccessNotification(object sender, NotificationEvent evt) {
			if (sender == _rccore) {
				// The scan timer starts only here, so dwell time is measured from when the port's
				// video is up, not from the connect call.
				if (evt.ErrorCode == ErrorCodes.PP_INFO_RFB_SWITCH_COMPLETED) {
					Dbg("RFB Switch completed, starting disconnect timer with timeout of " + _scanIntervalTimer.Interval);
					HandleDisplayVideoStart(_currentPort, false);
					_scanIntervalTimer.Start();
					_rccore.ReceivedNotification -= SwitchSuccessNotification;
				}
			} else {
				Dbg("Got notification from wrong RcCore!");
			}
		}

		private void ReceivedNotification(object sender, NotificationEvent evt) {
			if (sender == _rccore) {
				Dbg("Notification received: " + evt);
				// The first group skips only this port. The delay is Next(n) + 1, which lies
				// between 1 and n: with a switch interval of 3000 it is 1 to 3000 ms, and the +1
				// keeps the interval above zero, which System.Timers.Timer requires. Error codes
				// that appear in neither group are ignored.
				switch (evt.ErrorCode) {
					case ErrorCodes.PP_ERR_RFB_NO_PERM:
					case ErrorCodes.PP_ERR_RFB_EXCL_ACCESS:
					case ErrorCodes.PP_ERR_RFB_KVM_PORT_DENIED:
					case ErrorCodes.PP_ERR_RFB_TOO_MANY_CLIENTS:
					case ErrorCodes.PP_ERR_RFB_PORT_CONNECT_FAILED:
					case ErrorCodes.PP_ERR_RFB_ALL_LINKS_BUSY:
					case ErrorCodes.PP_ERR_RFB_SWITCHING_VM_SHARE_DENIED:
					case ErrorCodes.PP_ERR_RFB_SWITCH_AUDIO_SHARE_DENIED:
					case ErrorCodes.PP_ERR_RFB_REMOTE_ACCESS_DENIED:
					case ErrorCodes.PP_ERR_RFB_UNEXPECTED:
					case ErrorCodes.PP_ERR_RFB_INTERNAL_ERROR:

						_logger.Info("Nofication received, continuing scan : " + evt.ErrorCode);
						HandleDisplayVideoError(_currentPort, evt.ErrorCode);
						CleanupRcCore();
						_scanIntervalTimer.Stop();
						RestartSwitchIntervalTimer(_switchIntervalRandomizer.Next(_switchInterval) + 1);
						break;


					// Credential, protocol, SSL and disconnect notifications stop the timers, drop
					// the core and raise ScanAborted with the notification.
					case ErrorCodes.PP_ERR_RFB_AUTH_FAILED:
					case ErrorCodes.PP_ERR_RFB_BAD_PROTO_VER:
					case ErrorCodes.PP_ERR_RFB_PROTO_ERROR:
					case ErrorCodes.PP_ERR_RFB_NO_SSL_CONN:
					case ErrorCodes.PP_INFO_RFB_DISCONNECT_CONN:
						_logger.Info("Nofication received, aborting scan : " + evt.ErrorCode);
						AbortScan(evt);
						break;
				}
			} else {
				Dbg("Got notification from wrong RcCore!");
			}
		}

		private void CoreConnected(object sender) {
			Dbg("RcCore connected!");
		}

		/// <summary>
		/// Only a disconnect of the current core that was not made locally counts as a
		/// communication error, and it is handled like the recoverable notifications. After
		/// CleanupRcCore sets _rccore to null, later events no longer match, and the else branch
		/// stays quiet.
		/// </summary>
		private void CoreDisconnected(object sender, bool disconnectedlocally, Exception e) {
			if ((_rccore == sender) && (!disconnectedlocally)) {
				_logger.Info("communication error, continuing scan", e);
				HandleDisplayVideoCommunicationError(_currentPort);
				CleanupRcCore();
				_scanIntervalTimer.Stop();
				RestartSwitchIntervalTimer(_switchIntervalRandomizer.Next(_switchInterval) + 1);
			} else {
				if (_rccore != null) {
					Dbg("Got disconnected from wrong RcCore!");
				}
			}
		}

		/// <summary>
		/// The RcCore events carry no port, so this handler and the two below attach _currentPort
		/// before forwarding the event.
		/// </summary>
		private void CoreOsdMessageReceived(object sender, string osdmessage, bool osdblank) {
			if (_rccore == sender) {
				Dbg("OSD message received: " + osdmessage);
				HandleOsdMessageReceived(_currentPort, osdmessage);
			} else {
				Dbg("Got OSD message from wrong RcCore!");
			}
		}

		private void CoreVideoStatusChanged(object sender, RcCoreConstants.VideoStatus status) {
			if (_rccore == sender) {
				Dbg("Video status changed to " + status);
				HandleVideoStatusChanged(_currentPort, status);
			} else {
				Dbg("Got video status change from wrong RcCore!");
			}
		}

		private void CoreVideoResolutionChanged(object sender, Size resolution) {
			if (_rccore == sender) {
				Dbg("Resolution changed to " + resolution);
				HandleVideoResolutionChanged(_currentPort, resolution);
			} else {
				Dbg("Got resolution change from wrong RcCore!");
			}
		}
	}
}
