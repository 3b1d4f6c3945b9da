/*
 * A Windows Forms window that shows one remote console session for a KVM port. On Load it
 * subscribes to many RcCore events, builds the menu bar, tool strip and status bar around the KVM
 * control, wires the audio and smart-card helpers to their buttons and menu items, registers
 * hotkeys and then picks a screen and location for the window. Afterwards, RcCore notifications
 * show or hide menu and toolbar items, update the virtual-media drive indexes, and can end the
 * session when this port drops out of the port list. Keyboard input to the target is turned off
 * while a menu is open and turned back on when the menu closes or the KVM control is clicked.
 */
using Com.Jalsarix.AudioCore;
using Com.Jalsarix.Core;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.RcCore;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using static Com.Jalsarix.KxGui.VMHelper;

namespace Com.Jalsarix.KxGui
{
    public partial class RemoteConsoleFrame : Form, IHelpWindowOwner
    {
        /// <summary>
        /// Raised on every FormClosing, with no arguments, and only when at least one subscriber is
        /// attached.
        /// </summary>
        public event GenericEventHandler FrameCloseHandlerEvent;

        public event GenericEventHandler ExitHandlerEvent;

        /// <summary>
        /// Raised when a port list arrives that no longer contains this window's port, after the
        /// error message box has been closed.
        /// </summary>
        public event GenericEventHandler ServerQuitNotificationEvent;

        public event GenericEventHandler SessionTerminatedEvent;

        public event GenericEventHandler SingleMouseModeLeftEvent;
        public event GenericEventHandler InitiallyConnected;

        /// <summary>
        /// True when no monitor position was given, or when the position is exactly (0,0). For
        /// example, a position of (1920,0) gives false.
        /// </summary>
        public bool IsTopLeft
        {
            get { return _monitorPos == null || (_monitorPos.Value.X == 0 && _monitorPos.Value.Y == 0); }
        }

        /// <summary>
        /// Index 0 is the first or only monitor, whatever the monitor count.
        /// </summary>
        public bool IsPrimaryOrSingle
        {
            get { return _monitorIndex == 0; }
        }

        public bool IsPrimary
        {
            // Unlike IsPrimaryOrSingle, this also needs more than one monitor: index 0 with a
            // count of 1 gives false here but true there.
            get { return (_monitorIndex == 0 && _numberOfMonitorsForTarget > 1); }
        }

        public bool IsSecondary
        {
            // Any non-zero index counts as secondary; the monitor count is not checked.
            get { return _monitorIndex != 0; }
        }

        public bool IsMultiMonitorPort
        {
            get { return _numberOfMonitorsForTarget > 1; }
        }

        /// <summary>
        /// A permission that has not been set (null) counts as granted.
        /// </summary>
        private bool CcPowerControlPermission
        {
            get
            {
                if (_ccPowerControlPermission == null)
                {
                    return true;
                }
                return (bool)_ccPowerControlPermission;
            }
        }

        /// <summary>
        /// As with power control, a null permission counts as granted.
        /// </summary>
        private bool CcTerminalBlockPermission
        {
            get
            {
                if (_ccTerminalBlockPermission == null)
                {
                    return true;
                }
                return (bool)_ccTerminalBlockPermission;
            }
        }

        private bool PowerOperationInProgress
        {
            get { return _powerOperationInProgress; }
            // Each assignment refreshes the power menu state and tooltip, so the UI follows the
            // flag without a separate call.
            set
            {
                _powerOperationInProgress = value;
                UpdatePowerControlStateAndTooltip();
            }
        }

        /// <summary>
        /// Starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        private event BoolPropertyNotifier SingleMouseCursorHandler = b => { };
        private readonly KeyboardMacroManager _keyboardMacroManager = new KeyboardMacroManager();

        private const bool UseAlwaysOnTopForFullscreen = false;

        /// <summary>
        /// Hotkey IDs. Macro slots run from HOTKEY_MACRO_0 (4) to HOTKEY_MACRO_9 (13), which gives
        /// ten IDs for macros 0 to 9.
        /// </summary>
        private const int HOTKEY_EXIT_FULLSCREEN = 0;
        private const int HOTKEY_EXIT_SINGLE_CURSOR = 1;
        private const int HOTKEY_SCALING = 2;
        private const int HOTKEY_REMINDER = 3;
        private const int HOTKEY_MACRO_0 = 4;
        private const int HOTKEY_MACRO_9 = 13;
        private const int HOTKEY_CONNECTION_EXIT = 14;

