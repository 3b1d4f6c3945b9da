/*
 * Drives the remote console window's view and input modes: cursor shape, toolbar and status bar
 * visibility, full screen, scaling and single-cursor mode, along with power control,
 * feature-support updates from the core and hotkeys. Each menu item has a matching toolbar button,
 * and the action methods (FullScreenAction, ScalingAction, SingleMouseAction) set both, so a
 * hotkey in RcApiCore_HotkeyDetected runs the same code as a click. Most support-change handlers
 * enable, disable or hide controls and do nothing once the form is disposed. The Layout handler
 * fits the client area to the container panel's preferred size within the screen's working area,
 * and AdjustLocation then keeps the window inside that area. A power request sets
 * PowerOperationInProgress, and ShowNotificationEvent clears it when a power result code arrives.
 */
using Com.Jalsarix.KxGui.Dialogs;
using log4net;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Windows.Forms;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.Core;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Windows.Forms.VisualStyles;
using System.Security;
using System.Security.Permissions;
using System.Resources;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using KeyboardMacro = Com.Jalsarix.KxGui.Preferences.KeyboardMacro;

namespace Com.Jalsarix.KxGui
{
    public partial class RemoteConsoleFrame : Form, IHelpWindowOwner
    {
        /// <summary>
        /// Applies the cursor chosen in the cursor-shape menu to the remote view. The items are
        /// tested in a fixed order (dot, cross, transparent), so the first checked item wins, and
        /// the default arrow is used when none is checked.
        /// </summary>
        private void ApplyCursorShape()
        {
            // Skipped when the view has not been created yet or has already been disposed, because
            // setting Cursor on a disposed control would fail.
            if ((_kvmControl == null) || (_kvmControl.IsDisposed))
            {
                return;
            }
            if (_dotShapeItem.Checked)
            {
                _kvmControl.Cursor = KxGuiResources.cursor_dot;
            }
            else if (_crossShapeItem.Checked)
            {
                _kvmControl.Cursor = Cursors.Cross;
            }
            else if (_transparentShapeItem.Checked)
            {
                _kvmControl.Cursor = KxGuiResources.cursor_invisible;
            }
            else
            {
                _kvmControl.Cursor = Cursors.Default;
            }
        }

        private void viewToolBarMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            // The toolbar is shown only when its menu item is checked and the core does not
            // enforce hiding the client menu. Leaving full screen applies the same rule, so both
            // places must change together.
            _toolStrip.Visible = ((ToolStripMenuItem) sender).Checked && !RcApiCore.IsHideClientMenuEnforced();
        }

