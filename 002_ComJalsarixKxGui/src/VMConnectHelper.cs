/*
 * Connects one local drive to the device as virtual media through a VmCore instance, then reports
 * the outcome both to the user and to subscribers. The constructor loads the VmCore and subscribes
 * to its Connected, Disconnected and ReceivedNotification events. The connect itself runs only
 * when a caller invokes the delegate from GetConnectDelegate, which logs in either with an EricKey
 * or with an RDM session and proxy id. The event handlers move _state from INIT to CONNECTED or
 * DISCONNECTED, close any pending dialog, show a message box and then raise VMConnected or
 * VMDisconnected. Dispose closes dialogs, detaches the handlers, disconnects without a message and
 * raises VMConnectHelperDisposed.
 */
using log4net;
using System;
using System.Windows.Forms;
using Com.Jalsarix.Core;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.VmCore;

namespace Com.Jalsarix.KxGui {
    class VMConnectHelper : VMHelper.IVMConnectHelper, IDisposable {
        #region Fields
        private static readonly ILog Logger = LogManager.GetLogger(typeof(VMConnectHelper));
        private readonly int _msIndex;
        private readonly KvmPort _kvmPort;
        private readonly uint _rfbSessionId;
        private readonly DeviceConnectionParams _deviceConnectionParams;
        private readonly VMHelper.VMType _type;
        private readonly VmCore.VmCore _vmCore;
        /// <summary>
        /// Set by ConnectDrive before the connect call; the Connected handler dereferences it, so a
        /// connect must go through ConnectDrive first.
        /// </summary>
        private RedirectableObject _redirectable;
        /// <summary>
        /// Assigned from outside. CleanupDialogs closes it once and then nulls it, so later
        /// handlers skip it.
        /// </summary>
        private VMHelper.IDialogClose _dialog;
        /// <summary>
        /// Set by Dispose(bool) on both the dispose and the finalizer path; the handlers check it
        /// before raising events.
        /// </summary>
        private bool _disposed;
        private readonly Control _parentControl;
        /// <summary>
        /// Disconnect acts only in CONNECTED, and the handlers ignore further events once the state
        /// is DISCONNECTED, so each disconnect is reported once.
        /// </summary>
        private VMHelper.State _state = VMHelper.State.INIT;
        #endregion

        #region Constructors
        public VMConnectHelper(Control parenControl, int msIndex, KvmPort kvmPort, uint rfbSessionId, DeviceConnectionParams deviceConnectionParams, VMHelper.VMType type) {
            _msIndex = msIndex;
            _kvmPort = kvmPort;
            _rfbSessionId = rfbSessionId;
            _deviceConnectionParams = deviceConnectionParams;
            _type = type;
            _parentControl = parenControl;

            // One VmCore per helper, bound to the media slot _msIndex. The handlers are attached
            // here, before any connect delegate runs, so they see the events of that connect.
            _vmCore = VmCoreFactory.LoadVmCore(VMHelper.VMLogger, parenControl, _msIndex);
            VMCore.Connected += VMCore_Connected;
            VMCore.Disconnected += VMCore_Disconnected;
            VMCore.ReceivedNotification += VMCore_ReceivedNotification;
        }
        #endregion

        #region Properties
        private VmCore.VmCore VMCore {
            get { return _vmCore; }
        }

        public RedirectableObject Redirectable {
            get { return _redirectable; }
        }

        public VMHelper.IDialogClose Dialog {
            set { _dialog = value; }
        }
        #endregion - Properties

        #region Methods
        /// <summary>
        /// Called by Dispose and by VMProxyConnectHelper before it replaces this helper, so a
        /// helper that is no longer used stops reacting to VmCore events.
        /// </summary>
        public void UnregisterListeners() {
            VMCore.Connected -= VMCore_Connected;
            VMCore.Disconnected -= VMCore_Disconnected;
            VMCore.ReceivedNotification -= VMCore_ReceivedNotification;
        }

        /// <summary>
        /// Callers receive this as an untyped Delegate from GetConnectDelegate and must invoke it
        /// with exactly these two arguments.
        /// </summary>
        internal delegate void AsynConnectDrive(RedirectableObject selctedDrive, bool writeEnabled);

        /// <summary>
        /// Stores the drive first so the Connected handler and the log lines can read it. The write
        /// flag is passed negated into the VmCore call, and both variants use FAIL_SOCKET.
        /// </summary>
        private void ConnectDrive(RedirectableObject selectedDrive, bool writeEnabled) {
            _redirectable = selectedDrive;
            // An EricKey selects key-based login. Otherwise the RDM session and the proxy
            // connection id are looked up by the port's UniquePortId.
            if (_deviceConnectionParams.EricKey != null) {
                VMCore.ConnectVmWithEricKey(_deviceConnectionParams.Host, _deviceConnectionParams.TcpPort,
                    _deviceConnectionParams.Ssl, _rfbSessionId, Redirectable, !writeEnabled,
                    VmCoreConstants.FailBehavior.FAIL_SOCKET, _deviceConnectionParams.EricKey);
            } else {
                VMCore.ConnectVmWithRdmSession(_deviceConnectionParams.Host, _deviceConnectionParams.TcpPort,
                    _deviceConnectionParams.Ssl, _rfbSessionId, Redirectable, !writeEnabled,
                    VmCoreConstants.FailBehavior.FAIL_SOCKET, _deviceConnectionParams.GetRdmSession(_kvmPort.UniquePortId),
                    _deviceConnectionParams.GetProxyConnectionIdVM(_kvmPort.UniquePortId),
                    _deviceConnectionParams.ProxyUseSsl);
            }
        }