        /// <summary>
        /// Starts as an empty array rather than null, so code that loops over it works before any
        /// user macros are loaded.
        /// </summary>
        private ToolStripItem[] _userMacroMenus = new ToolStripItem[0];

        private bool _firstSingleCursorMode = true;

        private bool _serverQuitNotificationReceived;
        private string _portName = string.Empty;

        private DevicePreferencesManager _devicePreferencesManager;
        private readonly ApplicationPreferencesManager _applicationPreferencesManager;

        /// <summary>
        /// Position in the VM config list of the removable-media entry. When a VM config arrives
        /// for a port with non-zero VM permissions, it is reset to -1 and then set to the last
        /// matching position.
        /// </summary>
        private int _localMsIndex = 1;

        private RcCore.RcCore _rcApiCore;
        private StatusBar _statusBar;
        private ToolStrip _toolStrip;
        private MenuStrip _menuStrip;
        private Control _kvmControl;

        KeysConverter _keysConverter = new KeysConverter();

        private Size _prevSize = Size.Empty;

        /// <summary>
        /// Stays true until a license change arrives. After that it is true only when both the
        /// audio and smartcard features are licensed.
        /// </summary>
        private bool _isLicensedForClientSettings = true;

        #region Color calibration / Video Settings
        private ToolStripMenuItem _refreshScreenMenuItem;
        private ToolStripButton _refreshScreenButton;
        private ToolStripMenuItem _autoSenseMenuItem;
        private ToolStripButton _autoSenseButton;
        private ToolStripMenuItem _calibrateColorMenuItem;
        private ToolStripButton _calibrateColorButton;
        private ToolStripMenuItem _clearVideoSettingsCacheMenuItem;
        #endregion

        #region mouse modes + cursor shape
        private ToolStripButton _syncMouseButton;
        private ToolStripMenuItem _syncMouseMenuItem;
        private ToolStripButton _sendCadButton;
        private ToolStripMenuItem _singleMouseMenuItem;
        private ToolStripButton _singleCursorMouseButton;
        private ToolStripRadioMenuItem _defaultShapeItem;
        private ToolStripRadioMenuItem _dotShapeItem;
        private ToolStripRadioMenuItem _crossShapeItem;
        private ToolStripRadioMenuItem _transparentShapeItem;
        private ToolStripRadioMenuItem _absoluteMouseMenuItem;
        private ToolStripRadioMenuItem _intelligentMouseMenuItem;
        private ToolStripRadioMenuItem _standardMouseMenuItem;
        #endregion

        #region keyboard macros
        private Hashtable keyboardMacros;

        private ToolStripMenuItem _keyboardMenu;
        private ToolStripMenuItem _setKbMouseOptionsMenuItem;
        private ToolStripItem[] _sunKeysMacroMenus;
        private ToolStripMenuItem _addMacroDialogMenuItem;

        #endregion

        #region Virtual Media / USB profiles
        private ToolStripMenuItem _usbProfilesMenu;
        private UsbProfileList _usbProfileList;
        private ToolStripMenuItem _otherProfiles;
        #endregion
        private ToolStripButton _conPropButton;
        private ToolStripMenuItem _conPropMenuItem;
        private ToolStripMenuItem _connInfoMenuItem;
        private ToolStripMenuItem _exitMenuItem;
        private ToolStripMenuItem _virtualMediaMenu;
        private ToolStripMenuItem _viewStatusBarMenuItem;
        private ToolStripMenuItem _viewToolBarMenuItem;
        private TableLayoutPanel _containerPanel;
        private Panel _controlContainer;
        private ToolStripButton _scalingButton;
        private ToolStripMenuItem _scalingMenuItem;
        private ToolStripButton _showTargetScreenButton;
        private ToolStripMenuItem _usbProfilesHelpMenuItem;
        private ToolStripMenuItem _powerMenu;
        private ToolStripMenuItem _powerOnMenuItem;
        private ToolStripMenuItem _powerOffMenuItem;
        private ToolStripMenuItem _powerCycleMenuItem;
        private ToolStripMenuItem _toolsMenu;
        private ToolStripMenuItem _snapshotMenuItem;
        private ToolStripMenuItem _externalDeviceMenuItem;

