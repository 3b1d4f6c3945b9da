/*
 * Builds the remote console's menu bar and keeps the Virtual Media menu items and their toolbar
 * buttons in step with virtual media connections. CreateMenuBar creates every menu and item, wires
 * click handlers, and gates visibility on RcApiCore capability queries; it returns the strip it
 * stores in _menuStrip. CreateImageConnectHelper and CreateVMConnectHelper build connection
 * helpers and subscribe this frame, the smart card helper and the audio helper to their connect
 * and disconnect events. The connect handler relabels the drive item or the CD/ISO item as a
 * disconnect action. The disconnect path restores the labels and nulls _vmLocalConnectHelper or
 * _vmCDISOConnectHelper, which is the state IsLocalVmConnected and IsCdIsoVmConnected read. When
 * IsMSIndexSharedbyVM returns true, a connection of one kind disables the other kind's item and
 * button until it disconnects.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.VmCore;
 
namespace Com.Jalsarix.KxGui
{
    ///<summary>
    /// Main frame of chevron remote console.
    ///</summary>
    public partial class RemoteConsoleFrame : Form, IHelpWindowOwner
    {
        // Create the menu bar and menu items.
        private MenuStrip CreateMenuBar()
        {
            // Menu Strip
            _menuStrip = new MnemonicAverseMenuStrip();
            // Radio-style items (ToolStripRadioMenuItem) are used in the Mouse menu and its cursor
            // submenu, and the strip is given this custom renderer for drawing them.
            _menuStrip.Renderer = new RadioToolStripRenderer();
            _menuStrip.ShowItemToolTips = true;
            // Layout is suspended while dozens of items are added and resumed just before the
            // method returns; the ResumeLayout call at the end must stay paired with this one.
            _menuStrip.SuspendLayout();
            // Entering and leaving menu mode (keyboard or mouse) raise these two events on the
            // strip itself, not on individual items.
            _menuStrip.MenuActivate += new System.EventHandler(RemoteConsoleFrame_MenuStart);
            _menuStrip.MenuDeactivate += new System.EventHandler(RemoteConsoleFrame_MenuComplete);

            // Held only in a local, so after this method returns the Connection menu is reachable
            // only through _menuStrip.Items.
            ToolStripMenuItem connectionMenu = new ToolStripMenuItem(KxGuiResources.Menu_Connection);

            // Top level menu items
            _keyboardMenu = new ToolStripMenuItem(KxGuiResources.Menu_Keyboard);
            // Keyboard, Video, Mouse, USB profile, Virtual Media, Smart Card and Audio menus start
            // disabled; Connection, Tools, View, Power and Help start enabled.
            _keyboardMenu.Enabled = false;

            _videoMenu = new ToolStripMenuItem(KxGuiResources.Menu_Video);
            _videoMenu.Enabled = false;

            _mouseMenu = new ToolStripMenuItem(KxGuiResources.Menu_Mouse);
            _mouseMenu.Enabled = false;

            _toolsMenu = new ToolStripMenuItem(KxGuiResources.Menu_Tools);

            ToolStripMenuItem viewMenu = new ToolStripMenuItem(KxGuiResources.Menu_View);

            _usbProfilesMenu = new ToolStripMenuItem(KxGuiResources.Menu_USBProfile);
            _usbProfilesMenu.Enabled = false;

            _otherProfiles = new ToolStripMenuItem(KxGuiResources.Other_Profiles);

            _virtualMediaMenu = new ToolStripMenuItem(KxGuiResources.Menu_VirtualMedia);
            _virtualMediaMenu.Enabled = false;

            _smartCardMenu = new ToolStripMenuItem(KxGuiResources.Menu_SmartCard);
            _smartCardMenu.Enabled = false;
            // Enabled and Visible are independent: a supported but disabled menu is shown greyed,
            // an unsupported one is hidden whatever its Enabled value. The capability query runs
            // once, here.
            _smartCardMenu.Visible = RcApiCore.IsSmartCardSupported();

            ToolStripMenuItem helpMenu = new ToolStripMenuItem(KxGuiResources.Menu_Help);

            _audioMenu = new ToolStripMenuItem(KxGuiResources.Audio_Audio);
            _audioMenu.Enabled = false;
            _audioMenu.Visible = RcApiCore.IsAudioSupported();

            _powerMenu = new ToolStripMenuItem(KxGuiResources.Menu_PowerControl);

            _externalDeviceMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_ExternalDevice);
            _externalDeviceMenuItem.Visible = RcApiCore.IsTerminalBlockSupported();
            // Visibility comes from the device capability, enabled state from the permission
            // property, both read only at creation.
            _externalDeviceMenuItem.Enabled = CcTerminalBlockPermission;

            // Add them to the MenuBar
            _menuStrip.Items.Add(connectionMenu);
            // The order of these Add calls is the left-to-right order on the menu bar, with
            // Connection first and Help last.
            _menuStrip.Items.Add(_usbProfilesMenu);
            _menuStrip.Items.Add(_keyboardMenu);
            _menuStrip.Items.Add(_videoMenu);
            _menuStrip.Items.Add(_mouseMenu);
            _menuStrip.Items.Add(_toolsMenu);
            _menuStrip.Items.Add(viewMenu);
            _menuStrip.Items.Add(_virtualMediaMenu);
            _menuStrip.Items.Add(_audioMenu);
            _menuStrip.Items.Add(_smartCardMenu);
            _menuStrip.Items.Add(_powerMenu);
            _menuStrip.Items.Add(_externalDeviceMenuItem);
            _menuStrip.Items.Add(helpMenu);

            // The loop variable is typed ToolStripMenuItem, so each top-level item is cast; adding
            // a separator or any other ToolStripItem type to the bar would make this loop throw
            // InvalidCastException.
            foreach (ToolStripMenuItem mItem in _menuStrip.Items)
            {
                // Zero padding on each top-level item together with the zero strip padding set
                // near the end keeps the bar compact.
                mItem.Padding = new Padding(0);
            }

            // File Menu items

            _conPropMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_Properties);
            // Properties and Info start disabled; Exit is the only Connection item enabled from
            // the start.
            _conPropMenuItem.Enabled = false;
            _conPropMenuItem.Click += new System.EventHandler(ConnPropertiesMenuItemClick);

            _connInfoMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_Info);
            _connInfoMenuItem.Click += new System.EventHandler(ConnInfoMenuItemClick);
            _connInfoMenuItem.Enabled = false;

            _exitMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_Exit);
            _exitMenuItem.Click += new System.EventHandler(ExitMenuItemClick);

            // Add items to the File menu
            connectionMenu.DropDownItems.Add(_conPropMenuItem);
            // DropDownItems and DropDown.Items are the same collection, so mixing the two forms
            // here and below changes nothing.
            connectionMenu.DropDown.Items.Add(_connInfoMenuItem);
            connectionMenu.DropDown.Items.Add(new ToolStripSeparator());
            connectionMenu.DropDown.Items.Add(_exitMenuItem);

       
            // Keyboard Menu items
            ToolStripMenuItem macroItem = new ToolStripMenuItem(KxGuiResources.Menu_SendCAD);
            // The macro is built as an ordered event list: Left Ctrl, Left Alt (Keys.LMenu) and
            // Delete each added with true, then Delete, Alt and Ctrl added with false in reverse
            // order.
            global::Com.Jalsarix.RcCore.KeyboardMacro newMacro = new global::Com.Jalsarix.RcCore.KeyboardMacro("Send Ctrl+Alt+Del");

            newMacro.Add(Keys.LControlKey, true);
            newMacro.Add(Keys.LMenu, true);
            newMacro.Add(Keys.Delete, true);
            newMacro.Add(Keys.Delete, false);
            newMacro.Add(Keys.LMenu, false);
            newMacro.Add(Keys.LControlKey, false);
            // The Preferences wrapper around the core macro goes into Tag; this item and the CIM
            // options item share macroItem_Click and differ only in the macro they carry.
            macroItem.Tag = new global::Com.Jalsarix.KxGui.Preferences.KeyboardMacro(newMacro);
            macroItem.Click += new System.EventHandler(macroItem_Click);

            _setKbMouseOptionsMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_SetKBMouseOptions);
            // The same variable is reused for a second macro: Left Ctrl true, NumLock true,
            // NumLock false, Left Ctrl false.
            newMacro = new global::Com.Jalsarix.RcCore.KeyboardMacro("Set CIM Keyboard_Mouse Options");
            newMacro.Add(Keys.LControlKey, true);
            newMacro.Add(Keys.NumLock, true);
            newMacro.Add(Keys.NumLock, false);
            newMacro.Add(Keys.LControlKey, false);
            
            _setKbMouseOptionsMenuItem.Tag = new global::Com.Jalsarix.KxGui.Preferences.KeyboardMacro(newMacro);
            _setKbMouseOptionsMenuItem.Click += new System.EventHandler(macroItem_Click);
            // Shown only when the device reports CIM language option support; the macro is built
            // either way.
            _setKbMouseOptionsMenuItem.Visible = RcApiCore.IsCimLanguageOptionsSupported();

            var sendTextToTargetMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_SendTextToTarget);
            // Method-group subscription is equivalent to the explicit new EventHandler form used
            // elsewhere in this method.
            sendTextToTargetMenuItem.Click += SentTextToTarget;

            // Keyboard macro import/export
            var kbMacroImportMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_MacroImport);
            kbMacroImportMenuItem.Click += ImportKeyboardMacros;

            var kbMacroExportMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_MacroExport);
            kbMacroExportMenuItem.Click += ExportKeyboardMacros;

            //Keyboard macro dialog
            _addMacroDialogMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_KeyboardMacroDialog);
            _addMacroDialogMenuItem.Click += new System.EventHandler(KeyboardMacroDialog);

            // add items to Keyboard menu
            _keyboardMenu.DropDownItems.Add(macroItem);
            _keyboardMenu.DropDown.Items.Add(_setKbMouseOptionsMenuItem);
            _keyboardMenu.DropDown.Items.Add(new ToolStripSeparator());
            _keyboardMenu.DropDown.Items.Add(sendTextToTargetMenuItem);
            _keyboardMenu.DropDown.Items.Add(new ToolStripSeparator());
            _keyboardMenu.DropDown.Items.Add(kbMacroImportMenuItem);
            _keyboardMenu.DropDown.Items.Add(kbMacroExportMenuItem);
            _keyboardMenu.DropDown.Items.Add(new ToolStripSeparator());
            _keyboardMenu.DropDown.Items.Add(_addMacroDialogMenuItem);

            // Video Menu items
            _refreshScreenMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_RefreshScreen);
            // Refresh and screenshot start disabled; the other Video items are only shown or
            // hidden by capability, not disabled.
            _refreshScreenMenuItem.Enabled = false;
            _refreshScreenMenuItem.Click += new System.EventHandler(RefreshScreenAction);

            _autoSenseMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_AutoSense);
            _autoSenseMenuItem.Visible = RcApiCore.IsVideoAutoAdjustSupported();
            _autoSenseMenuItem.Click += new System.EventHandler(AutoSenseAction);

            _calibrateColorMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_CalibarateCol);
            _calibrateColorMenuItem.Visible = RcApiCore.IsColorCalibrationSupported();
            _calibrateColorMenuItem.Click += new System.EventHandler(CalibrateColorAction);

            _videoSettingsMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_VidoSettings);
            _videoSettingsMenuItem.Visible = RcApiCore.IsVideoSettingsSupported();
            _videoSettingsMenuItem.Click += new System.EventHandler(VideoSettingsAction);

            _clearVideoSettingsCacheMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_VideoSettingsClearCache);
            _clearVideoSettingsCacheMenuItem.Visible = RcApiCore.IsVideoSettingsClearCacheSupported();
            _clearVideoSettingsCacheMenuItem.Click += new System.EventHandler(ClearVideoSettingsCacheAction);

            _targetScreenshotMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_ScreenShot);
            _targetScreenshotMenuItem.Enabled = false;
            _targetScreenshotMenuItem.Click += new System.EventHandler(VideoScreenshotHandler);
            // EnabledChanged fires only on a real change of Enabled, so EnableVideoMenu runs each
            // time the screenshot item switches between enabled and disabled.
            _targetScreenshotMenuItem.EnabledChanged += new System.EventHandler(EnableVideoMenu);

            // add items to Video menu
            _videoMenu.DropDownItems.Add(_refreshScreenMenuItem);
            _videoMenu.DropDown.Items.Add(_autoSenseMenuItem);
            _videoMenu.DropDown.Items.Add(_calibrateColorMenuItem);
            _videoMenu.DropDown.Items.Add(_videoSettingsMenuItem);
            _videoMenu.DropDown.Items.Add(_clearVideoSettingsCacheMenuItem);
            _videoMenu.DropDown.Items.Add(_targetScreenshotMenuItem);

            // Mouse Menu items
            _syncMouseMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_SyncMouse);
            _syncMouseMenuItem.Enabled = false;
            _syncMouseMenuItem.Click += new System.EventHandler(SyncMouseAction);

            _singleMouseMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_SingleMouse);
            _singleMouseMenuItem.Click += new System.EventHandler(SingleMouseButtonClick);
            // With CheckOnClick the item flips its own Checked state when clicked, so
            // SingleMouseButtonClick sees the already toggled value.
            _singleMouseMenuItem.CheckOnClick = true;

            _absoluteMouseMenuItem = new ToolStripRadioMenuItem(KxGuiResources.Menu_AbsoluteMouse);
            _absoluteMouseMenuItem.Enabled = false;
            _absoluteMouseMenuItem.CheckedChanged += new System.EventHandler(absoluteMouseMenuItem_CheckedChanged);

            _intelligentMouseMenuItem = new ToolStripRadioMenuItem(KxGuiResources.Menu_IntellignetMouse);
            _intelligentMouseMenuItem.Enabled = false;
            _intelligentMouseMenuItem.CheckedChanged += new System.EventHandler(intelligentMouseMenuItem_CheckedChanged);

            _standardMouseMenuItem = new ToolStripRadioMenuItem(KxGuiResources.Menu_StandardMouse);
            _standardMouseMenuItem.Enabled = false;
            // Checked is set before the CheckedChanged handler is attached, so this initial
            // Standard selection does not invoke standardMouseMenuItem_CheckedChanged.
            _standardMouseMenuItem.Checked = true;
            _standardMouseMenuItem.CheckedChanged += new System.EventHandler(standardMouseMenuItem_CheckedChanged);

            // The three mouse-mode items are registered with one group object; all start disabled,
            // with Standard checked.
            ToolStripRadioMenuItemGroup mouseModeGroup = new ToolStripRadioMenuItemGroup();
            mouseModeGroup.addToolStripRadioMenuItem(_absoluteMouseMenuItem);
            mouseModeGroup.addToolStripRadioMenuItem(_intelligentMouseMenuItem);
            mouseModeGroup.addToolStripRadioMenuItem(_standardMouseMenuItem);


            // Cursor item section
            var cursorItem = new ToolStripMenuItem(KxGuiResources.Options_CursorShape);

            _defaultShapeItem = new ToolStripRadioMenuItem(KxGuiResources.Options_CursorShape_Default);
            // The cursor items subscribe to Click, not CheckedChanged, so the Checked assignments
            // below from preferences do not run the handler; only a user click does.
            _defaultShapeItem.Click += new System.EventHandler(cursorShapeMenuItem_CheckedChanged);
            _dotShapeItem = new ToolStripRadioMenuItem(KxGuiResources.Options_CursorShape_Dot);
            _dotShapeItem.Click += new System.EventHandler(cursorShapeMenuItem_CheckedChanged);
            _crossShapeItem = new ToolStripRadioMenuItem(KxGuiResources.Options_CursorShape_Crosshair);
            _crossShapeItem.Click += new System.EventHandler(cursorShapeMenuItem_CheckedChanged);
            _transparentShapeItem = new ToolStripRadioMenuItem(KxGuiResources.Options_CursorShape_Transparent);
            _transparentShapeItem.Click += new System.EventHandler(cursorShapeMenuItem_CheckedChanged);

            // check default item based on cursor shape in app (local) preferences
            if (_applicationPreferencesManager.AppPreferences.CursorShape == "dot")
                _dotShapeItem.Checked = true;
            else if (_applicationPreferencesManager.AppPreferences.CursorShape == "cross")
                _crossShapeItem.Checked = true;
            else if (_applicationPreferencesManager.AppPreferences.CursorShape == "transparent")
                _transparentShapeItem.Checked = true;
            else
                _defaultShapeItem.Checked = true;

            // Each cursor item is already checked or unchecked before it joins the group, and
            // exactly one of the four was checked by the branch above.
            ToolStripRadioMenuItemGroup cursorShapeGroup = new ToolStripRadioMenuItemGroup();
            cursorShapeGroup.addToolStripRadioMenuItem(_defaultShapeItem);
            cursorShapeGroup.addToolStripRadioMenuItem(_dotShapeItem);
            cursorShapeGroup.addToolStripRadioMenuItem(_crossShapeItem);
            cursorShapeGroup.addToolStripRadioMenuItem(_transparentShapeItem);

            cursorItem.DropDownItems.Add(_defaultShapeItem);
            cursorItem.DropDownItems.Add(_dotShapeItem);
            cursorItem.DropDownItems.Add(_crossShapeItem);
            cursorItem.DropDownItems.Add(_transparentShapeItem);
            // End of Cursor item section

            _mouseMenu.DropDownItems.Add(_syncMouseMenuItem);
            _mouseMenu.DropDown.Items.Add(_singleMouseMenuItem);
            _mouseMenu.DropDown.Items.Add(new ToolStripSeparator());
            _mouseMenu.DropDown.Items.Add(cursorItem);
            _mouseMenu.DropDown.Items.Add(new ToolStripSeparator());
            _mouseMenu.DropDown.Items.Add(_absoluteMouseMenuItem);
            _mouseMenu.DropDown.Items.Add(_intelligentMouseMenuItem);
            _mouseMenu.DropDown.Items.Add(_standardMouseMenuItem);

            // Tools Menu items
            ToolStripMenuItem optionItem = new ToolStripMenuItem(KxGuiResources.Menu_Options);
            optionItem.Click += new System.EventHandler(OptionsMenuItemClick);

            // add items to Tools menu
            _toolsMenu.DropDownItems.Add(optionItem);

            //// View Menu items
            _snapshotMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_Snapshot);
            _snapshotMenuItem.Click += new System.EventHandler(SnapShotMenuItemClick);

            _viewToolBarMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_ToolBar);
            _viewToolBarMenuItem.CheckOnClick = true;
            // Checked is loaded from preferences before CheckedChanged is attached, so startup
            // does not run viewToolBarMenuItem_CheckedChanged; later user toggles do.
            _viewToolBarMenuItem.Checked = _applicationPreferencesManager.AppPreferences.AlwaysShowToolbar;
            _viewToolBarMenuItem.CheckedChanged += new System.EventHandler(viewToolBarMenuItem_CheckedChanged);

            _viewStatusBarMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_StatusBar);
            _viewStatusBarMenuItem.CheckOnClick = true;
            // Same ordering as the toolbar item: preference value first, handler second.
            _viewStatusBarMenuItem.Checked = _applicationPreferencesManager.AppPreferences.AlwaysShowStatusBar;
            _viewStatusBarMenuItem.CheckedChanged += new System.EventHandler(viewStatusBarMenuItem_CheckedChanged);

            _scalingMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_ScaleVideo);
            _scalingMenuItem.Enabled = false;
            _scalingMenuItem.Click += new System.EventHandler(ScalingButtonClick);
            // Scaling starts disabled and toggles its own check on click; full screen starts
            // enabled with the same check behaviour.
            _scalingMenuItem.CheckOnClick = true;

            _targetScreenResolutionMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_FullScreen);
            _targetScreenResolutionMenuItem.Click += new System.EventHandler(FullScreenButtonClick);
            _targetScreenResolutionMenuItem.CheckOnClick = true;

            // add items to View menu
            viewMenu.DropDownItems.Add(_viewToolBarMenuItem);
            viewMenu.DropDown.Items.Add(_viewStatusBarMenuItem);
            viewMenu.DropDown.Items.Add(_scalingMenuItem);
            viewMenu.DropDown.Items.Add(_targetScreenResolutionMenuItem);
            // USB Profile Menu items

            _usbProfilesHelpMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_USBProfilesHelp);
            _usbProfilesHelpMenuItem.Click += new System.EventHandler(UsbProfilesHelpMenuItemClick);

            //remote iso menu
            _connectDriveMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_ConnectDrive);
            // Both Virtual Media items start with their Connect labels; VMConnectHelperVMConnected
            // and UpdateVMMenusOnVMDisconnect swap them between connect and disconnect text.
            _connectDriveMenuItem.Click += new System.EventHandler(ConnectDriveMenuItemClick);

            _connectCdIsoMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_ConnectCD);
            _connectCdIsoMenuItem.Click += new System.EventHandler(ConnectCdIsoMenuItemClick);

            _virtualMediaMenu.DropDownItems.Add(_connectDriveMenuItem);
            _virtualMediaMenu.DropDown.Items.Add(_connectCdIsoMenuItem);

            //SmartCard menu item

            _smartCardMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_SelectCardReader);
            // The Select Card Reader item is added to the Smart Card menu and then disabled.
            _smartCardMenu.DropDownItems.Add(_smartCardMenuItem);
            _smartCardMenuItem.Enabled = false;

            //Audio Menu items
            
            _audioMenuItem = new ToolStripMenuItem(KxGuiResources.Audio_ConnectAudio);
            _audioMenu.DropDownItems.Add(_audioMenuItem);

            _audioSettingsMenuItem = new ToolStripMenuItem(KxGuiResources.Audio_Settings);
            _audioMenu.DropDownItems.Add(_audioSettingsMenuItem);
            
            //Power Menu items
            _powerOnMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_PowerOn);
            _powerMenu.DropDownItems.Add(_powerOnMenuItem);

            _powerOffMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_PowerOff);
            _powerMenu.DropDownItems.Add(_powerOffMenuItem);
            
            _powerCycleMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_PowerCycle);
            _powerMenu.DropDownItems.Add(_powerCycleMenuItem);

            // Power handlers are attached after the items are added to the menu, which has the
            // same effect as attaching them first.
            _powerOnMenuItem.Click += new System.EventHandler(PowerOnMenuItemClick);
            _powerOffMenuItem.Click += new System.EventHandler(PowerOffMenuItemClick);
            _powerCycleMenuItem.Click += new System.EventHandler(PowerCycleMenuItemClick);

            //External Device Menu items
            var _externalDeviceSettingsItem = new ToolStripMenuItem(KxGuiResources.Menu_ExternalDevice_Settings);
            _externalDeviceMenuItem.DropDownItems.Add(_externalDeviceSettingsItem);
            _externalDeviceSettingsItem.Click += new System.EventHandler(ExternalDeviceSettingsClick);

            // Help Menu items
            ToolStripMenuItem aboutMenuItem = new ToolStripMenuItem(KxGuiResources.Menu_About);
            helpMenu.DropDownItems.Add(aboutMenuItem);
            aboutMenuItem.Click += new System.EventHandler(AboutMenuItemClick);

            // Zero strip padding pairs with the zero item padding set in the loop above.
            _menuStrip.Padding = new Padding(0);

            _menuStrip.ResumeLayout();

            // The returned strip is the same instance kept in _menuStrip, so the caller and the
            // rest of the class share one object.
            return _menuStrip;
        }

        /// <summary>
        /// Subscribed by both CreateImageConnectHelper and CreateVMConnectHelper, so it handles
        /// every connect event from either helper kind. If _vmCDISOConnectHelper is null, any
        /// connected object takes the drive branch.
        /// </summary>
        private void VMConnectHelperVMConnected(RedirectableObject redirectableObject)
        {
            // The medium of the CD/ISO helper is reported through the CD/ISO item and button. Every
            // other medium, a CD-ROM drive connected through the drive item too, updates the drive
            // item. This mirrors the disconnect, which is keyed on VMType.
            if (_vmCDISOConnectHelper == null || _vmCDISOConnectHelper.Redirectable != redirectableObject)
            {
                // Both branches format the same Menu_DisconnectDrive resource with the
                // redirectable's short name; only the target item and button differ.
                _connectDriveMenuItem.Text = string.Format(KxGuiResources.Menu_DisconnectDrive, redirectableObject.GetShortName());
                // The button's tooltip copies the item text so both show the same disconnect
                // label, and Checked shows the button as pressed while connected.
                _connectDriveButton.ToolTipText = _connectDriveMenuItem.Text;
                _connectDriveButton.Checked = true;
                // When the index is shared, the CD/ISO item and button are disabled and given the
                // GetVmTooltip text; the LOCAL_DRIVE branch of UpdateVMMenusOnVMDisconnect undoes
                // exactly this.
                if (IsMSIndexSharedbyVM())
                {
                    _connectCdIsoMenuItem.Enabled = false;
                    _connectCdIsoButton.Enabled = false;
                    _connectCdIsoMenuItem.ToolTipText = GetVmTooltip();
                    _connectCdIsoButton.ToolTipText = _connectCdIsoMenuItem.ToolTipText;
                }
            }
            else
            {
                _connectCdIsoMenuItem.Text = string.Format(KxGuiResources.Menu_DisconnectDrive, redirectableObject.GetShortName());
                _connectCdIsoButton.ToolTipText = _connectCdIsoMenuItem.Text;
                _connectCdIsoButton.Checked = true;
                // Mirror of the drive case: with a shared index, a CD/ISO connection locks out the
                // drive item and button until the CD/ISO side disconnects.
                if (IsMSIndexSharedbyVM())
                {
                    _connectDriveMenuItem.Enabled = false;
                    _connectDriveButton.Enabled = false;
                    _connectDriveMenuItem.ToolTipText = GetVmTooltip();
                    _connectDriveButton.ToolTipText = _connectDriveMenuItem.ToolTipText;
                }
            }
        }

        /// <summary>
        /// Passes dispose = false because the helper raising this event is already being disposed;
        /// only the menus are reset and the field cleared.
        /// </summary>
        private void VMConnectHelperVMConnectHelperDisposed(VMHelper.VMType type)
        {
            UpdateVMMenusOnVMDisconnect(type, false);
        }

        private void VMConnectHelperVMDisconnected(VMHelper.VMType type)
        {
            // Passes dispose = true so the disconnected helper is disposed here before its field
            // is nulled.
            UpdateVMMenusOnVMDisconnect(type, true);
        }

        /// <summary>
        /// LOCAL_DRIVE resets the drive item and clears _vmLocalConnectHelper; every other VMType
        /// resets the CD/ISO item and clears _vmCDISOConnectHelper.
        /// </summary>
        private void UpdateVMMenusOnVMDisconnect(VMHelper.VMType type, bool dispose)
        {
            if (type == VMHelper.VMType.LOCAL_DRIVE)
            {
                _connectDriveMenuItem.Text = KxGuiResources.Menu_ConnectDrive;
                _connectDriveButton.ToolTipText = _connectDriveMenuItem.Text;
                _connectDriveButton.Checked = false;
                if (IsMSIndexSharedbyVM())
                {
                    _connectCdIsoMenuItem.Enabled = true;
                    _connectCdIsoButton.Enabled = true;
                    // The menu item's tooltip is cleared to null while the button gets the connect
                    // label back as its tooltip, so the two end up different.
                    _connectCdIsoMenuItem.ToolTipText = null;
                    _connectCdIsoButton.ToolTipText = KxGuiResources.Menu_ConnectCD;
                }
                if (dispose)
                {
                    // Disposal must come before the field is nulled; the CD/ISO counterpart
                    // dereferences its field with no null check, so reversing the order would
                    // throw NullReferenceException.
                    DisposeVMLocalConnectHelper();
                }
                // Clearing the field is what makes IsLocalVmConnected return false again.
                _vmLocalConnectHelper = null;
            }
            else
            {
                // Reached for CD_ISO and for any other non-LOCAL_DRIVE type.
                _connectCdIsoMenuItem.Text = KxGuiResources.Menu_ConnectCD;
                _connectCdIsoButton.ToolTipText = _connectCdIsoMenuItem.Text;
                _connectCdIsoButton.Checked = false;
                if (IsMSIndexSharedbyVM())
                {
                    _connectDriveMenuItem.Enabled = true;
                    _connectDriveButton.Enabled = true;
                    _connectDriveMenuItem.ToolTipText = null;
                    _connectDriveButton.ToolTipText = KxGuiResources.Menu_ConnectDrive;
                }
                if (dispose)
                {
                    DisposeVMCDISOConnectHelper();
                }
                // After this IsCdIsoVmConnected returns false and the next CD/ISO click creates a
                // fresh helper.
                _vmCDISOConnectHelper = null;
            }
        }

        /// <summary>
        /// Differs from CreateVMConnectHelper in building a VMProxyConnectHelper, which also
        /// receives RcApiCore, and in returning IVMProxyConnectHelper. Handlers run in subscription
        /// order: the frame's menu update, then smart card, then audio.
        /// </summary>
        private VMHelper.IVMProxyConnectHelper CreateImageConnectHelper(int msIndex, VMHelper.VMType type)
        {
            VMProxyConnectHelper connectHelper = new VMProxyConnectHelper(this, msIndex, KvmPort, _rfbSessionId,
                         _deviceConnectionParams, type, RcApiCore);
            connectHelper.VMConnected += new VMHelper.VMConnectHelperConnectNotification(VMConnectHelperVMConnected);
                connectHelper.VMDisconnected +=
                    new VMHelper.VMConnectHelperDisconnectNotification(VMConnectHelperVMDisconnected);
                connectHelper.VMConnectHelperDisposed += new VMHelper.VMConnectHelperDisconnectNotification(
                    VMConnectHelperVMConnectHelperDisposed);
            // _smartCardHelper and _audioHelper must be non-null before this is called; binding a
            // delegate to a method of a null instance throws NullReferenceException.
            connectHelper.VMConnected +=
                new VMHelper.VMConnectHelperConnectNotification(_smartCardHelper.VMConnectHelperConnectNotification);
            connectHelper.VMDisconnected +=
                new VMHelper.VMConnectHelperDisconnectNotification(
                    _smartCardHelper.VMConnectHelperDisconnectNotification);
            connectHelper.VMConnected += 
                new VMHelper.VMConnectHelperConnectNotification(_audioHelper.VMConnectHelperConnectNotification);
            connectHelper.VMDisconnected += 
                new VMHelper.VMConnectHelperDisconnectNotification(_audioHelper.VMConnectHelperDisconnectNotification);
            return connectHelper;
        }

        /// <summary>
        /// Same event wiring as CreateImageConnectHelper but builds a plain VMConnectHelper without
        /// RcApiCore.
        /// </summary>
        private VMHelper.IVMConnectHelper CreateVMConnectHelper(int msIndex, VMHelper.VMType type)
        {
            VMConnectHelper connectHelper = new VMConnectHelper(this, msIndex, KvmPort, _rfbSessionId,
                _deviceConnectionParams, type);
            connectHelper.VMConnected += new VMHelper.VMConnectHelperConnectNotification(VMConnectHelperVMConnected);
            connectHelper.VMDisconnected +=
                new VMHelper.VMConnectHelperDisconnectNotification(VMConnectHelperVMDisconnected);
            connectHelper.VMConnectHelperDisposed += 
                new VMHelper.VMConnectHelperDisconnectNotification(VMConnectHelperVMConnectHelperDisposed);
            connectHelper.VMConnected +=
                new VMHelper.VMConnectHelperConnectNotification(_smartCardHelper.VMConnectHelperConnectNotification);
            connectHelper.VMDisconnected +=
                new VMHelper.VMConnectHelperDisconnectNotification(
                    _smartCardHelper.VMConnectHelperDisconnectNotification);
            connectHelper.VMConnected += 
                new VMHelper.VMConnectHelperConnectNotification(_audioHelper.VMConnectHelperConnectNotification);
            connectHelper.VMDisconnected += 
                new VMHelper.VMConnectHelperDisconnectNotification(_audioHelper.VMConnectHelperDisconnectNotification);
            return connectHelper;
        }

        /// <summary>
        /// The Yes/No box names the medium by short name and puts the frame's own Text in the
        /// title; cleanupDelegate runs only on Yes, and No leaves everything unchanged.
        /// </summary>
        private void DisconnectVM(MethodInvoker cleanupDelegate, RedirectableObject redirectable)
        {
            if (MsgBox.Show(this, string.Format(KxGuiResources.VMDisconnectQuestion_Message, redirectable.GetShortName()),
                string.Format(KxGuiResources.VMDisconnectQuestion_Title, Text),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                    cleanupDelegate();
            }
        }

        /// <summary>
        /// Connection state is just whether the helper field is non-null; the CD/ISO field is set
        /// as soon as the connect dialog opens, before any actual connection.
        /// </summary>
        private bool IsLocalVmConnected()
        {
            return _vmLocalConnectHelper != null;
        }

        private bool IsCdIsoVmConnected()
        {
            return _vmCDISOConnectHelper != null;
        }

        /// <summary>
        /// Audio and smart card state come from their action objects' Connected flags, not from a
        /// helper field.
        /// </summary>
        private bool IsAudioConnected()
        {
            return _connectAudioAction.Connected;
        }
        
        private bool IsSmartCardConnected()
        {
            return _selectCardReaderAction.Connected;
        }

        /// <summary>
        /// Toggles the CD/ISO connection: with no helper it opens the image dialog, otherwise it
        /// asks before disconnecting.
        /// </summary>
        private void ConnectCdIsoMenuItemClick(object sender, EventArgs e)
        {
            if (!IsCdIsoVmConnected())
            {
                // The helper is stored before the dialog opens, so IsCdIsoVmConnected is already
                // true while the dialog is shown.
                _vmCDISOConnectHelper = CreateImageConnectHelper(_cdIsoMsIndex, VMHelper.VMType.CD_ISO);
                VirtualMediaImageDialog dialog = new VirtualMediaImageDialog(_remoteISOList, _vmCDISOConnectHelper, RcApiCore);
                // The dialog is given to the helper as well as the helper to the dialog, so each
                // holds a reference to the other.
                _vmCDISOConnectHelper.Dialog = dialog;
                // Cancel disposes the helper only if the frame is still alive after the modal
                // dialog; this method does not clear the field, which is cleared by
                // UpdateVMMenusOnVMDisconnect, reached through the helper's disposed and
                // disconnected events.
                if (dialog.ShowDialog(this) == DialogResult.Cancel && !IsDisposed)
                {
                    DisposeVMCDISOConnectHelper();
                }
            }
            else
            {
                // Disconnect is bound to the current helper instance now, but runs only if the
                // user confirms in DisconnectVM.
                DisconnectVM(new MethodInvoker(_vmCDISOConnectHelper.Disconnect), _vmCDISOConnectHelper.Redirectable);
            }
        }

        /// <summary>
        /// Calls Dispose with no null check and does not clear the field, so callers must only use
        /// it while _vmCDISOConnectHelper is set.
        /// </summary>
        private void DisposeVMCDISOConnectHelper()
        {
            _vmCDISOConnectHelper.Dispose();
        }
    }
}