        private void viewStatusBarMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            _statusBar.Visible = ((ToolStripMenuItem)sender).Checked;
        }

        /// <summary>
        /// Builds a one-column, four-row table: menu strip, toolbar, a scroll panel holding the
        /// remote view, and the status bar. Rows 0, 1 and 3 size to their content, and row 2 takes
        /// 100 percent of what remains, so the remote view gets all the spare height. Layout is
        /// suspended while the table is filled, so it is calculated once at ResumeLayout.
        /// </summary>
        private void LayoutChildren(MenuStrip menuStrip, ToolStrip toolStrip, StatusBar statusBar, Control kvmControl)
        {
            _containerPanel = new TableLayoutPanel();
            _containerPanel.SuspendLayout();

            _containerPanel.AutoSize = true;
            _containerPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _containerPanel.Dock = DockStyle.Fill;

            _containerPanel.ColumnCount = 1;
            _containerPanel.RowCount = 4;
            _containerPanel.Controls.Add(menuStrip, 0, 0);
            _containerPanel.Controls.Add(toolStrip, 0, 1);

            // The scroll panel is given the view both through its constructor and as a child. Zero
            // margins on both keep the view flush with the panel edges, which matters for the size
            // arithmetic in the Layout handler.
            _controlContainer = new NoAnchorScrollPanel(kvmControl);
            _controlContainer.Dock = DockStyle.Fill;
            _controlContainer.Margin = new Padding(0);
            _controlContainer.AutoSize = true;

            kvmControl.Margin = new Padding(0);
            kvmControl.AutoSize = true;

            _controlContainer.Controls.Add(kvmControl);

            _containerPanel.Controls.Add(_controlContainer, 0, 2);
            _containerPanel.Controls.Add(statusBar, 0, 3);

            _containerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _containerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _containerPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _containerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _containerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            _containerPanel.ResumeLayout();
            Controls.Add(_containerPanel);
        }

        /// <summary>
        /// Reads the new checked state from whichever control raised the click, either the menu
        /// item or the toolbar button. Any other sender gives false, which leaves full screen.
        /// </summary>
        private void FullScreenButtonClick(object sender, EventArgs e)
        {
            var fullScreen = false;
            if (sender is ToolStripMenuItem)
            {
                fullScreen = ((ToolStripMenuItem)sender).Checked;
            }
            else if (sender is ToolStripButton)
            {
                fullScreen = ((ToolStripButton)sender).Checked;
            }
            FullScreenAction(fullScreen, true);
        }

        /// <summary>
        /// Enters or leaves full screen. showRemainderDlg is true for clicks and false for the
        /// hotkey toggle, so only clicks show the reminder dialog. If the user cancels that dialog,
        /// both full-screen controls are unchecked and the method returns before _fullScreen or the
        /// window changes.
        /// </summary>
        private void FullScreenAction(bool fullScreen, bool showRemainderDlg)
        {
            if (fullScreen & showRemainderDlg)
            {
                // Builds a resource key from the last character of the preference, upper-cased
                // with the invariant culture. For example "ctrl+alt+m" gives "HotKey_CTRL_ALT_M".
                // An empty preference string makes the indexing throw.
                string fsKeyesText = _applicationPreferencesManager.AppPreferences.KeyboardMenuHotKey;
                fsKeyesText = fsKeyesText.ToUpper(CultureInfo.InvariantCulture);
                fsKeyesText = Oem.GetString(KxGuiResources.ResourceManager, "HotKey_CTRL_ALT_" + fsKeyesText[fsKeyesText.Length - 1]);
                using (
                    InputMessageDialog fsMsgDlg = new InputMessageDialog(KxGuiResources.FullScreenMessageTitle,
                                                                         String.Format(
                                                                            KxGuiResources.FullScreenMessage,
                                                                            fsKeyesText), null))
                {
                    if (fsMsgDlg.ShowDialog(this) != DialogResult.OK)
                    {
                        _showTargetScreenButton.Checked = false;
                        _targetScreenResolutionMenuItem.Checked = false;
                        return;
                    }
                }
            }
            _fullScreen = fullScreen;
            if (fullScreen)
            {
                SuspendLayout();
                _containerPanel.SuspendLayout();

                // Saves the border and window state so that leaving full screen can restore them.
                _prevWindowBorder = FormBorderStyle;
                FormBorderStyle = FormBorderStyle.None;
                _prevWindowState = WindowState;

                // The window is taken out of the maximized state first, so that the border change
                // and the new size or maximize below apply to a normal window.
                if (WindowState.Equals(FormWindowState.Maximized))
                {
                    WindowState = FormWindowState.Normal;
                }

                // When fitting to the target, the borderless window is placed at the top-left of
                // the screen it is currently on and sized to the resolution the core reports,
                // which may be smaller or larger than that screen. Otherwise it is simply
                // maximized without a border.
                if (_applicationPreferencesManager.AppPreferences.AdjustFullScreenToTarget)
                {
                    WindowState = FormWindowState.Normal;
                    FormBorderStyle = FormBorderStyle.None;

                    Screen s = Screen.FromControl(this);
                    Location = s.Bounds.Location;

                    Size = RcApiCore.GetResolution();
                }
                else
                {
                    WindowState = FormWindowState.Maximized;
                }

                // The bars are hidden, but their menu items keep their checked state. That lets
                // the leaving branch restore them exactly, and disabling the items below stops the
                // user changing them meanwhile.
                _statusBar.Visible = false;
                _toolStrip.Visible = false;

                _containerPanel.ResumeLayout();
                ResumeLayout();



                _showTargetScreenButton.Checked = true;
                _targetScreenResolutionMenuItem.Checked = true;
                _viewStatusBarMenuItem.Enabled = false;
                _viewToolBarMenuItem.Enabled = false;

                // Called after layout resumes and the controls are updated, so the menu bar
                // handler starts from the final full-screen layout.
                PrepareFullScreenReminder();
            }
            else
            {
                SuspendLayout();
                _containerPanel.SuspendLayout();

                // Runs first so the menu strip is back in the table before the layout resumes.
                CleanUpFullScreenReminder();
                _statusBar.Visible = _viewStatusBarMenuItem.Checked;
                _toolStrip.Visible = _viewToolBarMenuItem.Checked && !RcApiCore.IsHideClientMenuEnforced();
                _showTargetScreenButton.Checked = false;
                _targetScreenResolutionMenuItem.Checked = false;
                _viewStatusBarMenuItem.Enabled = true;
                _viewToolBarMenuItem.Enabled = true;

                // The state is restored before the border. This is the reverse of the order used
                // when entering.
                WindowState = _prevWindowState;
                FormBorderStyle = _prevWindowBorder;

                _containerPanel.ResumeLayout();
                ResumeLayout();

                // Forces the form to lay out the container panel at once with the restored border
                // and state.
                PerformLayout(_containerPanel, null);

                Size size = this.Size;  //It is to fix the resize issue dirven by WindowState.Maximized.

                // Shrinking by 2 pixels and then restoring the saved size causes two real size
                // changes, which forces a fresh layout pass at the same final size. Math.Max(1,
                // ...) keeps both dimensions positive for very small windows. For example, 800x600
                // is set to 798x598 and then back to 800x600.
                Size = new Size(Math.Max(1, size.Width - 2), Math.Max(1, size.Height - 2));
                Size = size;

                // The resize is repeated once about 50 ms later. AutoReset false means the timer
                // fires only once.
                System.Timers.Timer t = new System.Timers.Timer() { AutoReset = false, Interval = 50 };
                // With no SynchronizingObject, the Elapsed event runs on a thread-pool thread, so
                // the resize is marshalled to the UI thread with Invoke. Disposal is checked
                // before and inside the call because the form may close in between.
                t.Elapsed += (object sender, System.Timers.ElapsedEventArgs args) =>
                {
                    if (this.IsDisposed)
                    {
                        return;
                    }
                    this.Invoke(new MethodInvoker(() =>
                    {
                        if (this.IsDisposed)
                        {
                            return;
                        }

                        Size = new Size(Math.Max(1, size.Width - 2), Math.Max(1, size.Height - 2));
                        Size = size;
                    }));
                };
                t.Start();
            }
        }

        /// <summary>
        /// Creates the menu bar handler on the first full-screen entry and reuses it afterwards. It
        /// subscribes to SingleMouseCursorHandler only at creation, so repeated entries add no
        /// duplicate subscriptions. The handler is then synced with the current single-cursor state
        /// before sliding starts. The second StartSliding argument is true only when the bar is
        /// pinned and client settings are licensed.
        /// </summary>
        private void PrepareFullScreenReminder()
        {
            if (_fullScreenMenubarHandler == null)
            {
                _fullScreenMenubarHandler = new FullScreenMenubarHandler(this, _menuStrip, new Control[] { _kvmControl, _controlContainer}, _applicationPreferencesManager);
                SingleMouseCursorHandler += _fullScreenMenubarHandler.SetHotKeyTextVisible;
            }
            _fullScreenMenubarHandler.SetHotKeyTextVisible(_singleMouseCursor);
            _fullScreenMenubarHandler.StartSliding(true, _pinState && _isLicensedForClientSettings);
        }

        /// <summary>
        /// Expects the handler that was created when full screen was entered. Re-adding the menu
        /// strip at cell 0,0 puts it back in the top row of the table.
        /// </summary>
        private void CleanUpFullScreenReminder()
        {
            _fullScreenMenubarHandler.StopSliding();
            _containerPanel.Controls.Add(_menuStrip, 0, 0);
        }

        private void ScalingButtonClick(object sender, EventArgs e)
        {
            // Takes the checked state from the menu item when it raised the click, and from the
            // toolbar button otherwise.
            bool scaling = sender == _scalingMenuItem ? _scalingMenuItem.Checked : _scalingButton.Checked;
            ScalingAction(scaling);
        }

        /// <summary>
        /// In scaling mode the view is docked to fill the scroll panel. Without scaling it keeps
        /// its own size, so the panel can scroll. Both controls are set here so the hotkey path
        /// keeps them in step. The core is asked for best interpolation only while scaling, and is
        /// given the panel's current size to fit into.
        /// </summary>
        private void ScalingAction(bool scale)
        {
            if (scale)
            {
                _kvmControl.Dock = DockStyle.Fill;
            }
            else
            {
                _kvmControl.Dock = DockStyle.None;
            }
            _scalingMenuItem.Checked = scale;
            _scalingButton.Checked = scale;

            RcApiCore.SetInterpolation(scale ? RcCoreConstants.Interpolation.BEST : RcCoreConstants.Interpolation.NONE);
            RcApiCore.SetScaleToFit(scale, true, _controlContainer.Size);
        }

        private void SingleMouseButtonClick(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
            ToolStripButton texBtn = sender as ToolStripButton;
            bool singleMouse;

            if (menuItem != null)
            {
                singleMouse = menuItem.Checked;
            }
            else
            {
                singleMouse = texBtn.Checked;
            }

            SingleMouseAction(singleMouse, true);
        }

        /// <summary>
        /// Public entry point for leaving single-cursor mode. It does nothing when the mode is
        /// already off and never shows the reminder dialog.
        /// </summary>
        public void LeaveSingleCursorMode()
        {
            if (_singleMouseCursor)
            {
                SingleMouseAction(false, false);
            }
        }

        /// <summary>
        /// Turns single-cursor mode on or off and returns false only when the user cancels the
        /// reminder dialog. In that case both controls are unchecked and no mode state changes.
        /// When turning the mode on, the exit hotkey's display text is built from the last
        /// character of the preference, in the same way as for full screen.
        /// </summary>
        private bool SingleMouseAction(bool singleMouse, bool showRemainderDlg)
        {
            if (singleMouse)
            {
                string smKeyesText = _applicationPreferencesManager.AppPreferences.SingleMouseExitHotKey;
                smKeyesText = smKeyesText.ToUpper(CultureInfo.InvariantCulture);
                smKeyesText = Oem.GetString(KxGuiResources.ResourceManager, "HotKey_CTRL_ALT_" + smKeyesText[smKeyesText.Length - 1]);
                

                if (showRemainderDlg)
                {
                    // When the core reports that horizontal scale-to-fit is not supported, the
                    // dialog gets an extra checkbox offering to turn on scaling. When it is
                    // supported, cb stays null and the dialog has no checkbox.
                    bool hSupported, vSupported;
                    RcApiCore.GetScaleToFit(out hSupported, out vSupported);
                    CheckBox cb = hSupported ? null : new CheckBox();
                    if (cb != null)
                    {
                        cb.Text = KxGuiResources.SingleMouseCursor_Scale;
                    }
                    using (
                        InputMessageDialog smMsgDlg =
                            new InputMessageDialog(KxGuiResources.SingleMouseCursorMessageTitle,
                                                   string.Format(KxGuiResources.SingleMouseCursorMessage, smKeyesText),
                                                   cb))
                    {
                        if (smMsgDlg.ShowDialog(this) != DialogResult.OK)
                        {
                            _singleCursorMouseButton.Checked = false;
                            _singleMouseMenuItem.Checked = false;
                            return false;
                        }
                        // A ticked checkbox clicks the scaling menu item, so scaling goes through
                        // the normal click handler and both scaling controls stay in step.
                        if (cb != null && cb.Checked)
                        {
                            MethodInvoker invoker = delegate
                            {
                                _scalingMenuItem.PerformClick();
                            };
                            this.Invoke(invoker);
                        }
                    }
                }
                // The window title and status bar show the exit hotkey while the mode is on.
                // Turning the mode off restores the plain title with the port name.
                Text = string.Format(KxGuiResources.RemoteConsole_Window_Title_With_Target_Single_Mouse_Exit,
                                     KvmPort.PortName,
                                     smKeyesText);
                _statusBar.SetStatusMessage(
                    String.Format(KxGuiResources.RemoteConsole_Window_StatusBar_Single_Mouse_Exit, smKeyesText));
            }
            else
            {
                Text = String.Format(KxGuiResources.RemoteConsole_Window_Title_With_Target, KvmPort.PortName);
            }
            // The field and both controls are updated together, and only then is the core told
            // about the new mode.
            _singleMouseCursor = singleMouse;
            _singleCursorMouseButton.Checked = singleMouse;
            _singleMouseMenuItem.Checked = singleMouse;
            RcApiCore.SetCaptureRightAway(true);
            RcApiCore.SetSingleCursorMode(singleMouse);

            // Notifies subscribers with the new state, including the menu bar handler's
            // hotkey-text visibility once full screen has been entered.
            SingleMouseCursorHandler(_singleMouseCursor);

            // Raised only when leaving the mode, and only if something is subscribed.
            if (!singleMouse && (SingleMouseModeLeftEvent != null))
            {
                SingleMouseModeLeftEvent();
            }
            return true;
        }

        /// <summary>
        /// Only the first hotkey entry into single-cursor mode shows the reminder dialog. The flag
        /// is cleared only when the user confirms, so a cancelled first attempt shows the dialog
        /// again next time.
        /// </summary>
        private void ToggleSingleCursorModeFromHotkey()
        {
            if (_singleMouseCursor)
            {
                SingleMouseAction(false, false);
            }
            else
            {
                if (_firstSingleCursorMode)
                {
                    // show single cursor dialog box
                    if (SingleMouseAction(true, true))
                    {
                        _firstSingleCursorMode = false;
                    }
                }
                else
                {
                    SingleMouseAction(true, false);
                }
            }
        }

        /// <summary>
        /// Asks the core for an absolute mouse sync. Any failure is logged rather than shown to the
        /// user.
        /// </summary>
        private void SyncMouseAction(object sender, EventArgs e)
        {
            try
            {
                RcApiCore.SyncMouse(RcCoreConstants.MouseSyncType.MOUSE_SYNC_ABSOLUTE);
            }
            catch (Exception ie)
            {
                Logger.Error("Exception when attempting to synchronize mouse", ie);
            }
        }

        private void AutoSenseAction(object sender, EventArgs e)
        {
            try
            {
                RcApiCore.RequestVideoAutoSense();
            }
            catch (Exception im)
            {
                Logger.Error("Error requesting Auto Sense.", im);
            }
        }

        /// <summary>
        /// Only IOException is caught and logged here. Other exceptions from the core propagate to
        /// the caller.
        /// </summary>
        private void CalibrateColorAction(object sender, EventArgs e)
        {
            try
            {
                RcApiCore.RequestVideoColorCalibration();
            }
            catch (IOException ie)
            {
                Logger.Error("Error requesting Color Calibration.", ie);
            }
        }

        private void ClearVideoSettingsCacheAction(object sender, EventArgs e)
        {
            try
            {
                RcApiCore.RequestVideoSettingsClearCache();
            }
            catch (IOException ie)
            {
                Logger.Error("Error requesting video settings clear cache", ie);
            }
        }

        private void RefreshScreenAction(object sender, EventArgs e)
        {
            try
            {
                RcApiCore.RequestVideoRefresh();
            }
            catch (Exception ie) 
            {
                Logger.Error("Error requesting Video refresh.", ie);
            }
        }

        /// <summary>
        /// Power requests need a Yes in the confirmation box. PowerOperationInProgress is set only
        /// after the core call returns without throwing, so a failed request leaves the power menu
        /// usable. ShowNotificationEvent clears the flag when a power result code arrives.
        /// </summary>
        private void PerformPowerControl(RcCoreConstants.PowerControlOperations operation, string confirm)
        {
            if (MsgBox.Show(this, confirm, KxGuiResources.PowerControlConfirm, MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                RcApiCore.PerformPowerControl(operation);
                PowerOperationInProgress = true;
                _statusBar.SetStatusMessage(KxGuiResources.PowerControlInProgress);
            }
            catch (Exception ip)
            {
                Logger.Error("Exception on power control", ip);
            }
        }

        private void PowerOnMenuItemClick(object sender, EventArgs e)
        {
            PerformPowerControl(RcCoreConstants.PowerControlOperations.POWER_ON,
                KxGuiResources.PowerOnConfirm);
        }

        private void PowerOffMenuItemClick(object sender, EventArgs e)
        {
            PerformPowerControl(RcCoreConstants.PowerControlOperations.POWER_OFF,
                KxGuiResources.PowerOffConfirm);
        }

        private void PowerCycleMenuItemClick(object sender, EventArgs e)
        {
            PerformPowerControl(RcCoreConstants.PowerControlOperations.POWER_CYCLE,
                KxGuiResources.PowerCycleConfirm);
        }

        /// <summary>
        /// Enables the power menu only when power is licensed, power control is enabled, this
        /// session is primary or single, the power permission is granted, and no operation is
        /// pending. A null argument means the core is asked whether power control is enabled.
        /// </summary>
        private void UpdatePowerControlStateAndTooltip(bool? powerControlEnabled)
        {
            if (powerControlEnabled == null)
                powerControlEnabled = RcApiCore.IsPowerControlEnabled();

            bool enabled = RcApiCore.IsFeatureLicensed("power")
                && powerControlEnabled.Value
                && IsPrimaryOrSingle
                && CcPowerControlPermission
                && !PowerOperationInProgress;

            _powerMenu.Enabled = enabled;

            // When the menu is disabled, the tooltip reports the first failing reason in a fixed
            // priority order: licence, then pending operation, then disabled or no permission,
            // then not primary. The final branch covers a false argument while the core itself
            // reports power control enabled.
            if (enabled)
            {
                _powerMenu.ToolTipText = null;
            }
            else if (!RcApiCore.IsFeatureLicensed("power"))
            {
                _powerMenu.ToolTipText = KxGuiResources.License_NoPower;
            }
            else if (PowerOperationInProgress)
            {
                _powerMenu.ToolTipText = KxGuiResources.PowerControlToolTipInProgress;
            }
            else if (!RcApiCore.IsPowerControlEnabled() || !CcPowerControlPermission)
            {
                _powerMenu.ToolTipText = string.Format(KxGuiResources.PowerControlToolTipDisabled, _kvmPort.PortName);
            }
            else if (!IsPrimaryOrSingle)
            {
                _powerMenu.ToolTipText = KxGuiResources.PowerControlToolTipNotPrimary;
            }
            else
            {
                _powerMenu.ToolTipText = string.Format(KxGuiResources.PowerControlToolTipDisabled, _kvmPort.PortName);
            }
        }

        private void UpdatePowerControlStateAndTooltip()
        {
            UpdatePowerControlStateAndTooltip(null);
        }

        private void ExternalDeviceSettingsClick(object sender, EventArgs e)
        {
            new global::Com.Jalsarix.KxGui.Dialogs.ExternalDeviceSettingsDialog(RcApiCore).ShowDialog(this);
        }

        /// <summary>
        /// The external device item depends only on the terminal block permission.
        /// </summary>
        private void UpdateExternalDeviceMenu()
        {
            _externalDeviceMenuItem.Enabled = CcTerminalBlockPermission;
        }

        /// <summary>
        /// Keeps the latest profile list because ShowNotificationEvent reads its active and
        /// preferred profile names. The menu is enabled only with two or more profiles, since a
        /// single profile leaves nothing to switch to.
        /// </summary>
        private void UsbProfileListChanged(object sender, RcCore.UsbProfileList profileList)
        {
            if (!IsDisposed)
            {
                _usbProfileList = profileList;
                Logger.Debug("Received USBProfiles : " + profileList);
                UpdateUsbProfilesMenu();
                _usbProfilesMenu.Enabled = profileList.Profiles.Count > 1;
            }
        }

        /// <summary>
        /// The events below can arrive after the window has closed, so each handler does nothing
        /// once the form is disposed.
        /// </summary>
        private void VideoRefreshSupportChanged(object sender, bool supported)
        {
            if (!IsDisposed)
            {
                _refreshScreenButton.Enabled = supported;
                _refreshScreenMenuItem.Enabled = supported;
            }
        }

        private void VideoAutoAdjustSupportChanged(object sender, bool supported)
        {
            if (!IsDisposed)
            {
                _autoSenseButton.Visible = supported;
                _autoSenseMenuItem.Visible = supported;
            }
        }

        /// <summary>
        /// Each mouse-mode item is enabled only if the core lists that mode. An empty list disables
        /// all three.
        /// </summary>
        private void SupportedMouseModesChanged(object sender, List<RcCoreConstants.MouseMode> mouseModes)
        {
            if (!IsDisposed)
            {
                _absoluteMouseMenuItem.Enabled = mouseModes.Contains(RcCoreConstants.MouseMode.ABSOLUTE);
                _intelligentMouseMenuItem.Enabled =
                    mouseModes.Contains(RcCoreConstants.MouseMode.AUTOMATIC);
                _standardMouseMenuItem.Enabled = mouseModes.Contains(RcCoreConstants.MouseMode.STANDARD);
            }
        }

        private void MouseModeChanged(object sender, RcCoreConstants.MouseMode mode)
        {
            if (!IsDisposed)
            {
                Logger.Debug("MouseMode Changed event " + mode.ToString());
                // Sync mouse makes sense only outside absolute mode, for the top-left session, and
                // with CONTROL permission. Both the menu item and the button get the same value
                // through the chained assignment.
                _syncMouseMenuItem.Enabled = _syncMouseButton.Enabled =
                    mode != RcCoreConstants.MouseMode.ABSOLUTE && IsTopLeft
                    && KvmPort.KvmPermission == KvmPort.KvmPermissions.CONTROL;
                // The tooltip reports missing control permission first, and the top-left
                // restriction only when permission is granted.
                _syncMouseButton.ToolTipText =
                    KvmPort.KvmPermission != KvmPort.KvmPermissions.CONTROL ?
                    KxGuiResources.MouseMenu_Tooltip_ControlDenied_Short :
                        IsTopLeft ? KxGuiResources.ToolBar_SyncMouse_ToolTip : KxGuiResources.ToolBar_SyncMouse_ToolTip_NotTopLeft;

                // Only the item for the reported mode is checked here. The other items are not
                // touched by this method.
                if (mode == RcCoreConstants.MouseMode.ABSOLUTE)
                {
                    _absoluteMouseMenuItem.Checked = true;
                }
                else if (mode == RcCoreConstants.MouseMode.AUTOMATIC)
                {
                    _intelligentMouseMenuItem.Checked = true;
                }
                else if (mode == RcCoreConstants.MouseMode.STANDARD)
                {
                    _standardMouseMenuItem.Checked = true;
                }
            }
        }

        private void MouseModeChangeSupportChanged(object sender, bool supported)
        {
        }

        private void SingleCursorModeSupportChanged(object sender, bool supported)
        {
        }

        private void SingleCursorModeChanged(object sender, bool single)
        {
        }

        private void MouseSyncSupportChanged(object sender, bool supported)
        {
        }

        private void ColorCalibrationSupportChanged(object sender, bool supported)
        {
            if (!IsDisposed)
            {
                _calibrateColorButton.Visible = supported;
                _calibrateColorMenuItem.Visible = supported;
            }
        }

        private void VideoSettingsClearCacheSupportChanged(object sender, bool supported)
        {
            if (!IsDisposed)
            {
                _clearVideoSettingsCacheMenuItem.Visible = supported;
            }
        }

        /// <summary>
        /// Adds the Sun key macros to the menu when the target supports them, and removes them
        /// otherwise.
        /// </summary>
        private void SunKeyboardSupported(object sender, bool supported)
        {
            if (!IsDisposed)
            {
                if (supported)
                {
                    LoadSunKeysMacroMenu();
                }
                else
                {
                    CleanupSunKeysMacroMenu();
                }
            }
        }

        private void RcApiCore_HotkeyDetected(object sender, int hotkey)
        {
            if (!IsDisposed)
            {
                // Macro hotkeys form a contiguous range starting at HOTKEY_MACRO_1. The offset
                // from the start is compared with each macro's HotKey, so HOTKEY_MACRO_1 + 2 gives
                // index 2. Only the first macro with that index is sent, and nothing is sent when
                // none matches.
                if (hotkey >= (int)RcCoreConstants.RcApiHotkeyConstants.HOTKEY_MACRO_1 && hotkey <= HOTKEY_MACRO_9)
                {
                    int index = hotkey - (int)RcCoreConstants.RcApiHotkeyConstants.HOTKEY_MACRO_1;
                    // Find keyboard macro by assigned hotkey
                    foreach (KeyboardMacro macro in keyboardMacros.Values)
                    {
                        if (macro.HotKey == index)
                        {
                            _rcApiCore.SendKeyboardMacro(macro.GetMacro(), true);
                            break;
                        }
                    }
                }
                else
                {
                    switch (hotkey)
                    {
                        case (int)RcCoreConstants.RcApiHotkeyConstants.HOTKEY_FULLSCREEN_TOGGLE:
                            // Hotkey toggles pass false so that no reminder dialog interrupts the
                            // user.
                            FullScreenAction(!_fullScreen, false);
                            break;
                        case (int)RcCoreConstants.RcApiHotkeyConstants.HOTKEY_SCALING_TOGGLE:
                            ScalingAction(!_scalingMenuItem.Checked);
                            break;
                        case (int)RcCoreConstants.RcApiHotkeyConstants.HOTKEY_SINGLECURSOR_TOGGLE:
                            ToggleSingleCursorModeFromHotkey();
                            break;
                        case (int)RcCoreConstants.RcApiHotkeyConstants.HOTKEY_FULLSCREEN_REMINDER:
                            // The reminder appears as an on-screen display inside the remote view
                            // only while in full screen. It shows the keyboard menu hotkey, built
                            // the same way as in FullScreenAction, and is passed 4000 as its
                            // duration.
                            if (_fullScreen)
                            {
                                var fsKeyesText = _applicationPreferencesManager.AppPreferences.KeyboardMenuHotKey;
                                fsKeyesText = fsKeyesText.ToUpper(CultureInfo.InvariantCulture);
                                fsKeyesText = Oem.GetString(KxGuiResources.ResourceManager, "HotKey_CTRL_ALT_" + fsKeyesText[fsKeyesText.Length - 1]);
                                RcApiCore.SetOSD(String.Format(KxGuiResources.FullScreenModeReminder, fsKeyesText), 4000, false);
                            }
                            break;
                        case (int)RcCoreConstants.RcApiHotkeyConstants.HOTKEY_QUIT:
                            // Quitting reuses the Exit menu handler. The sender and arguments are
                            // null.
                            ExitMenuItemClick(null, null);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the largest client area that fits the working area of either the current screen
        /// or the chosen screen, by subtracting the window's border and title sizes. For example, a
        /// working area of 1920x1040 with Width 1936 and ClientSize.Width 1920 gives a maximum
        /// client width of 1904.
        /// </summary>
        private Size GetMaxClientSize()
        {
            Size screenSize = (_useCurrentScreen || _screen == null ? Screen.FromControl(this) : _screen).WorkingArea.Size;
            int screenWidth = screenSize.Width;
            int screenHeight = screenSize.Height;

            int maxClientWidth = screenWidth - (Width - ClientSize.Width);
            int maxClientHeight = screenHeight - (Height - ClientSize.Height);

            return new Size(maxClientWidth, maxClientHeight);
        }

        /// <summary>
        /// Each of these option events re-registers the hotkeys, so changed key combinations take
        /// effect without reopening the window.
        /// </summary>
        private void SingleMouseOptionEvent(ApplicationPreferencesManager manager)
        {
            RegisterHotKeys();
        }

        private void FullScreenOptionEvent(ApplicationPreferencesManager manager)
        {
            RegisterHotKeys();
        }

        private void ConnectionExitOptionEvent(ApplicationPreferencesManager manager)
        {
            RegisterHotKeys();
        }

        private void ScalingOptionEvent(ApplicationPreferencesManager manager)
        {
            RegisterHotKeys();
        }

        /// <summary>
        /// Resizes the window to follow the container panel's preferred size, capped at the
        /// screen's working area.
        /// </summary>
        protected void RemoteConsoleFrame_Layout(object sender, LayoutEventArgs levent)
        {
            // Skipped when full screen is sized to the target resolution, because that size was
            // set directly and must not be changed.
            if (_fullScreen && _applicationPreferencesManager.AppPreferences.AdjustFullScreenToTarget)
                return;

            if (Controls.Count > 0)
            {
                // Reacts only to layout of the container panel, only when the window should follow
                // its child, and only in the normal window state.
                if (ReferenceEquals(levent.AffectedControl, _containerPanel) && IsSizeFollowsChild() && WindowState == FormWindowState.Normal)
                {
                    Size maxClientSize = GetMaxClientSize();
                    Size size = _containerPanel.PreferredSize;

                    // An unchanged preferred size returns early. This avoids resizing again when
                    // setting ClientSize itself triggers another layout pass.
                    if (size.Equals(_prevSize))
                        return;

                    _prevSize = size;

                    if (size.Width <= maxClientSize.Width && size.Height <= maxClientSize.Height)
                    {
                        ClientSize = size;
                    }
                    else if (size.Width > maxClientSize.Width && size.Height > maxClientSize.Height)
                    {
                        ClientSize = maxClientSize;
                    }
                    else if (size.Width > maxClientSize.Width)
                    {
                        if (size.Height + SystemInformation.HorizontalScrollBarHeight > maxClientSize.Height)
                        { 
                            ClientSize = maxClientSize;
                        }
                        else
                        {
                            ClientSize = new Size(maxClientSize.Width, size.Height + SystemInformation.HorizontalScrollBarHeight);
                        }
                    }
                    else
                    {
                        if (size.Width + SystemInformation.VerticalScrollBarWidth > maxClientSize.Width)
                        { 
                            ClientSize = maxClientSize;
                        }
                        else
                        {
                            ClientSize = new Size(size.Width + SystemInformation.VerticalScrollBarWidth, maxClientSize.Height);
                        }
                    }
                    AdjustLocation();
                }
                // The panel is set to the client size on every layout pass, even when the window
                // size was not changed above.
                _containerPanel.Size = new Size(ClientSize.Width, ClientSize.Height);
            }
        }

        /// <summary>
        /// Shrinks the client area to the maximum if needed, then moves the window left or up so
        /// that its right and bottom edges stay within the work area. Positions are worked out
        /// relative to the work area's origin. For example, with the origin at (0,0), a maximum
        /// width of 1904 and a client width of 800 at X=1500, the window moves to X=1104. A window
        /// already left of or above the origin is not moved right or down.
        /// </summary>
        private void AdjustLocation()
        {
            Point tl = (_useCurrentScreen || _screen == null ? Screen.FromControl(this) : _screen).WorkingArea.Location;

            Size maxClientSize = GetMaxClientSize();

            if (maxClientSize.Height < ClientSize.Height || maxClientSize.Width < ClientSize.Width)
            {
                ClientSize = new Size(Math.Min(maxClientSize.Width, ClientSize.Width), Math.Min(maxClientSize.Height, ClientSize.Height) );
            }

            Point original = new Point(Location.X - tl.X, Location.Y - tl.Y);

            Point loc = new Point(original.X, original.Y);

            if (loc.X + ClientSize.Width > maxClientSize.Width)
            {
                loc.X = maxClientSize.Width - ClientSize.Width;
            }

            if (loc.Y + ClientSize.Height > maxClientSize.Height)
            {
                loc.Y = maxClientSize.Height - ClientSize.Height;
            }

            Location = new Point(loc.X + tl.X, loc.Y + tl.Y);
        }

        internal void ShowNotificationEvent(NotificationEvent e)
        {
            // The USB profile warning needs the active and preferred profile names from the last
            // list received in UsbProfileListChanged. All other notifications get the port name.
            if (e.ErrorCode == ErrorCodes.PP_WARN_RFB_USB_PROFILE_NOT_PREFERRED)
            {
                NotificationPopup.ShowNotificationEvent(this, e, _usbProfileList.Active.Name, _usbProfileList.Preferred.Name);
            }
            else
            {
                NotificationPopup.ShowNotificationEvent(this, e, _portName);
            }

            // These codes end a power operation, whether it succeeded or failed, so the menu is
            // unblocked. Only PP_INFO_RFB_POWER_COMPLETED is reported as finished; the others are
            // reported as failed.
            if (e.ErrorCode == ErrorCodes.PP_ERR_RFB_POWER_FAILED
                || e.ErrorCode == ErrorCodes.PP_ERR_RFB_POWER_DENIED
                || e.ErrorCode == ErrorCodes.PP_ERR_RFB_POWER_IN_PROGRESS
                || e.ErrorCode == ErrorCodes.PP_INFO_RFB_POWER_COMPLETED)// powerControlFinished
            {
                PowerOperationInProgress = false;
                _statusBar.SetStatusMessage(e.ErrorCode == ErrorCodes.PP_INFO_RFB_POWER_COMPLETED ? KxGuiResources.PowerControlFinished : KxGuiResources.PowerControlFailed);
            }
        }

        /// <summary>
        /// The core is disconnected before the window closes.
        /// </summary>
        public void CloseOnError()
        {
            RcApiCore.Disconnect(false);
            Close();
        }
    }
}