        private DeviceConnectionParams _deviceConnectionParams;

        #region Full-screen control variables
        private bool _fullScreen;
        private FormWindowState _prevWindowState;
        private FormBorderStyle _prevWindowBorder;
        private FullScreenMenubarHandler _fullScreenMenubarHandler;
        #endregion

        private bool _singleMouseCursor;

        /// <summary>
        /// Connection Start Time
        /// </summary>
        private DateTime _connectionStartTime;

        private ToolStripMenuItem _videoSettingsMenuItem;

        private VideoSettings _videoSettings;

        private KvmPort _kvmPort;

        /// <summary>
        /// Position of the CD/ISO entry in the VM config list; updated together with _localMsIndex.
        /// </summary>
        private int _cdIsoMsIndex;
        private ToolStripMenuItem _targetScreenshotMenuItem;
        private ToolStripButton _screenshotButton;
        private ToolStripMenuItem _videoMenu;
        private ToolStripMenuItem _targetScreenResolutionMenuItem;
        private ToolStripMenuItem _mouseMenu;

        /// <summary>
        /// RFB Session ID received from CC FW
        /// </summary>
        private uint _rfbSessionId;

        /// <summary>
        /// Virtual media helper interface to provide interface to virtual media proxy server.
        /// </summary>
        private IVMConnectHelper _vmLocalConnectHelper;

        /// <summary>
        /// Virtual media helper interface to provide interface to virtual media proxy server.
        /// </summary>
        private IVMProxyConnectHelper _vmCDISOConnectHelper;

        private ToolStripMenuItem _connectDriveMenuItem;
        private ToolStripMenuItem _connectCdIsoMenuItem;
        private ToolStripButton _connectDriveButton;
        private ToolStripButton _connectCdIsoButton;
        private List<VMMountRequestResponse> _remoteISOList;
        /// <summary>
        /// Read from the PinMenuToolbar preference in the constructor.
        /// </summary>
        private bool _pinState;
        /// <summary>
        /// Set once the client menu and toolbar items have been stripped, so a second request does
        /// nothing.
        /// </summary>
        private bool _clientMenuItemsHidden;

        #region sc
        private ToolStripMenuItem _smartCardMenu;
        private ToolStripButton _selectCardReaderButton;
        private ToolStripMenuItem _smartCardMenuItem;
        private SmartCardHelper _smartCardHelper;
        private SelectCardReaderAction _selectCardReaderAction;
        #endregion
        
        #region Pclink ILM
        private AudioCore.AudioCore _audioCore;
        private ToolStripMenuItem _audioMenu;
        private ToolStripMenuItem _audioMenuItem;
        private ToolStripMenuItem _audioSettingsMenuItem;

        private ToolStripButton _audioButton;

        private ConnectAudioAction _connectAudioAction;
        private AudioSettingsAction _audioSettingsAction;

        private AudioHelper _audioHelper;
        #endregion
        
        /// <summary>
        /// Fallback window position, used when no screen-based location can be found during Load.
        /// </summary>
        private readonly Point? _startLocation;
        private Point? _monitorPos;
        private Screen _screen;
        /// <summary>
        /// Set when RcCore reports the connection as established.
        /// </summary>
        private bool _useCurrentScreen;
        internal const string PLACEMENTPATH = "Software\\App\\Jalsarix\\RAKC\\VideoWindows\\";
        private int _monitorIndex;
        private int _numberOfMonitorsForTarget;

        private Size? _initialResolution;

        private ConnectionInfoDialog _connectionInfoDialog;
        private ConnectionPropertiesDialog _connectionPropertiesDialog;
        private AboutDialog _aboutDialog;

        /// <summary>
        /// Null until set, and then read through CcPowerControlPermission, which treats null as
        /// permitted.
        /// </summary>
        private bool? _ccPowerControlPermission;
        private bool? _ccTerminalBlockPermission;
        private bool _powerOperationInProgress;

