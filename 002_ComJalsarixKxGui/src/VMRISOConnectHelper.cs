/*
 * Mounts a remote ISO image on the device through RcCore and reports the outcome in the UI. A
 * caller takes the delegate from GetConnectDelegate and invokes it; ConnectRISO records the image
 * as Redirectable and sends a CONNECT request, and RcCore answers later through
 * RemoteIsoMountFinished, where success sets the state to CONNECTED, closes the dialogs and raises
 * VMConnected. Device-side drive disconnect notifications and successful unmount replies raise
 * VMDisconnected. Dispose closes the dialogs, detaches from RcCore, sends a DISCONNECT if the
 * mount succeeded and raises VMConnectHelperDisposed.
 */
using log4net;
using System;
using System.Windows.Forms;
using Com.Jalsarix.Core;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.VmCore;

namespace Com.Jalsarix.KxGui {
    internal class VMRISOConnectHelper : VMHelper.IVMConnectHelper, IDisposable {
        #region Fields
        private static readonly ILog Logger = LogManager.GetLogger(typeof(VMRISOConnectHelper));
        private readonly Control _parentControl;
        private readonly int _msIndex;
        private readonly RcCore.RcCore _rcCore;
        private readonly KvmPort _kvmPort;
        private bool _disposed;
        /// <summary>
        /// Set by the owner through Dialog and cleared by CleanupDialogs, so the dialogs are closed
        /// and disposed at most once.
        /// </summary>
        private VMHelper.IDialogClose _dialog;
        private RedirectableObject _redirectable;
        /// <summary>
        /// The CONNECT request, kept so Disconnect can build the matching unmount from it; null
        /// until ConnectRISO runs.
        /// </summary>
        private VMMountRequestResponse _vmReqRes;
        /// <summary>
        /// Becomes CONNECTED only on a successful CONNECT reply and DISCONNECTED only in
        /// Disconnect, which sends an unmount only in the CONNECTED state.
        /// </summary>
        private VMHelper.State _state = VMHelper.State.INIT;
        #endregion

        #region Constructors
        public VMRISOConnectHelper(Control parentControl, int msIndex, RcCore.RcCore rcCore,
            KvmPort kvmPort) {
            _parentControl = parentControl;
            _msIndex = msIndex;
            _rcCore = rcCore;
            _kvmPort = kvmPort;
            // These handlers stay attached, and RcCore keeps this helper reachable, until
            // UnregisterListeners runs, which Dispose does.
            _rcCore.RemoteIsoMountFinished += RcCoreRemoteIsoMountFinished;
            _rcCore.ReceivedNotification += RcCoreReceivedNotification;
        }
        #endregion

        #region Properties
        public VMHelper.IDialogClose Dialog {
            set { _dialog = value; }
        }

        public RedirectableObject Redirectable {
            get { return _redirectable; }
        }
        #endregion - Properties

        #region Methods
        /// <summary>
        /// This method starts connection of the d_remote_iso_image
        /// and sends RISO mount/read request to the device.
        /// </summary>
        /// <param name="host">host address</param>
        /// <param name="userName">user name</param>
        /// <param name="password">password</param>
        /// <param name="image">virtual image path</param>
        private void ConnectRISO(string host, string image, string userName, string password) {
            // Redirectable is set before the request goes out, so it is ready when the VMConnected
            // handler receives it.
            _redirectable = RedirectableObject.GetRemoteIsoImageFile(image, VMHelper.VMLogger);
            _vmReqRes = new VMMountRequestResponse(VMMountRequestResponse.Options.CONNECT, _msIndex, userName, password, host, image);
            // No result comes back here; the device's answer arrives through
            // RcCoreRemoteIsoMountFinished.
            _rcCore.MountOrUnmountRemoteIso(_vmReqRes);
        }

        /// <summary>
        /// Signature of the delegate handed out by GetConnectDelegate, in ConnectRISO's parameter
        /// order.
        /// </summary>
        internal delegate void AsynConnectRISO(string host, string image, string userName, string password);

