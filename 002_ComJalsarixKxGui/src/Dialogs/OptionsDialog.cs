/*
 * Builds a modal settings form with a general tab (feature flags and four Ctrl+Alt hotkeys), a
 * client launch tab (window mode, target monitor, cursor shape, toolbar options) and a scan tab
 * (interval and display settings). The constructor reads every initial value from the preferences
 * manager's AppPreferences, and only after that attaches ValueChanged, which enables the Apply
 * button as a pending-changes flag. The four hotkey combos keep their letters disjoint through
 * HotKeySelectedIndexChanged. The monitor combo pushes its choice into a
 * DefaultMonitorDisplayModel that the MonitorDisplayer also draws from. OK and Apply both go
 * through ApplySettings, which checks the interval text boxes, assembles a new
 * ApplicationPreferences from the controls and hands it to the manager to persist.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using log4net;

using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.KxGui.Scan;

namespace Com.Jalsarix.KxGui.Dialogs {

    /// <summary>
    /// Builds all of its controls in code rather than with a designer; each tab page is built even
    /// when it is not added to the tab control, so the fields ApplySettings reads are always
    /// initialized.
    /// </summary>
    internal class OptionsDialog: Form {

        private static readonly ILog Logger = LogManager.GetLogger(typeof(OptionsDialog));

        /// <summary>
        /// Inclusive lower bound for the port interval; the same value is formatted into the label
        /// text and enforced in ApplySettings, so both stay in step.
        /// </summary>
        public const int SCAN_MIN_TIMEOUT_BETWEEN_PORTS = 1;
        /// <summary>
        /// Inclusive lower bound for the display interval; for example, an entry of 2 is rejected
        /// and 3 is accepted.
        /// </summary>
        public const int SCAN_MIN_TIMEOUT_DISPLAY = 3;
        /// <summary>
        /// Shared inclusive upper bound for both intervals; 255 is accepted and 256 is rejected.
        /// </summary>
        public const int SCAN_MAX_TIMEOUT = 255;
        /// <summary>
        /// Source of the current preferences when the form is built, and the target that
        /// ApplySettings persists the new preferences to.
        /// </summary>
        private readonly ApplicationPreferencesManager _applicationPreferencesManager;

        /// <summary>
        /// Kept so that TabSelecting can refuse the client tab when client settings are turned off.
        /// </summary>
        private readonly bool _enableClientSettings;

        //start lets add all the controls needed
        private readonly CheckBox _logOption;

        // Key combo box
        private readonly ComboBox _comboExitFullScreen;
        /// <summary>
        /// The exit-full-screen, exit-single-mouse, connection-exit and scaling combos together
        /// form one group whose selected letters are kept mutually exclusive.
        /// </summary>
        private readonly ComboBox _comboExitSingleMouse;
        private readonly ComboBox _comboConnectionExit;
        private readonly ComboBox _comboScaling;

        /// <summary>
        /// Combo item for one Ctrl+Alt letter. Equality and hashing use only the key, so a freshly
        /// constructed HotKey can select or remove the matching shared instance in a combo's Items.
        /// </summary>
        private class HotKey {
            private readonly Keys _key;
            private readonly String _name;

            /// <summary>
            /// Read by ApplySettings to build the stored "Ctrl+Alt+" string.
            /// </summary>
            public Keys Key {
                get {
                    return _key;
                }
            }

            public HotKey(Keys key) {
                this._key = key;
                // The resource key is built from the key's name; for example, Keys.Q looks up
                // "HotKey_CTRL_ALT_Q" in the current UI culture.
                _name = KxGuiResources.ResourceManager.GetString(
                    "HotKey_CTRL_ALT_"+ _key.ToString(), KxGuiResources.Culture);
            }

            /// <summary>
            /// The combo box displays this localized name.
            /// </summary>
            public override String ToString() {
                return _name;
            }

            /// <summary>
            /// Consistent with Equals: two instances for the same key hash alike.
            /// </summary>
            public override int GetHashCode() {
                return _key.GetHashCode();
            }

            /// <summary>
            /// Combo Items lookups (Remove, SelectedItem, IndexOf) depend on this override to match
            /// by key rather than by reference.
            /// </summary>
            public override bool Equals(object obj) {
                HotKey o = obj as HotKey;
                if (o == null) {
                    // if I compare, eg. "foo".Equals(1)
                    return false;
                }
                // Only the key is compared; the display name plays no part.
                return _key == o._key;
            }
        }

        /// <summary>
        /// The 26 letters A to Z. These same instances are added to all four hotkey combos, both in
        /// the constructor and each time HotKeySelectedIndexChanged rebuilds the lists.
        /// </summary>
        private static readonly HotKey[] _hotKeys = new HotKey[] {
            new HotKey(Keys.A), new HotKey(Keys.B), new HotKey(Keys.C), new HotKey(Keys.D),
            new HotKey(Keys.E), new HotKey(Keys.F), new HotKey(Keys.G), new HotKey(Keys.H),
            new HotKey(Keys.I), new HotKey(Keys.J), new HotKey(Keys.K), new HotKey(Keys.L),
            new HotKey(Keys.M), new HotKey(Keys.N), new HotKey(Keys.O), new HotKey(Keys.P),
            new HotKey(Keys.Q), new HotKey(Keys.R), new HotKey(Keys.S), new HotKey(Keys.T),
            new HotKey(Keys.U), new HotKey(Keys.V), new HotKey(Keys.W), new HotKey(Keys.X),
            new HotKey(Keys.Y), new HotKey(Keys.Z),
        };

        // Window mode options
        private readonly RadioButton _enableLaunchInFS;
        /// <summary>
        /// Paired with _enableLaunchInFS in one panel, so WinForms keeps exactly one of the two
        /// checked. Only the full-screen button's state is saved.
        /// </summary>
        private readonly RadioButton _windowModeStandard;

        /// <summary>
        /// Checked when no screen name is stored, that is, launch on the monitor of the parent
        /// window.
        /// </summary>
        private readonly RadioButton _parentMonitor;
        /// <summary>
        /// Checked when a screen name is stored; its state also enables or disables the monitor
        /// combo and the preview.
        /// </summary>
        private readonly RadioButton _selectMonitor;

        /// <summary>
        /// Holds MonitorInfo items. It may begin with a "not detected" entry whose Screen is null.
        /// </summary>
        private readonly ComboBox _detectedMonitorsCombo;

        /// <summary>
        /// Shared with _monitorDisplayer; the combo's selection is pushed into it through
        /// SetSelectedScreen.
        /// </summary>
        private readonly DefaultMonitorDisplayModel _monitorModel;
        /// <summary>
        /// Draws the monitors from _monitorModel; it is enabled only while _selectMonitor is
        /// checked.
        /// </summary>
        private readonly MonitorDisplayer _monitorDisplayer;

        // Single Mouse Mode Launch Option
        private readonly CheckBox _enableSingleMouseMode;
        /// <summary>
        /// Saved as EnableLaunchWithScaling.
        /// </summary>
        private readonly CheckBox _enableScaling;
        private readonly CheckBox _pinMenuToolbar;
        private readonly CheckBox _alwaysShowToolbar;
        private readonly CheckBox _alwaysShowStatusBar;
        private readonly CheckBox _disableHardwareAcceleration;
        private readonly CheckBox _adjustFullScreenToTarget;

        /// <summary>
        /// The four cursor radios are stored as the strings "default", "dot", "cross" and
        /// "transparent"; the constructor and ApplySettings use the same literals.
        /// </summary>
        private readonly RadioButton _defaultCursor;
        private readonly RadioButton _dotCursor;
        private readonly RadioButton _crossCursor;
        private readonly RadioButton _transparentCursor;

        /// <summary>
        /// Free text that is checked only when settings are applied, against
        /// SCAN_MIN_TIMEOUT_DISPLAY..SCAN_MAX_TIMEOUT.
        /// </summary>
        private readonly TextBox _displayInterval;
        /// <summary>
        /// Free text that is checked only when settings are applied, against
        /// SCAN_MIN_TIMEOUT_BETWEEN_PORTS..SCAN_MAX_TIMEOUT.
        /// </summary>
        private readonly TextBox _portInterval;

        /// <summary>
        /// Items are UI strings produced by ScanUtils and turned back into a Size by
        /// ScanUtils.SizeFromUiString when applying.
        /// </summary>
        private readonly ComboBox _thumbnailSize;
        /// <summary>
        /// Items are UI strings for Horizontal and Vertical, converted back through
        /// ScanUtils.OrientationFromUiString.
        /// </summary>
        private readonly ComboBox _orientation;

        /// <summary>
        /// Its Enabled state doubles as the "unsaved changes" flag: ValueChanged sets it, a
        /// successful validation in ApplySettings clears it, and btnOK_Click reads it.
        /// </summary>
        private readonly Button _btnApply;

        //TabPages
        private readonly TabPage _clientSettingsTabPage;

        //end lets add all the controls needed

        public OptionsDialog(ApplicationPreferencesManager applicationPreferencesManager, bool enableClientSettings, 
            bool enableScanSettings) {
            //Constructor

            _applicationPreferencesManager = applicationPreferencesManager;
            // Stored for TabSelecting; the constructor itself uses the parameter directly.
            _enableClientSettings = enableClientSettings;

            //Set Values
            StartPosition = FormStartPosition.CenterParent;
            // With GrowAndShrink, the form's size comes from its content, so no explicit size is
            // set anywhere.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Layout stays suspended while the controls are built and is resumed at the end of the
            // constructor.
            SuspendLayout();

            TabControl tabControl = new TabControl();
            tabControl.ShowToolTips = true;
            tabControl.Dock = DockStyle.Fill;

            TabPage generalPage = new TabPage(KxGuiResources.Options_General_Tab);
            tabControl.TabPages.Add(generalPage);

            _clientSettingsTabPage = new TabPage(KxGuiResources.Options_Client_Launch_Tab);
            // The client tab is always created and filled, but it is only shown when requested, so
            // its controls still exist and ApplySettings can read their loaded values.
            if (enableClientSettings) {
                tabControl.TabPages.Add(_clientSettingsTabPage);
            }
            _clientSettingsTabPage.ToolTipText = KxGuiResources.Options_Client_Launch_ToolTip;
            // Disabled as well, so the tab's controls cannot be used even if the page is reached.
            _clientSettingsTabPage.Enabled = enableClientSettings;

            TabPage scanSettingsPage = new TabPage(KxGuiResources.Scan_Settings);

            // Like the client tab, the scan page is built whether or not it is shown; when hidden,
            // ApplySettings saves the loaded scan values back unchanged.
            if (enableScanSettings) {
                tabControl.TabPages.Add(scanSettingsPage);
            }

            TableLayoutPanel generalLayout = new TableLayoutPanel();
            generalLayout.SuspendLayout();
            generalLayout.AutoSize = true;
            generalLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            generalLayout.Padding = new Padding(9, 9, 9, 3);
            generalLayout.Margin = new Padding(0);
            generalLayout.ColumnCount = 2;
            // Rows 0 to 6 hold the checkboxes and hotkey rows; row 7 holds a filler panel.
            generalLayout.RowCount = 8;
            generalLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            generalLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // make all rows autosize but the last one
            generalLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            generalLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            generalLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            generalLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            generalLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            generalLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            generalLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The last row takes all remaining height, which pushes the other rows to the top.
            generalLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Disable hardware acceleration option
            _disableHardwareAcceleration = new CheckBox();
            _disableHardwareAcceleration.Text = KxGuiResources.Options_Disable_Hardware_Acceleration;
            _disableHardwareAcceleration.AutoSize = true;

            // Each checkbox spans both columns, because only the hotkey rows need the label and
            // combo columns.
            generalLayout.Controls.Add(_disableHardwareAcceleration, 0, 0);
            generalLayout.SetColumnSpan(_disableHardwareAcceleration, 2);
            _disableHardwareAcceleration.Dock = DockStyle.Fill;
            _disableHardwareAcceleration.Checked = applicationPreferencesManager.AppPreferences.DisableHardwareAcceleration;
            // The handler is attached after Checked is set, so loading the stored value does not
            // enable Apply. The same order is kept for every control below.
            _disableHardwareAcceleration.CheckedChanged += ValueChanged;

            // log checkbox
            _logOption = new CheckBox();
            _logOption.Text = KxGuiResources.Options_EnableLogging;
            _logOption.AutoSize = true;

            generalLayout.Controls.Add(_logOption, 0, 1);
            generalLayout.SetColumnSpan(_logOption, 2);
            _logOption.Dock = DockStyle.Fill;
            _logOption.Checked = applicationPreferencesManager.AppPreferences.LogEnabled;
            _logOption.CheckedChanged += ValueChanged;

            // Adjust Full Screen To Target checkbox
            _adjustFullScreenToTarget = new CheckBox();
            _adjustFullScreenToTarget.Text = KxGuiResources.Options_Adjust_Full_Screen_To_Target;
            _adjustFullScreenToTarget.AutoSize = true;

            generalLayout.Controls.Add(_adjustFullScreenToTarget, 0, 2);
            generalLayout.SetColumnSpan(_adjustFullScreenToTarget, 2);
            _adjustFullScreenToTarget.Dock = DockStyle.Fill;
            _adjustFullScreenToTarget.Checked = applicationPreferencesManager.AppPreferences.AdjustFullScreenToTarget;
            _adjustFullScreenToTarget.CheckedChanged += ValueChanged;


            // Exit Full-Screen Label
            Label exitFullScreenLabel = new Label();
            exitFullScreenLabel.AutoSize = true;
            exitFullScreenLabel.Text = KxGuiResources.Options_ExitFullScreen;
            generalLayout.Controls.Add(exitFullScreenLabel, 0, 3);
            exitFullScreenLabel.TextAlign = ContentAlignment.MiddleLeft;
            exitFullScreenLabel.Dock = DockStyle.Fill;

            // Exit Full-Screen ComboBox
            _comboExitFullScreen = new ComboBox();
            _comboExitFullScreen.DropDownStyle = ComboBoxStyle.DropDownList;
            generalLayout.Controls.Add(_comboExitFullScreen, 1, 3);
            _comboExitFullScreen.Dock = DockStyle.Fill;
            // Starts with all 26 letters; the letters used by the other three functions are
            // removed next.
            _comboExitFullScreen.Items.AddRange(_hotKeys);

            // Remove used hotkeys from other function's options
            string hotkey = applicationPreferencesManager.AppPreferences.KeyboardMenuHotKey;
            // The stored hotkey's last character is parsed as a Keys name; for example,
            // "Ctrl+Alt+F" gives "F" and Keys.F. The stored string must therefore end in a letter
            // that is a valid Keys name, or Enum.Parse throws.
            _comboExitFullScreen.SelectedItem = new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1)));

            // Removes the letters the other three functions use, so a letter cannot be picked
            // twice. The same pattern repeats for each hotkey combo below.
            hotkey = applicationPreferencesManager.AppPreferences.SingleMouseExitHotKey;
            _comboExitFullScreen.Items.Remove(new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1))));
            hotkey = applicationPreferencesManager.AppPreferences.ConnectionExitHotKey;
            _comboExitFullScreen.Items.Remove(new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1))));
            hotkey = applicationPreferencesManager.AppPreferences.ScalingHotKey;
            _comboExitFullScreen.Items.Remove(new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1))));

            UIUtils.SizeTheCombo(_comboExitFullScreen);

            // ValueChanged is subscribed before HotKeySelectedIndexChanged, so Apply is enabled
            // even when the second handler returns early because of its reentrancy flag.
            UIUtils.ComboBoxSelectionTracker cbst = new UIUtils.ComboBoxSelectionTracker(_comboExitFullScreen);
            cbst.SelectedIndexChanged += ValueChanged;
            // HotKeySelectedIndexChanged identifies which combo changed by comparing sender with
            // the four combo fields.
            cbst.SelectedIndexChanged += HotKeySelectedIndexChanged;

            // Exit Single-Mouse Label
            Label exitSinleMouseLabel = new Label();
            exitSinleMouseLabel.AutoSize = true;
            exitSinleMouseLabel.Text = KxGuiResources.Options_ExitSingleMouse;
            generalLayout.Controls.Add(exitSinleMouseLabel, 0, 4);
            exitSinleMouseLabel.TextAlign = ContentAlignment.MiddleLeft;
            exitSinleMouseLabel.Dock = DockStyle.Fill;

            // Exit Single-Mouse Combo
            _comboExitSingleMouse = new ComboBox();
            _comboExitSingleMouse.DropDownStyle = ComboBoxStyle.DropDownList;
            generalLayout.Controls.Add(_comboExitSingleMouse, 1, 4);
            _comboExitSingleMouse.Dock = DockStyle.Fill;
            _comboExitSingleMouse.Items.AddRange(_hotKeys);

            // Remove used hotkeys from other function's options
            hotkey = applicationPreferencesManager.AppPreferences.SingleMouseExitHotKey;
            // Selects this function's own stored letter, then removes the letters of the other
            // three functions.
            _comboExitSingleMouse.SelectedItem = new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1)));

            hotkey = applicationPreferencesManager.AppPreferences.KeyboardMenuHotKey;
            _comboExitSingleMouse.Items.Remove(new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1))));
            hotkey = applicationPreferencesManager.AppPreferences.ConnectionExitHotKey;
            _comboExitSingleMouse.Items.Remove(new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1))));
            hotkey = applicationPreferencesManager.AppPreferences.ScalingHotKey;
            _comboExitSingleMouse.Items.Remove(new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1))));

            UIUtils.SizeTheCombo(_comboExitSingleMouse);

            // Same wiring as the exit-full-screen combo.
            UIUtils.ComboBoxSelectionTracker cbst2 = new UIUtils.ComboBoxSelectionTracker(_comboExitSingleMouse);
            cbst2.SelectedIndexChanged += ValueChanged;
            cbst2.SelectedIndexChanged += HotKeySelectedIndexChanged;

            // Toggle Scaling Label
            Label toggleScalingLabel = new Label();
            toggleScalingLabel.AutoSize = true;
            toggleScalingLabel.Text = KxGuiResources.Options_ToggleScaling;
            generalLayout.Controls.Add(toggleScalingLabel, 0, 5);
            toggleScalingLabel.TextAlign = ContentAlignment.MiddleLeft;
            toggleScalingLabel.Dock = DockStyle.Fill;

            // Toggle Scaling ComboBox
            _comboScaling = new ComboBox();
            _comboScaling.DropDownStyle = ComboBoxStyle.DropDownList;
            generalLayout.Controls.Add(_comboScaling, 1, 5);
            _comboScaling.Dock = DockStyle.Fill;
            _comboScaling.Items.AddRange(_hotKeys);

            // Remove used hotkeys from other function's options
            hotkey = applicationPreferencesManager.AppPreferences.ScalingHotKey;
            // Selects the stored scaling letter; single-mouse, connection and menu letters are
            // then excluded.
            _comboScaling.SelectedItem = new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1)));

            hotkey = applicationPreferencesManager.AppPreferences.KeyboardMenuHotKey;
            _comboScaling.Items.Remove(new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1))));
            hotkey = applicationPreferencesManager.AppPreferences.ConnectionExitHotKey;
            _comboScaling.Items.Remove(new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1))));
            hotkey = applicationPreferencesManager.AppPreferences.SingleMouseExitHotKey;
            _comboScaling.Items.Remove(new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1))));

            UIUtils.SizeTheCombo(_comboScaling);

            // Same wiring as the other hotkey combos.
            UIUtils.ComboBoxSelectionTracker cbst3 = new UIUtils.ComboBoxSelectionTracker(_comboScaling);
            cbst3.SelectedIndexChanged += ValueChanged;
            cbst3.SelectedIndexChanged += HotKeySelectedIndexChanged;

            // Exit Connection Label
            Label exitConnectionLabel = new Label();
            exitConnectionLabel.AutoSize = true;
            exitConnectionLabel.Text = KxGuiResources.Options_ExitConnection;
            generalLayout.Controls.Add(exitConnectionLabel, 0, 6);
            exitConnectionLabel.TextAlign = ContentAlignment.MiddleLeft;
            exitConnectionLabel.Dock = DockStyle.Fill;

            // Exit Connection ComboBox
            _comboConnectionExit = new ComboBox();
            _comboConnectionExit.DropDownStyle = ComboBoxStyle.DropDownList;
            generalLayout.Controls.Add(_comboConnectionExit, 1, 6);
            _comboConnectionExit.Dock = DockStyle.Fill;
            _comboConnectionExit.Items.AddRange(_hotKeys);

            // Remove used hotkeys from other function's options
            hotkey = applicationPreferencesManager.AppPreferences.ConnectionExitHotKey;
            // Selects the stored connection-exit letter before removing the other three functions'
            // letters.
            _comboConnectionExit.SelectedItem = new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1)));

            hotkey = applicationPreferencesManager.AppPreferences.SingleMouseExitHotKey;
            _comboConnectionExit.Items.Remove(new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1))));
            hotkey = applicationPreferencesManager.AppPreferences.KeyboardMenuHotKey;
            _comboConnectionExit.Items.Remove(new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1))));
            hotkey = applicationPreferencesManager.AppPreferences.ScalingHotKey;
            _comboConnectionExit.Items.Remove(new HotKey(
                (Keys)Enum.Parse(typeof(Keys), hotkey.Substring(hotkey.Length - 1))));

            UIUtils.SizeTheCombo(_comboConnectionExit);

            // Same wiring as the other hotkey combos.
            UIUtils.ComboBoxSelectionTracker cbst4 = new UIUtils.ComboBoxSelectionTracker(_comboConnectionExit);
            cbst4.SelectedIndexChanged += ValueChanged;
            cbst4.SelectedIndexChanged += HotKeySelectedIndexChanged;

            // Let the panel stretch as far as it can, to grow the layout
            generalLayout.Controls.Add(new Panel(), 0, 7);

            generalLayout.Dock = DockStyle.Fill;
            generalLayout.ResumeLayout();

            // Client Settings
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.SuspendLayout();
            layout.AutoSize = true;
            layout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            layout.Dock = DockStyle.Fill;
            layout.Padding = new Padding(9, 9, 9, 9);
            layout.Margin = Padding.Empty;
            layout.ColumnCount = 1;
            // The four rows are filled later with the window mode, monitor, cursor and
            // other-option group boxes.
            layout.RowCount = 4;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Window Mode
            GroupBox groupBoxLaunchMode = new GroupBox();
            groupBoxLaunchMode.AutoSize = true;
            groupBoxLaunchMode.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            groupBoxLaunchMode.Dock = DockStyle.Fill;
            groupBoxLaunchMode.Text = KxGuiResources.Options_WindowMode;

            FlowLayoutPanel lm = new FlowLayoutPanel();
            lm.AutoSize = true;
            lm.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            lm.FlowDirection = FlowDirection.TopDown;
            lm.Margin = new Padding(0);
            lm.Dock = DockStyle.Fill;
            lm.SuspendLayout();

            _windowModeStandard = new RadioButton();
            _windowModeStandard.Text = KxGuiResources.Options_WindowMode_Standard;
            _windowModeStandard.AutoSize = true;

            lm.Controls.Add(_windowModeStandard);
            _windowModeStandard.Dock = DockStyle.Fill;
            // Standard mode is simply the opposite of the stored full-screen flag.
            _windowModeStandard.Checked = !applicationPreferencesManager.AppPreferences.EnableLaunchInFS;
            _windowModeStandard.CheckedChanged += ValueChanged;

            _enableLaunchInFS = new RadioButton();
            _enableLaunchInFS.Text = KxGuiResources.Options_WindowMode_FS;
            _enableLaunchInFS.AutoSize = true;

            lm.Controls.Add(_enableLaunchInFS);
            _enableLaunchInFS.Dock = DockStyle.Fill;
            _enableLaunchInFS.Checked = applicationPreferencesManager.AppPreferences.EnableLaunchInFS;
            _enableLaunchInFS.CheckedChanged += ValueChanged;

            lm.ResumeLayout();

            groupBoxLaunchMode.Controls.Add(lm);

            // Monitor
            GroupBox groupBoxMonitors = new GroupBox();
            groupBoxMonitors.AutoSize = true;
            groupBoxMonitors.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            groupBoxMonitors.Dock = DockStyle.Fill;
            groupBoxMonitors.Text = KxGuiResources.Options_Monitor;

            TableLayoutPanel monitorLayout = new TableLayoutPanel();
            monitorLayout.AutoSize = true;
            monitorLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            monitorLayout.Margin = Padding.Empty;
            monitorLayout.Dock = DockStyle.Fill;
            monitorLayout.SuspendLayout();

            monitorLayout.ColumnCount = 1;
            monitorLayout.RowCount = 5;
            monitorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            monitorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            monitorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            monitorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            monitorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            monitorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _parentMonitor = new RadioButton();
            _parentMonitor.Text = KxGuiResources.Options_Monitor_Parent;
            _parentMonitor.AutoSize = true;

            monitorLayout.Controls.Add(_parentMonitor, 0, 0);
            _parentMonitor.Dock = DockStyle.Fill;
            // A null stored screen name means "use the parent's monitor", which is the same
            // convention ApplySettings uses when saving.
            _parentMonitor.Checked = (_applicationPreferencesManager.AppPreferences.Screen == null);
            _parentMonitor.CheckedChanged += ValueChanged;

            _selectMonitor = new RadioButton();
            _selectMonitor.Text = KxGuiResources.Options_Monitor_Select;
            _selectMonitor.AutoSize = true;

            monitorLayout.Controls.Add(_selectMonitor, 0, 1);
            _selectMonitor.Dock = DockStyle.Fill;
            _selectMonitor.Checked = (_applicationPreferencesManager.AppPreferences.Screen != null);
            _selectMonitor.CheckedChanged += ValueChanged;


            _detectedMonitorsCombo = new ComboBox();

            // The models of the monitors
            _monitorModel = new DefaultMonitorDisplayModel();

            // Each detected screen comes with a display name used to label the combo entries.
            List<ScreenWithName> screens = _monitorModel.GetScreens();
            MonitorInfo[] monitorInfos = null;

            string appPrefScreen = _applicationPreferencesManager.AppPreferences.Screen;

            // Look for the preferred monitor to select
            int selIndex = -1;
            if(appPrefScreen != null) {
                for(int i = 0;i < screens.Count;i++) {
                    // A null name is only logged; appPrefScreen.Equals(null) is false, so the loop
                    // goes on to the next screen.
                    string dispName = UIUtils.GetScreenName(screens[i].GetScreen);
                    if(dispName == null) {
                        Logger.Error("Failed to decode the displayname");
                    }
                    if(appPrefScreen.Equals(dispName)) {
                        selIndex = i;
                        break;
                    }
                }
            }

            // If no name is stored or the stored screen was found, the combo lists just the
            // detected screens, with the match or index 0 selected. This branch needs at least one
            // detected screen, because index 0 is set directly.
            if(appPrefScreen == null || selIndex != -1) {
                monitorInfos = new MonitorInfo[screens.Count];
                for(int i = 0;i < screens.Count;i++) {
                    monitorInfos[i] = new MonitorInfo(screens[i].GetScreen, screens[i].DisplayName);
                }
                _detectedMonitorsCombo.Items.AddRange(monitorInfos);

                if(selIndex == -1) {
                    _detectedMonitorsCombo.SelectedIndex = 0;
                }
                else {
                    _detectedMonitorsCombo.SelectedIndex = selIndex;
                }
            }
            else {
                // Add an option for the case that the preferred screen is not
                // detected
                monitorInfos = new MonitorInfo[screens.Count + 1];
                // The placeholder carries a null Screen; ApplySettings treats a null Screen as
                // "keep the stored name", so applying does not lose a monitor that is only
                // unplugged.
                monitorInfos[0] = new MonitorInfo(null);
                for(int i = 1;i < screens.Count + 1;i++) {
                    monitorInfos[i] = new MonitorInfo(screens[i - 1].GetScreen, screens[i - 1].DisplayName);
                }
                _detectedMonitorsCombo.Items.AddRange(monitorInfos);

                _detectedMonitorsCombo.SelectedIndex = 0;
            }

            Padding comboMargin = _detectedMonitorsCombo.Margin;
            // Indents the combo 12 pixels so that it sits under the radio buttons it belongs to.
            comboMargin.Left += 12;
            _detectedMonitorsCombo.Margin = comboMargin;
            _detectedMonitorsCombo.DropDownStyle = ComboBoxStyle.DropDownList;

            monitorLayout.Controls.Add(_detectedMonitorsCombo, 0, 2);
            _detectedMonitorsCombo.Dock = DockStyle.Fill;
            UIUtils.SizeTheCombo(_detectedMonitorsCombo);

            // Marks the dialog as changed; a second handler attached near the end of the
            // constructor also updates the monitor model.
            UIUtils.ComboBoxSelectionTracker monitorTracker = new UIUtils.ComboBoxSelectionTracker(_detectedMonitorsCombo);
            monitorTracker.SelectedIndexChanged += ValueChanged;

            Label detectedMonitorsLabel = new Label();
            detectedMonitorsLabel.AutoSize = true;
            detectedMonitorsLabel.Text = KxGuiResources.Options_Monitor_Detected;
            monitorLayout.Controls.Add(detectedMonitorsLabel, 0, 3);
            detectedMonitorsLabel.TextAlign = ContentAlignment.MiddleLeft;
            detectedMonitorsLabel.Dock = DockStyle.Fill;

            comboMargin = detectedMonitorsLabel.Margin;
            comboMargin.Left += 12;
            // Indented like the combo and moved 6 pixels down to separate it from the combo.
            comboMargin.Top += 6;
            detectedMonitorsLabel.Margin = comboMargin;

            // Shares _monitorModel, so the screen selected in the combo is reflected in this
            // preview.
            _monitorDisplayer = new MonitorDisplayer(_monitorModel);
            _monitorDisplayer.AutoSize = true;
            _monitorDisplayer.Dock = DockStyle.Fill;

            comboMargin = _monitorDisplayer.Margin;
            comboMargin.Left += 12;
            _monitorDisplayer.Margin = comboMargin;


            monitorLayout.Controls.Add(_monitorDisplayer, 0, 4);

            monitorLayout.ResumeLayout();
            groupBoxMonitors.Controls.Add(monitorLayout);


            // Cursor Shape
            GroupBox cursorShapeGroupBox = new GroupBox();
            cursorShapeGroupBox.AutoSize = true;
            cursorShapeGroupBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            cursorShapeGroupBox.Dock = DockStyle.Fill;
            cursorShapeGroupBox.Text = KxGuiResources.Options_CursorShape;

            TableLayoutPanel cursorShapeLayout = new TableLayoutPanel();
            cursorShapeLayout.AutoSize = true;
            cursorShapeLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            cursorShapeLayout.Margin = new Padding(0);
            cursorShapeLayout.Dock = DockStyle.Fill;
            cursorShapeLayout.SuspendLayout();
            cursorShapeLayout.ColumnCount = 2;
            cursorShapeLayout.RowCount = 2;
            cursorShapeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            cursorShapeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            cursorShapeLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            cursorShapeLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _defaultCursor = new RadioButton();
            _defaultCursor.Text = KxGuiResources.Options_CursorShape_Default;
            _defaultCursor.AutoSize = true;
            // Added without a cell; the 2x2 table fills left to right, then top to bottom: default
            // and dot on the first row, crosshair and transparent on the second.
            cursorShapeLayout.Controls.Add(_defaultCursor);
            _defaultCursor.Dock = DockStyle.Fill;
            _dotCursor = new RadioButton();
            _dotCursor.Text = KxGuiResources.Options_CursorShape_Dot;
            _dotCursor.AutoSize = true;
            cursorShapeLayout.Controls.Add(_dotCursor);
            _dotCursor.Dock = DockStyle.Fill;
            _crossCursor = new RadioButton();
            _crossCursor.Text = KxGuiResources.Options_CursorShape_Crosshair;
            _crossCursor.AutoSize = true;
            cursorShapeLayout.Controls.Add(_crossCursor);
            _crossCursor.Dock = DockStyle.Fill;
            _transparentCursor = new RadioButton();
            _transparentCursor.Text = KxGuiResources.Options_CursorShape_Transparent;
            _transparentCursor.AutoSize = true;
            cursorShapeLayout.Controls.Add(_transparentCursor);
            _transparentCursor.Dock = DockStyle.Fill;

            // Any other stored value, including null or an unknown string, falls through to the
            // default cursor.
            if (applicationPreferencesManager.AppPreferences.CursorShape == "dot") {
                _dotCursor.Checked = true;
            } else if (applicationPreferencesManager.AppPreferences.CursorShape == "cross") {
                _crossCursor.Checked = true;
            } else if (applicationPreferencesManager.AppPreferences.CursorShape == "transparent") {
                _transparentCursor.Checked = true;
            } else {
                _defaultCursor.Checked = true;
            }

            // Attached only after the initial check, so loading does not enable Apply. Switching
            // radios raises CheckedChanged on both the old and the new button, which is harmless
            // here.
            _defaultCursor.CheckedChanged += ValueChanged;
            _dotCursor.CheckedChanged += ValueChanged;
            _crossCursor.CheckedChanged += ValueChanged;
            _transparentCursor.CheckedChanged += ValueChanged;

            cursorShapeLayout.ResumeLayout();
            cursorShapeGroupBox.Controls.Add(cursorShapeLayout);

            GroupBox miscLaunchOptionsGroupBox = new GroupBox();
            miscLaunchOptionsGroupBox.AutoSize = true;
            miscLaunchOptionsGroupBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            miscLaunchOptionsGroupBox.Dock = DockStyle.Fill;
            // Keeps the inherited padding and adds 3 pixels on the right and bottom.
            miscLaunchOptionsGroupBox.Padding = new Padding(miscLaunchOptionsGroupBox.Padding.Left, miscLaunchOptionsGroupBox.Padding.Top, miscLaunchOptionsGroupBox.Padding.Right + 3, miscLaunchOptionsGroupBox.Padding.Bottom + 3);
            miscLaunchOptionsGroupBox.Text = KxGuiResources.Options_Other;

            FlowLayoutPanel miscLaunchOptionsPanel = new FlowLayoutPanel();
            miscLaunchOptionsPanel.AutoSize = true;
            miscLaunchOptionsPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            miscLaunchOptionsPanel.FlowDirection = FlowDirection.TopDown;
            miscLaunchOptionsPanel.Margin = new Padding(0);
            miscLaunchOptionsPanel.Dock = DockStyle.Fill;
            miscLaunchOptionsPanel.SuspendLayout();

            _enableSingleMouseMode = new CheckBox();
            _enableSingleMouseMode.Text = KxGuiResources.Options_Launch_With_SMM;
            _enableSingleMouseMode.AutoSize = true;

            miscLaunchOptionsPanel.Controls.Add(_enableSingleMouseMode);
            _enableSingleMouseMode.Dock = DockStyle.Fill;
            _enableSingleMouseMode.Checked = applicationPreferencesManager.AppPreferences.EnableLaunchWithSMM;
            _enableSingleMouseMode.CheckedChanged += ValueChanged;

            // Enable Scaling Option
            _enableScaling = new CheckBox();
            _enableScaling.Text = KxGuiResources.Options_Launch_With_Scaling;
            _enableScaling.AutoSize = true;

            miscLaunchOptionsPanel.Controls.Add(_enableScaling);
            _enableScaling.Dock = DockStyle.Fill;
            _enableScaling.Checked = applicationPreferencesManager.AppPreferences.EnableLaunchWithScaling;
            _enableScaling.CheckedChanged += ValueChanged;

            // Pin Menu/Toolbar option
            _pinMenuToolbar = new CheckBox();
            _pinMenuToolbar.Text = KxGuiResources.Options_Pin_Menu_Toolbar;
            _pinMenuToolbar.AutoSize = true;

            miscLaunchOptionsPanel.Controls.Add(_pinMenuToolbar);
            _pinMenuToolbar.Dock = DockStyle.Fill;
            _pinMenuToolbar.Checked = applicationPreferencesManager.AppPreferences.PinMenuToolbar;
            _pinMenuToolbar.CheckedChanged += ValueChanged;

            // Always show toolbar
            _alwaysShowToolbar = new CheckBox();
            _alwaysShowToolbar.Text = KxGuiResources.Options_Always_Show_Toolbar;
            _alwaysShowToolbar.AutoSize = true;
            miscLaunchOptionsPanel.Controls.Add(_alwaysShowToolbar);

            _alwaysShowToolbar.Dock = DockStyle.Fill;
            _alwaysShowToolbar.Checked = applicationPreferencesManager.AppPreferences.AlwaysShowToolbar;
            _alwaysShowToolbar.CheckedChanged += ValueChanged;

            // Always show status bar
            _alwaysShowStatusBar = new CheckBox();
            _alwaysShowStatusBar.Text = KxGuiResources.Options_Always_Show_Statusbar;
            _alwaysShowStatusBar.AutoSize = true;

            miscLaunchOptionsPanel.Controls.Add(_alwaysShowStatusBar);
            _alwaysShowStatusBar.Dock = DockStyle.Fill;
            _alwaysShowStatusBar.Checked = applicationPreferencesManager.AppPreferences.AlwaysShowStatusBar;
            _alwaysShowStatusBar.CheckedChanged += ValueChanged;

            miscLaunchOptionsPanel.ResumeLayout();
            miscLaunchOptionsGroupBox.Controls.Add(miscLaunchOptionsPanel);

            layout.Controls.Add(groupBoxLaunchMode, 0, 0);
            layout.Controls.Add(groupBoxMonitors, 0, 1);
            layout.Controls.Add(cursorShapeGroupBox, 0, 2);
            layout.Controls.Add(miscLaunchOptionsGroupBox, 0, 3);
            layout.ResumeLayout();

            //scanPanel

            TableLayoutPanel scanLayout = new TableLayoutPanel();
            scanLayout.SuspendLayout();
            scanLayout.AutoSize = true;
            scanLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Docked to the top rather than filling, so the scan groups stay compact at the top of
            // the page.
            scanLayout.Dock = DockStyle.Top;
            scanLayout.Padding = new Padding(9, 9, 9, 9);
            scanLayout.Margin = Padding.Empty;
            scanLayout.ColumnCount = 1;
            scanLayout.RowCount = 2;
            scanLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            scanLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            scanLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // Intervals
            GroupBox intervalsGroupBox = new GroupBox();
            intervalsGroupBox.AutoSize = true;
            intervalsGroupBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            intervalsGroupBox.Dock = DockStyle.Fill;
            intervalsGroupBox.Text = KxGuiResources.Options_ScanIntervals;

            TableLayoutPanel intervalsLayout = new TableLayoutPanel();
            intervalsLayout.AutoSize = true;
            intervalsLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            intervalsLayout.Margin = Padding.Empty;
            intervalsLayout.Dock = DockStyle.Fill;
            intervalsLayout.SuspendLayout();

            intervalsLayout.ColumnCount = 2;
            intervalsLayout.RowCount = 2;
            intervalsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
            intervalsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            intervalsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            intervalsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _displayInterval = new TextBox();
            // The numbers are shown as text and converted back to int only in ApplySettings.
            _displayInterval.Text = applicationPreferencesManager.AppPreferences.ScanDisplayInterval.ToString();
            _displayInterval.TextChanged += ValueChanged;

            _portInterval = new TextBox();
            _portInterval.Text = applicationPreferencesManager.AppPreferences.PortScanInterval.ToString();
            _portInterval.TextChanged += ValueChanged;

            // The label text is formatted with the allowed minimum and maximum, the same bounds
            // ApplySettings enforces. Controls added without a cell fill the 2-column grid as
            // label, box, label, box.
            intervalsLayout.Controls.Add(new Label() {
                Text = String.Format(KxGuiResources.Options_DisplayInterval,
                SCAN_MIN_TIMEOUT_DISPLAY, SCAN_MAX_TIMEOUT).Trim(),
                AutoSize = true, TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill
            });
            intervalsLayout.Controls.Add(_displayInterval);
            intervalsLayout.Controls.Add(new Label() {
                Text = String.Format(KxGuiResources.Options_PortInterval, SCAN_MIN_TIMEOUT_BETWEEN_PORTS,
                SCAN_MAX_TIMEOUT).Trim(), AutoSize = true, TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill
            });
            intervalsLayout.Controls.Add(_portInterval);

            intervalsLayout.ResumeLayout();

            intervalsGroupBox.Controls.Add(intervalsLayout);

            // Display
            GroupBox displayGroupBox = new GroupBox();
            displayGroupBox.AutoSize = true;
            displayGroupBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            displayGroupBox.Dock = DockStyle.Fill;
            displayGroupBox.Text = KxGuiResources.Options_ScanDisplay;

            TableLayoutPanel displayLayout = new TableLayoutPanel();
            displayLayout.AutoSize = true;
            displayLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            displayLayout.Margin = Padding.Empty;
            displayLayout.Dock = DockStyle.Fill;
            displayLayout.SuspendLayout();

            displayLayout.ColumnCount = 2;
            displayLayout.RowCount = 2;
            displayLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
            displayLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            displayLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            displayLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _thumbnailSize = new ComboBox();
            _thumbnailSize.DropDownStyle = ComboBoxStyle.DropDownList;
            // Only two sizes are offered: 160x120 at index 0 and 320x240 at index 1.
            _thumbnailSize.Items.Add(ScanUtils.SizeToUiString(new Size(160, 120)));
            _thumbnailSize.Items.Add(ScanUtils.SizeToUiString(new Size(320, 240)));
            // Only an exact 320x240 selects index 1; any other stored size shows as 160x120 and is
            // saved as that on the next apply.
            if (applicationPreferencesManager.AppPreferences.ScanThumbnailSize.Width == 320 &&
                applicationPreferencesManager.AppPreferences.ScanThumbnailSize.Height == 240) {
                _thumbnailSize.SelectedIndex = 1;
            } else {
                _thumbnailSize.SelectedIndex = 0;
            }
            _thumbnailSize.SelectedIndexChanged += ValueChanged;

            _orientation = new ComboBox();
            _orientation.DropDownStyle = ComboBoxStyle.DropDownList;
            _orientation.Items.Add(ScanUtils.OrientationToUiString(Orientation.Horizontal));
            _orientation.Items.Add(ScanUtils.OrientationToUiString(Orientation.Vertical));
            // Anything other than Vertical is shown as Horizontal, at index 0.
            if (applicationPreferencesManager.AppPreferences.ScanOrientation == Orientation.Vertical) {
                _orientation.SelectedIndex = 1;
            } else {
                _orientation.SelectedIndex = 0;
            }
            _orientation.SelectedIndexChanged += ValueChanged;

            displayLayout.Controls.Add(new Label() {
                Text = KxGuiResources.Options_ThumbnailSize, AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill
            });
            displayLayout.Controls.Add(_thumbnailSize);
            displayLayout.Controls.Add(new Label() {
                Text = KxGuiResources.Options_SplitOrientation, AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill
            });
            displayLayout.Controls.Add(_orientation);

            displayLayout.ResumeLayout();

            displayGroupBox.Controls.Add(displayLayout);

            scanLayout.Controls.Add(intervalsGroupBox, 0, 0);
            scanLayout.Controls.Add(displayGroupBox, 0, 1);

            scanLayout.ResumeLayout();

            //============
            //Handler
            monitorTracker.SelectedIndexChanged += (EventHandler)delegate(object sender, EventArgs e) {
                this._monitorModel.SetSelectedScreen(((MonitorInfo)_detectedMonitorsCombo.SelectedItem).Screen);
            };
            // The combo and preview are usable only while "select monitor" is checked. Checking
            // the parent radio unchecks this one, which also raises this handler.
            _selectMonitor.CheckedChanged += (EventHandler)delegate(object sender, EventArgs e) {
                this.EnableOnSelectMonitor(_selectMonitor.Checked);
            };

            // Syncs the model and the enabled state once by hand, because the handlers above run
            // only on later changes.
            _monitorModel.SetSelectedScreen(((MonitorInfo)_detectedMonitorsCombo.SelectedItem).Screen);
            EnableOnSelectMonitor(_selectMonitor.Checked);

            //Put them on the tabpages
            generalPage.Controls.Add(generalLayout);
            // The client layout is placed on its page even when that page was not added to the tab
            // control.
            _clientSettingsTabPage.Controls.Add(layout);
            scanSettingsPage.Controls.Add(scanLayout);

            //tabcontrol
            UIUtils.SizeTabControl(tabControl);
            tabControl.AutoSize = true;

            //==========
            //Create the bottom OK/Cancel buttons
            FlowLayoutPanel okpanel = new FlowLayoutPanel();
            okpanel.AutoSize = true;
            okpanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            okpanel.Padding = new Padding(9, 3, 9, 9);
            okpanel.Margin = new Padding(0);
            okpanel.SuspendLayout();

            Button okBtn = new Button();
            okBtn.Text = KxGuiResources.OK;
            okBtn.AutoSize = true;
            // OK goes through btnOK_Click, which saves only when there are pending changes.
            okBtn.Click += new EventHandler(this.btnOK_Click);

            Button cancelBtn = new Button();
            cancelBtn.AutoSize = true;
            cancelBtn.Text = KxGuiResources.Cancel;

            _btnApply = new Button();
            _btnApply.Click += new EventHandler(this.btnApply_Click);
            _btnApply.AutoSize = true;
            _btnApply.Text = KxGuiResources.Apply;
            // Starts disabled because nothing has changed yet; ValueChanged enables it.
            _btnApply.Enabled = false;

            okpanel.Controls.Add(okBtn);
            okpanel.Controls.Add(cancelBtn);
            okpanel.Controls.Add(_btnApply);

            Control[] ctrl = { okBtn, cancelBtn, _btnApply };
            UIUtils.equalizeControls(ctrl);
            okpanel.ResumeLayout();

            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.FlowDirection = FlowDirection.TopDown;
            panel.AutoSize = true;
            panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panel.Margin = new Padding(0);
            panel.SuspendLayout();
            panel.Controls.Add(tabControl);
            panel.Controls.Add(okpanel);
            // Right-aligns the button row inside the top-down panel.
            okpanel.Anchor = AnchorStyles.Right;
            panel.ResumeLayout();
            
            //Add them to the form
            this.Controls.Add(panel);
            // Enter triggers OK, and Escape triggers the Cancel button.
            AcceptButton = okBtn;
            CancelButton = cancelBtn;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = KxGuiResources.Options_Title;
            Padding = new Padding(0);
            ShowInTaskbar = false;
            // Ends the SuspendLayout started at the top of the constructor.
            ResumeLayout(false);
        }

        // event handlers
        private void tabControl_DrawItem(object sender, DrawItemEventArgs e) {
            // Get the item from the collection.
            TabControl tabControl = sender as TabControl;
            // The sender is treated as the TabControl that owns the tab being drawn.
            TabPage tabPageCurrent = tabControl.TabPages[e.Index];

            // Get the real bounds for the tab rectangle.
            Rectangle tabBoundsTabRect = tabControl.GetTabRect(e.Index);

            // Fill the background
            SolidBrush brush = new SolidBrush(tabPageCurrent.BackColor);
            SolidBrush textBrush = new SolidBrush(tabPageCurrent.ForeColor);

            // Draw string. Center the text.
            StringFormat stringFlags = new StringFormat();
            stringFlags.Alignment = StringAlignment.Center;
            stringFlags.LineAlignment = StringAlignment.Center;
            if (!tabPageCurrent.Enabled) {
                brush.Color = Color.WhiteSmoke;
                textBrush.Color = Color.Gray;
            } else if (tabControl.SelectedTab == tabPageCurrent) {
                brush.Color = Color.White;
                textBrush.Color = tabPageCurrent.ForeColor;

                // Make it appear bigger
                tabBoundsTabRect.Inflate(2, 2);
            } else {
                brush.Color = Color.WhiteSmoke;
                textBrush.Color = Color.Black;
            }

            // Rotate the drawing when Left or Right aligned
            if (tabControl.Alignment == TabAlignment.Left ||
                tabControl.Alignment == TabAlignment.Right) {
                float rotateDeg = 90;

                if (tabControl.Alignment == TabAlignment.Left) {
                    // Need to rotate in different direction.
                    rotateDeg = 270;
                }

                // Example: a tab at (0,0) that is 20 wide and 80 tall has its centre at (10,40).
                PointF tabCenterPoint = new PointF(
                    tabBoundsTabRect.Left + tabBoundsTabRect.Width / 2,
                    tabBoundsTabRect.Top + tabBoundsTabRect.Height / 2);

                e.Graphics.TranslateTransform(tabCenterPoint.X, tabCenterPoint.Y);
                e.Graphics.RotateTransform(rotateDeg);

                //The rectangle of Tab
                tabBoundsTabRect = new Rectangle(
                    -tabBoundsTabRect.Height / 2,
                    -tabBoundsTabRect.Width / 2,
                    tabBoundsTabRect.Height,
                    tabBoundsTabRect.Width);
            }

            // Draw the background and string
            e.Graphics.FillRectangle(brush, tabBoundsTabRect);
            e.Graphics.DrawString(tabPageCurrent.Text, e.Font, textBrush,
                tabBoundsTabRect, stringFlags);
            // Reset after each tab so that the translate and rotate do not add up across tabs.
            e.Graphics.ResetTransform();

            brush.Dispose();
            textBrush.Dispose();
        }

        /// <summary>
        /// Cancels any attempt to switch to the client tab when client settings are disabled.
        /// </summary>
        private void TabSelecting(object sender, TabControlCancelEventArgs e) {
            if (!_enableClientSettings && e.TabPage == _clientSettingsTabPage) {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Reentrancy guard. Rebuilding the other combos' items and selections raises their own
        /// selection events, and those nested calls must return without rebuilding again.
        /// </summary>
        private bool _ignoreHotkeySelectionChange = false;
        private void HotKeySelectedIndexChanged(object sender, EventArgs e) {
            if (_ignoreHotkeySelectionChange) {
                return;
            }
            _ignoreHotkeySelectionChange = true;

            // Slot 0 holds the combo that changed and slots 1 to 3 hold the other three; only
            // slots 1 to 3 are rebuilt.
            ComboBox[] combosToUpdate = new ComboBox[4];
            if (sender == this._comboExitFullScreen) {
                combosToUpdate[0] = this._comboExitFullScreen;
                combosToUpdate[1] = this._comboExitSingleMouse;
                combosToUpdate[2] = this._comboScaling;
                combosToUpdate[3] = this._comboConnectionExit;

            }
            else if (sender == this._comboExitSingleMouse) {
                combosToUpdate[0] = this._comboExitSingleMouse;
                combosToUpdate[1] = this._comboScaling;
                combosToUpdate[2] = this._comboExitFullScreen;
                combosToUpdate[3] = this._comboConnectionExit;
            }
            else if (sender == this._comboConnectionExit) {
                combosToUpdate[0] = this._comboConnectionExit;
                combosToUpdate[1] = this._comboExitSingleMouse;
                combosToUpdate[2] = this._comboScaling;
                combosToUpdate[3] = this._comboExitFullScreen;
            }
            else if (sender == this._comboScaling) {
                combosToUpdate[0] = this._comboScaling;
                combosToUpdate[1] = this._comboExitSingleMouse;
                combosToUpdate[2] = this._comboExitFullScreen;
                combosToUpdate[3] = this._comboConnectionExit;
            }

            // All four selections are captured before the Clear calls below, which drop each
            // combo's selection.
            HotKey selected1 = (HotKey)combosToUpdate[0].SelectedItem;

            HotKey selected2 = (HotKey)combosToUpdate[1].SelectedItem;
            HotKey selected3 = (HotKey)combosToUpdate[2].SelectedItem;
            HotKey selected4 = (HotKey)combosToUpdate[3].SelectedItem;

            // Refresh the available options.
            combosToUpdate[1].Items.Clear();
            combosToUpdate[2].Items.Clear();
            combosToUpdate[3].Items.Clear();

            combosToUpdate[1].Items.AddRange(_hotKeys);
            combosToUpdate[2].Items.AddRange(_hotKeys);
            combosToUpdate[3].Items.AddRange(_hotKeys);

            // Remove the selected item
            combosToUpdate[1].Items.Remove(selected1);
            combosToUpdate[2].Items.Remove(selected1);
            combosToUpdate[3].Items.Remove(selected1);

            // Remove used options
            combosToUpdate[1].Items.Remove(selected3);
            combosToUpdate[1].Items.Remove(selected4);
            // Restores the combo's previous letter; it was not removed from its own list, so it is
            // still present.
            combosToUpdate[1].SelectedItem = selected2;
            combosToUpdate[2].Items.Remove(selected2);
            combosToUpdate[2].Items.Remove(selected4);
            combosToUpdate[2].SelectedItem = selected3;
            combosToUpdate[3].Items.Remove(selected2);
            combosToUpdate[3].Items.Remove(selected3);
            combosToUpdate[3].SelectedItem = selected4;

            // Cleared at the end, so later user changes are handled again.
            _ignoreHotkeySelectionChange = false;
        }


        /// <summary>
        /// Turns the monitor combo and the preview on or off together.
        /// </summary>
        private void EnableOnSelectMonitor(bool enable) {

            _detectedMonitorsCombo.Enabled = enable;
            _monitorDisplayer.Enabled = enable;
        }

        /// <summary>
        /// Shared by every control's change event; enabling Apply is the only effect.
        /// </summary>
        private void ValueChanged(object sender, EventArgs e) {
            _btnApply.Enabled = true;
        }

        /// <summary>
        /// With pending changes, the dialog closes only if ApplySettings succeeds, so invalid input
        /// keeps it open. Without pending changes, it closes without saving.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e) {
            if(_btnApply.Enabled) {
                if(ApplySettings()) {
                    this.Close();
                }
            }
            else {
                this.Close();
            }
        }

        /// <summary>
        /// The result is ignored; if validation fails, Apply stays enabled, because it is disabled
        /// only after both checks pass.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e) {
            ApplySettings();
        }

        /// <summary>
        /// Returns false only when an interval fails its check; in that case nothing is saved and
        /// Apply stays enabled. Otherwise it saves and returns true, even if persisting throws.
        /// </summary>
        private bool ApplySettings() {
            //verify values
            int displayInterval;
            // Fails on non-numeric text or values outside the inclusive range; for example, "abc"
            // and "2" are rejected, while "3" and "255" pass.
            if (!int.TryParse(_displayInterval.Text, out displayInterval) ||
                displayInterval < SCAN_MIN_TIMEOUT_DISPLAY || displayInterval > SCAN_MAX_TIMEOUT) {
                MsgBox.Show(this, String.Format(KxGuiResources.Options_DisplayIntervalInterval,
                    SCAN_MIN_TIMEOUT_DISPLAY, SCAN_MAX_TIMEOUT),
                    KxGuiResources.Options_InvalidValue, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            int scanInterval;
            if (!int.TryParse(_portInterval.Text, out scanInterval) ||
                scanInterval < SCAN_MIN_TIMEOUT_BETWEEN_PORTS || scanInterval > SCAN_MAX_TIMEOUT) {
                MsgBox.Show(this, String.Format(KxGuiResources.Options_PortIntervalInterval,
                    SCAN_MIN_TIMEOUT_BETWEEN_PORTS, SCAN_MAX_TIMEOUT),
                    KxGuiResources.Options_InvalidValue, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Cleared before saving, so a save that fails and is only logged still counts as no
            // pending changes.
            _btnApply.Enabled = false;

            //Prepare preferences object
            ApplicationPreferences appPrefs = _applicationPreferencesManager.AppPreferences;

            // Stored as "Ctrl+Alt+" plus the key name, for example "Ctrl+Alt+F"; the constructor
            // reads back only the last character. Each hotkey combo must have a selection for
            // these casts to work.
            string exitHotKey = "Ctrl+Alt+" + ((HotKey)_comboExitFullScreen.SelectedItem).Key.ToString();
            // The broadcast port and the keyboard type are not edited here; they are copied over
            // from the current preferences.
            int broadcastPort = appPrefs.BroadcastPort;
            string singleMouseExitHotKey = "Ctrl+Alt+" + ((HotKey)_comboExitSingleMouse.SelectedItem).Key.ToString();
            string connectionExitHotKey = "Ctrl+Alt+" + ((HotKey)_comboConnectionExit.SelectedItem).Key.ToString();
            string scalingHotKey = "Ctrl+Alt+" + ((HotKey)_comboScaling.SelectedItem).Key.ToString();

            // Left null unless "select monitor" is checked; null means the parent's monitor, as in
            // the constructor.
            string screenName = null;

            if (_selectMonitor.Checked) {
                // Get the selected screen
                Screen selectedScreen = ((MonitorInfo)_detectedMonitorsCombo.SelectedItem).Screen;
                // A detected screen is saved under its decoded name; a null name is logged and
                // saved as null.
                if (selectedScreen != null) {
                    screenName = UIUtils.GetScreenName(selectedScreen);
                    if (screenName == null) {
                        Logger.Error("Failed to decode the displayname");
                    }
                }
                else {
                    // Use not detected screen
                    screenName = appPrefs.Screen;
                }
            }

            string cursorShape;

            // Uses the same literals the constructor compares against; the default radio and any
            // unexpected state map to "default".
            if (_dotCursor.Checked == true) {
                cursorShape = "dot";
            } else if (_crossCursor.Checked == true) {
                cursorShape = "cross";
            } else if (_transparentCursor.Checked == true) {
                cursorShape = "transparent";
            } else {
                cursorShape = "default";
            }

            // The arguments are positional, so their order must match the ApplicationPreferences
            // constructor's parameters.
            ApplicationPreferences newApplicationPreferences = new ApplicationPreferences(
                _logOption.Checked,
                _enableLaunchInFS.Checked,
                appPrefs.KeyboardType,
                singleMouseExitHotKey,
                scalingHotKey,
                exitHotKey,
                connectionExitHotKey,
                broadcastPort,
                screenName,
                _enableSingleMouseMode.Checked,
                _enableScaling.Checked,
                _pinMenuToolbar.Checked,
                displayInterval,
                scanInterval,
                ScanUtils.SizeFromUiString((String)_thumbnailSize.SelectedItem),
                ScanUtils.OrientationFromUiString((String)_orientation.SelectedItem),
                _alwaysShowToolbar.Checked,
                _alwaysShowStatusBar.Checked,
                _disableHardwareAcceleration.Checked,
                _adjustFullScreenToTarget.Checked,
                cursorShape);

            // A failure to persist is only logged; the user gets no message and the method still
            // returns true.
            try {
                _applicationPreferencesManager.PersistAppPreferences(newApplicationPreferences);
            } catch (Exception exc) {
                Logger.Error(
                    "Exception on saving Application preferences", exc);
            }
            // The hint shows only when hardware acceleration goes from enabled to disabled,
            // comparing the preferences read before persisting with the new ones.
            if (!appPrefs.DisableHardwareAcceleration && newApplicationPreferences.DisableHardwareAcceleration) {
                Com.Jalsarix.KxGui.Dialogs.MsgBox.Show(this, KxGuiResources.Options_Disable_Hardware_Acceleration_Hint,
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return true;
        }

        /// <summary>
        /// Combo item for one monitor entry; ToString supplies the text the combo shows.
        /// </summary>
        private class MonitorInfo {
            private readonly Screen _screen;
            private readonly String _name;

            public MonitorInfo(Screen screen, String name) {
                this._screen = screen;
                // The screen's display name is put into a localized format string.
                this._name = String.Format(KxGuiResources.Options_MonitorCombo_Value, name);
            }

            /// <summary>
            /// Used with a null screen for the placeholder entry shown when the stored monitor is
            /// not among the detected ones.
            /// </summary>
            public MonitorInfo(Screen screen) {
                this._screen = screen;
                this._name = KxGuiResources.Options_Monitor_NotDetected;
            }

            /// <summary>
            /// Null for the placeholder entry; ApplySettings and the model handler both read it.
            /// </summary>
            public Screen Screen {
                get {
                    return _screen;
                }
            }

            public override string ToString() {
                return _name;
            }
        }
    }
}