        /// <summary>
        /// Only stores the placement inputs and preferences and hooks the form events. The widgets
        /// and RcCore subscriptions are created later in Load, so nothing that uses them can run
        /// from here.
        /// </summary>
        public RemoteConsoleFrame(ApplicationPreferencesManager applicationPreferencesManager, Point? startLocation, Point? monitorPos, int monitorIndex, int numberOfMonitorsForTarget, Size? initialResolution)
        {
            _startLocation = startLocation;
            _monitorPos = monitorPos;
            _monitorIndex = monitorIndex;
            _numberOfMonitorsForTarget = numberOfMonitorsForTarget;
            _initialResolution = initialResolution;

            _applicationPreferencesManager = applicationPreferencesManager;

            _pinState = _applicationPreferencesManager.AppPreferences.PinMenuToolbar;

            Load += RemoteConsoleFrame_Load;

            FormClosing += RemoteConsoleFrame_FormClosing;
            Layout += RemoteConsoleFrame_Layout;

            Text = KxGuiResources.RemoteConsole_Window_Title;

            UIUtils.SetupIcon(this);
        }

        /// <summary>
        /// Pairs with MenuStart: keystrokes go back to the target once the menu closes.
        /// </summary>
        private void RemoteConsoleFrame_MenuComplete(object sender, EventArgs e)
        {
            Logger.Debug("RemoteConsoleFrame_MenuStart - setting keyboard active");
            RcApiCore.SetKeyboardInputActive();
        }

        /// <summary>
        /// While a menu is open, keystrokes stay local instead of being sent to the target.
        /// </summary>
        private void RemoteConsoleFrame_MenuStart(object sender, EventArgs e)
        {
            Logger.Debug("RemoteConsoleFrame_MenuStart - setting keyboard inactive");
            RcApiCore.SetKeyboardInputInactive();
        }

        /// <summary>
        /// Clicking the video area gives keyboard input back to the target, for example after focus
        /// was taken elsewhere.
        /// </summary>
        private void KvmControl_Click(object sender, EventArgs e)
        {
            Logger.Debug("KvmControl_Click - setting keyboard active");
            RcApiCore.SetKeyboardInputActive();
        }

        private void RemoteConsoleFrame_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (FrameCloseHandlerEvent != null)
            {
                FrameCloseHandlerEvent();
            }
        }

