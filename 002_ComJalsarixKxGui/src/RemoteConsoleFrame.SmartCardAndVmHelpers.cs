/*
 * Tears down the remote console window, decides whether the smart-card menu is enabled and what
 * its tooltip says, runs the smart-card reader session, saves video snapshots, and copies menu
 * state onto toolbar buttons. Dispose releases the helpers, disconnects the KVM session and
 * removes the frame's handlers from RcApiCore and the preferences manager before base disposal.
 * AdditionalVmHelper holds shared state: switch completion, the KVM port, which VM drive kinds are
 * connected and the user count. Whenever one of these changes it calls the subclass's
 * EvaluateEnabled, and SmartCardHelper then raises ToolTipChanged with the tooltip it chose.
 * SelectCardReaderAction builds one SmartCardBean per session and tracks Connected from the bean's
 * property changes, and each change refreshes the audio helper and the VM menu.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.IO;

using System.Windows.Forms;

using log4net;

using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.KxGui.Helpers;

using Com.Jalsarix.Core;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.SmartCard;

namespace Com.Jalsarix.KxGui
{
	public partial class RemoteConsoleFrame : Form, IHelpWindowOwner
	{
		#region Private Variables

		/// <summary>
		/// Declared with the frame's type, so the nested helper classes also log under the
		/// RemoteConsoleFrame logger name.
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger(typeof(RemoteConsoleFrame));

		#endregion

		/// <summary>
		/// A second call returns at once. The icon handle is destroyed on both the disposing and
		/// the finalizer path, but the managed teardown below runs only when disposing is true.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (IsDisposed)
				return;

			// Any failure while destroying the icon handle is swallowed, so the rest of disposal
			// still runs.
			try
			{
				UIUtils.DestroyIcon(Icon.Handle);
			}
			catch
			{
			}

			if (disposing)
			{
				if (!IsDisposed)
				{
					// The hotkey-text handler is removed from SingleMouseCursorHandler before the
					// menubar handler is disposed, so that event no longer calls into the disposed
					// object.
					if (_fullScreenMenubarHandler != null)
					{
						if (SingleMouseCursorHandler != null)
							SingleMouseCursorHandler -= _fullScreenMenubarHandler.SetHotKeyTextVisible;

						_fullScreenMenubarHandler.Dispose();
					}

					// Quits the smart-card session and disposes the reader dialog before the
					// helpers that track VM and audio state are disposed.
					_selectCardReaderAction.DisconnectSmartCard();
					_smartCardHelper.Dispose();
					_audioHelper.Dispose();
                    // The VM helpers exist only after a local drive or CD/ISO connection was set
                    // up, so each is disposed only when present.
                    if (_vmLocalConnectHelper != null)
                        DisposeVMLocalConnectHelper();
                    if (_vmCDISOConnectHelper != null)
                        DisposeVMCDISOConnectHelper();

					#region Disconnect the kvm session to the device and unregister from all events

					// The session is disconnected while the handlers below are still attached, so
					// events raised synchronously by the disconnect can still reach this frame.
					RcApiCore.Disconnect(true);

					RcApiCore.VideoAutoAdjustSupportChanged -= VideoAutoAdjustSupportChanged;
					RcApiCore.VideoRefreshSupportChanged -= VideoRefreshSupportChanged;
					RcApiCore.ColorCalibrationSupportChanged -= ColorCalibrationSupportChanged;

					RcApiCore.MouseModeChanged -= MouseModeChanged;
					RcApiCore.MouseModeChangeSupportChanged -= MouseModeChangeSupportChanged;
					RcApiCore.MouseSyncSupportChanged -= MouseSyncSupportChanged;
					RcApiCore.SunKeyboardSupported -= SunKeyboardSupported;
					RcApiCore.SingleCursorModeChanged -= SingleCursorModeChanged;

					RcApiCore.SingleCursorModeSupportChanged -= SingleCursorModeSupportChanged;
					RcApiCore.SupportedMouseModesChanged -= SupportedMouseModesChanged;

					RcApiCore.UsbProfileListChanged -= UsbProfileListChanged;

					RcApiCore.ReceivedNotification -= RcApiCore_ReceivedNotification;
					// ReceivedNotification carries two separate handlers, and each must be removed
					// on its own.
					RcApiCore.ReceivedNotification -= RcApiCore_OneTimeSwitchCompletedNotification;
					RcApiCore.Disconnected -= RcApiCore_Disconnected;
					RcApiCore.HotkeyDetected -= RcApiCore_HotkeyDetected;

					RcApiCore.VideoSettingsUpdated -= RcApiCore_VideoSettingsUpdated;
					RcApiCore.ServerSessionIdChanged -= RcApiCore_ServerSessionIdChanged;
					RcApiCore.RemoteIsoListChanged -= RcApiCore_RemoteIsoListChanged;
					RcApiCore.PortListChanged -= RcApiCore_PortListChanged;
					RcApiCore.Connected -= RcApiCore_Connected;
					RcApiCore.LicenseFeatureSupportChanged -= RcApiCore_LicenseChanged;
					RcApiCore.VirtualMediaConfigChanged -= RcApiCore_VirtualMediaConfigChanged;

					RcApiCore.PowerControlEnabledChanged -= RcApiCore_PowerControlEnabledChanged;

                    RcApiCore.RawVideoSnapshotSupportedChanged -= RcApiCore_RawVideoSnapshotSupportedChanged;
                    RcApiCore.CimLanguageOptionsSupportedChanged -= RcApiCore_CimLanguageOptionsSupportedChanged;

                    RcApiCore.SmartCardSupportedChanged -= RcApiCore_SmartCardSupportedChanged;
                    RcApiCore.TerminalBlockSupportedChanged -= RcApiCore_TerminalBlockSupportedChanged;

                    RcApiCore.HideClientMenuEnforcedChanged -= RcApiCore_HideClientMenuEnforcedChanged;

					RcApiCore.ResolutionChanged -= RcApiCore_ResolutionChanged;
					RcApiCore.EricSessionIdChanged -= RcApiCore_EricSessionIdChanged;
					#endregion

					#region Unregister from ApplicationPreferences events

					// Removing these handlers means the preferences manager no longer holds
					// delegates pointing at this form.
					_applicationPreferencesManager.FullScreenOptionEvent -= FullScreenOptionEvent;
					_applicationPreferencesManager.SingleMouseOptionEvent -= SingleMouseOptionEvent;
					_applicationPreferencesManager.ScalingOptionEvent -= ScalingOptionEvent;
					_applicationPreferencesManager.ConnectionExitOptionEvent -= ConnectionExitOptionEvent;

					#endregion

					#region Audio dispose

					// The settings action is disposed first, then audio is disconnected with false
					// passed in, and only then is the connect action disposed.
					_audioSettingsAction.Dispose();
					_connectAudioAction.DisconnectAudio(false);
					_connectAudioAction.Dispose();

					if(_audioCore != null)
					{
						_audioCore.Dispose();
						// The status bar's reference is cleared once the audio core is disposed,
						// so the status bar no longer points at a disposed core.
						_statusBar.AudioCore = null;
					}

					#endregion

					// The API core is disposed last, after every handler and helper that uses it
					// has been detached.
					if(_rcApiCore != null)
					{
                        _rcApiCore.Dispose();
					}
				}
			}

			// Runs on both paths, including when disposing is false.
			base.Dispose(disposing);
		}

        /// <summary>
        /// Base for helpers whose menu state depends on switch completion, the KVM port, the
        /// connected user count, licensing and which VM drives are connected. Each input change
        /// calls the abstract EvaluateEnabled, and after disposal the event handlers ignore further
        /// events.
        /// </summary>
        private abstract class AdditionalVmHelper : IDisposable
        {
            protected readonly RcCore.RcCore _rcCore;
            protected readonly RemoteConsoleFrame _parent;

            /// <summary>
            /// Set by VMConnectHelperConnectNotification and cleared by
            /// VMConnectHelperDisconnectNotification.
            /// </summary>
            protected bool _localMSConnected;
            protected bool _cdISOConnected;
            /// <summary>
            /// Reset to false by SetKvmPort and set again only through SetSwitchCompleted.
            /// </summary>
            protected bool _switchCompleted;

            protected RcCore.KvmPort _kvmPort;

            protected bool _disposed;

            /// <summary>
            /// Starts at 1, the one value SmartCardHelper accepts, until ConnectedUsersChanged
            /// reports a real count.
            /// </summary>
            protected int _usersCount = 1;

            internal delegate void ToolTipChangedHandler(string toolTip);
            public abstract void EvaluateEnabled();

            /// <summary>
            /// Subscribes to two RcCore events, and the handlers stay attached until Dispose(true)
            /// removes them.
            /// </summary>
            protected AdditionalVmHelper(RcCore.RcCore rcCore, RemoteConsoleFrame parent)
            {
                _rcCore = rcCore;
                _parent = parent;
                _rcCore.ConnectedUsersChanged += SetUsersCount;
                _rcCore.LicenseFeatureSupportChanged += LicenseChanged;
            }

            /// <summary>
            /// Events are removed only when disposing is true, so the finalizer path never touches
            /// _rcCore. _disposed is set on both paths, and after that the event handlers do
            /// nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_disposed)
                {
                    if (disposing)
                    {
                        _rcCore.ConnectedUsersChanged -= SetUsersCount;
                        _rcCore.LicenseFeatureSupportChanged -= LicenseChanged;
                    }
                }
                _disposed = true;
            }

            public void Dispose()
            {
                Dispose(true);
                // Suppressing finalization stops the SmartCardHelper finalizer from running again
                // after an explicit Dispose.
                GC.SuppressFinalize(this);
            }

            public bool LocalMSConnected
            {
                get { return _localMSConnected; }
                private set { _localMSConnected = value; }
            }

            public bool CdIsoConnected
            {
                get { return _cdISOConnected; }
                private set { _cdISOConnected = value; }
            }

            /// <summary>
            /// Stores the reported count and re-evaluates. For example, a count of 2 disables the
            /// smart-card menu and gives it the exclusive-access tooltip.
            /// </summary>
            private void SetUsersCount(object sender, int usersCount)
            {
                if (!_disposed)
                {
                    _usersCount = usersCount;
                    EvaluateEnabled();
                }
            }

            private void LicenseChanged(object sender, string license, bool supported)
            {
                if (!_disposed)
                {
                    EvaluateEnabled();
                }
            }

            /// <summary>
            /// A new port resets switch completion without re-evaluating, so the menu keeps its old
            /// state until the next EvaluateEnabled call. The port must be set before
            /// SetSwitchCompleted(true), because evaluation dereferences _kvmPort once the switch
            /// counts as completed.
            /// </summary>
            public void SetKvmPort(RcCore.KvmPort kvmPort)
            {
                _kvmPort = kvmPort;
                SetSwitchCompleted0(false);
            }

            protected bool IsSwitchCompleted()
            {
                return _switchCompleted;
            }

            /// <summary>
            /// Unlike SetKvmPort, this path re-evaluates the menu right away.
            /// </summary>
            internal void SetSwitchCompleted(bool switchCompleted)
            {
                SetSwitchCompleted0(switchCompleted);
                EvaluateEnabled();
            }

            private void SetSwitchCompleted0(bool switchCompleted)
            {
                _switchCompleted = switchCompleted;
            }

            /// <summary>
            /// Every drive type other than STORED_MEDIA counts as a local mass-storage connection,
            /// and STORED_MEDIA counts as CD/ISO. After updating the flag it re-evaluates and
            /// refreshes the parent's VM menu.
            /// </summary>
            internal void VMConnectHelperConnectNotification(VmCore.RedirectableObject redirectableObject)
            {
                if (!_disposed)
                {
                    if (!redirectableObject.GetDriveType().Equals(VmCore.VmCoreConstants.DriveType.STORED_MEDIA))
                    {
                        LocalMSConnected = true;
                    }
                    else
                    {
                        CdIsoConnected = true;
                    }
                    EvaluateEnabled();
                    _parent.UpdateVMMenu();
                }
            }

            /// <summary>
            /// LOCAL_DRIVE clears the local flag, and every other VMType clears the CD/ISO flag.
            /// </summary>
            internal void VMConnectHelperDisconnectNotification(VMHelper.VMType type)
            {
                if (!_disposed)
                {
                    if (VMHelper.VMType.LOCAL_DRIVE == type)
                    {
                        LocalMSConnected = false;
                    }
                    else
                    {
                        CdIsoConnected = false;
                    }
                    EvaluateEnabled();
                    _parent.UpdateVMMenu();
                }
            }
        }


        #region Smart Card helper class

        /// <summary>
        /// Enables or disables the smart-card menu item from the shared helper state, the
        /// smart-card core and the parent frame's state. It reports the resulting tooltip through
        /// ToolTipChanged.
        /// </summary>
        private class SmartCardHelper : AdditionalVmHelper
        {
            private readonly ToolStripMenuItem _menuItem;

            /// <summary>
            /// Starts as an index helper built with null and is replaced through
            /// SetSmartCardIndexHelper. EvaluateEnabled asks it whether a smart card is available.
            /// </summary>
            private SmartCardIndexHelper _smartCardIndexHelper = new SmartCardIndexHelper(null);

            private readonly SmartCard.ISmartCardCore _smartCardCore;

            /// <summary>
            /// Starts with an empty delegate, so it can be raised without a null check.
            /// </summary>
            protected internal event ToolTipChangedHandler ToolTipChanged = delegate { };

            /// <summary>
            /// Has a value only when creating the smart-card core threw SmartCardInitException.
            /// </summary>
            private readonly SmartCard.SmartCardInitException.ExceptionCause? _exceptionCause;

            /// <summary>
            /// A failure from the core factory is logged and its cause kept instead of being
            /// rethrown. SmartCardCore then stays null, which keeps the menu disabled for the
            /// helper's lifetime.
            /// </summary>
            public SmartCardHelper(ToolStripMenuItem menuItem, RcCore.RcCore rcCore, RemoteConsoleFrame parent)
                : base(rcCore, parent)
            {
                _menuItem = menuItem;

                SmartCard.ISmartCardCore smartCardCore = null;

                try
                {
                    smartCardCore = SmartCard.SmartCardCoreFactory.GetDefault();
                }
                catch (SmartCard.SmartCardInitException e)
                {
                    Logger.Info("Exception occured on smart card initialization ", e);
                    _exceptionCause = e.GetExceptionCause();
                }

                _smartCardCore = smartCardCore;
            }

            public SmartCard.ISmartCardCore SmartCardCore
            {
                get
                {
                    return _smartCardCore;
                }
            }

            public SmartCardIndexHelper SmartCardIndexHelper
            {
                get
                {
                    return _smartCardIndexHelper;
                }
            }

            public void SetSmartCardIndexHelper(SmartCardIndexHelper smartCardIndexHelper)
            {
                _smartCardIndexHelper = smartCardIndexHelper;
                EvaluateEnabled();
            }

            /// <summary>
            /// Counts the local drive, CD/ISO and audio connections and is true from two upward.
            /// For example, a local drive plus audio gives 2, so the smart-card menu is disabled.
            /// </summary>
            private bool IsBothVMMounted()
            {
                int cnt = 0;
                if (LocalMSConnected)
                    cnt++;
                if (CdIsoConnected)
                    cnt++;
                if (_parent.IsAudioConnected())
                    cnt++;
                return (cnt >= 2);
            }

            public override void EvaluateEnabled()
            {
                // Every condition must hold. Because IsSwitchCompleted comes first and
                // short-circuits, _kvmPort is not read before the switch completes.
                _menuItem.Enabled = IsSwitchCompleted() && (null != SmartCardCore) 
                                    && _kvmPort.VmPortType && SmartCardIndexHelper.IsSmartCardAvailable() 
                                    && _rcCore.IsFeatureLicensed("smartcard")
                                    && _kvmPort.KvmPermission == RcCore.KvmPort.KvmPermissions.CONTROL
                                    && _usersCount == 1 && !IsBothVMMounted() && _parent.IsTopLeft;

                // A reason is given only after the switch completes and the item is still
                // disabled. The checks run in a fixed order and the first failing one supplies the
                // text, so a missing license is reported ahead of a denied permission.
                if (IsSwitchCompleted() && !_menuItem.Enabled)
                {
                    string toolTip = null;
                    if (!_rcCore.IsFeatureLicensed("smartcard"))
                    {
                        toolTip = KxGuiResources.License_NoSmartCard;
                    }
                    else if (null == SmartCardCore)
                    {
                        // When the core is missing but the recorded cause is neither UNKNOWN_ERROR
                        // nor INTERNAL_ERROR, or no cause was recorded, toolTip stays null.
                        if (_exceptionCause == SmartCard.SmartCardInitException.ExceptionCause.UNKNOWN_ERROR ||
                            _exceptionCause == SmartCard.SmartCardInitException.ExceptionCause.INTERNAL_ERROR)
                        {
                            toolTip = KxGuiResources.SmartCard_Menu_Unknown_Error + Environment.NewLine +
                                         KxGuiResources.SmartCard_Menu_Contact_SysAdm;
                        }
                    }
                    else if (!_kvmPort.VmPortType || !SmartCardIndexHelper.IsSmartCardAvailable())
                    {
                        // The port name is formatted into a message, and a CIM type of exactly
                        // "KX4" selects its own resource string.
                        toolTip = string.Format("KX4".Equals(_kvmPort.CimType) ? KxGuiResources.SmartCard_Menu_NotA_VM_CIM_KX4 : KxGuiResources.SmartCard_Menu_NotA_VM_CIM, _kvmPort.PortName) + Environment.NewLine +
                                     KxGuiResources.SmartCard_Menu_Contact_SysAdm;
                    }
                    else if (_kvmPort.KvmPermission != RcCore.KvmPort.KvmPermissions.CONTROL)
                    {
                        toolTip = string.Format(KxGuiResources.SmartCard_Menu_Perms_Denied,
                                                            _kvmPort.PortName);
                    }
                    else if (_usersCount != 1)
                    {
                        string toolTip1 = string.Format(
                            KxGuiResources.SmartCard_Menu_Excl_Access1,
                            _kvmPort.PortName);
                        string toolTip2 = KxGuiResources.SmartCard_Menu_Excl_Access2;

                        toolTip = toolTip1 + Environment.NewLine + toolTip2;
                    }
                    else if (IsBothVMMounted())
                    {
                        string toolTip1 = KxGuiResources.SmartCard_Menu_Both_VM_Connected1;

                        string toolTip2 = KxGuiResources.SmartCard_Menu_Both_VM_Connected2;

                        toolTip = toolTip1 + Environment.NewLine + toolTip2;
                    }
                    else if (!_parent.IsTopLeft)
                    {
                        toolTip = KxGuiResources.SmartCard_Menu_Not_Top_Left;
                    }
                    // toolTip can still be null here, for example when the core is missing for
                    // another cause, and the menu tooltip is then cleared.
                    Logger.Info("SmartCardMenu is disabled because of - " + toolTip);
                    _menuItem.ToolTipText = toolTip;
                }
                else
                {
                    _menuItem.ToolTipText = null;
                }

                // Raised on every evaluation with the menu item's tooltip, which is null when the
                // item is enabled or the switch is not yet complete.
                ToolTipChanged(_menuItem.ToolTipText);
            }

            /// <summary>
            /// Only marks the helper disposed, because Dispose(false) skips the event removal.
            /// </summary>
            ~SmartCardHelper()
            {
                Dispose(false);
            }
        }

        #endregion
        #region Select card reader action class

        /// <summary>
        /// Opens the card reader dialog and builds the smart-card session bean that the dialog
        /// uses. It also acts as the bean's error and message handler and tracks whether a reader
        /// is mounted.
        /// </summary>
        private class SelectCardReaderAction : ISmartCardErrorsAndMessagesHandler
        {
            private SmartCardReaderDialog _smartCardReaderdlg;
            internal SmartCardBean _smartCardBean;

            public bool Connected { get; private set; }

            private readonly SmartCardHelper _smartCardHelper;
            private readonly RemoteConsoleFrame _parent;

            public SelectCardReaderAction(SmartCardHelper smartCardHelper, RemoteConsoleFrame parent)
            {
                _parent = parent;
                _smartCardHelper = smartCardHelper;
            }

            public void SelectCardReaderClicked(object sender, EventArgs e)
            {
                // The dialog is created once and reused, but it receives a freshly configured bean
                // before each showing.
                if (_smartCardReaderdlg == null)
                {
                    _smartCardReaderdlg = new SmartCardReaderDialog(_smartCardHelper.SmartCardCore,
                                                                    _parent._devicePreferencesManager);
                }
                _smartCardReaderdlg.SetSmartCardBean(GetConfiguredSmartCardBean());
                _smartCardReaderdlg.ShowDialog(_parent);
            }

            /// <summary>
            /// Builds the bean once per session from the parent's connection parameters, passing
            /// this object as handler, and attaches its listeners only at creation so they are
            /// never added twice. On every call it refreshes the mass-storage index, the RFB
            /// session id and the port tag.
            /// </summary>
            internal SmartCardBean GetConfiguredSmartCardBean()
            {
                if (_smartCardBean == null)
                {
                    _smartCardBean = new SmartCardBean(_parent._deviceConnectionParams.Host, _parent._deviceConnectionParams.TcpPort,
                                                       true, _parent._deviceConnectionParams.GetRdmSession(_parent._kvmPort.UniquePortId),
                                                       _parent._deviceConnectionParams.EricKey, this);

                    _smartCardBean.AddPropertyChangeListener("CARD_READER_MOUNTED", PropertyChanged);
                    _smartCardBean.AddPropertyChangeListener("DISCONNECTED", PropertyChanged);
                    _smartCardBean.AddPropertyChangeListener("QUIT_NOTIFICATION", PropertyChanged);
                    _smartCardBean.AddPropertyChangeListener("NOTIFICATION_FROM_SERVER", PropertyChanged);
                    _smartCardBean.AddPropertyChangeListener("NO_PROTO_SPPORTED", PropertyChanged);
                    _smartCardBean.AddPropertyChangeListener("QUIT_ISSUED", PropertyChanged);
                    _smartCardBean.AddPropertyChangeListener("CANCEL_ISSUED", PropertyChanged);
                }
                // Both indexes stay at -1 when audio has no bean or no smart card is available.
                int msIndex = -1;
                int audioIndex = -1;
                if (_parent._connectAudioAction._audioBean != null)
                {
                    audioIndex = _parent._connectAudioAction._audioBean.MsIndex;
                }
                if (_smartCardHelper.SmartCardIndexHelper.IsSmartCardAvailable())
                {
                    // Derives the index from which of the local drive, CD/ISO and audio are
                    // connected, together with the indexes those connections use.
                    msIndex = _smartCardHelper.SmartCardIndexHelper.GetSmartCardIndex(_smartCardHelper.LocalMSConnected,
                                                                                  _smartCardHelper.CdIsoConnected,
                                                                                  _parent._connectAudioAction.Connected,
                                                                                  _parent._localMsIndex,
                                                                                  _parent._cdIsoMsIndex,
                                                                                  audioIndex);
                }
                _smartCardBean.SetMsindex(msIndex);
                _smartCardBean.SetRfbSessionId(_parent._rfbSessionId);
                _smartCardBean.SetTag(_parent.KvmPort.PortName);
                return _smartCardBean;
            }

            /// <summary>
            /// Logs every error code. Only the five codes below show a message box, and all others
            /// are only logged.
            /// </summary>
            public void ErrorOrMessage(SmartCardUIErrorCodes errorCode, Object obj, Form parent, string title)
            {
                if (obj is Exception)
                {
                    // An exception is passed to the logger as the exception argument, with the
                    // error code as the message.
                    Logger.Info(errorCode + "", (Exception) obj);
                }
                else
                {
                    Logger.Info(errorCode + (obj == null ? "" : obj.ToString()));
                }

                String msg1;
                String msg2;

                switch (errorCode)
                {
                    case SmartCardUIErrorCodes.INCOMPATIBLE_VERSION_OF_DEVICE_PROTOCOL:
                        msg1 = KxGuiResources.SmartCard_Incompatible_Proto1;
                        msg2 = KxGuiResources.SmartCard_Incompatible_Proto2;
                        MsgBox.Show(parent, msg1 + Environment.NewLine + msg2, title, MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                        break;
                    case SmartCardUIErrorCodes.NO_SUPPORTED_PROTOCOL:
                        msg1 = KxGuiResources.SmartCard_NoSupportedProto1;
                        msg2 = KxGuiResources.SmartCard_NoSupportedProto2;
                        MsgBox.Show(parent, msg1 + Environment.NewLine + msg2, title, MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                        break;
                    case SmartCardUIErrorCodes.COMMUNICATION_ERROR_OCCURED:
                        msg2 = KxGuiResources.SmartCard_Communication_Error;
                        MsgBox.Show(parent, msg2, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                    case SmartCardUIErrorCodes.UNKNOWN_ERROR:
                        msg2 = KxGuiResources.SmartCard_UnknownError;
                        MsgBox.Show(parent, msg2, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                    case SmartCardUIErrorCodes.CARD_READER_DOES_NOT_EXIST:
                        msg1 = KxGuiResources.SmartCard_ReaderNotExist1;
                        msg2 = KxGuiResources.SmartCard_ReaderNotExist2;
                        MsgBox.Show(parent, msg1 + Environment.NewLine + msg2, title, MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        break;

                    default :
                        //do nothing here, caller doesn't require handling of this error                    
                        break;
                }
            }

            public void NotificationReceived(NotificationEvent evt, Form parent, string title)
            {
                NotificationPopup.ShowNotificationEvent(parent, evt, _parent.KvmPort.PortName);
            }

            public void PropertyChanged(object sender, PropertyChangedEventArgs ev)
            {
                // The cast assumes the bean raises PropertyChangedEventArgsWithValue, and any
                // other argument type throws InvalidCastException.
                var evt = (SmartCardBean.PropertyChangedEventArgsWithValue)ev;

                if (evt.PropertyName.Equals("CARD_READER_MOUNTED"))
                {
                    // now we are connected
                    Connected = true;
                }
                else if (evt.PropertyName.Equals("DISCONNECTED"))
                {
                    // check if the last error was an communication error otherwise its an internal error
                    var lastError = evt.NewVal;
                    // With a null value the disconnect shows nothing and only clears Connected. An
                    // IOException is reported as a communication error and any other value as an
                    // unknown error.
                    if (lastError != null)
                    {
                        if (lastError is IOException)
                        {
                            ErrorOrMessage(SmartCardUIErrorCodes.COMMUNICATION_ERROR_OCCURED, lastError, _parent,
                                           KxGuiResources.SmartCardMessagesDlg_Title);
                        }
                        else
                        {
                            ErrorOrMessage(SmartCardUIErrorCodes.UNKNOWN_ERROR, lastError, _parent,
                                           KxGuiResources.SmartCardMessagesDlg_Title);
                        }
                    }
                    Connected = false;
                }
                else if (evt.PropertyName.Equals("QUIT_NOTIFICATION"))
                {
                    // NewVal must be a NotificationEvent, or the cast throws.
                    NotificationPopup.ShowNotificationEvent(_parent, (NotificationEvent) evt.NewVal,
                                                            _parent.KvmPort.PortName);
                    Connected = false;
                }
                else if (evt.PropertyName.Equals("NOTIFICATION_FROM_SERVER"))
                {
                    NotificationPopup.ShowNotificationEvent(_parent, (NotificationEvent) evt.NewVal,
                                                            _parent.KvmPort.PortName);
                    Connected = false;
                }
                else if (evt.PropertyName.Equals("NO_PROTO_SPPORTED"))
                {
                    ErrorOrMessage(SmartCardUIErrorCodes.NO_SUPPORTED_PROTOCOL, null, _parent,
                                   KxGuiResources.SmartCardMessagesDlg_Title);
                    Connected = false;
                }
                else if (evt.PropertyName.Equals("QUIT_ISSUED") || evt.PropertyName.Equals("CANCEL_ISSUED"))
                {
                    Connected = false;
                }

                // The audio helper and VM menu are refreshed after every property change, matched
                // or not.
                _parent._audioHelper.EvaluateEnabled();
                _parent.UpdateVMMenu();
            }

            /// <summary>
            /// Quits the session and clears the bean, so the next GetConfiguredSmartCardBean call
            /// builds a new bean with new listeners. The dialog is disposed and cleared, so the
            /// next click creates a new one.
            /// </summary>
            internal void DisconnectSmartCard()
            {
                var smartCardBean = _smartCardBean;
                if (smartCardBean != null)
                {
                    smartCardBean.QuitSession();
                    _smartCardBean = null;
                }

                var smartCardReaderdlg = _smartCardReaderdlg;
                if (smartCardReaderdlg != null)
                {
                    smartCardReaderdlg.Dispose();
                    _smartCardReaderdlg = null;
                }
            }
        }
        #endregion

        #region Audio helper class

        private partial class AudioHelper : AdditionalVmHelper
        {
            private readonly ToolStripMenuItem _menuItem;
            private AudioCore.AudioCore _audioCore;
        }

        #endregion

        /**
         * This method takes a snapshot of the remote video and saves it to a file.
         */
        private void VideoScreenshotHandler(object sender, EventArgs e)
        {
            // The using block disposes the save dialog on every path, including the early return.
            using (SaveFileDialog saveFileDlg = new SaveFileDialog())
            {
                // The filter order fixes FilterIndex: 1 is PNG, 2 is BMP and 3 is JPEG.
                saveFileDlg.Filter = KxGuiResources.Screenshot_png_type + "|*.png|" + KxGuiResources.Screenshot_bmp_type + "|*.bmp|" + KxGuiResources.Screenshot_jpeg_type + "|*.jpg";

                //Default to high compression JPG
                saveFileDlg.FilterIndex = 3;
                saveFileDlg.InitialDirectory = UIUtils.HOMEDIR;

                if (MsgBox.ShowDialog(saveFileDlg, this) == DialogResult.OK)
                {
                    Bitmap bitmap = null;
                    try
                    {
                        // The snapshot is taken only after the user confirms a file name. If it
                        // fails, a message is shown and nothing is written.
                        bitmap = _rcApiCore.GetSnapshot();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to create image", ex);
                        MsgBox.Show(this, KxGuiResources.Screenshot_imagecreate_failed, Text,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    ImageFormat imageFormat = null;
                    // FilterIndex is 1-based and follows the filter order above.
                    switch (saveFileDlg.FilterIndex)
                    {
                        case 1:
                            imageFormat = ImageFormat.Png;
                            break;
                        case 2:
                            imageFormat = ImageFormat.Bmp;
                            break;
                        case 3:
                            imageFormat = ImageFormat.Jpeg;
                            break;
                    }

                    try
                    {
                        // A save failure is logged and reported to the user but not rethrown.
                        bitmap.Save(saveFileDlg.FileName, imageFormat);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to save image", ex);
                        MsgBox.Show(this, KxGuiResources.Screenshot_save_failed, Text,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        #region IHelpWindowOwner implementation

        /// <summary>
        /// Raised through OnTopMostChanged with the frame's current TopMost value.
        /// </summary>
        public event TopMostChanged TopMostChangedEvent;

        /// <summary>
        /// Help windows are positioned relative to this frame.
        /// </summary>
        public Control GetControlToPositionRelativeTo()
        {
            return this;
        }

        public bool IsTopMost()
        {
            return TopMost;
        }

        private void OnTopMostChanged()
        {
            // The check skips raising the event when there are no subscribers.
            if (TopMostChangedEvent != null)
                TopMostChangedEvent(TopMost);
        }

        #endregion

        /// <summary>
        /// The toolbar button and the smart-card menu item both follow the enabled state of
        /// _smartCardMenu.
        /// </summary>
        private void SmartCardMenuEnabledChanged(object sender, EventArgs e)
        {
            _selectCardReaderButton.Enabled = _smartCardMenu.Enabled;
            _smartCardMenuItem.Enabled = _smartCardMenu.Enabled;
        }

        /// <summary>
        /// A null tooltip means the feature is enabled. The button then shows its default text,
        /// while the menu item's tooltip is cleared.
        /// </summary>
        private void SmartCardHelperToolTipChanged(string toolTip)
        {
            if (toolTip == null)
            {
                _selectCardReaderButton.ToolTipText = KxGuiResources.ToolBar_SelCardRead_ToolTip;
            }
            else
            {
                _selectCardReaderButton.ToolTipText = toolTip;
            }
            _smartCardMenuItem.ToolTipText = toolTip;
        }

        /// <summary>
        /// Audio settings are enabled only when the audio menu is enabled and audio is currently
        /// connected.
        /// </summary>
        private void AudioMenuEnabledChanged(object sender, EventArgs e)
        {
            _audioButton.Enabled = _audioMenu.Enabled;
            _audioMenuItem.Enabled = _audioMenu.Enabled;
            _audioSettingsMenuItem.Enabled = _audioMenu.Enabled && _connectAudioAction.Connected;
        }

        /// <summary>
        /// With a null tooltip the button shows the disconnect or the connect text, depending on
        /// whether audio is connected.
        /// </summary>
        private void AudioHelperToolTipChanged(string toolTip)
        {
            if (toolTip == null)
            {
                _audioButton.ToolTipText = _connectAudioAction.Connected ? KxGuiResources.Audio_DisconnectAudio : KxGuiResources.Audio_ConnectAudio;
            }
            else
            {
                _audioButton.ToolTipText = toolTip;
            }
            _audioMenuItem.ToolTipText = toolTip;
        }
    }
}
