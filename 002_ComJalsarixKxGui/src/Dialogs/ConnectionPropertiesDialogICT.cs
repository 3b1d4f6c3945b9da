/*
 * Builds a properties dialog where the user picks how the remote video stream is encoded: a
 * preferred connection style, automatic or manual encoding, a compression and color depth pair,
 * color subsampling, a noise filter level and, behind a keyboard shortcut, contrast enhancement
 * and client postprocessing. The constructor reads current values from the core, fills two
 * index-keyed maps that turn slider positions into encoding choices, and lays the controls out in
 * nested table panels. Changing the style combo rebuilds the speed slider from the core's
 * supported encodings, filtered by a preset list per style, and may reset the hidden contrast
 * value. Every edit enables Apply. Apply and OK write to the core and persist through the device
 * preferences manager, and Dispose stops the video settings updates the constructor requested.
 */
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.RcCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace Com.Jalsarix.KxGui.Dialogs
{
    /// <summary>
    /// Properties dialog page for remote client settings in ICT tuning mode 
    /// </summary>
    internal class ConnectionPropertiesDialogICT : ConnectionPropertiesDialog
    {
        /// <summary>
        /// Presets for the video style: eight JPEG qualities, all at 24-bit color. CreateSlider
        /// uses the list as a filter, so a supported compression and depth pair appears on the
        /// speed slider only when it matches an entry here, and it then takes that entry's display
        /// name.
        /// </summary>
        private static readonly List<CompressionInfo> VideoCombinations = new List<CompressionInfo>
        {
            new CompressionInfo(KxGuiResources.Compression_Preset_JPEG90, RcCoreConstants.Compression.JPEG_90, RcCoreConstants.ColorDepth.COLOR_24_BIT),
            new CompressionInfo(KxGuiResources.Compression_Preset_JPEG85, RcCoreConstants.Compression.JPEG_85, RcCoreConstants.ColorDepth.COLOR_24_BIT),
            new CompressionInfo(KxGuiResources.Compression_Preset_JPEG75, RcCoreConstants.Compression.JPEG_75, RcCoreConstants.ColorDepth.COLOR_24_BIT),
            new CompressionInfo(KxGuiResources.Compression_Preset_JPEG65, RcCoreConstants.Compression.JPEG_65, RcCoreConstants.ColorDepth.COLOR_24_BIT),
            new CompressionInfo(KxGuiResources.Compression_Preset_JPEG50, RcCoreConstants.Compression.JPEG_50, RcCoreConstants.ColorDepth.COLOR_24_BIT),
            new CompressionInfo(KxGuiResources.Compression_Preset_JPEG42, RcCoreConstants.Compression.JPEG_42, RcCoreConstants.ColorDepth.COLOR_24_BIT),
            new CompressionInfo(KxGuiResources.Compression_Preset_JPEG36, RcCoreConstants.Compression.JPEG_36, RcCoreConstants.ColorDepth.COLOR_24_BIT),
            new CompressionInfo(KxGuiResources.Compression_Preset_JPEG25, RcCoreConstants.Compression.JPEG_25, RcCoreConstants.ColorDepth.COLOR_24_BIT)
        };

        /// <summary>
        /// Presets for the text style: the four highest JPEG qualities at 24-bit color, followed by
        /// four low bandwidth entries that share one compression and differ only in color depth.
        /// </summary>
        private static readonly List<CompressionInfo> TextCombinations = new List<CompressionInfo>
        {
            new CompressionInfo(KxGuiResources.Compression_Preset_JPEG90, RcCoreConstants.Compression.JPEG_90, RcCoreConstants.ColorDepth.COLOR_24_BIT),
            new CompressionInfo(KxGuiResources.Compression_Preset_JPEG85, RcCoreConstants.Compression.JPEG_85, RcCoreConstants.ColorDepth.COLOR_24_BIT),
            new CompressionInfo(KxGuiResources.Compression_Preset_JPEG75, RcCoreConstants.Compression.JPEG_75, RcCoreConstants.ColorDepth.COLOR_24_BIT),
            new CompressionInfo(KxGuiResources.Compression_Preset_JPEG65, RcCoreConstants.Compression.JPEG_65, RcCoreConstants.ColorDepth.COLOR_24_BIT),
            new CompressionInfo(KxGuiResources.Compression_Preset_LBE444, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.SUB_YCBCR_444),
            new CompressionInfo(KxGuiResources.Compression_Preset_LBE344, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.SUB_YCBCR_344),
            new CompressionInfo(KxGuiResources.Compression_Preset_LBEG3, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.GREY_3_BIT),
            new CompressionInfo(KxGuiResources.Compression_Preset_LBEG2, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.GREY_2_BIT)
        };

        /// <summary>
        /// Turns the combo's display text back into a preference type. The combo only ever holds
        /// these three strings, so the indexer lookups in the handlers find a key; any other text
        /// would throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, RcCoreConstants.PreferredConnectionType> ConnTypesByString = new Dictionary<string, RcCoreConstants.PreferredConnectionType>
        {
            { KxGuiResources.ConnPropsDlg_PreferVideo, RcCoreConstants.PreferredConnectionType.VIDEO },
            { KxGuiResources.ConnPropsDlg_PreferText, RcCoreConstants.PreferredConnectionType.TEXT },
            { KxGuiResources.ConnPropsDlg_AllModes, RcCoreConstants.PreferredConnectionType.UNSPECIFIED },
        };

        /// <summary>
        /// Reverse of ConnTypesByString; the reset handler uses it to select the text style by its
        /// display string.
        /// </summary>
        private static readonly Dictionary<RcCoreConstants.PreferredConnectionType, string> ConnTypesByType = new Dictionary<RcCoreConstants.PreferredConnectionType, string>
        {
            { RcCoreConstants.PreferredConnectionType.VIDEO, KxGuiResources.ConnPropsDlg_PreferVideo },
            { RcCoreConstants.PreferredConnectionType.TEXT, KxGuiResources.ConnPropsDlg_PreferText },
            { RcCoreConstants.PreferredConnectionType.UNSPECIFIED, KxGuiResources.ConnPropsDlg_AllModes },
        };

        /// <summary>
        /// Filter list per style. The null entry for the all-modes choice tells CreateSlider to
        /// show every supported pair unfiltered.
        /// </summary>
        private static readonly Dictionary<RcCoreConstants.PreferredConnectionType, List<CompressionInfo>> CombinationsByType = new Dictionary<RcCoreConstants.PreferredConnectionType, List<CompressionInfo>>
        {
            { RcCoreConstants.PreferredConnectionType.VIDEO, VideoCombinations },
            { RcCoreConstants.PreferredConnectionType.TEXT, TextCombinations },
            { RcCoreConstants.PreferredConnectionType.UNSPECIFIED, null },
        };

        /// <summary>
        /// Created disabled; ValueChanged enables it after any edit and btnApply_Click disables it
        /// again.
        /// </summary>
        private readonly Button _btnApply;
        /// <summary>
        /// Maps a speed slider position to compression, color depth and label. CreateSlider
        /// replaces the whole map on every rebuild, and its keys run from 0 without gaps, so a
        /// slider value is also a key.
        /// </summary>
        private Dictionary<int, CompressionInfo> _connSpeedStrings;
        /// <summary>
        /// Maps a subsampling slider position to a subsampling mode, keyed 0 to count minus one
        /// like the speed map; CreateSubsamplingSlider builds it once.
        /// </summary>
        private Dictionary<int, SubsamplingInfo> _subsamplingStrings;

        private readonly ComboBox _videoStyleCombo;
        private readonly CheckBox _autoCheck;
        private readonly TrackBar _connSpeedSlider;
        private readonly Label _connSpeedLabel;
        private readonly TrackBar _subsamplingSlider;
        private readonly Label _subsamplingLabel;
        private readonly TrackBar _noiseFilterSlider;
        private readonly Label _noiseFilterLabel;
        private readonly TrackBar _contrastSlider;
        private readonly Label _contrastLabel;
        private readonly CheckBox _postprocessingCheck;

        /// <summary>
        /// Layout sizes in unscaled pixels. The slider and label widths are multiplied by the
        /// form's scaling factor, so at a factor of 1.5 a slider is at least 300 wide and a value
        /// label at least 180.
        /// </summary>
        private const int LabelOffset = 16;
        private const int SliderWidth = 200;
        private const int LabelWidth = 120;

        /// <summary>
        /// Builds every control before wiring the layout. The order matters: the speed slider and
        /// its label must exist before the style combo gets a selected index, because that
        /// assignment fires VideoStyleChanged, which rebuilds the slider and sets the label text.
        /// </summary>
        public ConnectionPropertiesDialogICT(RcCore.RcCore core, DevicePreferencesManager devicePreferencesManager)
            : base(core, devicePreferencesManager)
        {
            StartPosition = FormStartPosition.CenterParent;

            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Paired with ResumeLayout(false) at the end of the constructor, so the form is not
            // laid out while controls are being added.
            this.SuspendLayout();
            // Only minimum widths are scaled; heights stay unscaled.
            double scale = this.GetScalingFactor();

            _videoStyleCombo = new ComboBox()
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, LabelOffset, 0)
            };
            // Catches the hidden Ctrl+Alt+PageUp shortcut that reveals the contrast and
            // postprocessing controls.
            _videoStyleCombo.KeyDown += VideoStyleKeyDown;
            // VideoStyleChanged is added before ValueChanged, so the slider is rebuilt before
            // Apply is enabled for the same change.
            _videoStyleCombo.SelectedValueChanged += VideoStyleChanged;
            _videoStyleCombo.SelectedValueChanged += ValueChanged;
            // Only two styles are offered up front. The all-modes entry is added further down, and
            // only when the core already prefers it, so it cannot be chosen otherwise.
            _videoStyleCombo.Items.Add(KxGuiResources.ConnPropsDlg_PreferVideo);
            _videoStyleCombo.Items.Add(KxGuiResources.ConnPropsDlg_PreferText);

            var videoStyleLabel = new Label()
            {
                Text = KxGuiResources.ConnPropsDlg_VideoStyle,
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.TopRight,
                Dock = DockStyle.Fill,
                Margin = new Padding(LabelOffset, 5, 3, 0),
            };

            _autoCheck = new CheckBox()
            {
                Text = KxGuiResources.ConnPropsDlg_AutoDetect,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(24, 5, 0, 5)
            };
            // Subscribed before the initial Checked assignment, so that assignment also reaches
            // ValueChanged, which ignores it because the Apply button does not exist yet.
            _autoCheck.CheckedChanged += ValueChanged;

            // Checked is assigned before CheckAuto is subscribed, because the sliders it enables do
            // not exist yet; the constructor calls CheckAuto once they do.
            _autoCheck.Checked = core.IsEncodingAutoSupported() && core.IsEncodingAuto();
            _autoCheck.CheckedChanged += (object sender, EventArgs e) => { CheckAuto(); };

            // Its range is set later by CreateSlider. Each step is one encoding choice.
            _connSpeedSlider = new TrackBar
            {
                MinimumSize = new Size((int)(SliderWidth * scale), 30),
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                AutoSize = true,
                TickFrequency = 1,
                TickStyle = TickStyle.BottomRight,
                SmallChange = 1,
                LargeChange = 1,
                Margin = new Padding(0)
            };
            // SpeedChanged refreshes the label from the map and may reset the hidden contrast
            // value.
            _connSpeedSlider.ValueChanged += (object sender, EventArgs e) => { SpeedChanged(); };
            _connSpeedSlider.ValueChanged += ValueChanged;

            _connSpeedLabel = new Label()
            {
                MinimumSize = new Size((int)(LabelWidth * scale), 20),
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 10, 0, 0),
                Dock = DockStyle.Fill,
            };

            // Range and visibility come from CreateSubsamplingSlider, which hides the slider when
            // the core offers fewer than two modes.
            _subsamplingSlider = new TrackBar
            {
                MinimumSize = new Size((int)(SliderWidth * scale), 30),
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                AutoSize = true,
                TickFrequency = 1,
                TickStyle = TickStyle.BottomRight,
                SmallChange = 1,
                LargeChange = 1,
                Margin = new Padding(0)
            };
            _subsamplingSlider.ValueChanged += (object sender, EventArgs e) => { SubsamplingChanged(); };
            _subsamplingSlider.ValueChanged += ValueChanged;

            _subsamplingLabel = new Label()
            {
                MinimumSize = new Size((int)(LabelWidth * scale), 20),
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 10, 0, 0),
                Dock = DockStyle.Fill,
            };

            // Picks the preset filter and combo entry from the core's stored preference. Each
            // SelectedIndex assignment raises VideoStyleChanged, which already builds the speed
            // slider once with initial false. The contrast slider is still null at that point, so
            // UpdateContrastSlider skips its part.
            List<CompressionInfo> combinations = null;
            RcCoreConstants.PreferredConnectionType pref = core.GetPreferredConnectionType();
            if (pref == RcCoreConstants.PreferredConnectionType.VIDEO)
            {
                combinations = VideoCombinations;
                _videoStyleCombo.SelectedIndex = 0;
            }
            else if (pref == RcCoreConstants.PreferredConnectionType.TEXT)
            {
                combinations = TextCombinations;
                _videoStyleCombo.SelectedIndex = 1;
            }
            else if (pref == RcCoreConstants.PreferredConnectionType.UNSPECIFIED)
            {
                combinations = null;
                // Added here so that index 2 exists before it is selected.
                _videoStyleCombo.Items.Add(KxGuiResources.ConnPropsDlg_AllModes);
                _videoStyleCombo.SelectedIndex = 2;
            }
            else
            {
                //default to video
                combinations = VideoCombinations;
                _videoStyleCombo.SelectedIndex = 0;
            }

            // Builds the slider a second time with initial true, which selects the core's current
            // pair instead of keeping the previous position. When encoding is automatic, position
            // 0 is used.
            CreateSlider(combinations, true);
            CreateSubsamplingSlider();

            // Minimum and Maximum stay at TrackBar defaults unless the core reports a supported
            // noise filter below.
            _noiseFilterSlider = new TrackBar()
            {
                MinimumSize = new Size((int)(SliderWidth * scale), 20),
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                AutoSize = true,
                TickFrequency = 1,
                TickStyle = TickStyle.BottomRight,
                SmallChange = 1,
                LargeChange = 1,
                Margin = new Padding(0)
            };
            _noiseFilterSlider.ValueChanged += ValueChanged;
            // Subscribed before the value is loaded, so loading a different value already updates
            // the label. The constructor also calls NoiseFilterChanged at the end for the case
            // where the value does not change.
            _noiseFilterSlider.ValueChanged += (object sender, EventArgs e) => { NoiseFilterChanged(); };

            _noiseFilterLabel = new Label()
            {
                MinimumSize = new Size((int)(LabelWidth * scale), 20),
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Margin = new Padding(0),
                Dock = DockStyle.Fill,
            };

            // Keeps the noise filter slider in step with settings pushed by the core. The value is
            // assigned directly without checking it against Minimum and Maximum; Dispose
            // unsubscribes the handler.
            core.VideoSettingsUpdated += RcCoreNoiseFilterSettingsUpdated;
            // Asks the core to start raising VideoSettingsUpdated; Dispose stops it again.
            core.RequestVideoSettingsUpdates();

            // Null when the core cannot refresh video settings. The noise filter then keeps its
            // default range and is left out of the layout.
            VideoSettings videoSettings = core.IsVideoRefreshSupported() ? core.GetVideoSettings() : null;

            if (videoSettings != null && videoSettings.NoiseFilter != null && videoSettings.NoiseFilter.Supported)
            {
                // The range is set before Value, so the loaded value lands within the core's
                // reported limits.
                _noiseFilterSlider.Minimum = videoSettings.NoiseFilter.MinValue;
                _noiseFilterSlider.Maximum = videoSettings.NoiseFilter.MaxValue;
                _noiseFilterSlider.Value = videoSettings.NoiseFilter.Value;
            }

            // Range 0 to 100 with a tick every 10. The value is set in the initializer before any
            // handler is attached, so loading it neither enables Apply nor updates the label;
            // ContrastChanged is called at the end of the constructor to cover that.
            _contrastSlider = new TrackBar()
            {
                MinimumSize = new Size((int)(SliderWidth * scale), 20),
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                AutoSize = true,
                Minimum = 0,
                Maximum = 100,
                Value = core.GetContrastEnhance(),
                TickFrequency = 10,
                TickStyle = TickStyle.BottomRight,
                SmallChange = 1,
                LargeChange = 1,
                Margin = new Padding(0)
            };
            _contrastSlider.ValueChanged += ValueChanged;
            _contrastSlider.ValueChanged += (object sender, EventArgs e) => { ContrastChanged(); };

            _contrastLabel = new Label()
            {
                MinimumSize = new Size((int)(LabelWidth * scale), 20),
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Margin = new Padding(0),
                Dock = DockStyle.Fill,
            };

            // for now we always hide the contrast slider
            // when the user presses CTRL+ALT+PAGEUP they can show it
            _contrastSlider.Visible = false;
            _contrastLabel.Visible = false;

            _postprocessingCheck = new CheckBox()
            {
                Text = KxGuiResources.ConnPropsDlg_ClientPostprocessing,
                MinimumSize = new Size((int)(LabelWidth * scale), 20),
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Margin = new Padding(0),
                Dock = DockStyle.Fill,
            };
            // Loaded before ValueChanged is attached, so the stored state is not counted as an
            // edit.
            _postprocessingCheck.Checked = core.GetClientPostprocessingEnabled();
            _postprocessingCheck.CheckedChanged += ValueChanged;
            // Hidden along with the contrast slider until the shortcut shows it. While it is
            // hidden, Apply does not write its state to the core.
            _postprocessingCheck.Visible = false;

            // This label and the next one sit on the left and right of the sliders in the
            // three-column superPanel below.
            var bestQualityLabel = new Label
            {
                Text = KxGuiResources.ConnPropsDlg_BestQuality,
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Margin = new Padding(LabelOffset),
                Dock = DockStyle.Fill,
            };

            var leastBandwidthLabel = new Label
            {
                Text = KxGuiResources.ConnPropsDlg_LeastBandwidth,
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Margin = new Padding(LabelOffset),
                Dock = DockStyle.Fill,
            };

            // top part

            var controlsPanel = new TableLayoutPanel()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(9, 9, 9, 3),
                Margin = new Padding(0),
                BorderStyle = BorderStyle.FixedSingle,
                ColumnCount = 2,
                RowCount = 3
            };
            controlsPanel.SuspendLayout();
            // row counts the rows used. The auto checkbox row exists only when the core supports
            // automatic encoding, so the panel's RowCount is set from row at the end.
            int row = 0;
            controlsPanel.Controls.Add(videoStyleLabel, 0, row);
            controlsPanel.Controls.Add(_videoStyleCombo, 1, row);

            row++;

            if (core.IsEncodingAutoSupported())
            {
                controlsPanel.Controls.Add(_autoCheck, 0, row++);
                controlsPanel.SetColumnSpan(_autoCheck, 2);
            }

            // One column holding each value label above its slider. The initial RowCount of 6 is
            // replaced by the actual number of rows once the optional ones are known.
            var encodingsPanel = new TableLayoutPanel()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                RowCount = 6,
                ColumnCount = 1
            };
            encodingsPanel.SuspendLayout();

            int row2 = 0;

            encodingsPanel.Controls.Add(_connSpeedLabel, 0, row2++);
            encodingsPanel.Controls.Add(_connSpeedSlider, 0, row2++);

            // CreateSubsamplingSlider cleared Visible when fewer than two modes exist, which keeps
            // the subsampling pair out of the layout.
            if (_subsamplingSlider.Visible)
            {
                encodingsPanel.Controls.Add(_subsamplingLabel, 0, row2++);
                encodingsPanel.Controls.Add(_subsamplingSlider, 0, row2++);
            }

            // Same condition as when the noise filter range was loaded, so the slider is shown
            // only with the core's limits applied.
            if (videoSettings != null && videoSettings.NoiseFilter != null && videoSettings.NoiseFilter.Supported)
            {
                encodingsPanel.Controls.Add(_noiseFilterLabel, 0, row2++);
                encodingsPanel.Controls.Add(_noiseFilterSlider, 0, row2++);
            }

            // The contrast and postprocessing controls are always added, though hidden, so the
            // shortcut only has to make them visible.
            encodingsPanel.Controls.Add(_contrastLabel, 0, row2++);
            encodingsPanel.Controls.Add(_contrastSlider, 0, row2++);

            encodingsPanel.Controls.Add(_postprocessingCheck, 0, row2++);

            encodingsPanel.RowCount = row2;

            // Column 0 holds the best quality label, column 1 the sliders and column 2 the least
            // bandwidth label.
            var superPanel = new TableLayoutPanel()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                RowCount = 1,
                ColumnCount = 3,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(LabelOffset)
            };
            superPanel.Controls.Add(bestQualityLabel, 0, 0);
            superPanel.Controls.Add(encodingsPanel, 1, 0);
            superPanel.Controls.Add(leastBandwidthLabel, 2, 0);

            encodingsPanel.Dock = DockStyle.Fill;
            encodingsPanel.ResumeLayout();
            superPanel.Dock = DockStyle.Fill;
            superPanel.ResumeLayout();

            // Spans both columns. Afterwards row equals the number of rows used: 2, or 3 with the
            // auto checkbox.
            controlsPanel.Controls.Add(superPanel, 0, row++);
            controlsPanel.SetColumnSpan(superPanel, 2);
            controlsPanel.RowCount = row;

            controlsPanel.Dock = DockStyle.Fill;
            controlsPanel.ResumeLayout();

            var subPanel = new TableLayoutPanel()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0),
                Margin = new Padding(0),
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            subPanel.SuspendLayout();

            // bottom part
            var btnApplyPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(9, 5, 9, 9),
                Margin = new Padding(0),
                Anchor = AnchorStyles.Right
            };
            btnApplyPanel.SuspendLayout();

            var btnReset = new Button
            {
                Text = KxGuiResources.Reset,
                AutoSize = true
            };
            // Adds 5 to the default top margin, matching the 5-pixel top padding of the flow panel
            // that holds the other buttons.
            btnReset.Margin = new Padding(9, btnReset.Margin.Top + 5, 9, 9);
            btnReset.Click += new EventHandler(this.btnResetClicked);

            var btnOk = new Button
            {
                Text = KxGuiResources.OK,
                AutoSize = true
            };
            btnOk.Click += new EventHandler(this.btnOK_Click);

            var btnCancel = new Button
            {
                AutoSize = true,
                Text = KxGuiResources.Cancel
            };
            btnCancel.Click += new EventHandler(this.btnCancel_Click);

            _btnApply = new Button();
            _btnApply.Click += new EventHandler(this.btnApply_Click);
            _btnApply.AutoSize = true;
            _btnApply.Text = KxGuiResources.Apply;
            _btnApply.Enabled = false;

            btnApplyPanel.Controls.Add(btnOk);
            btnApplyPanel.Controls.Add(btnCancel);
            btnApplyPanel.Controls.Add(_btnApply);

            // Reset sits alone in the left cell, and OK, Cancel and Apply flow in their own
            // right-anchored panel.
            subPanel.Controls.Add(btnReset, 0, 0);
            subPanel.Controls.Add(btnApplyPanel, 1, 0);

            Control[] buttons = { btnReset, btnOk, btnCancel, _btnApply };
            UIUtils.equalizeControls(buttons);

            btnApplyPanel.ResumeLayout();
            subPanel.ResumeLayout();

            FlowLayoutPanel controlsAndButtons = new FlowLayoutPanel()
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0)
            };
            controlsAndButtons.SuspendLayout();

            controlsAndButtons.Controls.Add(controlsPanel);

            subPanel.Dock = DockStyle.Fill;
            controlsAndButtons.Controls.Add(subPanel);

            controlsAndButtons.ResumeLayout();
            this.Controls.Add(controlsAndButtons);

            // Enter runs OK, which applies before closing. Escape runs Cancel, which closes
            // without applying.
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Text = KxGuiResources.ConnPropsDlg_Title;
            this.Padding = new Padding(0);
            this.ShowInTaskbar = false;

            this.ResumeLayout(false);

            // Run once now that every control exists. They set the enabled state for the auto
            // checkbox and the label texts that no change event produced during construction.
            // SpeedChanged can also set the hidden contrast value to the style's default here.
            CheckAuto();
            SpeedChanged();
            ContrastChanged();
            NoiseFilterChanged();
        }

        /// <summary>
        /// Stops the core's video settings traffic and detaches the update handler before the base
        /// class disposes the form, so the core no longer calls into this dialog's slider
        /// afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _core.CancelVideoSettings();
            _core.StopVideoSettingsUpdates();
            _core.VideoSettingsUpdated -= RcCoreNoiseFilterSettingsUpdated;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs when the core pushes new video settings. Assigning the value raises the slider's
        /// ValueChanged, so a pushed value also refreshes the noise filter label and enables Apply.
        /// </summary>
        private void RcCoreNoiseFilterSettingsUpdated(object o, VideoSettings s)
        {
            _noiseFilterSlider.Value = s.NoiseFilter.Value;
        }

        /// <summary>
        /// Create the slider bar that allows the user to select the
        /// combination of compression & colorDepth
        /// </summary>
        /// <param name="combinations">The list of combinations to use</param>
        /// <param name="initial">True if the slider is initialized for the first time</param>
        private void CreateSlider(List<CompressionInfo> combinations, bool initial)
        {
            // The previously selected pair is read before the map is replaced, so a rebuilt slider
            // can return to it. On the first build, or before any map exists, both stay null.
            RcCoreConstants.Compression? prefCompression = null;
            RcCoreConstants.ColorDepth? prefColorDepth = null;
            if (!initial && _connSpeedStrings != null)
            {
                prefCompression = _connSpeedStrings[_connSpeedSlider.Value].Compression;
                prefColorDepth = _connSpeedStrings[_connSpeedSlider.Value].ColorDepth;
            }

            if (_contrastSlider != null && _contrastSlider.Visible)
            {
                combinations = null; // ignore preference filter if showing all settings
            }

            _connSpeedStrings = new Dictionary<int, CompressionInfo>();

            int i = 0;
            int curSelection = 0;
            // The order of this list, and of each color depth list, decides the slider order.
            // Position 0 is the first supported pair that passes the filter.
            var supportedEncodings = _core.GetSupportedEncodingCompressions();
            if (supportedEncodings.Contains(RcCoreConstants.Compression.COMPRESSION_JPEG420))
            {
                combinations = null; // ignore preference filter if showing all settings
            }
            // Example: with the video filter and a core supporting JPEG_90 and JPEG_85 at 24-bit
            // plus LOW_BANDWIDTH_MODE at GREY_2_BIT, the map becomes 0 and 1 for the two JPEG
            // pairs with their preset names. The grey pair is skipped and Maximum becomes 1.
            foreach (RcCoreConstants.Compression C in supportedEncodings)
            {
                foreach (RcCoreConstants.ColorDepth d in _core.GetSupportedColorDepthsForCompression(C))
                {
                    // index stays -1 when no filter applies, so the name is then built from
                    // resources below.
                    int index = -1;
                    if (combinations != null)
                    {
                        // IndexOf compares each preset with a CompressionInfo built from this
                        // pair, so the match depends on CompressionInfo equality.
                        if ((index = combinations.IndexOf(new CompressionInfo(C, d))) == -1)
                        {
                            continue;
                        }
                    }

                    // Records the slider position of the core's current pair; i is read before the
                    // add below increments it. In automatic mode no pair is recorded and
                    // curSelection stays 0.
                    if (_core.GetEncodingCompression() == C &&
                        _core.GetEncodingColorDepth() == d &&
                        !_core.IsEncodingAuto())
                    {
                        curSelection = i;
                    }

                    // Presets supply their own display name when they have one.
                    if (index != -1 && combinations[index].CompressionName != null)
                    {
                        _connSpeedStrings.Add(i++, new CompressionInfo(combinations[index].CompressionName, C, d));
                    }
                    else
                    {
                        // Resource keys come from enum names, such as ColDepth_COLOR_24_BIT and
                        // Compression_JPEG_90, giving a label of the depth name, a comma, then the
                        // compression name. Low bandwidth entries show only the depth name,
                        // because they differ only in depth.
                        string name = KxGuiResources.ResourceManager.GetString("ColDepth_" + d.ToString(), KxGuiResources.Culture);
                        if (C != RcCoreConstants.Compression.LOW_BANDWIDTH_MODE)
                        {
                            name += ", " + KxGuiResources.ResourceManager.GetString("Compression_" + C.ToString(), KxGuiResources.Culture);
                        }
                        _connSpeedStrings.Add(i++, new CompressionInfo(name, C, d));
                    }
                }
            }
            // Positions 0 to i - 1 match the map's keys, so every position has an entry.
            _connSpeedSlider.Minimum = 0;
            _connSpeedSlider.Maximum = i - 1;

            // The first build selects the core's current pair. A rebuild without a filter searches
            // for the previously selected pair and falls back to position 0. A rebuild with a
            // filter list does no search, and the slider keeps its current position.
            if (initial)
            {
                _connSpeedSlider.Value = curSelection;
            }
            else if (combinations == null)
            {
                _connSpeedSlider.Value = 0;
                foreach (var kv in _connSpeedStrings)
                {
                    if (kv.Value.ColorDepth == prefColorDepth && kv.Value.Compression == prefCompression)
                    {
                        _connSpeedSlider.Value = kv.Key;
                        break;
                    }
                }
            }

            // Refreshes the label even when Value did not change, because assigning an equal Value
            // raises no event.
            SpeedChanged();
        }

        /// <summary>
        /// Create the slider bar that allows the user to select the
        /// color subsampling
        /// </summary>
        private void CreateSubsamplingSlider()
        {
            // Keys are slider positions, in the core's order of supported subsamplings.
            _subsamplingStrings = new Dictionary<int, SubsamplingInfo>();
            var encodings = _core.GetSupportedEncodingColorSubsamplings();
            RcCoreConstants.ColorSubsampling cur = _core.GetEncodingColorSubsampling();
            int curSelection = 0;
            int i = 0;
            foreach (RcCoreConstants.ColorSubsampling C in encodings)
            {
                // Names come from resources keyed ColSub_ plus the enum name.
                _subsamplingStrings[i] = new SubsamplingInfo(
                                           Oem.GetString(KxGuiResources.ResourceManager, "ColSub_" + C.ToString()),
                                           C);

                // Records the core's current mode. If that mode is not in the list, position 0 is
                // used.
                if (cur == C)
                {
                    curSelection = i;
                }
                ++i;
            }

            // A single mode leaves nothing to choose, so the slider appears only with two or more.
            // For example, three modes give positions 0 to 2, with Minimum left at its default of
            // 0.
            if (i > 1)
            {
                _subsamplingSlider.Maximum = i - 1;
                _subsamplingSlider.Value = curSelection;

                SubsamplingChanged();
            }
            else
            {
                // no color subsampling available, hide controls
                _subsamplingSlider.Visible = _subsamplingLabel.Visible = false;
            }
        }

        /// <summary>
        /// Handles style changes, including those made by the constructor and the reset button. A
        /// null SelectedItem is ignored. Otherwise the style's preset list filters a rebuilt speed
        /// slider, which returns to the previous pair only when the list is null.
        /// </summary>
        private void VideoStyleChanged(object sender, EventArgs e)
        {
            string text = _videoStyleCombo.SelectedItem as string;
            if (text != null)
            {
                RcCoreConstants.PreferredConnectionType value = ConnTypesByString[text];
                var combinations = CombinationsByType[value];
                CreateSlider(combinations, false);

                UpdateContrastSlider();
            }
        }

        /// <summary>
        /// Sets the hidden contrast value from style and compression. The text style gives 10 for a
        /// JPEG compression and 0 otherwise, the video style gives 0, and the all-modes style
        /// leaves the value alone. For example, text with LOW_BANDWIDTH_MODE gives 0, and
        /// COMPRESSION_JPEG420 counts as non-JPEG because its name does not start with JPEG.
        /// </summary>
        private void UpdateContrastSlider()
        {
            // use default value for contrast
            string text = _videoStyleCombo.SelectedItem as string;
            int selIndex = _connSpeedSlider.Value;
            // Skips when the slider position has no map entry or the entry has no compression. The
            // compression is nullable, hence the cast below.
            if (text != null && _connSpeedStrings.ContainsKey(selIndex) && _connSpeedStrings[_connSpeedSlider.Value].Compression != null)
            {
                RcCoreConstants.PreferredConnectionType type = ConnTypesByString[text];
                RcCoreConstants.Compression C = (RcCoreConstants.Compression)_connSpeedStrings[_connSpeedSlider.Value].Compression;
                // Once the shortcut has shown the contrast slider, the user's own value is left
                // untouched. The null check covers calls made before the constructor creates the
                // slider.
                if (_contrastSlider != null && !_contrastSlider.Visible) //set contrast only if contrast slider not visible
                {
                    if (type == RcCoreConstants.PreferredConnectionType.TEXT)
                    {
                        if (C.ToString().StartsWith("JPEG"))
                        {
                            _contrastSlider.Value = 10;
                        }
                        else
                        {
                            _contrastSlider.Value = 0;
                        }
                    }
                    else if (type == RcCoreConstants.PreferredConnectionType.VIDEO)
                    {
                        _contrastSlider.Value = 0;
                    }
                    // Called directly as well, because assigning a value equal to the current one
                    // raises no event.
                    ContrastChanged();
                }
            }
        }

        /// <summary>
        /// Ctrl+Alt+PageUp, where Keys.Prior is PageUp, rebuilds the speed slider with every
        /// supported pair and keeps the selected one, then shows the contrast and postprocessing
        /// controls. After this, CreateSlider ignores style filters and UpdateContrastSlider stops
        /// overriding contrast, because both check the slider's visibility. Handled keeps the combo
        /// from processing the key itself.
        /// </summary>
        private void VideoStyleKeyDown(object sender, KeyEventArgs e)
        {
            if(e.KeyCode == Keys.Prior && e.Alt && e.Control)
            {
                CreateSlider(null, false);
                if(!_contrastSlider.Visible)
                {
                    _contrastSlider.Visible = true;
                    _contrastLabel.Visible = true;
                    _postprocessingCheck.Visible = true;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Update the dialog's UI when the user changes the auto encoding
        /// check box state
        /// </summary>
        void CheckAuto()
        {
            // Only the speed slider, its label and the subsampling slider follow the checkbox. The
            // subsampling label, noise filter and contrast stay editable in automatic mode.
            _connSpeedSlider.Enabled = !_autoCheck.Checked;
            _subsamplingSlider.Enabled = !_autoCheck.Checked;
            _connSpeedLabel.Enabled = !_autoCheck.Checked;
        }

        // label of speed slider
        void SpeedChanged()
        {
            int index = _connSpeedSlider.Value;

            // The ContainsKey check covers a position with no entry, as with an empty map.
            if (_connSpeedStrings.ContainsKey(index))
            {
                _connSpeedLabel.Text = string.Format(KxGuiResources.ConnPropsDlg_VideoMode, _connSpeedStrings[index].CompressionName);
            }
            UpdateContrastSlider();
        }

        // label of subsampling slider
        void SubsamplingChanged()
        {
            int index = _subsamplingSlider.Value;

            if (_subsamplingStrings.ContainsKey(index))
            {
                _subsamplingLabel.Text = string.Format(KxGuiResources.ConnPropsDlg_Subsampling, _subsamplingStrings[index].Name);
            }
            UpdateContrastSlider();
        }

        // label of noise filter slider
        void NoiseFilterChanged()
        {
            // Shows the raw slider value, the same number Apply passes to the core.
            _noiseFilterLabel.Text = string.Format(KxGuiResources.ConnPropsDlg_NoiseFilter, _noiseFilterSlider.Value);
        }

        // label of contrast slider
        void ContrastChanged()
        {
            _contrastLabel.Text = string.Format(KxGuiResources.ConnPropsDlg_Contrast, _contrastSlider.Value);
        }

        /// <summary>
        /// Enable the Apply button on any setting changes
        /// </summary>
        private void ValueChanged(object sender, EventArgs e)
        {
            // The null check matters because change events fire while the constructor is still
            // assigning initial values, before the button exists.
            if (_btnApply != null)
            {
                _btnApply.Enabled = true;
            }
        }

        // ok button
        private void btnOK_Click(object sender, EventArgs e)
        {
            btnApply_Click(sender, e);  // callable directly because 'sender' and 'e' parameters are unused
            // Closes even after an error while applying, because btnApply_Click logs the
            // exceptions it catches instead of rethrowing them.
            Close();
        }

        // cancel button
        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Edits not yet applied are dropped; anything applied earlier stays in the core and
            // the preferences.
            Close();
        }

        // apply button
        private void btnApply_Click(object sender, EventArgs e)
        {
            // Disabled first, so a later edit re-enables it even if saving below fails.
            _btnApply.Enabled = false;

            // copy existing preferences
            DevicePreferences prefCopy = _devPrefMgr.DevicePreferences;

            // save settings to device
            RcCoreConstants.Compression? compression = null;
            // These stay null for anything this method does not set, so persisting can keep the
            // stored value for them.
            RcCoreConstants.ColorDepth? colorDepth = null;
            RcCoreConstants.ColorSubsampling? colorSampling = null;
            RcCoreConstants.PreferredConnectionType? prefType = null;
            int? noiseFilter = null;

            //the trackbar index may not exactly be the index in the dictionary
            string text = _videoStyleCombo.SelectedItem as string;
            if(text != null)
            {
                // The preferred connection type goes to the core only when it differs from the
                // current one.
                prefType = ConnTypesByString[text];
                if(!_core.GetPreferredConnectionType().Equals(prefType))
                {
                    _core.SetPreferredConnectionType((RcCoreConstants.PreferredConnectionType)prefType);
                }
            }

            // In automatic mode compression, depth and subsampling stay null, and only contrast
            // and the auto flag are written, contrast first. Only IOException is caught and
            // logged.
            if (_autoCheck.Checked)
            {
                if (!_core.IsEncodingAuto() ||
                    _core.GetContrastEnhance() != _contrastSlider.Value) // simply always set contrast ratio again
                {
                    try
                    {
                        _core.SetContrastEnhance(_contrastSlider.Value);
                        _core.SetEncodingToAuto();
                    }
                    catch (IOException ioex)
                    {
                        Logger.Error("Exception on setting Compression", ioex);
                    }
                }
            }
            else
            {
                // Manual mode reads the chosen pair from the map at the slider position.
                // Subsampling is read only when its slider is shown, and otherwise stays null.
                compression = _connSpeedStrings[_connSpeedSlider.Value].Compression;
                colorDepth = _connSpeedStrings[_connSpeedSlider.Value].ColorDepth;

                if (_subsamplingSlider.Visible)
                {
                    colorSampling = _subsamplingStrings[_subsamplingSlider.Value].Subsampling;
                }

                // All settings are sent again when any of them differs from the core's current
                // state, or when the core is still in automatic mode.
                if (_core.IsEncodingAuto() ||
                    _core.GetContrastEnhance() != _contrastSlider.Value ||
                    _core.GetClientPostprocessingEnabled() != _postprocessingCheck.Checked ||
                    !_core.GetEncodingCompression().Equals(compression) ||
                    !_core.GetEncodingColorDepth().Equals(colorDepth) ||
                    !_core.GetEncodingColorSubsampling().Equals(colorSampling))
                {
                    try
                    {
                        // Writes happen in this order: contrast, postprocessing when its checkbox
                        // is shown, subsampling when one was chosen, compression, then color
                        // depth. Only the last call passes true.
                        _core.SetContrastEnhance(_contrastSlider.Value);
                        if (_postprocessingCheck.Visible)
                        {
                            _core.SetClientPostprocessingEnabled(_postprocessingCheck.Checked);
                        }
                        if (colorSampling != null)
                        {
                            _core.SetEncodingColorSubsampling((RcCoreConstants.ColorSubsampling)colorSampling, false);
                        }
                        _core.SetEncodingCompression((RcCoreConstants.Compression)compression, false);
                        _core.SetEncodingColorDepth((RcCoreConstants.ColorDepth)colorDepth, true);
                    }
                    catch (IOException ioex)
                    {
                        Logger.Error("Exception on setting Compression", ioex);
                    }
                }
            }

            if (_core.IsVideoSettingsSupported())
            {
                try
                {
                    // The noise filter is sent whenever the core supports video settings, changed
                    // or not. noiseFilter is assigned before the call, so it is persisted even if
                    // the call throws; any exception is logged.
                    noiseFilter = _noiseFilterSlider.Value;
                    _core.SetNoiseFilter(_noiseFilterSlider.Value);
                }
                catch (Exception nex)
                {
                    Logger.Error("Exception on saving noise filter", nex);
                }
            }

            // persist user choice into preferences manager
            try
            {
                // The nullable fields use ?? to fall back to the stored preference where this
                // method set nothing, while Compression is passed as it is. Fields this dialog
                // does not edit are copied from the stored preferences.
                _devPrefMgr.PersistDevicePreferences(
                    new DevicePreferences(
                        /* ColorDepth */               colorDepth ?? prefCopy.ColorDepth,
                        /* Smoothing */                /* not supported in ICT*/prefCopy.Smoothing,
                        /* Compression */              compression,
                        /* ColorSubsampling*/          colorSampling ?? prefCopy.ColorSubsampling,
                        /* PreferredConnectionType */  prefType ?? prefCopy.PreferredConnectionType,
                        /* NoiseFilter*/               noiseFilter ?? prefCopy.NoiseFilter,
                        /* SmartCardReaderName */      prefCopy.SmartCardReaderName,
                        /* IpAddress */                prefCopy.IpAddress,
                        /* Description */              prefCopy.Description,
                        /* DnsName */                  prefCopy.DnsName,
                        /* ProductType */              prefCopy.ProductType,
                        /* TcpPort */                  prefCopy.Port,
                        /* AutoConnectAudio */         prefCopy.AutoConnectAudio,
                        /* ConnectPlaybackDevice */    prefCopy.ConnectPlaybackDevice,
                        /* PlaybackDevice */           prefCopy.PlaybackDevice,
                        /* PlaybackFormat */           prefCopy.PlaybackFormat,
                        /* PlaybackBufferSize */       prefCopy.PlaybackBufferSize,
                        /* ConnectCaptureDevice */     prefCopy.ConnectCaptureDevice,
                        /* CaptureDevice */            prefCopy.CaptureDevice,
                        /* CaptureFormat */            prefCopy.CaptureFormat,
                        /* CaptureBufferSize */        prefCopy.CaptureBufferSize
                    )
                );
            }
            catch (Exception excp)
            {
                Logger.Error("Exception on saving preferences", excp);
            }
        }

        /// <summary>
        /// Sets the controls to defaults without applying them: text style, JPEG_85 at 24-bit
        /// color, SUB_420 subsampling and noise filter 2. Assignments that change a value raise
        /// change events that enable Apply. Nothing reaches the core until Apply or OK.
        /// </summary>
        private void btnResetClicked(object sender, EventArgs e)
        {
            // use default value for video style
            string defaultVideoStyle = ConnTypesByType[RcCoreConstants.PreferredConnectionType.TEXT];
            // Selecting the text style raises VideoStyleChanged, which rebuilds the speed map with
            // the text filter before the search below. If text is already selected, no rebuild
            // happens.
            _videoStyleCombo.SelectedItem = defaultVideoStyle;
            // use default value for UhQ/LbW
            int index = 0;
            // Keys run from 0 to Count - 1, so indexing by i is valid. If JPEG_85 at 24-bit is not
            // on the slider, position 0 is used.
            for (int i = 0; i < _connSpeedStrings.Count; ++i)
            {
                CompressionInfo info = _connSpeedStrings[i];
                if (info.Compression == RcCoreConstants.Compression.JPEG_85 && // defaults
                     info.ColorDepth == RcCoreConstants.ColorDepth.COLOR_24_BIT)
                {
                    index = i;
                    break;
                }
            }
            _connSpeedSlider.Value = index;

            // use default value for color subsampling
            index = 0;
            // Same search for SUB_420, falling back to position 0.
            for (int i = 0; i < _subsamplingStrings.Count; ++i)
            {
                if (_subsamplingStrings[i].Subsampling == RcCoreConstants.ColorSubsampling.SUB_420) // default
                {
                    index = i;
                    break;
                }
            }
            _subsamplingSlider.Value = index;

            // use default value for noise filter
            _noiseFilterSlider.Value = 2;
        }

    }
}