        /// <summary>
        /// Runs in this order: RcCore subscriptions, widget creation and layout inside a suspended
        /// layout, then the audio and smart-card wiring, preference events and hotkeys, and finally
        /// screen placement and the cursor shape.
        /// </summary>
        private void RemoteConsoleFrame_Load(object sender, EventArgs e)
        {
            #region Subscribe VideoCore events
            RcApiCore.SetCaptureWithoutFocus(true);

            RcApiCore.VideoAutoAdjustSupportChanged += VideoAutoAdjustSupportChanged;
            RcApiCore.VideoRefreshSupportChanged += VideoRefreshSupportChanged;
            RcApiCore.ColorCalibrationSupportChanged += ColorCalibrationSupportChanged;
            RcApiCore.VideoSettingsClearCacheSupportChanged += VideoSettingsClearCacheSupportChanged;

            RcApiCore.MouseModeChanged += MouseModeChanged;
            RcApiCore.MouseModeChangeSupportChanged += MouseModeChangeSupportChanged;
            RcApiCore.MouseSyncSupportChanged += MouseSyncSupportChanged;

            RcApiCore.SunKeyboardSupported += SunKeyboardSupported;
            RcApiCore.SingleCursorModeChanged += SingleCursorModeChanged;
            RcApiCore.SingleCursorModeSupportChanged += SingleCursorModeSupportChanged;
            /// MOUSE SUPPORT CONTROLLED BY *ACTIVE PORT*, SUPPORT COMES BEFORE SWITCH
            RcApiCore.SupportedMouseModesChanged += SupportedMouseModesChanged;
            RcApiCore.UsbProfileListChanged += UsbProfileListChanged;

            // Two handlers are attached to the same event, so both run for each notification, in
            // subscription order.
            RcApiCore.ReceivedNotification += RcApiCore_ReceivedNotification;
            RcApiCore.ReceivedNotification += RcApiCore_OneTimeSwitchCompletedNotification;

            // connection events
            RcApiCore.Disconnected += RcApiCore_Disconnected;
            RcApiCore.HotkeyDetected += RcApiCore_HotkeyDetected;

            RcApiCore.VideoSettingsUpdated += RcApiCore_VideoSettingsUpdated;
            RcApiCore.VideoSettingsSupportChanged += RcApiCore_VideoSettingsSupportChanged;
            RcApiCore.ServerSessionIdChanged += RcApiCore_ServerSessionIdChanged;
            RcApiCore.RemoteIsoListChanged += RcApiCore_RemoteIsoListChanged;

            RcApiCore.AudioSupportedChanged += RcApiCore_AudioSupportedChanged;
            RcApiCore.LicenseFeatureSupportChanged += RcApiCore_LicenseChanged;
            RcApiCore.PortListChanged += RcApiCore_PortListChanged;
            RcApiCore.Connected += RcApiCore_Connected;
            RcApiCore.VirtualMediaConfigChanged += RcApiCore_VirtualMediaConfigChanged;
            RcApiCore.PowerControlEnabledChanged += RcApiCore_PowerControlEnabledChanged;
            RcApiCore.RawVideoSnapshotSupportedChanged += RcApiCore_RawVideoSnapshotSupportedChanged;
            RcApiCore.CimLanguageOptionsSupportedChanged += RcApiCore_CimLanguageOptionsSupportedChanged;
            RcApiCore.SmartCardSupportedChanged += RcApiCore_SmartCardSupportedChanged;
            RcApiCore.TerminalBlockSupportedChanged += RcApiCore_TerminalBlockSupportedChanged;
            RcApiCore.HideClientMenuEnforcedChanged += RcApiCore_HideClientMenuEnforcedChanged;
            RcApiCore.ResolutionChanged += RcApiCore_ResolutionChanged;

            RcApiCore.EricSessionIdChanged += RcApiCore_EricSessionIdChanged;
            #endregion

            // Layout is held until ResumeLayout below, so the bars, panel and client size are all
            // applied in one pass.
            SuspendLayout();
            // Reset to the origin here; it is overwritten later in Load if a location is found.
            Location = Point.Empty;

            // create widge
            _statusBar = new StatusBar(RcApiCore);
            _statusBar.SetStatusMessage(KxGuiResources.StatusBar_Intializing_Connection);
            _toolStrip = CreateToolStrip();
            _toolStrip.Visible = _applicationPreferencesManager.AppPreferences.AlwaysShowToolbar;
            _statusBar.Visible = _applicationPreferencesManager.AppPreferences.AlwaysShowStatusBar;

            // _kvmControl is passed as it stands, so it must already be assigned when Load runs.
            // The Click hook is added after layout.
            LayoutChildren(CreateMenuBar(), _toolStrip, _statusBar, _kvmControl);

            _kvmControl.Click += KvmControl_Click;

            LoadKeyboardMacroMenu();
            // The client size is taken from the container's preferred size, so it must follow
            // LayoutChildren and the macro menu load.
            ClientSize = _containerPanel.PreferredSize;

            // Handles a hide policy that is already in force at load time.
            // RcApiCore_HideClientMenuEnforcedChanged covers only later changes.
            if (RcApiCore.IsHideClientMenuEnforced())
            {
                RemoveClientMenuAndToolbarItems();
            }
            ResumeLayout();

            #region dev audio
            // The same ConnectAudioClicked handler serves both the toolbar button and the menu
            // item, so both behave the same.
            _audioHelper = new AudioHelper(this._audioMenu, RcApiCore, this);
            _audioHelper.ToolTipChanged += AudioHelperToolTipChanged;
            _connectAudioAction = new ConnectAudioAction(_audioHelper, this);

            _audioButton.Click += _connectAudioAction.ConnectAudioClicked;
            _audioMenuItem.Click += _connectAudioAction.ConnectAudioClicked;

            _audioSettingsAction = new AudioSettingsAction(this);
            _audioSettingsMenuItem.Click += _audioSettingsAction.AudioSettingsClicked;
            #endregion

            #region sc
            // Built the same way as the audio part: one helper owns the menu, and a single action
            // handles both the button click and the menu click.
            _smartCardHelper = new SmartCardHelper(_smartCardMenu, RcApiCore, this);
            _smartCardMenu.EnabledChanged += SmartCardMenuEnabledChanged;
            _smartCardHelper.ToolTipChanged += SmartCardHelperToolTipChanged;
            _selectCardReaderAction = new SelectCardReaderAction(_smartCardHelper, this);

            _selectCardReaderButton.Click += _selectCardReaderAction.SelectCardReaderClicked;
            _smartCardMenuItem.Click += _selectCardReaderAction.SelectCardReaderClicked;
            #endregion

            // Preference change events are subscribed only after all the widgets they affect
            // exist.
            _applicationPreferencesManager.FullScreenOptionEvent += FullScreenOptionEvent;
            _applicationPreferencesManager.SingleMouseOptionEvent += SingleMouseOptionEvent;
            _applicationPreferencesManager.ScalingOptionEvent += ScalingOptionEvent;
            _applicationPreferencesManager.ConnectionExitOptionEvent += ConnectionExitOptionEvent;
            _audioMenu.EnabledChanged += AudioMenuEnabledChanged;

            RegisterHotKeys();


            // Three cases decide the placement. 1) Launch-in-fullscreen is on and the local
            // screens can hold all target monitors: each frame goes to its own screen. For
            // example, with 2 target monitors and 2 screens, index 0 goes to the primary and index
            // 1 to GetSecondaryScreen(1). 2) Otherwise, any count other than 1 (including 0, or 2
            // target monitors on a single local screen) uses the primary screen, offset by
            // _monitorPos. 3) A single monitor uses the saved screen, the screen under the start
            // location, or the primary screen.
            Point? location = null;

            if (this._applicationPreferencesManager.AppPreferences.EnableLaunchInFS && _numberOfMonitorsForTarget > 1 && _numberOfMonitorsForTarget <= UIUtils.ScreenCount)
            {
                // if we support dual monitor, primary and secondary window respect individual monitor placement settings

                _screen = IsPrimaryOrSingle ? UIUtils.PrimaryScreen : UIUtils.GetSecondaryScreen(_monitorIndex);
                location = UIUtils.GetLocationOfScreen(_screen);
            }
            else if (_numberOfMonitorsForTarget != 1)
            {
                // otherwise, with more than one monitor enabled on target, put the window in top, left of primary
                location = UIUtils.GetLocationOfScreen(_screen = UIUtils.PrimaryScreen, _monitorPos);
            }
            else
            {
                // single monitor, use the user's saved screen preference
                _screen = this._applicationPreferencesManager.AppPreferences.Screen != null
                              ? UIUtils.GetScreenByName(this._applicationPreferencesManager.AppPreferences.Screen)
                              : _startLocation != null
                                    ? Screen.FromPoint(_startLocation.Value)
                                    : UIUtils.PrimaryScreen;
                // The location comes from the saved screen name, not from _screen. If this gives
                // null, the start location is used below.
                location = UIUtils.GetLocationOfScreen(this._applicationPreferencesManager.AppPreferences.Screen);
            }

            // Falls back to the position passed to the constructor.
            if (location == null)
            {
                location = _startLocation;
            }

            // Only a known location switches the form to manual positioning; otherwise
            // StartPosition is left as it was.
            if (location != null)
            {
                this.Location = new Point(location.Value.X, location.Value.Y);
                this.StartPosition = FormStartPosition.Manual;
                AdjustLocation();
            }
            ApplyCursorShape();
        }

