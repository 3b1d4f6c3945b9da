/*
 * Handles the remote console window's menu actions. These open dialogs, rebuild the USB profile
 * and keyboard macro submenus, connect to or switch KVM ports, apply encoding preferences and set
 * the mouse mode. Modeless dialogs (About, connection info, connection properties) are kept in
 * fields so that only one of each is open; their Disposed handlers clear the field so the next
 * click creates a new one. Modal dialogs live in using blocks and are disposed on close.
 * ConnectToRemoteConsole stores the port, connection parameters and start time, which handlers
 * such as ConnInfoMenuItemClick read later. Event handlers from RcApiCore update cached state such
 * as _videoSettings and _rfbSessionId. Macro menu items keep their KeyboardMacro in Tag, and one
 * shared click handler sends it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Schema;
using System.Xml.Serialization;
using log4net;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.RcCore;
using KeyboardMacro = Com.Jalsarix.KxGui.Preferences.KeyboardMacro;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// The main window of the remote console. It shows the Video of the remote server and provides menu with actions like
    /// input mapping and video properties.
    /// </summary>
    public partial class RemoteConsoleFrame : Form, IHelpWindowOwner

    {
        /// <summary>
        /// Works as a toggle. When no local drive is connected, it lists drives and opens the local
        /// virtual media dialog; otherwise it disconnects through the existing helper's Disconnect
        /// and Redirectable members.
        /// </summary>
        private void ConnectDriveMenuItemClick(object sender, EventArgs e)
        {
            if (!IsLocalVmConnected())
            {
                VMHelper.DriveInfo[] drives = VMHelper.GetDrives();
                if (drives.Length > 0)
                {
                    // The helper is created before the dialog and passed into it, then the dialog
                    // is set back on the helper, so each holds a reference to the other while the
                    // modal dialog runs.
                    _vmLocalConnectHelper = CreateVMConnectHelper(_localMsIndex, VMHelper.VMType.LOCAL_DRIVE);
                    VirtualMediaLocalDialog localDriveDialog = new VirtualMediaLocalDialog(drives, KvmPort.VmPermission, _vmLocalConnectHelper);
                    _vmLocalConnectHelper.Dialog = localDriveDialog;
                    DialogResult result = localDriveDialog.ShowDialog(this);
                    // Only a cancelled dialog disposes the helper; any other result leaves it in
                    // _vmLocalConnectHelper. The IsDisposed check skips disposal if the form
                    // itself was disposed while the modal dialog was open.
                    if (result == DialogResult.Cancel && !IsDisposed)
                    {
                        DisposeVMLocalConnectHelper();
                    }
                }
                else
                {
                    // With no drives, no helper is created and only an error box is shown.
                    MsgBox.Show(this, KxGuiResources.VirtualMedia_No_Drives, KxGuiResources.VirtualMediaLocal_Dlg_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                DisconnectVM(_vmLocalConnectHelper.Disconnect, _vmLocalConnectHelper.Redirectable);
            }
        }

        private void DisposeVMLocalConnectHelper()
        {
            _vmLocalConnectHelper.Dispose();
        }

        /// <summary>
        /// Shows the About dialog modeless and keeps at most one open: a second click brings the
        /// existing one to the front instead of creating another.
        /// </summary>
        private void AboutMenuItemClick(object sender, EventArgs e)
        {
            if (_aboutDialog == null)
            {
                _aboutDialog = new AboutDialog(RemoteConsoleMain.WebUtils, _deviceConnectionParams);
                _aboutDialog.Disposed += AboutDialog_Disposed;
                _aboutDialog.Show(this);
            }
            else
            {
                _aboutDialog.BringToFront();
            }
        }

        /// <summary>
        /// Clearing the field here is what lets AboutMenuItemClick create a fresh dialog after the
        /// previous one closes.
        /// </summary>
        private void AboutDialog_Disposed(object sender, EventArgs e)
        {
            _aboutDialog = null;
        }

        /// <summary>
        /// The dialog gets the cached _videoSettings, which RcApiCore_VideoSettingsUpdated keeps
        /// current. After the dialog closes, whatever its result, CancelVideoSettings is called; an
        /// IOException from it is only logged.
        /// </summary>
        private void VideoSettingsAction(object sender, EventArgs e)
        {
            using (VideoSettingsDialog dialog = new VideoSettingsDialog(RcApiCore, _videoSettings))
            {
                dialog.ShowDialog(this);
            }
            try
            {
                RcApiCore.CancelVideoSettings();
            }
            catch (IOException x)
            {
                Logger.Error("Exception on stopping video updates", x);
            }
        }

        /// <summary>
        /// Caches the latest settings from the core unless the form is disposed;
        /// ConnInfoMenuItemClick and VideoSettingsAction read this cache.
        /// </summary>
        void RcApiCore_VideoSettingsUpdated(object sender, VideoSettings videoSettings)
        {
            if (!IsDisposed)
            {
                _videoSettings = videoSettings;
            }
        }

        /// <summary>
        /// Shows or hides the video settings menu item to match what the core reports; skipped once
        /// the form is disposed, because it touches a control.
        /// </summary>
        void RcApiCore_VideoSettingsSupportChanged(object sender, bool supported)
        {
            if (!IsDisposed)
            {
                _videoSettingsMenuItem.Visible = supported;
            }
        }

        /// <summary>
        /// Only stores the session id, so no IsDisposed check is made.
        /// </summary>
        void RcApiCore_ServerSessionIdChanged(object sender, uint rfbSessionId)
        {
            _rfbSessionId = rfbSessionId;
        }

        /// <summary>
        /// Builds the help page name from the OEM. For the default OEM it stays "help_USBProfiles";
        /// otherwise "_" and GetOem() are appended, so an OEM value "X" gives "help_USBProfiles_X".
        /// </summary>
        private void UsbProfilesHelpMenuItemClick(object sender, EventArgs e)
        {
            string pageName = "help_USBProfiles";
            if (!Oem.IsOemJalsarix())
            {
                pageName += "_" + Oem.GetOem();
            }
            HelpManager.ShowHelp(pageName, this);
        }

        /// <summary>
        /// Single-instance modeless dialog, like About. The refresh rate passed in is 0 unless
        /// cached settings exist and report refresh rate as supported.
        /// </summary>
        private void ConnInfoMenuItemClick(object sender, EventArgs e)
        {
            if (_connectionInfoDialog == null)
            {
                int refreshRate = 0;
                // Reads the field once into a local so the null check and the read of RefreshRate
                // use the same object, even if the update event replaces the field in between.
                VideoSettings videoSettings = _videoSettings;
                if ((videoSettings != null) && videoSettings.RefreshRate.Supported)
                {
                    refreshRate = videoSettings.RefreshRate.Value;
                }
                _connectionInfoDialog = new ConnectionInfoDialog(RcApiCore, _deviceConnectionParams.Host, _deviceConnectionParams.TcpPort, _connectionStartTime, refreshRate);
                _connectionInfoDialog.Disposed += ConnectionInfoDialog_Disposed;
                _connectionInfoDialog.Show(this);
            }
            else
            {
                _connectionInfoDialog.BringToFront();
            }
        }

        private void ConnectionInfoDialog_Disposed(object sender, EventArgs e)
        {
            _connectionInfoDialog = null;
        }

        /// <summary>
        /// Raises ExitHandlerEvent when someone has subscribed; with no subscriber the click does
        /// nothing.
        /// </summary>
        private void ExitMenuItemClick(object sender, EventArgs e)
        {
            if (ExitHandlerEvent != null)
            {
                ExitHandlerEvent();
            }
        }

        /// <summary>
        /// Single-instance modeless dialog built through the ConnectionPropertiesDialog.Create
        /// factory; the field is cleared again in ConnectionPropertiesDialog_Disposed.
        /// </summary>
        private void ConnPropertiesMenuItemClick(object sender, EventArgs e)
        {
            if (_connectionPropertiesDialog == null)
            {
                _connectionPropertiesDialog = ConnectionPropertiesDialog.Create(RcApiCore,
                                                                                  _devicePreferencesManager,
                                                                                  _deviceConnectionParams,
                                                                                  this);
                _connectionPropertiesDialog.Disposed += ConnectionPropertiesDialog_Disposed;
                _connectionPropertiesDialog.Show(this);
            }
            else
            {
                _connectionPropertiesDialog.BringToFront();
            }
        }

        private void ConnectionPropertiesDialog_Disposed(object sender, EventArgs e)
        {
            _connectionPropertiesDialog = null;
        }

        private void OptionsMenuItemClick(object sender, EventArgs e)
        {
            // Port scan support is asked from the core each time the dialog opens, so the dialog
            // reflects the current connection.
            using (OptionsDialog optionsDialog = new OptionsDialog(_applicationPreferencesManager,
                                                                   _isLicensedForClientSettings,
                                                                   RcApiCore.IsPortScanSupported()))
            {
                optionsDialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Uses the same condition under which ConnectToRemoteConsole adds the snapshot menu item:
        /// raw video snapshots are supported and at least one raw color format exists. If either
        /// fails, the click does nothing.
        /// </summary>
        private void SnapShotMenuItemClick(object sender, EventArgs e)
        {
            if (RcApiCore.IsRawVideoSnapshotSupported() &&
                (RcApiCore.GetSupportedColorFormatsForRawVideo().Count > 0))
            {
                using (global::Com.Jalsarix.KxGui.Dialogs.DiagnosticsProgressDialog dialog = new global::Com.Jalsarix.KxGui.Dialogs.DiagnosticsProgressDialog(RcApiCore, _deviceConnectionParams))
                {
                    dialog.ShowDialog(this);
                }
            }
        }

        /// <summary>
        /// Rebuilds the USB profile menu from _usbProfileList. The active profile goes first and is
        /// checked, selected profiles follow in list order, and the rest go into the _otherProfiles
        /// submenu. For profiles A (selected), B (active) and C, the order is B, A, then Other
        /// (containing C), a separator and the help item.
        /// </summary>
        private void UpdateUsbProfilesMenu()
        {
            // Both lists are cleared first because the reused _otherProfiles and help items are
            // appended again on every rebuild; otherwise the entries would pile up.
            _usbProfilesMenu.DropDownItems.Clear();
            _otherProfiles.DropDownItems.Clear();
            foreach (global::Com.Jalsarix.RcCore.UsbProfile profile in _usbProfileList.Profiles)
            {
                ToolStripMenuItem item = CreateUsbProfileMenuItem(profile);
                if (profile.Equals(_usbProfileList.Active))
                {
                    item.Checked = true;
                    _usbProfilesMenu.DropDownItems.Insert(0, item);
                }
                else if (profile.Selected)
                {
                    _usbProfilesMenu.DropDownItems.Add(item);
                }
                else
                {
                    _otherProfiles.DropDownItems.Add(item);
                }
            }

            _usbProfilesMenu.DropDownItems.Add(_otherProfiles);
            // The "other" submenu stays visible but is disabled when every profile was placed in
            // the main menu.
            _otherProfiles.Enabled = _otherProfiles.DropDownItems.Count > 0;

            _usbProfilesMenu.DropDownItems.Add(new ToolStripSeparator());
            _usbProfilesMenu.DropDownItems.Add(_usbProfilesHelpMenuItem);
        }
        
        /// <summary>
        /// Each item is a radio-style entry whose Tag carries the profile; UsbProfileMenuItemClick
        /// reads it back from there.
        /// </summary>
        private ToolStripMenuItem CreateUsbProfileMenuItem(global::Com.Jalsarix.RcCore.UsbProfile profile)
        {
            ToolStripMenuItem item = new ToolStripRadioMenuItem(profile.Name);
            item.Tag = profile;
            item.Click += UsbProfileMenuItemClick;
            return item;
        }
        
        /// <summary>
        /// Asks the core to change to the clicked profile by Id. The checkmark is not changed here;
        /// UpdateUsbProfilesMenu sets it when the menu is rebuilt.
        /// </summary>
        void UsbProfileMenuItemClick(object sender, EventArgs e)
        {
            ToolStripMenuItem itemClicked = (ToolStripMenuItem) sender;
            global::Com.Jalsarix.RcCore.UsbProfile profile = (global::Com.Jalsarix.RcCore.UsbProfile) itemClicked.Tag;
            RcApiCore.RequestUsbProfileChange(profile.Id);
        }

        /// <summary>
        /// Removes every item previously added by LoadKeyboardMacroMenu, including its leading
        /// separator, and detaches the click handler so old items are not kept alive by the event.
        /// Resetting to an empty array makes a second call a no-op.
        /// </summary>
        private void CleanupKeyboardMacroMenu()
        {
            foreach (ToolStripItem item in _userMacroMenus)
            {
                item.Click -= macroItem_Click;
                _keyboardMenu.DropDownItems.Remove(item);
            }
            _userMacroMenus = new ToolStripItem[0];
        }

        /// <summary>
        /// The keyboard menu has entries for the user defined keyboard macros.
        /// </summary>
        private void LoadKeyboardMacroMenu()
        {
            // Returns early on a disposed form, because the rest modifies menu controls.
            if (IsDisposed)
            {
                return;
            }

            CleanupKeyboardMacroMenu();
            keyboardMacros = _keyboardMacroManager.KeyboardMacros;
            // When there are no macros this empty array is kept, so the next cleanup removes
            // nothing.
            _userMacroMenus = new ToolStripItem[keyboardMacros.Count];
            if (keyboardMacros.Count > 0)
            {
                KeyboardMacro[] macros = new KeyboardMacro[keyboardMacros.Count];
                int index = 0;
                foreach (KeyboardMacro macro in keyboardMacros.Values)
                {
                    macros[index++] = macro;
                }
                // Sorting uses KeyboardMacro's own comparison, so the menu order comes from that
                // type rather than from the hashtable order.
                Array.Sort(macros);
                // One extra slot holds the separator at index 0. With three macros the array has
                // four items: the separator, then the sorted macros at 1 to 3.
                _userMacroMenus = new ToolStripItem[keyboardMacros.Count + 1];
                // put a separator on 0
                int menuIndex = 1;
                foreach (KeyboardMacro macro in macros)
                {
                    ToolStripMenuItem macroMenu = new ToolStripMenuItem(macro.Name);
                    macroMenu.Click += macroItem_Click;
                    macroMenu.Tag = macro;
                    // Hotkeys 0 to 9 become the digit keys and are shown as Control+Alt+digit.
                    // Only ShortcutKeyDisplayString is set, not ShortcutKeys, so the menu item
                    // shows the text but does not handle the key itself.
                    Keys key = getKey(macro.HotKey);
                    if (key != Keys.None)
                    {
                        macroMenu.ShortcutKeyDisplayString =
                            _keysConverter.ConvertToString(Keys.Control | Keys.Alt | key);
                    }
                    _userMacroMenus[menuIndex] = macroMenu;
                    ++menuIndex;
                }
                _userMacroMenus[0] = new ToolStripSeparator();
                // The separator and macros are appended at the end of the keyboard menu, after any
                // fixed items.
                _keyboardMenu.DropDownItems.AddRange(_userMacroMenus);
            }

            // Runs even when no macros exist, so the hotkey registration always matches the
            // freshly loaded set.
            RegisterHotKeys();
        }

        /// <summary>
        /// _sunKeysMacroMenus holds the separator at 0 and the Sun submenu at 1. Handlers on the
        /// submenu's children are detached before both items are removed. Setting the field to null
        /// makes repeated calls do nothing.
        /// </summary>
        private void CleanupSunKeysMacroMenu()
        {
            if (_sunKeysMacroMenus != null)
            {
                foreach (ToolStripItem item in ((ToolStripMenuItem)_sunKeysMacroMenus[1]).DropDownItems)
                {
                    item.Click -= macroItem_Click;
                }
                _keyboardMenu.DropDownItems.Remove(_sunKeysMacroMenus[1]);
                _keyboardMenu.DropDownItems.Remove(_sunKeysMacroMenus[0]);
                _sunKeysMacroMenus  = null;
            }
        }

        /// <summary>
        /// The keyboard menu has an entry for Sun keyboard macros.
        /// </summary>
        private void LoadSunKeysMacroMenu()
        {
            // Builds a separator and a Sun submenu whose entries each carry a KeyboardMacro made
            // from a name and a number, passed through unchanged. The field keeps only the latest
            // pair, so CleanupSunKeysMacroMenu should run before this is called again.
            _sunKeysMacroMenus = new ToolStripItem[2];
            _sunKeysMacroMenus[0] = new ToolStripSeparator();
            ToolStripMenuItem sunMenu = new ToolStripMenuItem(KxGuiResources.Menu_SunMacros);
            _sunKeysMacroMenus[1] = sunMenu;
            ToolStripMenuItem[] sunMacroMenus =
            {
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_STOP) {
                        Tag = new KeyboardMacro("Sun Key: STOP", 117)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_PROPS) {
                        Tag = new KeyboardMacro("Sun Key: PROPS", 127)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_FRONT) {
                        Tag = new KeyboardMacro("Sun Key: FRONT", 128)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_OPEN) {
                        Tag = new KeyboardMacro("Sun Key: OPEN", 131)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_FIND) {
                        Tag = new KeyboardMacro("Sun Key: FIND", 123)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_AGAIN) {
                        Tag = new KeyboardMacro("Sun Key: AGAIN", 118)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_UNDO) {
                        Tag = new KeyboardMacro("Sun Key: UNDO", 119)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_COPY) {
                        Tag = new KeyboardMacro("Sun Key: COPY", 121)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_PASTE) {
                        Tag = new KeyboardMacro("Sun Key: PASTE", 122)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_CUT) {
                        Tag = new KeyboardMacro("Sun Key: CUT", 120)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_HELP) {
                        Tag = new KeyboardMacro("Sun Key: HELP", 129)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_COMPOSE) {
                        Tag = new KeyboardMacro("Sun Key: COMPOSE", 130)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_MUTE) {
                        Tag = new KeyboardMacro("Sun Key: MUTE", 124)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_VOLUMEDOWN) {
                        Tag = new KeyboardMacro("Sun Key: VOLUME DOWN", 126)
                },
                new ToolStripMenuItem(KxGuiResources.Menu_SunMacro_VOLUMEUP) {
                        Tag = new KeyboardMacro("Sun Key: VOLUME UP", 125)
                }
            };

            // The Sun entries share macroItem_Click with the user macros, which is why both kinds
            // keep a KeyboardMacro in Tag.
            Array.ForEach(sunMacroMenus, mi => mi.Click += macroItem_Click);
            sunMenu.DropDownItems.AddRange(sunMacroMenus);
            // The pair is inserted directly after the add-macro item. If that item is not in the
            // menu, IndexOf returns -1, so the pre-increment puts the separator at position 0 and
            // the submenu at 1.
            int index = _keyboardMenu.DropDownItems.IndexOf(_addMacroDialogMenuItem);
            _keyboardMenu.DropDownItems.Insert(++index, _sunKeysMacroMenus[0]);
            _keyboardMenu.DropDownItems.Insert(++index, _sunKeysMacroMenus[1]);
        }

        /// <summary>
        /// Shared handler for user and Sun macro items. It converts the Tag's preferences
        /// KeyboardMacro with GetMacro and sends the result through the core.
        /// </summary>
        private void macroItem_Click(object sender, EventArgs e)
        {
            KeyboardMacro macro = (KeyboardMacro)((ToolStripItem) sender).Tag;
            _rcApiCore.SendKeyboardMacro(macro.GetMacro(), true);            
        }

        /// <summary>
        /// On OK, wraps the entered text in a core-level KeyboardMacro named "text" (the fully
        /// qualified RcCore type, not the preferences alias used elsewhere) and sends it.
        /// </summary>
        private void SentTextToTarget(object sender, EventArgs e)
        {
            using (SendTextToTargetDialog dialog = new SendTextToTargetDialog(false))
            {
                dialog.ShowDialog(this);
                if (dialog.DialogResult == DialogResult.OK)
                {
                    global::Com.Jalsarix.RcCore.KeyboardMacro macro = new global::Com.Jalsarix.RcCore.KeyboardMacro("text");
                    macro.Add(dialog.TargetText);
                    _rcApiCore.SendKeyboardMacro(macro, true);
                }
            }             
        }

        /// <summary>
        /// The macro menu is reloaded after the dialog whatever its result, because the dialog
        /// works directly on _keyboardMacroManager.
        /// </summary>
        private void KeyboardMacroDialog(object sender, EventArgs e)
        {
            using (KeyboardMacrosDialog dialog = new KeyboardMacrosDialog(_keyboardMacroManager, _rcApiCore))
            {
                dialog.ShowDialog(this);
            }            
            LoadKeyboardMacroMenu();
        }

        /// <summary>
        /// With no macros, an error box is shown and the export dialog never opens.
        /// </summary>
        private void ExportKeyboardMacros(object sender, EventArgs e)
        {
            if (_keyboardMacroManager.KeyboardMacros.Count == 0)
            {
                MsgBox.Show(this, KxGuiResources.ExportImportKeyboardMacrosDialog_NoKeyboardMacros, KxGuiResources.ExportImportKeyboardMacrosDialog_ExportKeyboardMacros, MessageBoxButtons.OK, MessageBoxIcon.Error); 
                return;
            }
            using (ExportImportKeyboardMacrosDialog dialog = new ExportImportKeyboardMacrosDialog(_keyboardMacroManager))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// A null result from LoadMacrosFromFile means nothing to import, so no dialog is shown.
        /// The menu is reloaded only when the import dialog returns OK.
        /// </summary>
        private void ImportKeyboardMacros(object sender, EventArgs e)
        {
            Hashtable macros = ExportImportKeyboardMacrosDialog.LoadMacrosFromFile(this);
            if (macros == null)
            {
                return;
            }
            
            using (ExportImportKeyboardMacrosDialog dialog = new ExportImportKeyboardMacrosDialog(_keyboardMacroManager, macros))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    LoadKeyboardMacroMenu();
                }
            }
        }

        /// <summary>
        /// Maps a macro hotkey number 0 to 9 to the matching digit key. Any other value, such as -1
        /// or 10, gives Keys.None, so LoadKeyboardMacroMenu shows no shortcut text.
        /// </summary>
        private static Keys getKey(int hotKey)
        {
            switch (hotKey)
            {
                case 0: return Keys.D0;
                case 1: return Keys.D1;
                case 2: return Keys.D2;
                case 3: return Keys.D3;
                case 4: return Keys.D4;
                case 5: return Keys.D5;
                case 6: return Keys.D6;
                case 7: return Keys.D7;
                case 8: return Keys.D8;
                case 9: return Keys.D9;
            }

            return Keys.None;
        }

        /// <summary>
        /// Stores the port, permissions and preferences, refreshes the menus, then connects.
        /// EricKey is tried first, then an RDM session for the port, then username plus password.
        /// No exception leaves this method: each one, including the ArgumentException thrown when
        /// no credentials exist, is logged and reported in the status bar.
        /// </summary>
        public void ConnectToRemoteConsole(KvmPort port, bool? ccPowerControlPermission, bool? ccTerminalBlockPermission, DeviceConnectionParams deviceConnectionParams, DevicePreferencesManager devicePreferencesManager)
        {
            _ccPowerControlPermission = ccPowerControlPermission;
            _ccTerminalBlockPermission = ccTerminalBlockPermission;
            _devicePreferencesManager = devicePreferencesManager;

            // Monitor mode is on for every permission other than CONTROL.
            RcApiCore.SetMonitorMode(port.KvmPermission != KvmPort.KvmPermissions.CONTROL);

            _deviceConnectionParams = deviceConnectionParams;
            // This start time is what ConnInfoMenuItemClick passes to the connection info dialog.
            _connectionStartTime = DateTime.Now;
            KvmPort = port;
            _portName = port.PortName;

            UpdateVMMenu();
            UpdatePowerControlStateAndTooltip();
            UpdateExternalDeviceMenu();
            
            // Adds the snapshot item under the same condition SnapShotMenuItemClick checks.
            if (RcApiCore.IsRawVideoSnapshotSupported() &&
                (RcApiCore.GetSupportedColorFormatsForRawVideo().Count > 0))
            {
                _toolsMenu.DropDownItems.Add(_snapshotMenuItem);
            }
            
            // The dictionary may stay empty; it is still passed to SetClientSessionInitProperties
            // before each connect call.
            Dictionary<RcCoreConstants.ClientSessionInitProperties, string> typesAndValues =
                      new Dictionary<RcCoreConstants.ClientSessionInitProperties, string>();
            Text = string.Format(KxGuiResources.RemoteConsole_Window_Title_With_Target, port.PortName);

            try
            {
                if (deviceConnectionParams.EricKey != null)
                {
                    // In each credential branch, the CCUserName property is filled only for a
                    // multi-monitor port or launch, or when the console was not launched by CC.
                    if (IsMultiMonitorPort || CCSGUtils.IsMultiMonitorLaunch || !RemoteConsoleMain.IsCCLaunched)
                    {
                        typesAndValues[RcCoreConstants.ClientSessionInitProperties.CCUserName] =
                            deviceConnectionParams.EricKey;
                    }
                    RcApiCore.SetClientSessionInitProperties(typesAndValues);
                    RcApiCore.ConnectRcWithEricKey(deviceConnectionParams.Host, deviceConnectionParams.TcpPort, deviceConnectionParams.Ssl, port.UniquePortId, deviceConnectionParams.EricKey);
                }
                else if (deviceConnectionParams.GetRdmSession(_kvmPort.UniquePortId) != null)
                {
                    // Here the user name comes from GetRdmSession(null), while the connect call
                    // below uses the session for _kvmPort's UniquePortId.
                    if (IsMultiMonitorPort || CCSGUtils.IsMultiMonitorLaunch || !RemoteConsoleMain.IsCCLaunched)
                    {
                        typesAndValues[RcCoreConstants.ClientSessionInitProperties.CCUserName] =
                            deviceConnectionParams.GetRdmSession(null);
                    }
                    RcApiCore.SetClientSessionInitProperties(typesAndValues);
                    RcApiCore.ConnectRcWithRdmSession(deviceConnectionParams.Host, deviceConnectionParams.TcpPort, deviceConnectionParams.Ssl, port.UniquePortId, deviceConnectionParams.GetRdmSession(_kvmPort.UniquePortId),
                                                      deviceConnectionParams.GetProxyConnectionId(_kvmPort.UniquePortId), deviceConnectionParams.ProxyUseSsl);
                }
                else if (deviceConnectionParams.Username != null && deviceConnectionParams.Password != null)
                {
                    if (IsMultiMonitorPort || CCSGUtils.IsMultiMonitorLaunch || !RemoteConsoleMain.IsCCLaunched)
                    {
                        typesAndValues[RcCoreConstants.ClientSessionInitProperties.CCUserName] =
                            deviceConnectionParams.Username;
                    }
                    RcApiCore.SetClientSessionInitProperties(typesAndValues);
                    RcApiCore.ConnectRcWithUserLogin(deviceConnectionParams.Host, deviceConnectionParams.TcpPort, deviceConnectionParams.Ssl, port.UniquePortId, deviceConnectionParams.Username, deviceConnectionParams.Password);
                }
                else
                {
                    throw new ArgumentException("No authentication parameters given.");
                }
            }
            catch (Exception x)
            {
                Logger.Error("Exception on connecting to RemoteConsole", x);
                _statusBar.SetStatusMessage(KxGuiResources.ConnectionError);
            }
        }

        /// <summary>
        /// Chooses encoding defaults from what the core supports. With ICT 4K: VIDEO and 4:2:0,
        /// otherwise TEXT and 4:4:4. With ICT: YCbCr 555, JPEG and no smoothing, otherwise 8-bit,
        /// extra-low-quality JPEG and low smoothing. Stored device preferences override each
        /// default they set.
        /// </summary>
        private void SetConnectionProperties()
        {
            RcCoreConstants.PreferredConnectionType defaultPreferredConnectionType = RcApiCore.IsEncodingIct4KSupported() ? RcCoreConstants.PreferredConnectionType.VIDEO : RcCoreConstants.PreferredConnectionType.TEXT;

            RcCoreConstants.ColorDepth defaultColorDepth = RcApiCore.IsEncodingIctSupported() ? RcCoreConstants.ColorDepth.SUB_YCBCR_555 : RcCoreConstants.ColorDepth.COLOR_8_BIT;
            RcCoreConstants.Compression defaultCompression = RcApiCore.IsEncodingIctSupported() ? RcCoreConstants.Compression.JPEGCompression : RcCoreConstants.Compression.JPEGCompressionExtraLowQuality;
            RcCoreConstants.ColorSubsampling defaultColorSubsampling = RcApiCore.IsEncodingIct4KSupported() ? RcCoreConstants.ColorSubsampling.SUB_420 : RcCoreConstants.ColorSubsampling.SUB_444;
            RcCoreConstants.Smoothing defaultSmoothing = RcApiCore.IsEncodingIctSupported() ? RcCoreConstants.Smoothing.NONE : RcCoreConstants.Smoothing.LOW;

            DevicePreferences devicePreferences = _devicePreferencesManager.DevicePreferences;
            // A stored connection speed is applied as the compression, and subsampling and depth
            // then come from preferences or defaults. In each branch only the last encoding setter
            // passes true, after the earlier ones passed false.
            if (devicePreferences.ConnectionSpeed != null)
            {
                RcApiCore.SetEncodingCompression(devicePreferences.ConnectionSpeed.Value, false);
                if (devicePreferences.ColorSubsampling != null)
                {
                    RcApiCore.SetEncodingColorSubsampling(devicePreferences.ColorSubsampling.Value, false);
                }
                else
                {
                    RcApiCore.SetEncodingColorSubsampling(defaultColorSubsampling, false);
                }
                if (devicePreferences.ColorDepth != null)
                {
                    RcApiCore.SetEncodingColorDepth((RcCoreConstants.ColorDepth) devicePreferences.ColorDepth, true);
                }
                else
                {
                    RcApiCore.SetEncodingColorDepth(defaultColorDepth, true);
                }
            }
            else
            {
                // Without a stored speed, auto encoding is used only when preferences are not
                // default and the core supports it; otherwise all three defaults are applied.
                if (!devicePreferences.IsDefault && RcApiCore.IsEncodingAutoSupported())
                {
                    RcApiCore.SetEncodingToAuto();
                }
                else
                {
                    RcApiCore.SetEncodingColorSubsampling(defaultColorSubsampling, false);
                    RcApiCore.SetEncodingCompression(defaultCompression, false);
                    RcApiCore.SetEncodingColorDepth(defaultColorDepth, true);
                }
            }

            if (devicePreferences.Smoothing != null)
            {
                RcApiCore.SetSmoothing((RcCoreConstants.Smoothing) devicePreferences.Smoothing);
            }
            else
            {
                RcApiCore.SetSmoothing(defaultSmoothing);
            }

            if (devicePreferences.PreferredConnectionType != null)
            {
                RcApiCore.SetPreferredConnectionType((RcCoreConstants.PreferredConnectionType)devicePreferences.PreferredConnectionType);
            }
            else
            {
                RcApiCore.SetPreferredConnectionType(defaultPreferredConnectionType);
            }

            // Disable preferred contrast for PERFORMANCE, as it doesn't work anyway in PERFORMANCE mode and the option
            // "Preferred contrast" has been disabled for that situation too, i.e. its value does not matter.
            RcApiCore.SetContrastEnhance(
                RcApiCore.GetPreferredConnectionType() == RcCoreConstants.PreferredConnectionType.VIDEO
                    ? 0
                    : RcApiCore.GetEncodingCompression().ToString().StartsWith("JPEG")
                        ? 10
                        : 0);
        }

        /// <summary>
        /// Only stores the monitor layout; a null position means no position is given.
        /// </summary>
        public void SetMonitorConfiguration(Point? monitorPos, int monitorIndex, int numberOfMonitorsForTarget)
        {
            _monitorPos = monitorPos;
            _monitorIndex = monitorIndex;
            _numberOfMonitorsForTarget = numberOfMonitorsForTarget;
        }

        /// <summary>
        /// Single-monitor layout: no position, index 0, one monitor for the target.
        /// </summary>
        public void SetToSingle()
        {
            SetMonitorConfiguration(null, 0, 1);
        }

        /// <summary>
        /// Disconnects the smart card and audio, and disposes any virtual media helpers before
        /// switching. It then updates the port, menus and title and asks the core to switch. Only
        /// IOException and RcException are caught and logged; other exceptions reach the caller.
        /// </summary>
        public void SwitchToRemoteConsole(KvmPort port)
        {
            _selectCardReaderAction.DisconnectSmartCard();
            _connectAudioAction.DisconnectAudio(false);

            if (_vmLocalConnectHelper  != null)
            {
                DisposeVMLocalConnectHelper();
            }
            if (_vmCDISOConnectHelper != null)
            {
                DisposeVMCDISOConnectHelper();
            }

            KvmPort = port;

            //Update CIM type in kvmPort to UI can display it correctly.
            List<KvmPort> availablePortList = RcApiCore.GetPortList();
            if(availablePortList != null)
            {
                // Refreshes CimType and VmPortType from the core's entry with the same
                // UniquePortId. When that entry's CimType is null, both fields are left as they
                // were.
                foreach(KvmPort availablePort in availablePortList)
                {
                    if(availablePort.UniquePortId.Equals(_kvmPort.UniquePortId))
                    {
                        if(availablePort.CimType == null)
                        {
                            //don't overwrite with null;
                            break;
                        }
                        _kvmPort.CimType    = availablePort.CimType;
                        _kvmPort.VmPortType = availablePort.VmPortType;
                        break;
                    }
                }
            }

            UpdateVMMenu();

            Text = string.Format(KxGuiResources.RemoteConsole_Window_Title_With_Target, port.PortName);
            _portName = port.PortName;

            try
            {
                // The handler is attached before SwitchKvmPort so a SwitchedToPort raised during
                // the call is not missed.
                RcApiCore.SwitchedToPort += SwitchedSuccessfully;
                RcApiCore.SwitchKvmPort(port.UniquePortId);
            }
            catch (IOException x)
            {
                Logger.Error("Exception on switching to RemoteConsole", x);
            }
            catch (RcException x)
            {
                Logger.Error("Exception on switching to RemoteConsole", x);
            }
        }

        /// <summary>
        /// Detaches itself so it runs once per switch. Setting TopMost on and off again raises the
        /// window above other applications without leaving it pinned on top.
        /// </summary>
        private void SwitchedSuccessfully(object sender, string portid)
        {
            RcApiCore.SwitchedToPort -= SwitchedSuccessfully;

            TopMost = true;
            BringToFront();
            TopMost = false;
        }

        /// <summary>
        /// CheckedChanged fires for both checking and unchecking. Only the item that became checked
        /// sends its mode, so a radio switch sends one request.
        /// </summary>
        private void standardMouseMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            if (((ToolStripRadioMenuItem)sender).Checked)
                setMouseMode(RcCoreConstants.MouseMode.STANDARD);
        }

        private void intelligentMouseMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            if (((ToolStripRadioMenuItem)sender).Checked)
                setMouseMode(RcCoreConstants.MouseMode.AUTOMATIC);
        }

        private void absoluteMouseMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            if (((ToolStripRadioMenuItem)sender).Checked)
                setMouseMode(RcCoreConstants.MouseMode.ABSOLUTE);
        }

        /// <summary>
        /// Shared by the three mouse mode handlers; exceptions other than IOException reach the
        /// caller.
        /// </summary>
        private void setMouseMode(RcCoreConstants.MouseMode mouseMode)
        {
            try
            {
                RcApiCore.SetMouseMode(mouseMode);
            }
            catch (IOException x)
            {
                // An IOException here is only logged.
                Logger.Error("Exception on setting mouse mode", x);
            }
        }

        /// <summary>
        /// Applies the cursor shape on every change, whether the item was checked or unchecked.
        /// </summary>
        private void cursorShapeMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            ApplyCursorShape();
        }
    }
}