        private void VMCore_Connected(object sender) {
            _state = VMHelper.State.CONNECTED;
            CleanupDialogs();

            string message = KxGuiResources.VMSucessful_Connect_Message;
            // Partition, removable and CD-ROM drives get the long success text appended after a
            // newline; other drive types show only the short message.
            VmCoreConstants.DriveType driveType = _redirectable.GetDriveType();
            if (driveType == VmCoreConstants.DriveType.HARD_DISK_PARTITION
                || driveType == VmCoreConstants.DriveType.REMOVABLE
                || driveType == VmCoreConstants.DriveType.CDROM
                || driveType == VmCoreConstants.DriveType.CDROM) {
                message += "\n" + KxGuiResources.VMSucessful_Connect_Message_Long;
            }
            MsgBox.Show(_parentControl, message, KxGuiResources.VMSucessful_Connect_Title,
                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

            // Checked again after the message box, so a helper disposed by then raises nothing.
            if (!_disposed && VMConnected != null) {
                VMConnected(Redirectable);
            }
        }

        /// <summary>
        /// Reacts only to disconnects the device caused (disconnectedLocally false), only once, and
        /// not after dispose. Local disconnects are reported by Disconnect(bool) instead.
        /// </summary>
        private void VMCore_Disconnected(object sender, bool disconnectedLocally, Exception e) {
            // disconnect caused by the device - for example VM access was disabled during active session
            if (!_disposed && !_state.Equals(VMHelper.State.DISCONNECTED) && !disconnectedLocally) {
                _state = VMHelper.State.DISCONNECTED;
                Logger.Warn("Virtual Media Connection for: " + Redirectable.GetShortName() + " for index: " + _msIndex + " disconnected by the device", e);
                CleanupDialogs();
                MsgBox.Show(_parentControl, KxGuiResources.VMAbruptDisconnect_Message,
                    KxGuiResources.VMAbruptDisconnect_Title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                if (!_disposed) {
                    FireVMDisconnected();
                }
            }
        }

        private void VMCore_ReceivedNotification(object sender, NotificationEvent evt) {
            Logger.Info("Received Notification : " + evt);
            // Once disconnected, later notifications are only logged. A quit or error notification
            // marks the connection disconnected and raises VMDisconnected after the popup; any
            // other notification is shown and keeps the state.
            if (!_disposed && !_state.Equals(VMHelper.State.DISCONNECTED)) {
                if (evt.IsQuit() || evt.IsError()) {
                    _state = VMHelper.State.DISCONNECTED;
                }
                CleanupDialogs();
                NotificationPopup.ShowNotificationEvent(_parentControl, evt, _kvmPort.PortName);
                if (_state.Equals(VMHelper.State.DISCONNECTED)) {
                    FireVMDisconnected();
                }
            }
        }

        public void Disconnect() {
            Disconnect(true);
        }

        /// <summary>
        /// The state is set to DISCONNECTED before the VmCore call, so a Disconnected event raised
        /// during that call is ignored by VMCore_Disconnected and the event fires only here.
        /// Dispose passes false to skip the message box.
        /// </summary>
        private void Disconnect(bool displayMessage) {
            if (_state == VMHelper.State.CONNECTED) {
                // Disconnect virtual drive.
                _state = VMHelper.State.DISCONNECTED;
                _vmCore.Disconnect();
                _vmCore.Dispose();

                if (displayMessage) {
                    MsgBox.Show(_parentControl, KxGuiResources.VMLocalDisconnect_Success_Message,
                        KxGuiResources.VMDisconnect_Success_Title, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }                
                FireVMDisconnected();
            }
        }

        /// <summary>
        /// Passes this helper's VMType, so a listener can tell a local-drive connection from a
        /// CD/ISO connection.
        /// </summary>
        private void FireVMDisconnected() {
            if (VMDisconnected != null) {
                VMDisconnected(_type);
            }
        }
        #endregion

        #region Events
        public event VMHelper.VMConnectHelperConnectNotification VMConnected;
        public event VMHelper.VMConnectHelperDisconnectNotification VMDisconnected;
        public event VMHelper.VMConnectHelperDisconnectNotification VMConnectHelperDisposed;
        #endregion Events

        #region Dispose Implementation
        /// <summary>
        /// The order matters. Dialogs close first, then the handlers detach so the following silent
        /// Disconnect produces no handler messages, and then the dispose event fires. The finalizer
        /// path only sets _disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!_disposed) {
                if (disposing) {
                    CleanupDialogs();
                    UnregisterListeners();
                    Disconnect(false);
                    if (VMConnectHelperDisposed != null) {
                        VMConnectHelperDisposed(_type);
                    }
                }
            }
            _disposed = true;
        }

        /// <summary>
        /// Closes the dialogs at once and clears the field so repeated calls do nothing. Dispose is
        /// posted with BeginInvoke to run later on the parent control's thread rather than inside
        /// the current handler.
        /// </summary>
        private void CleanupDialogs() {
            if (_dialog != null) {
                _dialog.CloseDialogs();
                var tempDialog = _dialog;
                _dialog = null;
                MethodInvoker d = tempDialog.Dispose;
                _parentControl.BeginInvoke(d);
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~VMConnectHelper() {
            Dispose(false);
        }
        #endregion Dispose Implementation

        /// <summary>
        /// The returned delegate wraps ConnectDrive; invoking it starts the connect.
        /// </summary>
        public Delegate GetConnectDelegate() {
            return new AsynConnectDrive(ConnectDrive);
        }

        internal delegate void ConnectCleanup(Exception exception);
    }
}