        #region Event Handlers

        /// <summary>
        /// Returns this port's UniquePortId if it is still in the list, and copies its CIM and VM
        /// port types when they are present. If it is missing, including when the list is empty,
        /// the code shows an error with the port name, raises ServerQuitNotificationEvent and
        /// returns null.
        /// </summary>
        private string RcApiCore_PortListChanged(object sender, KvmPortList portlist)
        {
            // Check if this port is in the port list, if so return
            // the UniquePortId associated with the PortName, otherwise
            // the server quit notification must have arrived and we need
            // to close this window

            foreach (KvmPort item in portlist)
            {
                // Each listed item is compared with this port's unique id through the item's
                // Equals.
                if (item.Equals(KvmPort.UniquePortId))
                {
                    // A null CimType leaves this port's CimType and VmPortType as they were.
                    if (item.CimType != null) // virtual kvm switches do not have any cim type
                    {
                        this.KvmPort.CimType = item.CimType;
                        this.KvmPort.VmPortType = item.VmPortType;
                    }
                    return item.UniquePortId;
                }
            }
            MsgBox.Show(
                this, 
                String.Format(KxGuiResources.PP_NOTIFICATION_10020002, this.KvmPort.PortName), 
                KxGuiResources.NOTIFICATION_TITLE_ERROR, 
                MessageBoxButtons.OK, 
                MessageBoxIcon.Error
                );
            if (ServerQuitNotificationEvent != null)
            {
                ServerQuitNotificationEvent();
            }
            return null;
        }