        /// <summary>
        /// Handles replies to both mount and unmount requests; once disposed, every reply is
        /// ignored.
        /// </summary>
        private void RcCoreRemoteIsoMountFinished(object sender, VMMountRequestResponse mount) {
            if (!_disposed) {
                NotificationEvent evt = mount.NotificationEvent;
                // On an error only the progress dialog is disposed and the notification shown;
                // other dialogs and the state stay as they were.
                if (evt.IsError()) {
                    // No dialog is left after a successful mount, when an unmount is refused.
                    if (_dialog != null) {
                        _dialog.DisposeProgressDialog();
                    }
                    NotificationPopup.ShowNotificationEvent(_parentControl, evt, _kvmPort.PortName);
                } else if (evt.IsInfo()) {
                    //OnSuccess
                    if (mount.Option == VMMountRequestResponse.Options.CONNECT) {
                        _state = VMHelper.State.CONNECTED;
                        CleanupDialogs();
                        MsgBox.Show(_parentControl, KxGuiResources.VMSucessful_Connect_Message, KxGuiResources.VMSucessful_Connect_Title,
                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        // Checked again after the message box returns, since Dispose may have run
                        // in the meantime; then VMConnected is not raised.
                        if (!_disposed && VMConnected != null) {
                            VMConnected(Redirectable);
                        }
                    } else if (mount.Option == VMMountRequestResponse.Options.DISCONNECT) {
                        MsgBox.Show(_parentControl, KxGuiResources.VMLocalDisconnect_Success_Message,
                            KxGuiResources.VMDisconnect_Success_Title, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        if (!_disposed) {
                            FireVMDisconnected();
                        }
                    }
                }
            }
        }

        private void RcCoreReceivedNotification(object sender, NotificationEvent e) {
            if (!_disposed) {
                var errorCode = e.ErrorCode;
                // disconnect caused by the device - for example VM access was disabled during active session
                if (errorCode >= ErrorCodes.PP_INFO_RFB_VM_DRIVE_1_DISCONNECTED && errorCode <= ErrorCodes.PP_INFO_RFB_VM_DRIVE_4_DISCONNECTED) {
                    Logger.Warn("Virtual Media Connection for: " + Redirectable.GetShortName() + " for index: " + _msIndex + " disconnected by the device");
                    CleanupDialogs();
                    MsgBox.Show(_parentControl, KxGuiResources.VMAbruptDisconnect_Message,
                        KxGuiResources.VMAbruptDisconnect_Title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    if (!_disposed) {
                        FireVMDisconnected();
                    }
                }
            }
        }
        /// <summary>
        /// Always reports CD_ISO as the media type.
        /// </summary>
        private void FireVMDisconnected() {
            if (VMDisconnected != null) {
                VMDisconnected(VMHelper.VMType.CD_ISO);
            }
        }
        #endregion - Methods

        #region Events
        public event VMHelper.VMConnectHelperConnectNotification VMConnected;
        public event VMHelper.VMConnectHelperDisconnectNotification VMDisconnected;
        public event VMHelper.VMConnectHelperDisconnectNotification VMConnectHelperDisposed;
        #endregion Events

        #region Dispose Implementation
        /// <summary>
        /// From the finalizer (disposing false) only the flag is set. Listeners are removed before
        /// Disconnect, so the reply to its unmount request shows no message box and raises no
        /// VMDisconnected.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!_disposed) {
                if (disposing) {
                    CleanupDialogs();
                    UnregisterListeners();
                    Disconnect();
                    if (VMConnectHelperDisposed != null) {
                        VMConnectHelperDisposed(VMHelper.VMType.CD_ISO);
                    }
                }
            }
            // Set on both paths, so a second Dispose does nothing and late RcCore events are
            // ignored.
            _disposed = true;
        }
        #endregion Dispose Implementation

        public void UnregisterListeners() {
            _rcCore.RemoteIsoMountFinished -= RcCoreRemoteIsoMountFinished;
            _rcCore.ReceivedNotification -= RcCoreReceivedNotification;
        }

        /// <summary>
        /// Does nothing unless CONNECTED; a failed send is logged and the state still becomes
        /// DISCONNECTED, so at most one unmount is sent per mount.
        /// </summary>
        public void Disconnect() {
            if (_state == VMHelper.State.CONNECTED) {
                // Built from the stored connect request, changing only the option to DISCONNECT.
                var disReqRes = new VMMountRequestResponse(_vmReqRes);
                disReqRes.Option = VMMountRequestResponse.Options.DISCONNECT;
                try {
                    _rcCore.MountOrUnmountRemoteIso(disReqRes);
                } catch (Exception ex) {
                    Logger.Fatal("Exception occured when disconnecting Remote ISO image", ex);
                }
                _state = VMHelper.State.DISCONNECTED;
            }
        }

        // Dispose pattern in C#
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~VMRISOConnectHelper() {
            Dispose(false);
        }

        /// <summary>
        /// The caller invokes the result with (host, image, userName, password) to start a mount.
        /// </summary>
        public Delegate GetConnectDelegate() {
            return new AsynConnectRISO(ConnectRISO);
        }

        /// <summary>
        /// The reference is cleared before disposal so repeated calls do nothing; Dispose is queued
        /// with BeginInvoke onto the thread owning the parent control instead of running inside the
        /// current handler.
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
    }
}
