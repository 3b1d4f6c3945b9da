/*
 * Builds a settings dialog from a VideoSettings object and shows controls only for the settings it
 * reports as supported. Each numeric setting is a row of label, spinner, range labels and track
 * bar, with the spinner and bar kept in step. A change writes the new value into the shared
 * _videoSettings object, enables Apply, and starts a 250 ms timer whose tick sends the whole
 * object to RcCore once. Apply flushes a pending send, then asks the core to save. While the
 * dialog is open, updates pushed by the core refresh ranges, values and enabled states with the
 * dialog's own handlers detached, so a refresh is not treated as a user edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Com.Jalsarix.RcCore;
using log4net;

namespace Com.Jalsarix.KxGui.Dialogs
{
    /// <summary>
    /// Dialog used to adjust the video settings
    /// </summary>
    internal class VideoSettingsDialog : Form
    {
        /// <summary>
        /// Table of rows that each pair a NumericUpDown with a TrackBar for one integer setting.
        /// Every control is also stored under a caller-supplied lookup label, so the dialog can
        /// reach a row by name rather than by position.
        /// </summary>
        private class SpinnerAndTrackBarPanel : TableLayoutPanel
        {
            /// <summary>
            /// All four dictionaries share the same keys: one entry per row, keyed by that row's
            /// lookup label. A duplicate label replaces the earlier entry in each dictionary, while
            /// the earlier row's controls stay in the layout.
            /// </summary>
            internal readonly Dictionary<string, TrackBar> _trackers;
            internal readonly Dictionary<string, NumericUpDown> _spinners;
            internal readonly Dictionary<string, Label> _minLabels;
            internal readonly Dictionary<string, Label> _maxLabels;

            /// <summary>
            /// All arrays are parallel and indexed by row. The length of min sets the row count,
            /// and every other array must be at least that long or the loop throws
            /// IndexOutOfRangeException. Each val entry must lie within its min and max, because
            /// both the spinner and the track bar reject an out-of-range Value. With empty arrays
            /// the panel has no rows.
            /// </summary>
            public SpinnerAndTrackBarPanel(int [] min, int [] max, int[] val, String [] spinnerLabelTxt, int [] smallChange, int [] largeChange, TickStyle [] tickStyle, String[] lookupLabels)
            {
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                // Layout stays suspended while the rows are added and is resumed once at the end
                // of the constructor, so the table is laid out a single time.
                SuspendLayout();
                Margin = new Padding(0);
                // The five columns are, in order: row label, spinner, minimum label, track bar and
                // maximum label. Only the track bar column is percentage-sized, so it takes all
                // width the auto-sized columns leave over.
                ColumnCount = 5;
                RowCount = min.Length;
                Dock = DockStyle.Fill;
                ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0f));
                ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

                _spinners = new Dictionary<string, NumericUpDown>();
                _trackers = new Dictionary<string, TrackBar>();
                _minLabels = new Dictionary<string, Label>();
                _maxLabels = new Dictionary<string, Label>();
                for (int i = 0; i < min.Length; i++)
                {
                    //row style
                    RowStyles.Add(new RowStyle(SizeType.AutoSize));

                    //spinner label
                    var spinnerLabel = new Label
                    {
                        Text = spinnerLabelTxt[i],
                        AutoSize = true,
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleRight
                    };
                    // The row label goes in column 0 of row i. The same i is used for every
                    // control in the row, which keeps the row's parts aligned.
                    Controls.Add(spinnerLabel, 0, i);

                    //spinner
                    var spinnerContainer = new Panel
                    {
                        AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        Anchor = AnchorStyles.Left | AnchorStyles.Right,
                        Margin = new Padding(0,0,9,0)
                    };
                    var spinner = new NumericUpDown();
                    // The row's controls are registered under the lookup label as they are
                    // created. This is what lets Spinner and the dialog's handlers find them
                    // later.
                    _spinners[lookupLabels[i]] = spinner;
                    spinner.AutoSize = true;
                    // The range is briefly set to 0..99999 so that GetPreferredSize measures a
                    // spinner wide enough for five digits. Stored as MinimumSize, this keeps every
                    // spinner at least that wide even when its real range, such as 0..10, would
                    // lay out narrower.
                    spinner.Minimum = 0;
                    spinner.Maximum = 99999;
                    spinner.MinimumSize = spinner.GetPreferredSize(Size.Empty);
                    // The real range is applied before Value, so that val only has to fit min..max
                    // and not the temporary measuring range.
                    spinner.Minimum = min[i];
                    spinner.Maximum = max[i];
                    spinner.Value = val[i];
                    spinner.TextAlign = HorizontalAlignment.Right;
                    spinner.Dock = DockStyle.Fill;
                    // The spinner sits in its own Panel, and the right margin of 9 on that panel
                    // keeps the spinner apart from the minimum label.
                    spinnerContainer.Controls.Add(spinner);
                    Controls.Add(spinnerContainer, 1, i);

                    //track start label
                    var minLabel = new Label {AutoSize = true, Text = "88888"};
                    Size maxSize = minLabel.MinimumSize = minLabel.GetPreferredSize(Size.Empty);
                    minLabel.Text = min[i].ToString();
                    minLabel.Dock = DockStyle.Fill;
                    minLabel.TextAlign = ContentAlignment.MiddleRight;
                    Controls.Add(minLabel, 2, i);
                    // Only the row's own minimum is displayed. The label keeps its five-character
                    // width even for short numbers like 0.
                    _minLabels[lookupLabels[i]] = minLabel;

                    //tracker
                    var tracker = new TrackBar();
                    _trackers[lookupLabels[i]] = tracker;
                    tracker.Margin = new Padding();
                    tracker.AutoSize = true;
                    tracker.Dock = DockStyle.Fill;
                    // Minimum and Maximum are set before Value, because a TrackBar throws if Value
                    // falls outside its current range.
                    tracker.Minimum = min[i];
                    tracker.Maximum = max[i];
                    tracker.Value = val[i];
                    tracker.TickStyle = tickStyle[i];
                    // Arrow keys move the bar by smallChange, and Page Up or Page Down move it by
                    // largeChange. The dialog passes one tenth of the range as largeChange.
                    tracker.SmallChange = smallChange[i];
                    tracker.LargeChange = largeChange[i];
                    Controls.Add(tracker, 3, i);

                    // The bar's natural size is measured while AutoSize is still on. AutoSize is
                    // then turned off and the width grows by 100 pixels, so the bar starts wider
                    // than its default; for example, a default width of 104 becomes 204.
                    Size defaultSize = tracker.GetPreferredSize(Size.Empty);
                    tracker.AutoSize = false;
                    tracker.Size = new Size(defaultSize.Width+100, defaultSize.Height);

                    //tracker end label
                    var maxLabel = new Label();
                    // This reuses the five-character size measured for the minimum label, so the
                    // two range columns match.
                    maxLabel.MinimumSize = maxSize;
                    maxLabel.Text = max[i].ToString();
                    maxLabel.AutoSize = true;
                    maxLabel.Dock = DockStyle.Fill;
                    maxLabel.TextAlign = ContentAlignment.MiddleLeft;
                    Controls.Add(maxLabel, 4, i);
                    _maxLabels[lookupLabels[i]] = maxLabel;

                    // Both controls carry the lookup label in Tag. The two shared handlers below
                    // read it to find the partner control of whichever control raised the event.
                    spinner.Tag = lookupLabels[i];
                    tracker.Tag = lookupLabels[i];

                    // One pair of handlers serves every row. A spinner change moves its bar, and a
                    // bar change moves its spinner.
                    spinner.ValueChanged += SpinnerValueChanged;
                    tracker.ValueChanged += TrackerValueChanged;
                }
                ResumeLayout();
            }

            /// <summary>
            /// Returns null when no row was created under the given label. The dialog uses this
            /// null to tell which optional rows exist.
            /// </summary>
            internal NumericUpDown Spinner(string lookupLabel)
            {
                NumericUpDown spinner;
                return _spinners.TryGetValue(lookupLabel, out spinner) ? spinner : null;
            }

            /// <summary>
            /// Copies the bar's value into the spinner of the same row. SpinnerValueChanged is
            /// detached during the assignment so the spinner does not write the value back into the
            /// bar. Other subscribers on the spinner, such as the dialog's handlers, are still
            /// raised, so dragging the bar edits the setting just like typing in the spinner.
            /// </summary>
            internal void TrackerValueChanged(object sender, EventArgs e)
            {
                String lookupLabel = (String)((Control) sender).Tag;
                _spinners[lookupLabel].ValueChanged -= SpinnerValueChanged;
                _spinners[lookupLabel].Value = _trackers[lookupLabel].Value;
                _spinners[lookupLabel].ValueChanged += SpinnerValueChanged;
            }

            /// <summary>
            /// The mirror of TrackerValueChanged: copies the spinner's value into the bar with the
            /// bar's own sync handler detached. The decimal is cast to int, which is exact because
            /// the spinner keeps the default of zero decimal places.
            /// </summary>
            internal void SpinnerValueChanged(object sender, EventArgs e)
            {
                String lookupLabel = (String)((Control) sender).Tag;
                _trackers[lookupLabel].ValueChanged -= TrackerValueChanged;
                _trackers[lookupLabel].Value = (int) _spinners[lookupLabel].Value;
                _trackers[lookupLabel].ValueChanged += TrackerValueChanged;
            }
        }

        private readonly static ILog Logger = LogManager.GetLogger(typeof(VideoSettingsDialog));

        /// <summary>
        /// The core that receives settings through SetVideoSettings, saves them, and raises
        /// VideoSettingsUpdated.
        /// </summary>
        private readonly RcCore.RcCore _rcCore;
        /// <summary>
        /// The settings object the value handlers edit in place and the commit timer sends. It is
        /// replaced whenever the core pushes an update.
        /// </summary>
        private VideoSettings _videoSettings;

        /// <summary>
        /// Apply is enabled by any user edit and disabled after Apply runs or when the dialog
        /// loads. OK uses its state to decide whether to apply first.
        /// </summary>
        private readonly Button _btnApply;

        /// <summary>
        /// These controls exist only for supported sections. Each field stays null when its section
        /// was not built, and the update handler checks for null before using it.
        /// </summary>
        private readonly RadioButton _bestVideo;
        private readonly RadioButton _quickVideo;
        private readonly SpinnerAndTrackBarPanel _noiseFilter;
        private readonly CheckBox _autoColorCalib;
        private readonly SpinnerAndTrackBarPanel _pllSettings;
        private readonly SpinnerAndTrackBarPanel _colSettings;

        /// <summary>
        /// Debounce timer: the first edit starts it, and its single tick sends the latest state of
        /// _videoSettings to the core.
        /// </summary>
        private Timer _commitTimer;
        /// <summary>
        /// Delay in milliseconds between the first edit of a burst and the send to the core.
        /// </summary>
        private const int COMMIT_DELAY = 250;

        /// <summary>
        /// Builds the whole dialog from the supported settings in a fixed order: noise group, PLL
        /// group, color group, video mode group, then buttons. Handler order matters throughout:
        /// ValueChanged, which enables Apply, is subscribed before each setting-specific handler,
        /// which edits the settings and schedules a commit.
        /// </summary>
        public VideoSettingsDialog(RcCore.RcCore rcCore, VideoSettings videoSettings)
        {
            _commitTimer = new Timer();
            _commitTimer.Interval = COMMIT_DELAY;
            _commitTimer.Tick += commitTimer_Tick;

            _rcCore = rcCore;
            _videoSettings = videoSettings;

            SuspendLayout();
            StartPosition = FormStartPosition.CenterParent;

            /*
             * compute the content dynamically.
             */
            GroupBox noiseFilterGroupBox = null;
            // The noise group is built only if the noise filter is supported and the core reports
            // no ICT encoding support. Otherwise _noiseFilter stays null.
            if (videoSettings.NoiseFilter.Supported && !rcCore.IsEncodingIctSupported())
            {
                // A single-row panel under the lookup label "NOISE", with step sizes of 1 and tick
                // marks drawn below the bar.
                _noiseFilter = new SpinnerAndTrackBarPanel(new [] {videoSettings.NoiseFilter.MinValue}, new [] {videoSettings.NoiseFilter.MaxValue}, new [] {videoSettings.NoiseFilter.Value}, new [] {KxGuiResources.VideoSetting_NoiseLabel}, new [] {1}, new [] {1}, new [] {TickStyle.BottomRight}, new String[]{"NOISE"});

                noiseFilterGroupBox = new GroupBox();
                noiseFilterGroupBox.AutoSize = true;
                noiseFilterGroupBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                noiseFilterGroupBox.Text = KxGuiResources.VideoSetting_NoiseGroupBox;
                noiseFilterGroupBox.Controls.Add(_noiseFilter);
                noiseFilterGroupBox.Dock = DockStyle.Fill;
                noiseFilterGroupBox.Margin = new Padding(12,6,12,3);

                // The NOISE row always exists in this panel, so the dictionary indexer is used
                // here directly instead of Spinner.
                _noiseFilter._spinners["NOISE"].ValueChanged += ValueChanged;
                _noiseFilter._spinners["NOISE"].ValueChanged += NoiseValueChanged;
            }

            // Counts the supported PLL rows, from 0 to 2, so the arrays below hold exactly one
            // entry per row and the panel gets no empty rows.
            int numPllSettings = (videoSettings.Clock.Supported ? 1 : 0);
            numPllSettings += (videoSettings.Phase.Supported ? 1 : 0);

            int [] minValues = new int[numPllSettings];
            int [] maxValues = new int[numPllSettings];
            int [] curValues = new int[numPllSettings];
            String [] labelTexts = new String[numPllSettings];
            int [] smallChange = new int[numPllSettings];
            int [] largeChange = new int[numPllSettings];
            TickStyle[] ticks = new TickStyle[numPllSettings];
            String[] lookupLabels = new String[numPllSettings];

            // index places supported settings in consecutive rows. For example, if Clock is
            // unsupported and Phase is supported, Phase is written at row 0.
            int index = 0;
            if (videoSettings.Clock.Supported)
            {
                // Setup spinners
                minValues[index] = videoSettings.Clock.MinValue;
                maxValues[index] = videoSettings.Clock.MaxValue;
                curValues[index] = videoSettings.Clock.Value;
                labelTexts[index] = KxGuiResources.VideoSetting_PLLClock;
                smallChange[index] = 1;
                // The page step is one tenth of the range, using integer division. A range of
                // 0..255 gives 25, and any range narrower than 10 gives 0.
                largeChange[index] = (videoSettings.Clock.MaxValue - videoSettings.Clock.MinValue)/10;
                ticks[index] = TickStyle.None;
                lookupLabels[index] = "CLOCK";
                index++;
            }

            if (videoSettings.Phase.Supported)
            {
                // Setup spinners
                minValues[index] = videoSettings.Phase.MinValue;
                maxValues[index] = videoSettings.Phase.MaxValue;
                curValues[index] = videoSettings.Phase.Value;
                labelTexts[index] = KxGuiResources.VideoSetting_PLLPhase;
                smallChange[index] = 1;
                largeChange[index] = (videoSettings.Phase.MaxValue - videoSettings.Phase.MinValue)/10;
                ticks[index] = TickStyle.None;
                lookupLabels[index] = "PHASE";
            }

            GroupBox pllSettingsGroupBox = null;
            // The PLL panel and its group box are created only when at least one row exists.
            // Otherwise _pllSettings stays null.
            if (videoSettings.Clock.Supported || videoSettings.Phase.Supported)
            {
                _pllSettings = new SpinnerAndTrackBarPanel(minValues, maxValues, curValues, labelTexts, smallChange, largeChange, ticks, lookupLabels);
                {
                    // The braces only scope the local variable. A null result means that setting
                    // was skipped above.
                    NumericUpDown numericUpDown = _pllSettings.Spinner("CLOCK");
                    if (numericUpDown != null)
                    {
                        numericUpDown.ValueChanged += ValueChanged;
                        numericUpDown.ValueChanged += ClockValueChanged;
                    }
                }

                {
                    NumericUpDown numericUpDown = _pllSettings.Spinner("PHASE");
                    if (numericUpDown != null)
                    {
                        numericUpDown.ValueChanged += ValueChanged;
                        numericUpDown.ValueChanged += PhaseValueChanged;
                    }
                }

                pllSettingsGroupBox = new GroupBox();
                pllSettingsGroupBox.AutoSize = true;
                pllSettingsGroupBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                pllSettingsGroupBox.Dock = DockStyle.Fill;
                pllSettingsGroupBox.Margin = new Padding(12,3,12,3);
                pllSettingsGroupBox.Text = KxGuiResources.VideoSetting_PLLGroupBox;
                pllSettingsGroupBox.Controls.Add(_pllSettings);
            }

            //---- col settings
            int numColorSettings = (videoSettings.BrightnessRed.Supported ? 1 : 0);
            numColorSettings += (videoSettings.BrightnessGreen.Supported ? 1 : 0);
            numColorSettings += (videoSettings.BrightnessBlue.Supported ? 1 : 0);
            numColorSettings += (videoSettings.ContrastRed.Supported ? 1 : 0);
            numColorSettings += (videoSettings.ContrastGreen.Supported ? 1 : 0);
            numColorSettings += (videoSettings.ContrastBlue.Supported ? 1 : 0);
            numColorSettings += (videoSettings.OffsetX.Supported ? 1 : 0);
            numColorSettings += (videoSettings.OffsetY.Supported ? 1 : 0);

            // New arrays are allocated for the color panel. The PLL panel read its arrays only
            // inside its constructor, so reusing the variables does not affect it.
            minValues = new int[numColorSettings];
            maxValues = new int[numColorSettings];
            curValues = new int[numColorSettings];
            labelTexts = new String[numColorSettings];
            smallChange = new int[numColorSettings];
            largeChange = new int[numColorSettings];
            ticks = new TickStyle[numColorSettings];
            lookupLabels = new String[numColorSettings];

            index = 0;
            if (videoSettings.BrightnessRed.Supported)
            {
                // Setup spinners
                minValues[index] = videoSettings.BrightnessRed.MinValue;
                maxValues[index] = videoSettings.BrightnessRed.MaxValue;
                curValues[index] = videoSettings.BrightnessRed.Value;
                labelTexts[index] = KxGuiResources.VideoSetting_Color_BRed;
                smallChange[index] = 1;
                largeChange[index] = (videoSettings.BrightnessRed.MaxValue - videoSettings.BrightnessRed.MinValue) / 10;
                ticks[index] = TickStyle.None;
                lookupLabels[index] = "BRED";
                index++;
            }

            if (videoSettings.BrightnessGreen.Supported)
            {
                // Setup spinners
                minValues[index] = videoSettings.BrightnessGreen.MinValue;
                maxValues[index] = videoSettings.BrightnessGreen.MaxValue;
                curValues[index] = videoSettings.BrightnessGreen.Value;
                labelTexts[index] = KxGuiResources.VideoSetting_Color_BGreen;
                smallChange[index] = 1;
                largeChange[index] = (videoSettings.BrightnessGreen.MaxValue - videoSettings.BrightnessGreen.MinValue) / 10;
                ticks[index] = TickStyle.None;
                lookupLabels[index] = "BGREEN";
                index++;
            }

            if (videoSettings.BrightnessBlue.Supported)
            {
                // Setup spinners
                minValues[index] = videoSettings.BrightnessBlue.MinValue;
                maxValues[index] = videoSettings.BrightnessBlue.MaxValue;
                curValues[index] = videoSettings.BrightnessBlue.Value;
                labelTexts[index] = KxGuiResources.VideoSetting_Color_BBlue;
                smallChange[index] = 1;
                largeChange[index] = (videoSettings.BrightnessBlue.MaxValue - videoSettings.BrightnessBlue.MinValue) / 10;
                ticks[index] = TickStyle.None;
                lookupLabels[index] = "BBLUE";
                index++;
            }

            if (videoSettings.ContrastRed.Supported)
            {
                // Setup spinners
                minValues[index] = videoSettings.ContrastRed.MinValue;
                maxValues[index] = videoSettings.ContrastRed.MaxValue;
                curValues[index] = videoSettings.ContrastRed.Value;
                labelTexts[index] = KxGuiResources.VideoSetting_Color_CRed;
                smallChange[index] = 1;
                largeChange[index] = (videoSettings.ContrastRed.MaxValue - videoSettings.ContrastRed.MinValue) / 10;
                ticks[index] = TickStyle.None;
                lookupLabels[index] = "CRED";
                index++;
            }

            if (videoSettings.ContrastGreen.Supported)
            {
                // Setup spinners
                minValues[index] = videoSettings.ContrastGreen.MinValue;
                maxValues[index] = videoSettings.ContrastGreen.MaxValue;
                curValues[index] = videoSettings.ContrastGreen.Value;
                labelTexts[index] = KxGuiResources.VideoSetting_Color_CGreen;
                smallChange[index] = 1;
                largeChange[index] = (videoSettings.ContrastGreen.MaxValue - videoSettings.ContrastGreen.MinValue) / 10;
                ticks[index] = TickStyle.None;
                lookupLabels[index] = "CGREEN";
                index++;
            }

            if (videoSettings.ContrastBlue.Supported)
            {
                // Setup spinners
                minValues[index] = videoSettings.ContrastBlue.MinValue;
                maxValues[index] = videoSettings.ContrastBlue.MaxValue;
                curValues[index] = videoSettings.ContrastBlue.Value;
                labelTexts[index] = KxGuiResources.VideoSetting_Color_CBlue;
                smallChange[index] = 1;
                largeChange[index] = (videoSettings.ContrastBlue.MaxValue - videoSettings.ContrastBlue.MinValue) / 10;
                ticks[index] = TickStyle.None;
                lookupLabels[index] = "CBLUE";
                index++;
            }

            if (videoSettings.OffsetX.Supported)
            {
                // Setup spinners
                minValues[index] = videoSettings.OffsetX.MinValue;
                maxValues[index] = videoSettings.OffsetX.MaxValue;
                curValues[index] = videoSettings.OffsetX.Value;
                labelTexts[index] = KxGuiResources.VideoSetting_HOffset;
                smallChange[index] = 1;
                largeChange[index] = (videoSettings.OffsetX.MaxValue - videoSettings.OffsetX.MinValue) / 10;
                ticks[index] = TickStyle.None;
                lookupLabels[index] = "HOFFSET";
                index++;
            }

            if (videoSettings.OffsetY.Supported)
            {
                // Setup spinners
                minValues[index] = videoSettings.OffsetY.MinValue;
                maxValues[index] = videoSettings.OffsetY.MaxValue;
                curValues[index] = videoSettings.OffsetY.Value;
                labelTexts[index] = KxGuiResources.VideoSetting_VOffset;
                smallChange[index] = 1;
                largeChange[index] = (videoSettings.OffsetY.MaxValue - videoSettings.OffsetY.MinValue) / 10;
                ticks[index] = TickStyle.None;
                lookupLabels[index] = "VOFFSET";
                index++;
            }

            GroupBox colorSettings = null;
            // The color group is built if any color or offset row exists, or if automatic color
            // calibration is supported. In the second case it can hold just the checkbox.
            if (numColorSettings > 0 || videoSettings.AutoColorCalibration.Supported)
            {
                colorSettings = new GroupBox();
                colorSettings.AutoSize = true;
                colorSettings.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                colorSettings.Dock = DockStyle.Fill;
                colorSettings.Text = KxGuiResources.VideoSetting_ColorGroupBox;

                var tablePanel = new TableLayoutPanel();
                tablePanel.AutoSize = true;
                tablePanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                tablePanel.Dock = DockStyle.Fill;
                // A one-column, two-row table with the color rows on top and the calibration
                // checkbox below. index is reused as the row counter, so when there are no color
                // rows the checkbox takes row 0.
                tablePanel.ColumnCount = 1;
                tablePanel.RowCount = 2;
                index = 0;
                if (numColorSettings > 0)
                {
                    _colSettings = new SpinnerAndTrackBarPanel(minValues, maxValues, curValues, labelTexts, smallChange, largeChange, ticks, lookupLabels);
                    tablePanel.Controls.Add(_colSettings, 0, index++);

                    {
                        NumericUpDown numericUpDown = _colSettings.Spinner("BRED");
                        if (numericUpDown != null)
                        {
                            numericUpDown.ValueChanged += ValueChanged;
                            numericUpDown.ValueChanged += BrightnessRedValueChanged;
                        }
                    }

                    {
                        NumericUpDown numericUpDown = _colSettings.Spinner("BGREEN");
                        if (numericUpDown != null)
                        {
                            numericUpDown.ValueChanged += ValueChanged;
                            numericUpDown.ValueChanged += BrightnessGreenValueChanged;
                        }
                    }

                    {
                        NumericUpDown numericUpDown = _colSettings.Spinner("BBLUE");
                        if (numericUpDown != null)
                        {
                            numericUpDown.ValueChanged += ValueChanged;
                            numericUpDown.ValueChanged += BrightnessBlueValueChanged;
                        }
                    }

                    {
                        NumericUpDown numericUpDown = _colSettings.Spinner("CRED");
                        if (numericUpDown != null)
                        {
                            numericUpDown.ValueChanged += ValueChanged;
                            numericUpDown.ValueChanged += ContrastRedValueChanged;
                        }
                    }

                    {
                        NumericUpDown numericUpDown = _colSettings.Spinner("CGREEN");
                        if (numericUpDown != null)
                        {
                            numericUpDown.ValueChanged += ValueChanged;
                            numericUpDown.ValueChanged += ContrastGreenValueChanged;
                        }
                    }

                    {
                        NumericUpDown numericUpDown = _colSettings.Spinner("CBLUE");
                        if (numericUpDown != null)
                        {
                            numericUpDown.ValueChanged += ValueChanged;
                            numericUpDown.ValueChanged += ContrastBlueValueChanged;
                        }
                    }

                    {
                        NumericUpDown numericUpDown = _colSettings.Spinner("HOFFSET");
                        if (numericUpDown != null)
                        {
                            numericUpDown.ValueChanged += ValueChanged;
                            numericUpDown.ValueChanged += HOffsetValueChanged;
                        }
                    }

                    {
                        NumericUpDown numericUpDown = _colSettings.Spinner("VOFFSET");
                        if (numericUpDown != null)
                        {
                            numericUpDown.ValueChanged += ValueChanged;
                            numericUpDown.ValueChanged += VOffsetValueChanged;
                        }
                    }
                }

                if (videoSettings.AutoColorCalibration.Supported)
                {
                    _autoColorCalib = new CheckBox();
                    _autoColorCalib.AutoSize = true;
                    _autoColorCalib.Dock = DockStyle.Fill;
                    _autoColorCalib.Text = KxGuiResources.VideoSetting_AutoCalibration;
                    // The initial state is set before the CheckedChanged handlers are attached, so
                    // it neither enables Apply nor starts a commit.
                    _autoColorCalib.Checked = videoSettings.AutoColorCalibration.Enabled;
                    _autoColorCalib.CheckedChanged += ValueChanged;
                    _autoColorCalib.CheckedChanged += AutoCalibValueChanged;
                    // index++ keeps this in the next free row, which is 1 when the color panel was
                    // added and 0 otherwise.
                    tablePanel.Controls.Add(_autoColorCalib, 0, index++);
                }

                colorSettings.Controls.Add(tablePanel);
                colorSettings.Margin = new Padding(12,3,12,3);
            }


            //---- video group box
            GroupBox videoGroupBox = null;
            // The video mode section offers two radio buttons that map onto the AutoAutoAdjust
            // flag: the first sets it to true and the second to false.
            if (videoSettings.AutoAutoAdjust.Supported)
            {
                _bestVideo = new RadioButton();
                _bestVideo.Text = KxGuiResources.VideoSetting_BestVideoMode;
                _bestVideo.AutoSize = true;
                _quickVideo = new RadioButton();
                _quickVideo.Text = KxGuiResources.VideoSetting_QuickVideoMode;
                _quickVideo.AutoSize = true;

                var videoButtonPanel = new TableLayoutPanel();
                videoButtonPanel.SuspendLayout();
                videoButtonPanel.AutoSize = true;
                videoButtonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                videoButtonPanel.Margin = new Padding(0);
                videoButtonPanel.ColumnCount = 1;
                videoButtonPanel.RowCount = 2;
                videoButtonPanel.Dock = DockStyle.Fill;
                videoButtonPanel.Controls.Add(_bestVideo, 0, 0);
                videoButtonPanel.Controls.Add(_quickVideo, 0, 1);
                videoButtonPanel.ResumeLayout();

                videoGroupBox = new GroupBox();
                videoGroupBox.Text = KxGuiResources.VideoSetting_VideoGroupBox;
                videoGroupBox.Controls.Add(videoButtonPanel);
                videoGroupBox.Dock = DockStyle.Fill;
                videoGroupBox.AutoSize = true;
                videoGroupBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                // Both buttons are given their initial state before any handler is attached, so
                // opening the dialog does not count as an edit.
                _bestVideo.Checked = _videoSettings.AutoAutoAdjust.Enabled;
                _quickVideo.Checked = !_videoSettings.AutoAutoAdjust.Enabled;

                // Both radio buttons share one container, so selecting one unchecks the other.
                // Each switch therefore raises CheckedChanged on both buttons.
                _bestVideo.CheckedChanged += ValueChanged;
                _quickVideo.CheckedChanged += ValueChanged;

                _bestVideo.CheckedChanged += BestVideoModeAction;
                _quickVideo.CheckedChanged += QuickVideoModeAction;
                videoGroupBox.Margin = new Padding(12,3,12,3);
            }

            //-- BUTTONS
            var buttonPanel = new FlowLayoutPanel();
            buttonPanel.AutoSize = true;
            buttonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonPanel.Padding = new Padding(9, 3, 9, 9);
            buttonPanel.Margin = new Padding(0);
            buttonPanel.SuspendLayout();

            var btnOK = new Button();
            btnOK.Text = KxGuiResources.OK;
            btnOK.AutoSize = true;
            btnOK.Click += BtnOkClick;

            var btnCancel = new Button();
            btnCancel.AutoSize = true;
            // Cancel has no click handler. As the form's CancelButton, it closes the dialog.
            btnCancel.Text = KxGuiResources.Cancel;

            _btnApply = new Button();
            _btnApply.Click += BtnApplyClick;
            _btnApply.AutoSize = true;
            _btnApply.Text = KxGuiResources.Apply;

            buttonPanel.Controls.Add(btnOK);
            buttonPanel.Controls.Add(btnCancel);
            buttonPanel.Controls.Add(_btnApply);

            // The three buttons are passed together to UIUtils.equalizeControls after all of them
            // exist.
            Control[] controls = new [] { btnOK, btnCancel, _btnApply};
            UIUtils.equalizeControls(controls);
            buttonPanel.ResumeLayout();
            //---

            var superDetailedPanel = new TableLayoutPanel();
            superDetailedPanel.AutoSize = true;
            superDetailedPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            superDetailedPanel.Margin = new Padding(0);
            superDetailedPanel.ColumnCount = 1;
            superDetailedPanel.RowCount = 2;
            superDetailedPanel.SuspendLayout();

            // y advances only for sections that were built, so absent sections leave no empty rows
            // and the buttons always come last.
            int y = 0;
            if (noiseFilterGroupBox != null)
            {
                superDetailedPanel.Controls.Add(noiseFilterGroupBox, 0, y++);
            }

            if (pllSettingsGroupBox != null)
            {
                superDetailedPanel.Controls.Add(pllSettingsGroupBox, 0, y++);
            }

            if (colorSettings != null)
            {
                superDetailedPanel.Controls.Add(colorSettings, 0, y++);
            }

            if (videoGroupBox != null)
            {
                superDetailedPanel.Controls.Add(videoGroupBox, 0, y++);
            }
            superDetailedPanel.Controls.Add(buttonPanel, 0, y);
            buttonPanel.Anchor = AnchorStyles.Right;
            superDetailedPanel.ResumeLayout();

            Controls.Add(superDetailedPanel);

            // Enter triggers OK and Escape triggers Cancel.
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = KxGuiResources.VideoSetting_Title;

            Padding = new Padding(0);
            ShowInTaskbar = false;

            // Layout is resumed before measuring. The client area is then sized to the stacked
            // panel's preferred size, and Load may shrink it later to fit the screen.
            ResumeLayout(false);
            ClientSize = superDetailedPanel.GetPreferredSize(Size.Empty);
            // Screen fitting and the subscription to core updates wait until Load, when Owner and
            // the screen the dialog is on are known.
            Load += VideoSettingsDialogLoad;
        }

        /// <summary>
        /// Stopping the timer first makes each start produce a single tick. The current
        /// _videoSettings, with every edit since the timer started, is sent in one call. An
        /// IOException is logged and dropped, so the edit stays only in _videoSettings; other
        /// exceptions propagate.
        /// </summary>
        private void commitTimer_Tick(object sender, EventArgs e)
        {
            _commitTimer.Stop();

            try
            {
                _rcCore.SetVideoSettings(_videoSettings);
            }
            catch (System.IO.IOException exc)
            {
                Logger.Error("IO Exception trying to set Video Settings.", exc);
            }

        }

        /// <summary>
        /// Starts the timer only when it is not already running, so later edits do not push the
        /// send back. For example, edits at 0, 100 and 200 ms produce one send at about 250 ms
        /// carrying the 200 ms value, and an edit at 300 ms opens a new window.
        /// </summary>
        private void CommitVideoSettings()
        {
            if (!_commitTimer.Enabled)
            {
                _commitTimer.Start();
            }
        }

        #region DYNAMIC CONTENT

        /// <summary>
        /// The value is read from the panel's spinner, not from sender, so the cast and lookup are
        /// the same however the change started, whether from the spinner or from its bar.
        /// </summary>
        private void NoiseValueChanged(object sender, EventArgs e)
        {
            _videoSettings.NoiseFilter.Value = (int) _noiseFilter._spinners["NOISE"].Value;
            CommitVideoSettings();
        }

        /// <summary>
        /// The same pattern as NoiseValueChanged, for the "CLOCK" row of the PLL panel. It is
        /// subscribed only when that row exists.
        /// </summary>
        private void ClockValueChanged(object sender, EventArgs e)
        {
            _videoSettings.Clock.Value = (int) _pllSettings._spinners["CLOCK"].Value;
            CommitVideoSettings();
        }

        /// <summary>
        /// The same pattern, for the "PHASE" row, which sits in row 0 or row 1 depending on whether
        /// Clock is supported.
        /// </summary>
        private void PhaseValueChanged(object sender, EventArgs e)
        {
            _videoSettings.Phase.Value = (int)_pllSettings._spinners["PHASE"].Value;
            CommitVideoSettings();
        }

        /// <summary>
        /// The same pattern for the color panel. The BRED through VOFFSET handlers each write one
        /// field of _videoSettings and then schedule a commit.
        /// </summary>
        private void BrightnessRedValueChanged(object sender, EventArgs e)
        {
            _videoSettings.BrightnessRed.Value = (int)_colSettings._spinners["BRED"].Value;
            CommitVideoSettings();
        }

        private void BrightnessGreenValueChanged(object sender, EventArgs e)
        {
            _videoSettings.BrightnessGreen.Value = (int)_colSettings._spinners["BGREEN"].Value;
            CommitVideoSettings();
        }

        private void BrightnessBlueValueChanged(object sender, EventArgs e)
        {
            _videoSettings.BrightnessBlue.Value = (int)_colSettings._spinners["BBLUE"].Value;
            CommitVideoSettings();
        }

        private void ContrastRedValueChanged(object sender, EventArgs e)
        {
            _videoSettings.ContrastRed.Value = (int)_colSettings._spinners["CRED"].Value;
            CommitVideoSettings();
        }

        private void ContrastGreenValueChanged(object sender, EventArgs e)
        {
            _videoSettings.ContrastGreen.Value = (int)_colSettings._spinners["CGREEN"].Value;
            CommitVideoSettings();
        }

        private void ContrastBlueValueChanged(object sender, EventArgs e)
        {
            _videoSettings.ContrastBlue.Value = (int)_colSettings._spinners["CBLUE"].Value;
            CommitVideoSettings();
        }

        /// <summary>
        /// The "HOFFSET" row is stored in OffsetX, and "VOFFSET" below is stored in OffsetY.
        /// </summary>
        private void HOffsetValueChanged(object sender, EventArgs e)
        {
            _videoSettings.OffsetX.Value = (int)_colSettings._spinners["HOFFSET"].Value;
            CommitVideoSettings();
        }

        private void VOffsetValueChanged(object sender, EventArgs e)
        {
            _videoSettings.OffsetY.Value = (int)_colSettings._spinners["VOFFSET"].Value;
            CommitVideoSettings();
        }

        /// <summary>
        /// The checkbox state is copied as is, then a commit is scheduled the same way as for the
        /// numeric rows.
        /// </summary>
        private void AutoCalibValueChanged(object sender, EventArgs e)
        {
            _videoSettings.AutoColorCalibration.Enabled = _autoColorCalib.Checked;
            CommitVideoSettings();
        }

        /// <summary>
        /// This runs on every CheckedChanged of the best-mode button, both when it is checked and
        /// when it is unchecked, and sets the flag to true each time.
        /// </summary>
        private void BestVideoModeAction(object sender, EventArgs e)
        {
            _videoSettings.AutoAutoAdjust.Enabled = true;
            CommitVideoSettings();
        }

        /// <summary>
        /// This runs on every CheckedChanged of the quick-mode button and sets the flag to false
        /// each time.
        /// </summary>
        private void QuickVideoModeAction(object sender, EventArgs e)
        {
            _videoSettings.AutoAutoAdjust.Enabled = false;
            CommitVideoSettings();
        }
        #endregion

        /// <summary>
        /// Owner must be set, meaning the dialog is shown with an owner; otherwise reading
        /// Owner.TopMost throws. A topmost owner allows the full screen bounds, while any other
        /// owner limits the dialog to the working area, which excludes the taskbar.
        /// </summary>
        private void VideoSettingsDialogLoad(object sender, EventArgs e)
        {
            Size boundarySize = Owner.TopMost ? Screen.FromControl(this).Bounds.Size : Screen.FromControl(this).WorkingArea.Size;

            int width = Size.Width;
            int height = Size.Height;
            // When the width is clipped, a horizontal scroll bar will appear, so its height is
            // added. For example, on a 1024 by 768 working area, a 1100 by 600 dialog becomes 1024
            // by about 617.
            if(width > boundarySize.Width)
            {
                width = boundarySize.Width;
                height += SystemInformation.HorizontalScrollBarHeight;
            }
            // When the height is clipped, a vertical scroll bar will appear, so its width is
            // added. The width is then clipped again, because the addition can push it past the
            // boundary.
            if(height > boundarySize.Height)
            {
                height = boundarySize.Height;
                width += SystemInformation.VerticalScrollBarWidth;
                if(width > boundarySize.Width)
                {
                    width = boundarySize.Width;
                }
            }
            Width = width;
            Height = height;

            //register events handlers with the core
            _rcCore.VideoSettingsUpdated += RcCoreVideoSettingsUpdated;
            // Apply starts disabled, so OK closes the dialog without saving unless the user edits
            // something first.
            _btnApply.Enabled = false;

            // Scrolling is turned on only after sizing, so the scroll bars budgeted above can show
            // up when the content does not fit.
            AutoScroll = true;
        }

        /// <summary>
        /// Handles a settings push from the core. The IsDisposed guard skips pushes that arrive
        /// after the form was disposed. Rows are fixed at construction, so a setting that was
        /// unsupported then cannot appear now. Existing rows are refreshed, or disabled if no
        /// longer supported.
        /// </summary>
        private void RcCoreVideoSettingsUpdated(object sender, VideoSettings videoSettings)
        {
            if (!IsDisposed)
            {
                
                // The new object replaces the old one, so later edits and commits work on the
                // core's latest settings rather than the dialog's earlier copy.
                _videoSettings = videoSettings;

                //update noise filter panel, if present
                if (_noiseFilter != null)
                {
                    // The panel always has the NOISE row, so the lookups use the indexer directly.
                    // The handler passed in is the one UpdateSpinnerAndTracker detaches while it
                    // sets the value.
                    NumericUpDown numericUpDown_noise = _noiseFilter._spinners["NOISE"];
                    UpdateSpinnerAndTracker(numericUpDown_noise, _noiseFilter._trackers["NOISE"], _noiseFilter._minLabels["NOISE"], _noiseFilter._maxLabels["NOISE"],
                                            _videoSettings.NoiseFilter.Supported, _videoSettings.NoiseFilter.MaxValue, _videoSettings.NoiseFilter.MinValue,
                                            _videoSettings.NoiseFilter.Value, NoiseValueChanged);
                }

                //update pll settings panel, if present
                if (_pllSettings != null)
                {
                    // Spinner returns null for rows that were never built, and only the rows
                    // present are refreshed.
                    NumericUpDown numericUpDown_clock = _pllSettings.Spinner("CLOCK");
                    NumericUpDown numericUpDown_phase = _pllSettings.Spinner("PHASE");
                    if (numericUpDown_clock != null)
                    {
                        UpdateSpinnerAndTracker(numericUpDown_clock, _pllSettings._trackers["CLOCK"], _pllSettings._minLabels["CLOCK"], _pllSettings._maxLabels["CLOCK"],
                                                _videoSettings.Clock.Supported, _videoSettings.Clock.MaxValue, _videoSettings.Clock.MinValue,
                                                _videoSettings.Clock.Value, ClockValueChanged);
                    }

                    if (numericUpDown_phase != null)
                    {
                        UpdateSpinnerAndTracker(numericUpDown_phase, _pllSettings._trackers["PHASE"], _pllSettings._minLabels["PHASE"], _pllSettings._maxLabels["PHASE"],
                                                _videoSettings.Phase.Supported, _videoSettings.Phase.MaxValue, _videoSettings.Phase.MinValue,
                                                _videoSettings.Phase.Value, PhaseValueChanged);
                    }
                }

                //update color settings panel, if present
                if (_colSettings != null)
                {
                    // The eight color and offset rows are looked up once. Each one is refreshed
                    // only if it exists in the panel.
                    NumericUpDown brightnessRed = _colSettings.Spinner("BRED");
                    NumericUpDown brightnessGreen = _colSettings.Spinner("BGREEN");
                    NumericUpDown brightnessBlue = _colSettings.Spinner("BBLUE");
                    NumericUpDown contrastRed = _colSettings.Spinner("CRED");
                    NumericUpDown contrastGreen = _colSettings.Spinner("CGREEN");
                    NumericUpDown contrastBlue = _colSettings.Spinner("CBLUE");
                    NumericUpDown hOffset = _colSettings.Spinner("HOFFSET");
                    NumericUpDown vOffset = _colSettings.Spinner("VOFFSET");

                    if (brightnessRed != null)
                    {
                        UpdateSpinnerAndTracker(brightnessRed, _colSettings._trackers["BRED"], _colSettings._minLabels["BRED"], _colSettings._maxLabels["BRED"],
                                                _videoSettings.BrightnessRed.Supported, _videoSettings.BrightnessRed.MaxValue, _videoSettings.BrightnessRed.MinValue,
                                                _videoSettings.BrightnessRed.Value, BrightnessRedValueChanged);
                    }

                    if (brightnessGreen != null)
                    {
                        UpdateSpinnerAndTracker(brightnessGreen, _colSettings._trackers["BGREEN"], _colSettings._minLabels["BGREEN"], _colSettings._maxLabels["BGREEN"],
                                                _videoSettings.BrightnessGreen.Supported, _videoSettings.BrightnessGreen.MaxValue, _videoSettings.BrightnessGreen.MinValue,
                                                _videoSettings.BrightnessGreen.Value, BrightnessGreenValueChanged);
                    }

                    if (brightnessBlue != null)
                    {
                        UpdateSpinnerAndTracker(brightnessBlue, _colSettings._trackers["BBLUE"], _colSettings._minLabels["BBLUE"], _colSettings._maxLabels["BBLUE"],
                                                _videoSettings.BrightnessBlue.Supported, _videoSettings.BrightnessBlue.MaxValue, _videoSettings.BrightnessBlue.MinValue,
                                                _videoSettings.BrightnessBlue.Value, BrightnessBlueValueChanged);
                    }

                    if (contrastRed != null)
                    {
                        UpdateSpinnerAndTracker(contrastRed, _colSettings._trackers["CRED"], _colSettings._minLabels["CRED"], _colSettings._maxLabels["CRED"],
                                                _videoSettings.ContrastRed.Supported, _videoSettings.ContrastRed.MaxValue, _videoSettings.ContrastRed.MinValue,
                                                _videoSettings.ContrastRed.Value, ContrastRedValueChanged);
                    }

                    if (contrastGreen != null)
                    {
                        UpdateSpinnerAndTracker(contrastGreen, _colSettings._trackers["CGREEN"], _colSettings._minLabels["CGREEN"], _colSettings._maxLabels["CGREEN"],
                                                _videoSettings.ContrastGreen.Supported, _videoSettings.ContrastGreen.MaxValue, _videoSettings.ContrastGreen.MinValue,
                                                _videoSettings.ContrastGreen.Value, ContrastGreenValueChanged);
                    }

                    if (contrastBlue != null)
                    {
                        UpdateSpinnerAndTracker(contrastBlue, _colSettings._trackers["CBLUE"], _colSettings._minLabels["CBLUE"], _colSettings._maxLabels["CBLUE"],
                                                _videoSettings.ContrastBlue.Supported, _videoSettings.ContrastBlue.MaxValue, _videoSettings.ContrastBlue.MinValue,
                                                _videoSettings.ContrastBlue.Value, ContrastBlueValueChanged);
                    }

                    if (hOffset != null)
                    {
                        UpdateSpinnerAndTracker(hOffset, _colSettings._trackers["HOFFSET"], _colSettings._minLabels["HOFFSET"], _colSettings._maxLabels["HOFFSET"],
                                                _videoSettings.OffsetX.Supported, _videoSettings.OffsetX.MaxValue, _videoSettings.OffsetX.MinValue,
                                                _videoSettings.OffsetX.Value, HOffsetValueChanged);
                    }

                    if (vOffset != null)
                    {
                        UpdateSpinnerAndTracker(vOffset, _colSettings._trackers["VOFFSET"], _colSettings._minLabels["VOFFSET"], _colSettings._maxLabels["VOFFSET"],
                                                _videoSettings.OffsetY.Supported, _videoSettings.OffsetY.MaxValue, _videoSettings.OffsetY.MinValue,
                                                _videoSettings.OffsetY.Value, VOffsetValueChanged);
                    }

                    // The calibration checkbox is handled inside the color block because it lives
                    // in the same group box. Both of its handlers are detached while Checked is
                    // set from the core, so the refresh neither enables Apply nor schedules a
                    // commit.
                    if(_autoColorCalib != null)
                    {
                        if(_videoSettings.AutoColorCalibration.Supported )
                        {
                            _autoColorCalib.Enabled = true;
                            _autoColorCalib.CheckedChanged -= AutoCalibValueChanged;
                            _autoColorCalib.CheckedChanged -= ValueChanged;
                            // The checkbox's own handlers are detached, so setting Checked here
                            // only reflects the core's state.
                            _autoColorCalib.Checked = _videoSettings.AutoColorCalibration.Enabled;
                            _autoColorCalib.CheckedChanged += ValueChanged;
                            _autoColorCalib.CheckedChanged += AutoCalibValueChanged;
                        }
                        else
                        {
                            // When calibration is no longer supported, the checkbox is disabled
                            // and keeps its last state.
                            _autoColorCalib.Enabled = false;
                        }
                    }
                }

                //Now update state for the video mode buttons ("Best Video Mode", "Quick Video Mode")
                if (_bestVideo != null)
                {
                    // Both radio buttons are set from the core with all four handlers detached.
                    // Otherwise the refresh would run the mode actions and schedule a commit that
                    // sends the value straight back.
                    if (_videoSettings.AutoAutoAdjust.Supported)
                    {
                        _bestVideo.Enabled = true;
                        _quickVideo.Enabled = true;

                        _bestVideo.CheckedChanged -= ValueChanged;
                        _quickVideo.CheckedChanged -= ValueChanged;

                        _bestVideo.CheckedChanged -= BestVideoModeAction;
                        _quickVideo.CheckedChanged -= QuickVideoModeAction;

                        _bestVideo.Checked = _videoSettings.AutoAutoAdjust.Enabled;
                        _quickVideo.Checked = !_videoSettings.AutoAutoAdjust.Enabled;

                        _bestVideo.CheckedChanged += ValueChanged;
                        _quickVideo.CheckedChanged += ValueChanged;

                        _bestVideo.CheckedChanged += BestVideoModeAction;
                        _quickVideo.CheckedChanged += QuickVideoModeAction;
                    }
                    else
                    {
                        // When the mode is no longer supported, both buttons are disabled and keep
                        // their last state.
                        _bestVideo.Enabled = false;
                        _quickVideo.Enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Brings one row in line with the core. With ValueChanged and the row's own handler
        /// detached, a new value neither enables Apply nor schedules a commit. The panel's
        /// SpinnerValueChanged stays attached, so the bar follows the spinner.
        /// </summary>
        private void UpdateSpinnerAndTracker(NumericUpDown upDown, TrackBar tBar, Label minL, Label maxL,
            bool supported, int max, int min, int val, EventHandler deleg)
        {
            if (supported)
            {
                upDown.Enabled = true;
                upDown.ValueChanged -= ValueChanged;
                upDown.ValueChanged -= deleg;
                // The new range is set on both controls before the value. The value must fit the
                // new range, and the bar must already accept it when the panel's sync handler
                // copies it over.
                upDown.Maximum = max;
                upDown.Minimum = min;
                tBar.Enabled = true;
                tBar.Maximum = max;
                tBar.Minimum = min;
                // If val equals the current value, no ValueChanged is raised. The bar's Minimum
                // and Maximum setters have already clamped its own value to the new range.
                upDown.Value = val;
                upDown.ValueChanged += ValueChanged;
                upDown.ValueChanged += deleg;
                // The range labels are rewritten to show the new limits.
                minL.Text = min + "";
                maxL.Text = max + "";
                minL.Enabled = true;
                maxL.Enabled = true;
            }
            else
            {
                // An unsupported row is only disabled. Its range and value stay as they were and
                // can come back into use if a later update reports support again.
                upDown.Enabled = false;
                tBar.Enabled = false;
                minL.Enabled = false;
                maxL.Enabled = false;
            }
        }

        /// <summary>
        /// Subscribed first on every editable control, so any user edit marks the dialog as having
        /// unsaved changes.
        /// </summary>
        private void ValueChanged(object sender, EventArgs e)
        {
            _btnApply.Enabled = true;
        }

        /// <summary>
        /// Apply is disabled first. A send still waiting on the timer is then run synchronously
        /// through the tick handler, so the core has the latest values before it is asked to save.
        /// </summary>
        private void BtnApplyClick(object sender, EventArgs e)
        {
            _btnApply.Enabled = false;
            if (_commitTimer.Enabled)
            {
                commitTimer_Tick(_commitTimer, EventArgs.Empty);
            }
            try
            {
                // Saving is followed by CancelVideoSettings on the core. If SaveVideoSettings
                // throws an IOException, CancelVideoSettings is skipped and the error is only
                // logged.
                _rcCore.SaveVideoSettings();
                _rcCore.CancelVideoSettings();
            }
            catch (System.IO.IOException exc)
            {
                Logger.Error("IO Exception trying to save Video Settings", exc);
            }

        }


        /// <summary>
        /// OK applies only when Apply is still enabled, meaning there were edits after the last
        /// Apply or since the dialog loaded. It then closes the dialog in either case.
        /// </summary>
        private void BtnOkClick(object sender, EventArgs e)
        {
            if (_btnApply.Enabled)
            {
                BtnApplyClick(sender, e);
            }
            Close();
        }


        /// <summary>
        /// Disposing the timer means a commit still waiting on it is not sent. Unsubscribing here
        /// matches the subscription made in the Load handler.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _commitTimer.Dispose();
                _rcCore.VideoSettingsUpdated -= RcCoreVideoSettingsUpdated;
            }
            base.Dispose(disposing);
        }
    }
}