        private void RcApiCore_Connected(object sender)
        {
            _useCurrentScreen = true;
        }


        #region Systray Event handlers

        /// <summary>
        /// Always returns true.
        /// </summary>
        private bool IsSizeFollowsChild()
        {
            return true;
        }

        #endregion

        /// <summary>
        /// Ignores the feature and supported arguments and asks RcCore again for both licenses. For
        /// example, audio licensed but smartcard not gives false. Then it re-evaluates the power,
        /// smart-card and audio enabled states.
        /// </summary>
        private void RcApiCore_LicenseChanged(object sender, string feature, bool supported)
        {
            _isLicensedForClientSettings = RcApiCore.IsFeatureLicensed("audio") && RcApiCore.IsFeatureLicensed("smartcard");

            UpdatePowerControlStateAndTooltip();
            this._smartCardHelper.EvaluateEnabled();
            _audioHelper.EvaluateEnabled();
        }

        private void RcApiCore_RemoteIsoListChanged(object sender, List<VMMountRequestResponse> list)
        {
            // Keeps the list reference as given; no copy is made.
            _remoteISOList = list;
        }

        private void RcApiCore_VirtualMediaConfigChanged(object sender, VMConfigInfo config)
        {
            // After disposal, the handler returns before it touches any menus or helpers.
            if (IsDisposed)
            {
                return;
            }

            //For Administrators, VmPermission is empty in KvmPort
            //So, VM Menu should be updated as per config change.
            List<VMConfigInfo.Config> vmConfig = config.VmConfig;
            // Drive indexes are recalculated only when the port has non-zero VM permissions. With
            // zero permissions they keep their previous values and UpdateVMMenu is not called
            // here. In the scan, the last matching entry wins. For example, the flags [CD,
            // Removable, CD] give _cdIsoMsIndex 2 and _localMsIndex 1. An entry carrying both
            // flags sets both indexes, and no match leaves -1.
            if (!this.KvmPort.VmPermission.Equals((KvmPort.VmPermissions)0))
            {
                _cdIsoMsIndex = -1;
                _localMsIndex = -1;

                for (int i = 0; i < vmConfig.Count; i++)
                {
                    if (((int)vmConfig[i] & (int)VMConfigInfo.Config.CD) > 0)
                    {
                        _cdIsoMsIndex = i;
                    }
                    if (((int)vmConfig[i] & (int)VMConfigInfo.Config.Removable) > 0)
                    {
                        _localMsIndex = i;
                    }
                }
                UpdateVMMenu();
            }
            // Each list stays null when no entry carries its flag, and the index helpers are then
            // built with null. Each VMFeatures records the entry's position and its raw flag
            // value.
            List<VMFeatures> smartCARDs = null;
            List<VMFeatures> AudioTypes = null;

            for (int i = 0; i < vmConfig.Count; i++)
            {
                if (((int)vmConfig[i] & (int)VMConfigInfo.Config.SmartCard) > 0)
                {
                    if (smartCARDs == null)
                    {
                        smartCARDs = new List<VMFeatures>(10);
                    }
                    smartCARDs.Add(new VMFeatures(i, (int)vmConfig[i]));
                }
                if (((int)vmConfig[i] & (int)VMConfigInfo.Config.Audio) > 0)
                {
                    if (AudioTypes == null)
                    {
                        AudioTypes = new List<VMFeatures>(10);
                    }
                    AudioTypes.Add(new VMFeatures(i, (int)vmConfig[i]));
                }
            }

            _smartCardHelper.SetSmartCardIndexHelper(new SmartCardIndexHelper(smartCARDs));
            _audioHelper.SetAudioIndexHelper(new AudioIndexHelper(AudioTypes));

            Logger.Info("VM Config Info Received : " + config);
        }

