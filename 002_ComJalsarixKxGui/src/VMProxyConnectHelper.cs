/*
 * Acts in place of a virtual-media connect helper whose protocol is not yet known. It keeps the
 * construction arguments and, on each ResetIVMConnectHelper, builds a VMConnectHelper for MSP or a
 * VMRISOConnectHelper for RFB and forwards every later call to it. Before the first reset,
 * Redirectable and GetConnectDelegate return null, UnregisterListeners and Disconnect do nothing,
 * and Dispose raises the dispose event itself.
 */
using System;
using System.Windows.Forms;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.VmCore;

namespace Com.Jalsarix.KxGui {
    class VMProxyConnectHelper : VMHelper.IVMProxyConnectHelper {
        private readonly Control _parenControl;
        private readonly int _msIndex;
        private readonly KvmPort _kvmPort;
        private readonly uint _rfbSessionId;
        private readonly DeviceConnectionParams _deviceConnectionParams;
        private readonly VMHelper.VMType _type;
        private readonly RcCore.RcCore _rcCore;
        /// <summary>
        /// Null until the first ResetIVMConnectHelper.
        /// </summary>
        private VMHelper.IVMConnectHelper _ivmConnectHelper = null;

        public event VMHelper.VMConnectHelperConnectNotification VMConnected;
        public event VMHelper.VMConnectHelperDisconnectNotification VMDisconnected;
        public event VMHelper.VMConnectHelperDisconnectNotification VMConnectHelperDisposed;

        public VMProxyConnectHelper(Control parenControl, int msIndex, KvmPort kvmPort,
                uint rfbSessionId, DeviceConnectionParams deviceConnectionParams,
                VMHelper.VMType type, RcCore.RcCore rcCore) {
            _parenControl = parenControl;
            _msIndex = msIndex;
            _kvmPort = kvmPort;
            _rfbSessionId = rfbSessionId;
            _deviceConnectionParams = deviceConnectionParams;
            _type = type;
            _rcCore = rcCore;
        }

        public void UnregisterListeners() {
            if (_ivmConnectHelper != null) {
                _ivmConnectHelper.UnregisterListeners();
            }
        }

        public void Disconnect() {
            if (_ivmConnectHelper != null) {
                _ivmConnectHelper.Disconnect();
            }            
        }

        /// <summary>
        /// Passed to the inner helper only at reset; setting it afterwards does not reach the
        /// current inner helper.
        /// </summary>
        public VMHelper.IDialogClose Dialog { get; set; }

        public RedirectableObject Redirectable {
            get {
                if (_ivmConnectHelper != null) {
                    return _ivmConnectHelper.Redirectable;
                }
                return null;
            }
        }

        /// <summary>
        /// With an inner helper, that helper raises VMConnectHelperDisposed through the
        /// subscriptions copied at reset. Without one, the event is raised here, always with
        /// CD_ISO.
        /// </summary>
        public void Dispose() {
            if (_ivmConnectHelper != null) {
                _ivmConnectHelper.Dispose();
            } else { 
               // intermediate dispose event
               if (VMConnectHelperDisposed != null) {
                        VMConnectHelperDisposed(VMHelper.VMType.CD_ISO);
                }
            }
        }

        /// <summary>
        /// Null before a reset, so callers must reset before connecting.
        /// </summary>
        public Delegate GetConnectDelegate() {
            return _ivmConnectHelper == null ? null : _ivmConnectHelper.GetConnectDelegate();
        }

        /// <summary>
        /// The previous inner helper only loses its core event handlers; it is not disposed.
        /// </summary>
        public void ResetIVMConnectHelper(VMHelper.ProtoType protoType) {
            if (_ivmConnectHelper != null) {
                _ivmConnectHelper.UnregisterListeners();
            }
            switch (protoType) {
                case VMHelper.ProtoType.MSP:
                    _ivmConnectHelper = new VMConnectHelper(_parenControl, _msIndex, _kvmPort, _rfbSessionId, _deviceConnectionParams, _type);
                    break;
                case VMHelper.ProtoType.RFB:
                    _ivmConnectHelper = new VMRISOConnectHelper(_parenControl, _msIndex, _rcCore, _kvmPort);
                    break;
            }
            _ivmConnectHelper.Dialog = Dialog;
            // These add the current subscriber lists of this object's events, so handlers
            // subscribed here after the reset do not reach the inner helper until the next reset.
            _ivmConnectHelper.VMConnected += VMConnected;
            _ivmConnectHelper.VMDisconnected += VMDisconnected;
            _ivmConnectHelper.VMConnectHelperDisposed += VMConnectHelperDisposed;
        }
    }
}
