/*
 * Keeps the remote console window in step with its remote-console core: it reacts to core events
 * such as resolution changes, session id changes, disconnects and notifications, and it keeps
 * menus, toolbar buttons and their tooltips matched to the port's permissions and the media in
 * use. The RcApiCore and AudioApiCore properties create their cores on first access, and
 * CreateToolStrip uses RcApiCore to decide which buttons are shown. A ConnectCompleted
 * notification enables menus and buttons, starts smart card and audio auto-mount, and applies
 * video settings. A separate one-time handler applies the launch preferences and then removes
 * itself. A disconnect is reported to the user only when it was neither started locally nor
 * preceded by a quit notification.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Com.Jalsarix.AudioCore;
using log4net;

using Com.Jalsarix.Core;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.KxGui.Helpers;


namespace Com.Jalsarix.KxGui {
    /// <summary>
    /// This is the main KVM session window i.e. the remote console 
    /// </summary>

    public partial class RemoteConsoleFrame : Form, IHelpWindowOwner {

        /// <summary>
        /// Acts only in full screen with AdjustFullScreenToTarget set: the window takes the
        /// target's new resolution and the full-screen menu bar is resized to match. In any other
        /// state the new resolution is ignored here.
        /// </summary>
        private void RcApiCore_ResolutionChanged(object sender, Size resolution) {
            if (_fullScreen && _applicationPreferencesManager.AppPreferences.AdjustFullScreenToTarget) {
                Size = resolution;
                _fullScreenMenubarHandler.UpdateSize();
            }
        }

        /// <summary>
        /// Stores the session id reported by the core in the connection parameters, so any later
        /// use of those parameters carries the current id.
        /// </summary>
        private void RcApiCore_EricSessionIdChanged(object sender, string ericSessionId) {
            _deviceConnectionParams.EricKey = ericSessionId;
        }

        /// <summary>
        /// Recomputes enabled state and tooltips for the virtual media menu and its toolbar
        /// buttons. An index of -1 disables the matching item. The parent menu also requires a
        /// top-left window, a VM-capable port and a VM permission other than DENY.
        /// </summary>
        private void UpdateVMMenu() {
            KvmPort kvmPort = KvmPort;

            _connectCdIsoMenuItem.Enabled = (_cdIsoMsIndex != -1);
            _connectDriveMenuItem.Enabled = (_localMsIndex != -1);

            _virtualMediaMenu.Enabled = (_connectCdIsoMenuItem.Enabled || _connectDriveMenuItem.Enabled) && IsTopLeft && kvmPort.VmPortType && !kvmPort.VmPermission.Equals(KvmPort.VmPermissions.DENY);

            // When drive and CD/ISO share one index, only one of them can be offered. A connected
            // local drive disables the CD/ISO item; otherwise an existing CD/ISO helper disables
            // the drive item. Example: both indexes are 0 and a local drive is connected, so the
            // CD/ISO item is disabled and the drive item stays enabled.
            if (_virtualMediaMenu.Enabled && IsMSIndexSharedbyVM())
            {
                if (IsLocalVmConnected())
                {
                    _connectCdIsoMenuItem.Enabled = false;
                }
                else if (_vmCDISOConnectHelper != null)
                {
                    _connectDriveMenuItem.Enabled = false;
                }
            }

            // Enabled items clear their tooltip. Disabled items get the reason text chosen by
            // GetVmTooltip.
            foreach (ToolStripMenuItem menuItem in new ToolStripMenuItem[] { _virtualMediaMenu, _connectCdIsoMenuItem, _connectDriveMenuItem })
            {
                menuItem.ToolTipText = menuItem.Enabled ? null : GetVmTooltip();
            }

            /*
             * Handle Tool bar buttons for Vm
             */

            this._connectCdIsoButton.Enabled = false;
            this._connectDriveButton.Enabled = false;

 
            // The toolbar buttons are reset to disabled and turned back on under the same port,
            // position and permission checks as the menu. Each button depends only on its own
            // index, not on the parent menu's state.
            if (IsTopLeft && kvmPort.VmPortType && !kvmPort.VmPermission.Equals(KvmPort.VmPermissions.DENY)) {

                if (_cdIsoMsIndex != -1) {
                    this._connectCdIsoButton.Enabled = true;
                }

                if (_localMsIndex != -1) {
                    this._connectDriveButton.Enabled = true;
                }

                // Applies the same shared-index rule as the menu, so toolbar and menu agree.
                if (IsMSIndexSharedbyVM())
                {
                    if (IsLocalVmConnected())
                    {
                        this._connectCdIsoButton.Enabled = false;
                    }
                    else if (_vmCDISOConnectHelper != null)
                    {
                        this._connectDriveButton.Enabled = false;
                    }
                }
            }

            // Only disabled buttons get a new tooltip. An enabled button keeps whatever text it
            // already has, because this loop does not reset it.
            foreach (ToolStripButton toolBarButton in new ToolStripButton[] { _connectCdIsoButton, _connectDriveButton })
            {
                if ( !toolBarButton.Enabled )
                {
                    toolBarButton.ToolTipText = GetVmTooltip();
                }
            }
        }

        /// <summary>
        /// Chooses the reason text for a disabled VM control, checking in a fixed order: missing
        /// permission first, then media in use, then a non-VM port, then a window that is not
        /// top-left. Any remaining case falls back to the same not-a-VM text as the non-VM branch.
        /// </summary>
        private string GetVmTooltip()
        {
            KvmPort kvmPort = KvmPort;

            bool hasVmControlPermission = !kvmPort.VmPermission.Equals(KvmPort.VmPermissions.DENY);

            // Counts connected local drive, CD/ISO, audio and smart card together. Example: audio
            // and smart card connected gives 2, so the "both connected" text is returned even
            // though no drive or CD is in use.
            int mediaConnected = 0;

            if (IsLocalVmConnected())
                ++ mediaConnected;

            if (IsCdIsoVmConnected())
                ++ mediaConnected;

            if (IsAudioConnected())
                ++ mediaConnected;

            if ( IsSmartCardConnected() )
                ++ mediaConnected;

            if ( !hasVmControlPermission )
                return string.Format( KxGuiResources.VirtualMedia_ToolTip_No_Perm, _portName );

            if ( (mediaConnected >= 2) || (IsMSIndexSharedbyVM() && ( IsCdIsoVmConnected() || IsLocalVmConnected() )))
                return KxGuiResources.VirtualMedia_ToolTip_Both_VM_Connected;

            // A CimType of "KX4" selects a different resource string. Both strings are formatted
            // with the port name.
            if ( !kvmPort.VmPortType )
                return string.Format( "KX4".Equals( kvmPort.CimType ) ?
                    KxGuiResources.VirtualMedia_ToolTip_Not_A_VM_CIM_KX4 :
                    KxGuiResources.VirtualMedia_ToolTip_Not_A_VM_CIM,
                                      _portName );

            if ( !IsTopLeft )
                return KxGuiResources.VirtualMedia_ToolTip_Not_Top_Left;

            return string.Format( "KX4".Equals( kvmPort.CimType ) ?
                    KxGuiResources.VirtualMedia_ToolTip_Not_A_VM_CIM_KX4 :
                    KxGuiResources.VirtualMedia_ToolTip_Not_A_VM_CIM,
                                      _portName );
        }

        /// <summary>
        /// Returns true whenever the two indexes are equal, which includes both being -1.
        /// </summary>
        private Boolean IsMSIndexSharedbyVM()
        {
            return (_localMsIndex == _cdIsoMsIndex);

        }

        /// <summary>
        /// Builds the hotkey table from the preferences and hands it to the core in one call. Each
        /// preference hotkey uses only the last character of its string, parsed case-insensitively
        /// as a Keys name and combined with Ctrl+Alt. Example: a value ending in "M" gives
        /// Ctrl+Alt+M.
        /// </summary>
        private void RegisterHotKeys() {
            HotkeyList hotkeyList = new HotkeyList();

            // Add Hotkey to release single mouse cursor
            String _hotkeyValue = _applicationPreferencesManager.AppPreferences.SingleMouseExitHotKey;
            // The first argument is the command id that the hotkey maps to.
            hotkeyList.Add((int)FrameShortcutCommand.ReleaseSmm,
                new KeyEventArgs(Keys.Control | Keys.Alt | (Keys)Enum.Parse(typeof(Keys), _hotkeyValue[_hotkeyValue.Length - 1].ToString(), true)));

            // Add Hotkey for scaling
            _hotkeyValue = _applicationPreferencesManager.AppPreferences.ScalingHotKey;
            hotkeyList.Add((int)FrameShortcutCommand.Scaling,
                new KeyEventArgs(Keys.Control | Keys.Alt | (Keys)Enum.Parse(typeof(Keys), _hotkeyValue[_hotkeyValue.Length - 1].ToString(), true)));

            // Add Hotkey to invoke keyboard menu
            _hotkeyValue = _applicationPreferencesManager.AppPreferences.KeyboardMenuHotKey;
            hotkeyList.Add((int)FrameShortcutCommand.ToggleKeyboardMenu,
                new KeyEventArgs(Keys.Control | Keys.Alt | (Keys)Enum.Parse(typeof(Keys), _hotkeyValue[_hotkeyValue.Length - 1].ToString(), true)));

            // Add Hotkey to close the Remote Console window, i.e. exit session.
            _hotkeyValue = _applicationPreferencesManager.AppPreferences.ConnectionExitHotKey;
            // The exit hotkey uses the HOTKEY_CONNECTION_EXIT constant as its id instead of a
            // FrameShortcutCommand value.
            hotkeyList.Add(HOTKEY_CONNECTION_EXIT,
                new KeyEventArgs(Keys.Control | Keys.Alt | (Keys)Enum.Parse(typeof(Keys), _hotkeyValue[_hotkeyValue.Length - 1].ToString(), true)));

            // Add user defined hotkey macros, seperately.
            foreach (Preferences.KeyboardMacro macro in keyboardMacros.Values)
                if (macro.HotKey >= 0)
                    hotkeyList.Add((int)FrameShortcutCommand.MacroStart + macro.HotKey,
                        new KeyEventArgs(Keys.Control | Keys.Alt | getKey(macro.HotKey)));

            // Add hotkey to be sent to server
            hotkeyList.Add((int)FrameShortcutCommand.ToggleServerHotkey,
                new KeyEventArgs(Keys.Control | Keys.Alt | Keys.KeyCode), true, false);

            // Register Hotkeys
            RcApiCore.SetHotkeys(hotkeyList);
        }

        /// <summary>
        /// Event handler for notification because of disconnection of session
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="disconnectedLocally">True if session is disconnected by user</param>
        /// <param name="e">Exception object if any;otherwise null</param>

        private void RcApiCore_Disconnected(Object sender, Boolean disconnectedLocally, System.Exception e) {
            // Reacts only to an unexpected disconnect: the window is not disposed, the user did
            // not disconnect, and no quit notification arrived earlier (that case was already
            // shown through the notification path). It logs, shows a modal error and then raises
            // SessionTerminatedEvent if anyone is subscribed.
            if (IsDisposed == false && !disconnectedLocally && !_serverQuitNotificationReceived) {
                Logger.Warn( "Server disconnected session for port: " + _portName, e );
                MsgBox.Show(this, String.Format( KxGuiResources.PP_NOTIFICATION_12060002, _portName ), KxGuiResources.Dialog_Disconnected_Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (SessionTerminatedEvent != null)
                    SessionTerminatedEvent();
            }
        }

        /// <summary>
        /// Notification event handler, if notification is received 
        /// </summary>
        /// <param name="sender">notification sender object</param>
        /// <param name="evt">Notification Event</param>

        private void RcApiCore_ReceivedNotification(Object sender, NotificationEvent evt) {
            // Ignores notifications that arrive after the window is disposed. ConnectCompleted
            // runs the post-connect setup; every other event is shown to the user.
            if (IsDisposed == false) {
            
                // handling of special connect evts
                if (evt.ErrorCode == (Int32)NotificationEvent.GuiEvent.ConnectCompleted) {
                    // Connection properties are set and controls enabled first. Then both helpers
                    // are marked switch-completed before any auto-mount below starts.
                    SetConnectionProperties();
                    EnableMenusAndToolbarButtons(true);

                    // start automount smart card        
                    _smartCardHelper.SetSwitchCompleted(true);

                    // start automount audio
                    _audioHelper.SetSwitchCompleted(true);
                                        
                    String cardReaderName = _devicePreferencesManager.DevicePreferences.SmartCardReaderName;
                    if (cardReaderName != null) {
                        StartAutoMountingCardReader(cardReaderName);
                    }

                    // Device and format are taken only when ConnectPlaybackDevice is set;
                    // otherwise both are null. In that case audio auto-mount is skipped even when
                    // AutoConnectAudio is on.
                    String audioPlaybackDeviceName = _devicePreferencesManager.DevicePreferences.ConnectPlaybackDevice ? _devicePreferencesManager.DevicePreferences.PlaybackDevice : null;
                    String audioPlaybackFormat = _devicePreferencesManager.DevicePreferences.ConnectPlaybackDevice ? _devicePreferencesManager.DevicePreferences.PlaybackFormat : null;

                    if (_devicePreferencesManager.DevicePreferences.AutoConnectAudio && audioPlaybackDeviceName != null) {
                        StartAutoMountingAudio(audioPlaybackDeviceName, audioPlaybackFormat);
                    }

                    // set noise filter value
                    if (RcApiCore.IsVideoSettingsSupported()) {
                        // Uses 2 when no noise filter preference is stored. An IOException while
                        // setting it is swallowed, so the rest of the setup still runs.
                        int noiseFilterDegree = _devicePreferencesManager.DevicePreferences.NoiseFilter.HasValue ? (int)_devicePreferencesManager.DevicePreferences.NoiseFilter : 2;
                        try {
                            RcApiCore.SetNoiseFilter(noiseFilterDegree);
                        }
                        catch (IOException) {
                        }

                        // If this request fails with an IOException, the handler returns here.
                        // Contrast enhancement and the port list refresh below are then skipped
                        // for this connect.
                        try {
                            RcApiCore.RequestVideoSettingsUpdates();
                        }
                        catch (IOException) {
                            return;
                        }
                    }

                    // When ICT 4K encoding is supported, contrast enhancement is switched off on
                    // every connect.
                    if (RcApiCore.IsEncodingIct4KSupported()) {
                        RcApiCore.SetContrastEnhance(ContrastEnhancement.OFF);
                    }

                    // A failed port list refresh is ignored and does not affect the session.
                    if (RcApiCore.IsPortListRefreshSupported()) {
                        try {
                            RcApiCore.RequestPortListRefresh();
                        }
                        catch (Exception) {
                            // not critical
                        }
                    }

                } else {
                    // The quit flag is set before the event is shown. That way a disconnect that
                    // follows is not reported a second time by RcApiCore_Disconnected.
                    if (evt.IsQuit())
                        _serverQuitNotificationReceived = true;

                    // Connected-device status and USB profile updates both rebuild the USB
                    // profiles menu before the event is shown.
                    if (evt.ErrorCode == (int)NotificationEvent.FrameGrabberEvent.ConDevStatus || evt.ErrorCode == (int)NotificationEvent.FrameGrabberEvent.UsbProfileUpdated)
                        UpdateUsbProfilesMenu();

                    ShowNotificationEvent(evt);

                    if (evt.IsQuit() && ServerQuitNotificationEvent != null)
                        ServerQuitNotificationEvent();
                }
            }
        }

        /// <summary>
        /// Applies the launch preferences on the first ConnectCompleted only, then unsubscribes
        /// itself. Other notifications leave it subscribed. InitiallyConnected is raised before any
        /// preference is applied.
        /// </summary>
        private void RcApiCore_OneTimeSwitchCompletedNotification(object sender, NotificationEvent evt) {

            if (IsDisposed == false)  {
                if (evt.ErrorCode == (Int32)NotificationEvent.GuiEvent.ConnectCompleted) {
                    if (InitiallyConnected != null)
                        InitiallyConnected();

                    // Passes true only when launch-with-scaling is set and the client settings
                    // license is present; otherwise false is passed.
                    this.ScalingAction(this._applicationPreferencesManager.AppPreferences.EnableLaunchWithScaling && _isLicensedForClientSettings);

                    // launch this window with Single Mouse Mode enabled, if corresponding preference setting is set.
                    if ( _applicationPreferencesManager.AppPreferences.EnableLaunchWithSMM && _isLicensedForClientSettings && this.IsTopLeft) {
                        // Single mouse mode at launch needs the preference, the license and a
                        // top-left window.
                        this.SingleMouseAction(true, false);

                        if ( !this.IsPrimaryOrSingle) {
                            // if the window is located on the second target port -
                            // we need to ensure that it will appear in front of the window on the primary port
                            this.BringToFront();
                        }
                    } else {
                        // common notification event - report new resolution to status bar
                        Size size = RcApiCore.GetResolution();
                        // The resolution is written to the status bar only when single mouse mode
                        // was not launched. The format string takes width first, then height.
                        _statusBar.SetStatusMessage(String.Format(KxGuiResources.StatusBar_Resolution, size.Width, size.Height));
                    }

                    // launch this window with FullScreen enabled, if corresponding preference setting is set.
                    if (_isLicensedForClientSettings && _applicationPreferencesManager.AppPreferences.EnableLaunchInFS) {
                        // Full screen is applied last, after scaling and single mouse mode have
                        // been set.
                        FullScreenAction(true, false);
                    }

                    // remove the notification handler since it is only use for handling the initial answer 
                    RcApiCore.ReceivedNotification -= this.RcApiCore_OneTimeSwitchCompletedNotification;
                }
            }
        }

        /// <summary>
        /// Enables available menus and toolbar buttons
        /// <param name="enable">true,if enable is neccessary; false, otherwise</param>
        /// </summary>

        private void EnableMenusAndToolbarButtons(bool enable) {

            // The flag drives connection properties, info, screenshot, scaling and full-screen
            // controls. The mouse and keyboard menus ignore it and are recomputed from permission
            // and window position.
            this._conPropMenuItem.Enabled = enable;
            this._conPropButton.Enabled = enable;
            this._connInfoMenuItem.Enabled = enable;
            this._screenshotButton.Enabled = enable;
            this._targetScreenshotMenuItem.Enabled = enable;
            this._scalingMenuItem.Enabled = enable;
            this._scalingButton.Enabled = enable;
            this._showTargetScreenButton.Enabled = enable;

            EnableMouseMenu();
            EnableKeyboardMenu();
        }

        /// <summary>
        /// Event handler that mirrors the screenshot menu item's enabled state onto the video menu.
        /// </summary>
        private void EnableVideoMenu(object sender, EventArgs e) {
            this._videoMenu.Enabled = this._targetScreenshotMenuItem.Enabled;
        }

        private void EnableMouseMenu() {
            // Enabled when any mouse mode item is enabled, the window is top-left and the
            // permission is CONTROL.
            this._mouseMenu.Enabled = (this._autoSenseMenuItem.Enabled || this._intelligentMouseMenuItem.Enabled || this._standardMouseMenuItem.Enabled) 
                && this.IsTopLeft && KvmPort.KvmPermission == KvmPort.KvmPermissions.CONTROL;
            if (this._mouseMenu.Enabled) {
                this._mouseMenu.ToolTipText = null;
            } else if (KvmPort.KvmPermission != KvmPort.KvmPermissions.CONTROL) {
                this._mouseMenu.ToolTipText = String.Format(KxGuiResources.MouseMenu_Tooltip_ControlDenied_Full, KvmPort.PortName);
            } else if ( !this.IsTopLeft) {
                this._mouseMenu.ToolTipText = KxGuiResources.MouseMenu_Tooltip_NotTopLeft;
            } else {
                this._mouseMenu.ToolTipText = null;
            }

            // The chained assignment gives the menu item and the toolbar button the same value.
            // The button's tooltip shows the short denial text, the normal text, or the
            // not-top-left text.
            this._singleMouseMenuItem.Enabled = this._singleCursorMouseButton.Enabled = this.IsTopLeft && KvmPort.KvmPermission == KvmPort.KvmPermissions.CONTROL;
            this._singleCursorMouseButton.ToolTipText = (KvmPort.KvmPermission != KvmPort.KvmPermissions.CONTROL ? KxGuiResources.MouseMenu_Tooltip_ControlDenied_Short
                : ( this.IsTopLeft ? KxGuiResources.ToolBar_SingleMouseCur_ToolTip : KxGuiResources.ToolBar_SingleMouseCur_ToolTip_NotTopLeft));
        }

        private void EnableKeyboardMenu() {
            // The keyboard menu and the Ctrl+Alt+Del button depend only on CONTROL permission, not
            // on window position.
            this._keyboardMenu.Enabled = KvmPort.KvmPermission == KvmPort.KvmPermissions.CONTROL;
            this._keyboardMenu.ToolTipText = KvmPort.KvmPermission == KvmPort.KvmPermissions.CONTROL ? null
                                                 : String.Format(KxGuiResources.KeyboardMenu_Tooltip_ControlDenied_Full, KvmPort.PortName);
            this._sendCadButton.Enabled = KvmPort.KvmPermission == KvmPort.KvmPermissions.CONTROL;
            this._sendCadButton.ToolTipText = KvmPort.KvmPermission == KvmPort.KvmPermissions.CONTROL ? KxGuiResources.ToolBar_SendCAD_ToolTip
                                                 : KxGuiResources.KeyboardMenu_Tooltip_ControlDenied_Short;
        }

        private void StartAutoMountingCardReader(String cardReaderName) {
            // Auto-mounts only when the card reader button is both enabled and visible; otherwise
            // the button's tooltip is logged as the reason. BeginInvoke queues StartMounting on
            // the UI thread, so it runs once ShowDialog has entered its modal loop. The dialog is
            // disposed after it closes.
            if (this._selectCardReaderButton.Enabled && this._selectCardReaderButton.Visible) {
                SmartCardBean bean = _selectCardReaderAction.GetConfiguredSmartCardBean();
                SmartCardMountInProgressDialog autoMountDialog = new SmartCardMountInProgressDialog(cardReaderName, bean, _smartCardHelper.SmartCardCore, this._devicePreferencesManager, true);
                this.BeginInvoke(new MethodInvoker(autoMountDialog.StartMounting));

                autoMountDialog.ShowDialog(this);
                autoMountDialog.Dispose();
            } else {
                Logger.Info("Not performing AUTO_MOUNT of SmartCard. Reason is - " + this._selectCardReaderButton.ToolTipText);
            }
        }

        private void StartAutoMountingAudio(String playbackDeviceName, String playbackFormat) {
            if (this._audioButton.Enabled) {
                AudioBean bean = _connectAudioAction.GetAudioBean();
                // The stored format can be replaced. A speaker that is already connected keeps its
                // current format; otherwise, if HDMI audio is supported, the HDMI format is used;
                // otherwise the preference format passed in stays.
                RcCore.AudioStatus playbackAudioStatus = RcApiCore.GetSpeakerStatus();

                // when we enter analog mode from hdmi mode
                if (playbackAudioStatus.Connected) {
                    playbackFormat = playbackAudioStatus.Format;
                    
                    // when we enter hdmi mode from analog mode
                } else if (RcApiCore.IsHdmiAudioSupported()) {
                    playbackFormat = RcApiCore.GetHdmiAudioFormat();
                }

                // Mounting itself is handed to AudioAutoMounter, along with the bean, device and
                // resolved format.
                AudioAutoMounter autoMounter = new AudioAutoMounter(this, this._devicePreferencesManager, _audioCore, bean, playbackDeviceName, playbackFormat, Logger);
                autoMounter.MountAudio();

            } else {
                Logger.Info("Not performing AUTO_MOUNT of audio. Reason is - " + this._audioButton.ToolTipText);
            }
        }

        public RcCore.RcCore RcApiCore {
            get {
                // The core is created on first access only. DisableHardwareAcceleration selects
                // the non-accelerated core. Both factory calls also fill _kvmControl, so that
                // field is set only by this first access. Logger, preferences and
                // _initialResolution must already be set, because CreateToolStrip reaches this
                // getter.
                if (_rcApiCore == null) {
                    _rcApiCore = this._applicationPreferencesManager.AppPreferences.DisableHardwareAcceleration ?
                        RcCoreFactory.LoadGraphicalRcCore(Logger, this, _initialResolution, out _kvmControl)
                    : RcCoreFactory.LoadAcceleratedGraphicalRcCore(Logger, this, _initialResolution, out _kvmControl);
                }
                return _rcApiCore;
            }
        }

        public AudioCore.AudioCore AudioApiCore {
            get {
                // The audio core is created on first access and given to the status bar once, at
                // creation.
                if (null == _audioCore) {
                    _audioCore = AudioCoreFactory.LoadAudioCore(Logger, this);
                    _statusBar.AudioCore = _audioCore;
                }
                return _audioCore;
            }
        }

        private RcCore.KvmPort KvmPort {
            get {
                return _kvmPort;
            }
            // Assigning through the property passes the port to the smart card and audio helpers.
            // Writing _kvmPort directly would leave them holding the old port.
            set {
                _kvmPort = value;
                _smartCardHelper.SetKvmPort(_kvmPort);
                _audioHelper.SetKvmPort(_kvmPort);
            }
        }

        public Boolean? IsAutoColorSubsampling { get; set; }

        /// <summary>
        /// Builds the toolbar. Most buttons start disabled and are enabled later by the connect
        /// path or UpdateVMMenu. Visibility of the calibrate, auto-sense, smart card and audio
        /// buttons comes from core feature queries, so calling this creates the RC core if it does
        /// not exist yet. Layout is suspended while the strip is built and resumed at the end.
        /// </summary>
        private ToolStrip CreateToolStrip() {
            ToolStrip toolStrip = new ToolStrip();
            toolStrip.SuspendLayout();

            // Connection properties
            _conPropButton = new ToolStripButton(KxGuiResources.img_Common_Properties);
            _conPropButton.Enabled = false;
            _conPropButton.ToolTipText = KxGuiResources.ToolBar_ConProps_ToolTip;
            _conPropButton.Click += new EventHandler(ConnPropertiesMenuItemClick);

            // Calibrate Color
            _calibrateColorButton = new ToolStripButton(KxGuiResources.img_Common_CalibrateColor);
            _calibrateColorButton.Click += new EventHandler(CalibrateColorAction);
            _calibrateColorButton.Visible = RcApiCore.IsColorCalibrationSupported();
            _calibrateColorButton.ToolTipText = KxGuiResources.ToolBar_CalibCol_ToolTip;

            // Screenshot
            _screenshotButton = new ToolStripButton(KxGuiResources.img_Common_Camera);
            _screenshotButton.Enabled = false;
            _screenshotButton.Click += VideoScreenshotHandler;
            _screenshotButton.ToolTipText = KxGuiResources.ToolBar_TarScreenshot_ToolTip;

            // Synchronize Mouse
            _syncMouseButton = new ToolStripButton(KxGuiResources.img_Common_SynchronizeMouseCursor);
            _syncMouseButton.Enabled = false;
            _syncMouseButton.Click += new EventHandler(SyncMouseAction);
            _syncMouseButton.ToolTipText = KxGuiResources.ToolBar_SyncMouse_ToolTip;

            // Refresh Screen
            _refreshScreenButton = new ToolStripButton(KxGuiResources.img_Common_RefreshVideo);
            _refreshScreenButton.Enabled = false;
            _refreshScreenButton.Click += new EventHandler(RefreshScreenAction);
            _refreshScreenButton.ToolTipText = KxGuiResources.ToolBar_RefrVid_ToolTip;

            // Auto SenseVideo
            _autoSenseButton = new ToolStripButton(KxGuiResources.img_Common_AutoSenseVideo);
            _autoSenseButton.Visible = RcApiCore.IsVideoAutoAdjustSupported();
            _autoSenseButton.Click += new EventHandler(AutoSenseAction);
            _autoSenseButton.ToolTipText = KxGuiResources.ToolBar_AutoSenseVid_ToolTip;

            // Select CardReader
            _selectCardReaderButton = new ToolStripButton(KxGuiResources.img_Common_SmartCard);
            _selectCardReaderButton.ToolTipText = KxGuiResources.ToolBar_SelCardRead_ToolTip;
            _selectCardReaderButton.Enabled = false;
            _selectCardReaderButton.Visible = RcApiCore.IsSmartCardSupported();

            // Send Ctrl + Alt + Del
            _sendCadButton = new ToolStripButton(KxGuiResources.img_Common_SendCtrl_Alt_Del);
            _sendCadButton.Enabled = false;

            // Adds Ctrl, Alt and Delete with true, then the same keys in reverse order with false,
            // giving a nested sequence.
            RcCore.KeyboardMacro ctrlAltDelKeyboardMacro = new RcCore.KeyboardMacro("Send Ctrl+Alt+Del");
            ctrlAltDelKeyboardMacro.Add(Keys.LControlKey, true);
            ctrlAltDelKeyboardMacro.Add(Keys.LMenu, true);
            ctrlAltDelKeyboardMacro.Add(Keys.Delete, true);
            ctrlAltDelKeyboardMacro.Add(Keys.Delete, false);
            ctrlAltDelKeyboardMacro.Add(Keys.LMenu, false);
            ctrlAltDelKeyboardMacro.Add(Keys.LControlKey, false);

            // The core macro is wrapped in the preferences KeyboardMacro and stored in Tag. The
            // click goes to macroItem_Click, which receives the button as sender.
            _sendCadButton.Tag = new Jalsarix.KxGui.Preferences.KeyboardMacro(ctrlAltDelKeyboardMacro);
            _sendCadButton.Click += new EventHandler(this.macroItem_Click);

            // Single mouse cursor
            _singleCursorMouseButton = new ToolStripButton(KxGuiResources.img_Common_SingleMouseCursor);
            // CheckOnClick on this button and the full-screen and scaling buttons lets each click
            // toggle the pushed state that the click handlers see.
            _singleCursorMouseButton.Click += new EventHandler(this.SingleMouseButtonClick);
            _singleCursorMouseButton.ToolTipText = KxGuiResources.ToolBar_SingleMouseCur_ToolTip;
            // for pushstate
            _singleCursorMouseButton.CheckOnClick = true;

            // Show target screen in full screen mode
            _showTargetScreenButton = new ToolStripButton(KxGuiResources.img_Common_FullScreen);
            _showTargetScreenButton.ToolTipText = KxGuiResources.ToolBar_FullScr_ToolTip;
            // for pushstate
            _showTargetScreenButton.CheckOnClick = true;
            _showTargetScreenButton.Enabled = false;
            _showTargetScreenButton.Click += new EventHandler(this.FullScreenButtonClick);

            // Alternate Video Scaling
            _scalingButton = new ToolStripButton(KxGuiResources.img_Common_Scaling);
            _scalingButton.Enabled = false;
            _scalingButton.Click += new EventHandler(this.ScalingButtonClick);
            _scalingButton.ToolTipText = KxGuiResources.ToolBar_VidScale_ToolTip;
            // for pushstate
            _scalingButton.CheckOnClick = true;

            // Connect audio
            _audioButton = new ToolStripButton(KxGuiResources.img_Common_Audio);
            _audioButton.ToolTipText = KxGuiResources.Audio_ConnectAudio;
            _audioButton.Enabled = false;
            _audioButton.CheckOnClick = false;
            // No Click handler is attached to the audio button here; it starts disabled and is
            // shown only when the core supports audio.
            _audioButton.Visible = RcApiCore.IsAudioSupported();


            // Connect Harddrive
            _connectDriveButton = new ToolStripButton( KxGuiResources.img_Common_Harddrive );
            // No Enabled value is set for the drive and CD/ISO buttons here; UpdateVMMenu decides
            // it.
            _connectDriveButton.ToolTipText = KxGuiResources.Menu_ConnectDrive;
            _connectDriveButton.CheckOnClick = false;
            _connectDriveButton.Click += new EventHandler( this.ConnectDriveMenuItemClick );


            // Connect CD/ISO
            _connectCdIsoButton = new ToolStripButton( KxGuiResources.img_Common_Cdrom );
            _connectCdIsoButton.ToolTipText = KxGuiResources.Menu_ConnectCD;
            _connectCdIsoButton.CheckOnClick = false;
            _connectCdIsoButton.Click += new EventHandler(this.ConnectCdIsoMenuItemClick );

            // toolbutton items
            toolStrip.Items.Add(_conPropButton);
            // Insertion order sets the left-to-right order. The separators split the strip into
            // session and view, video, media, and action groups.
            toolStrip.Items.Add(_singleCursorMouseButton);
            toolStrip.Items.Add(_showTargetScreenButton);
            toolStrip.Items.Add(_scalingButton);
            toolStrip.Items.Add(new ToolStripSeparator());
            toolStrip.Items.Add(_syncMouseButton);
            toolStrip.Items.Add(_refreshScreenButton);
            toolStrip.Items.Add(_autoSenseButton);
            toolStrip.Items.Add(_calibrateColorButton);
            toolStrip.Items.Add(new ToolStripSeparator());
            toolStrip.Items.Add(_audioButton);
            toolStrip.Items.Add(_connectDriveButton);
            toolStrip.Items.Add(_connectCdIsoButton);
            toolStrip.Items.Add(_selectCardReaderButton);

            toolStrip.Items.Add(new ToolStripSeparator());
            toolStrip.Items.Add(_screenshotButton);
            toolStrip.Items.Add(_sendCadButton);

            // adjust scalling for toolbar buttons
            foreach (var obj in toolStrip.Items) {
                // Button images are drawn at their own size with a 1-pixel margin, so they are not
                // stretched to the strip's ImageScalingSize.
                if (obj is ToolStripButton) {
                    ((ToolStripButton)obj).ImageScaling = ToolStripItemImageScaling.None;
                    ((ToolStripButton)obj).Margin = new Padding(1);
                }
            }

            // toolbar settings
            toolStrip.GripStyle = ToolStripGripStyle.Hidden;
            // Sets the strip's image scaling size to 24 by 24 pixels; the buttons above opt out of
            // scaling to it.
            toolStrip.ImageScalingSize = new Size(24, 24);
            toolStrip.ResumeLayout();
            return toolStrip;
        }
    }
}