        private void RcApiCore_AudioSupportedChanged(object sender, bool supported)
        {
            // Only visibility changes here; the helpers set the enabled state.
            _audioButton.Visible = supported;
            _audioMenu.Visible = supported;
        }

        private void RcApiCore_PowerControlEnabledChanged(object sender, bool enabled)
        {
            // Passes the reported flag to the overload, which updates the enabled state and the
            // tooltip.
            UpdatePowerControlStateAndTooltip(enabled);
        }

        private void RcApiCore_RawVideoSnapshotSupportedChanged(object sender, bool supported, List<RcCoreConstants.ColorFormat> colorFormats)
        {
            // The snapshot item is shown only when raw snapshots are supported and at least one
            // color format is offered. colorFormats is read only when supported is true. The
            // Contains checks stop the item from being added twice and make removal a no-op when
            // it is already gone.
            if (supported && (colorFormats.Count > 0))
            {
                if (!_toolsMenu.DropDownItems.Contains(_snapshotMenuItem))
                {
                    _toolsMenu.DropDownItems.Add(_snapshotMenuItem);
                }
            }
            else if(_toolsMenu.DropDownItems.Contains(_snapshotMenuItem))
            {
                _toolsMenu.DropDownItems.Remove(_snapshotMenuItem);
            }
        }

        private void RcApiCore_CimLanguageOptionsSupportedChanged(object sender, bool supported)
        {
            // Shows or hides the keyboard/mouse options item as RcCore reports support.
            _setKbMouseOptionsMenuItem.Visible = supported;
        }

        private void RcApiCore_SmartCardSupportedChanged(object sender, bool supported)
        {
            // The smart-card menu and its toolbar button are always shown or hidden together.
            _smartCardMenu.Visible = supported;
            _selectCardReaderButton.Visible = supported;
        }

        #endregion

        private void RcApiCore_TerminalBlockSupportedChanged(object sender, bool supported)
        {
            // Shows or hides the external device item as RcCore reports terminal block support.
            _externalDeviceMenuItem.Visible = supported;
        }

        #region Menu/Toolbar Managemet code

        /// <summary>
        /// Managment of ToolBar/MenuBar
        /// </summary>
        private void RemoveClientMenuAndToolbarItems()
        {
            // The flag makes repeated calls harmless; Load and the enforcement change handler can
            // both call this.
            if (_clientMenuItemsHidden)
            {
                return;
            }

            // A snapshot array is looped over, so items can be removed without changing the
            // collection being enumerated.
            ToolStripItem[] toolStripItems = new ToolStripItem[_toolStrip.Items.Count];
            _toolStrip.Items.CopyTo(toolStripItems, 0);
            foreach (ToolStripItem item in toolStripItems)
            {
                // Only the scaling button is kept on the toolbar, and the toolbar is then hidden
                // anyway.
                if (item != _scalingButton)
                {
                    _toolStrip.Items.Remove(item);
                }
            }
            _toolStrip.Visible = false;

            // The typed array requires every top-level menu strip item to be a ToolStripMenuItem.
            ToolStripMenuItem[] menuItems = new ToolStripMenuItem[_menuStrip.Items.Count];
            _menuStrip.Items.CopyTo(menuItems, 0);
            foreach (ToolStripMenuItem item in menuItems)
            {
                ToolStripItem[] dItems = new ToolStripItem[item.DropDownItems.Count];
                item.DropDownItems.CopyTo(dItems, 0);
                foreach (ToolStripItem mitem in dItems)
                {
                    // Only the scaling and exit items are kept. A top-level menu whose drop-down
                    // ends up empty is removed entirely, so only menus holding one of those two
                    // items remain.
                    if (mitem != _scalingMenuItem && mitem != _exitMenuItem)
                    {
                        item.DropDownItems.Remove(mitem);
                    }
                }
                if (item.DropDownItems.Count == 0)
                {
                    _menuStrip.Items.Remove(item);
                }
            }
            // Set after both passes, so a second call returns straight away.
            _clientMenuItemsHidden = true;
        }

        private void RcApiCore_HideClientMenuEnforcedChanged(object sender, bool hideEnforced)
        {
            // Only true acts; a later false does not bring the removed items back.
            if (hideEnforced)
            {
                RemoveClientMenuAndToolbarItems();
            }
        }

        #endregion
    }

}
