/*
 * Builds a settings dialog where the user picks a usage type, an encoding preset (compression plus
 * color depth), a color subsampling and a noise filter value for the remote console connection,
 * while live resolution, frame rate and traffic labels follow events from the core. The
 * constructor lays out the controls, reads the core's current settings into them, fills the status
 * labels and only then attaches listeners. Three encoding panels (video presets, text presets and
 * a hidden pair of sliders) share one parent, and just one is visible at a time; every
 * GetSelected* method reads whichever one is shown. Apply pushes the selection to the core, stores
 * the auto-subsampling flag on the parent frame and saves it in the device preferences. Dispose
 * stops the core's video settings updates and unhooks every core handler this dialog attached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Text;
using log4net;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.KxGui.Widgets;
using System.ComponentModel;

namespace Com.Jalsarix.KxGui.Dialogs
{
    /// <summary>
    /// Calls go through the core and the device preferences manager passed to the base constructor,
    /// and the class implements IHelpWindowOwner so the help window can be placed relative to it.
    /// </summary>
    class ConnectionPropertiesDialogICT4K : ConnectionPropertiesDialog, IHelpWindowOwner
    {
        /// <summary>
        /// Read only once, to show whether encryption is on.
        /// </summary>
        private readonly DeviceConnectionParams _connectionParams;
        /// <summary>
        /// Keeps the auto-subsampling flag between dialog instances: read in
        /// UpdateInitialEncodingSettings and written on Apply.
        /// </summary>
        private readonly RemoteConsoleFrame _parent;

        /// <summary>
        /// Starts disabled, is enabled by user edits and is disabled again at the start of
        /// btnApply_Click.
        /// </summary>
        private readonly Button _btnApply;

        /// <summary>
        /// Holds only the video and text strings, so a lookup of its selected item in
        /// ConnTypesByString yields VIDEO or TEXT.
        /// </summary>
        private readonly ComboBox _typeCombo;
        /// <summary>
        /// The video and text panels and the slider panel below are siblings, and
        /// SetEncodingPanelChild keeps one of them visible.
        /// </summary>
        private readonly Panel _videoButtonPanel;
        private readonly Panel _textButtonPanel;
        private readonly Panel _allModesSliderPanel;

        /// <summary>
        /// Its positions are keys into _connSpeedStrings.
        /// </summary>
        private TrackBar _connSpeedSlider;
        private Label _connSpeedLabel;

        private TrackBar _noiseFilterSlider;
        private Label _noiseFilterLabel;

        /// <summary>
        /// When checked, the subsampling comes from the selected preset and the manual subsampling
        /// buttons are disabled.
        /// </summary>
        private readonly CheckBox _autoSubsamplingCheckBox;

        private readonly Label _resolutionLabel;
        private readonly Label _performanceLabel;

        /// <summary>
        /// Filled by CreateEncodingButtonPanel with only the presets the core supports; each key is
        /// a toggle button shown as a push button.
        /// </summary>
        private Dictionary<CheckBox, CompressionInfo> _combinationByButtonVideo;
        private Dictionary<CheckBox, CompressionInfo> _combinationByButtonText;

        /// <summary>
        /// Video presets from left to right: 24-bit JPEG from JPEG_90 down to JPEG_18, with SUB_422
        /// for the first four and SUB_420 after that. The trailing integer climbs from 0 to 4 along
        /// the list. List order is column order, and all entries share one category, so a single
        /// label spans them.
        /// </summary>
        private static readonly List<CompressionInfo> VideoCombinations = new List<CompressionInfo>()
        {
            new CompressionInfo(KxGuiResources.Compression_Category_FullColors_Video, KxGuiResources.Compression_Preset_JPEG90_Short, RcCoreConstants.Compression.JPEG_90, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.SUB_422, 0),
            new CompressionInfo(KxGuiResources.Compression_Category_FullColors_Video, KxGuiResources.Compression_Preset_JPEG85_Short, RcCoreConstants.Compression.JPEG_85, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.SUB_422, 1),
            new CompressionInfo(KxGuiResources.Compression_Category_FullColors_Video, KxGuiResources.Compression_Preset_JPEG75_Short, RcCoreConstants.Compression.JPEG_75, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.SUB_422, 1),
            new CompressionInfo(KxGuiResources.Compression_Category_FullColors_Video, KxGuiResources.Compression_Preset_JPEG65_Short, RcCoreConstants.Compression.JPEG_65, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.SUB_422, 2),
            new CompressionInfo(KxGuiResources.Compression_Category_FullColors_Video, KxGuiResources.Compression_Preset_JPEG50_Short, RcCoreConstants.Compression.JPEG_50, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.SUB_420, 2),
            new CompressionInfo(KxGuiResources.Compression_Category_FullColors_Video, KxGuiResources.Compression_Preset_JPEG36_Short, RcCoreConstants.Compression.JPEG_36, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.SUB_420, 3),
            new CompressionInfo(KxGuiResources.Compression_Category_FullColors_Video, KxGuiResources.Compression_Preset_JPEG25_Short, RcCoreConstants.Compression.JPEG_25, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.SUB_420, 3),
            new CompressionInfo(KxGuiResources.Compression_Category_FullColors_Video, KxGuiResources.Compression_Preset_JPEG18_Short, RcCoreConstants.Compression.JPEG_18, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.SUB_420, 4),
        };
        /// <summary>
        /// Text presets: four 24-bit JPEG entries with SUB_444_IfAvail, then three
        /// low-bandwidth-mode depths and one grey depth. Entries of the same category must be
        /// adjacent, because CreateEncodingButtonPanel spans a category label only over a run of
        /// neighbouring columns.
        /// </summary>
        private static readonly List<CompressionInfo> TextCombinations = new List<CompressionInfo>()
        {
            new CompressionInfo(KxGuiResources.Compression_Category_FullColors_Text, KxGuiResources.Compression_Preset_JPEG90_Short, RcCoreConstants.Compression.JPEG_90, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.SUB_444_IfAvail, 0),
            new CompressionInfo(KxGuiResources.Compression_Category_FullColors_Text, KxGuiResources.Compression_Preset_JPEG85_Short, RcCoreConstants.Compression.JPEG_85, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.SUB_444_IfAvail, 1),
            new CompressionInfo(KxGuiResources.Compression_Category_FullColors_Text, KxGuiResources.Compression_Preset_JPEG75_Short, RcCoreConstants.Compression.JPEG_75, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.SUB_444_IfAvail, 1),
            new CompressionInfo(KxGuiResources.Compression_Category_FullColors_Text, KxGuiResources.Compression_Preset_JPEG65_Short, RcCoreConstants.Compression.JPEG_65, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.SUB_444_IfAvail, 2),
            new CompressionInfo(KxGuiResources.Compression_Category_ReducedColors, KxGuiResources.Compression_Preset_LBE655_Short, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.SUB_YCBCR_655, RcCoreConstants.ColorSubsampling.SUB_444_IfAvail, 2),
            new CompressionInfo(KxGuiResources.Compression_Category_ReducedColors, KxGuiResources.Compression_Preset_LBE544_Short, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.SUB_YCBCR_544, RcCoreConstants.ColorSubsampling.SUB_422, 3),
            new CompressionInfo(KxGuiResources.Compression_Category_ReducedColors, KxGuiResources.Compression_Preset_LBE433_Short, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.SUB_YCBCR_433, RcCoreConstants.ColorSubsampling.SUB_422, 3),
            new CompressionInfo(KxGuiResources.Compression_Category_Gray, KxGuiResources.Compression_Preset_LBEG3_Short, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.GREY_3_BIT, RcCoreConstants.ColorSubsampling.SUB_420, 4),
        };

        /// <summary>
        /// ConnTypesByString and ConnTypesByType must stay exact inverses; the combo stores strings
        /// and the core works with the enum.
        /// </summary>
        private static readonly Dictionary<String, RcCoreConstants.PreferredConnectionType> ConnTypesByString = new Dictionary<string, RcCoreConstants.PreferredConnectionType>()
        {
            { KxGuiResources.ConnPropsDlg_PreferVideo_KX4, RcCoreConstants.PreferredConnectionType.VIDEO},
            { KxGuiResources.ConnPropsDlg_PreferText_KX4, RcCoreConstants.PreferredConnectionType.TEXT},
            { KxGuiResources.ConnPropsDlg_AllModes_KX4, RcCoreConstants.PreferredConnectionType.UNSPECIFIED},
        };
        private static readonly Dictionary<RcCoreConstants.PreferredConnectionType, String> ConnTypesByType = new Dictionary<RcCoreConstants.PreferredConnectionType, string>()
        {
            { RcCoreConstants.PreferredConnectionType.VIDEO, KxGuiResources.ConnPropsDlg_PreferVideo_KX4},
            { RcCoreConstants.PreferredConnectionType.TEXT, KxGuiResources.ConnPropsDlg_PreferText_KX4},
            { RcCoreConstants.PreferredConnectionType.UNSPECIFIED, KxGuiResources.ConnPropsDlg_AllModes_KX4},
        };
        /// <summary>
        /// Captions for the subsampling buttons; a supported subsampling missing here makes the
        /// lookup in CreateSubsamplingButtonPanel throw.
        /// </summary>
        private static readonly Dictionary<RcCoreConstants.ColorSubsampling, String> SubsamplingsByType = new Dictionary<RcCoreConstants.ColorSubsampling, string>()
        {
            { RcCoreConstants.ColorSubsampling.SUB_420, KxGuiResources.ColSub_SUB_420},
            { RcCoreConstants.ColorSubsampling.SUB_422, KxGuiResources.ColSub_SUB_422},
            { RcCoreConstants.ColorSubsampling.SUB_444_IfAvail, KxGuiResources.ColSub_SUB_444_IfAvail},
        };
        private Dictionary<CheckBox, RcCoreConstants.ColorSubsampling> _subsamplingsByButton;

        /// <summary>
        /// Keys run from 0 to the slider maximum without gaps, which SelectEncodingOnSlider relies
        /// on when it loops from 0 to Count - 1.
        /// </summary>
        private Dictionary<int, CompressionInfo> _connSpeedStrings;

        /// <summary>
        /// The last known status values; each core event updates one of them and redraws a label
        /// that also needs its partner value.
        /// </summary>
        private Size _resolution;
        private int _refreshRate;
        private int _bps;
        private int _fps;

        public ConnectionPropertiesDialogICT4K(RcCore.RcCore core, DevicePreferencesManager devicePreferencesManager, DeviceConnectionParams deviceConnectionParams, RemoteConsoleFrame parent) : base (core, devicePreferencesManager)
        {
            _connectionParams = deviceConnectionParams;
            _parent = parent;

            // Multiplies the fixed pixel widths below (combo 180, table columns 35/310/35) so they
            // follow the display scaling.
            double scalingFactor = this.GetScalingFactor();

            this.StartPosition = FormStartPosition.CenterParent;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Layout stays suspended while the control tree is built and resumes at the end of the
            // constructor.
            this.SuspendLayout();


            #region Video Mode Panel
            GroupBox videoGroup = new GroupBox();
            videoGroup.AutoSize = true;
            videoGroup.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            videoGroup.Dock = DockStyle.Fill;
            videoGroup.Text = KxGuiResources.ConnPropsDlg_Title_VideoEncoding;

            TableLayoutPanel videoPanel = new TableLayoutPanel();
            videoPanel.AutoSize = true;
            videoPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            videoPanel.Margin = new Padding(0);
            videoPanel.Dock = DockStyle.Fill;
            videoPanel.ColumnCount = 1;
            videoPanel.RowCount = 2;
            videoPanel.SuspendLayout();

            {
                FlowLayoutPanel typePanel = new FlowLayoutPanel();
                typePanel.AutoSize = true;
                typePanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                typePanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
                typePanel.SuspendLayout();
                typePanel.Controls.Add(new Label() { Text = KxGuiResources.ConnPropsDlg_Usage, AutoSize = true, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });

                _typeCombo = new ComboBox();
                _typeCombo.AutoSize = true;
                _typeCombo.Dock = DockStyle.Fill;
                _typeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
                _typeCombo.Items.Add(KxGuiResources.ConnPropsDlg_PreferVideo_KX4);
                _typeCombo.Items.Add(KxGuiResources.ConnPropsDlg_PreferText_KX4);
                _typeCombo.Width = (int)(180 * scalingFactor);
                typePanel.Controls.Add(_typeCombo);

                // Centres the type row on each dialog resize; for example, a parent 300 wide and a
                // panel 200 wide give Left = 50.
                this.SizeChanged += delegate
                {
                    typePanel.Left = (typePanel.Parent.Width - typePanel.Width) / 2;
                };

                typePanel.ResumeLayout();
                videoPanel.Controls.Add(typePanel);

                // Created before CreateEncodingButtonPanel, which clears the dictionary and adds
                // one entry per button.
                _combinationByButtonVideo = new Dictionary<CheckBox, CompressionInfo>();
                _videoButtonPanel = CreateEncodingButtonPanel(VideoCombinations, _combinationByButtonVideo);
                _videoButtonPanel.AutoSize = true;
                _videoButtonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                _videoButtonPanel.Dock = DockStyle.Fill;
                videoPanel.Controls.Add(_videoButtonPanel);

                _combinationByButtonText = new Dictionary<CheckBox, CompressionInfo>();
                _textButtonPanel = CreateEncodingButtonPanel(TextCombinations, _combinationByButtonText);
                _textButtonPanel.AutoSize = true;
                _textButtonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                _textButtonPanel.Dock = DockStyle.Fill;
                // Hidden at first; ConnectionTypeChanged in UpdateInitialEncodingSettings decides
                // which preset panel is shown.
                _textButtonPanel.Visible = false;
                videoPanel.Controls.Add(_textButtonPanel);

                // Also creates both sliders and subscribes to core video settings, so it must run
                // before AddGuiListeners uses _connSpeedSlider and _noiseFilterSlider.
                _allModesSliderPanel = CreateEncodingAllModesPanel();
                _allModesSliderPanel.AutoSize = true;
                _allModesSliderPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                _allModesSliderPanel.Dock = DockStyle.Fill;
                // Only the Ctrl+Alt+PageUp handler on the type combo makes this panel visible.
                _allModesSliderPanel.Visible = false;
                videoPanel.Controls.Add(_allModesSliderPanel);
            }

            videoPanel.ResumeLayout();
            videoGroup.Controls.Add(videoPanel);
            #endregion


            #region Color Subsampling Panel
            GroupBox colorSubsamplingGroup = new GroupBox();
            colorSubsamplingGroup.AutoSize = true;
            colorSubsamplingGroup.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            colorSubsamplingGroup.Dock = DockStyle.Fill;
            colorSubsamplingGroup.Text = KxGuiResources.ConnPropsDlg_Title_ColorSubsampling;

            TableLayoutPanel colorSubsamplingPanel = new TableLayoutPanel();
            colorSubsamplingPanel.AutoSize = true;
            colorSubsamplingPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            colorSubsamplingPanel.Margin = new Padding(0);
            colorSubsamplingPanel.Dock = DockStyle.Fill;
            colorSubsamplingPanel.ColumnCount = 1;
            colorSubsamplingPanel.RowCount = 2;
            colorSubsamplingPanel.SuspendLayout();

            _autoSubsamplingCheckBox = new CheckBox();
            _autoSubsamplingCheckBox.Text = KxGuiResources.ConnPropsDlg_ColorSub_Automatic;
            _autoSubsamplingCheckBox.AutoSize = true;
            _autoSubsamplingCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
            this.SizeChanged += delegate
            {
                _autoSubsamplingCheckBox.Left = (_autoSubsamplingCheckBox.Parent.Width - _autoSubsamplingCheckBox.Width) / 2;
            };
            colorSubsamplingPanel.Controls.Add(_autoSubsamplingCheckBox);

            // Also fills _subsamplingsByButton, which UpdateInitialEncodingSettings and
            // AddGuiListeners read later in the constructor.
            Panel subsampleButtons = CreateSubsamplingButtonPanel();
            subsampleButtons.AutoSize = true;
            subsampleButtons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            subsampleButtons.Dock = DockStyle.Fill;
            colorSubsamplingPanel.Controls.Add(subsampleButtons);

            colorSubsamplingPanel.ResumeLayout();
            colorSubsamplingGroup.Controls.Add(colorSubsamplingPanel);
            #endregion


            #region Video Mode and Color Subsampling
            // A 3x2 grid: the rotated labels sit in columns 0 and 2 and span both rows, and the
            // encoding and subsampling groups stack in column 1.
            TableLayoutPanel videoTable = new TableLayoutPanel();
            videoTable.SuspendLayout();
            videoTable.AutoSize = true;
            videoTable.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            videoTable.Dock = DockStyle.Fill;
            videoTable.ColumnCount = 3;
            videoTable.RowCount = 2;
            videoTable.Margin = new Padding(0);

            Control bestQualityLbl = CreateRotatedLabelPanel(KxGuiResources.ConnPropsDlg_New_BestQuality, VerticalLabel.DrawMode.BottomUp);
            Control leastBandwidthLbl = CreateRotatedLabelPanel(KxGuiResources.ConnPropsDlg_New_LeastBandwidth, VerticalLabel.DrawMode.TopBottom);
            videoTable.Controls.Add(bestQualityLbl, 0, 0);
            videoTable.Controls.Add(leastBandwidthLbl, 2, 0);
            videoTable.SetRowSpan(bestQualityLbl, 2);
            videoTable.SetRowSpan(leastBandwidthLbl, 2);


            videoTable.Controls.Add(videoGroup, 1, 0);
            videoTable.Controls.Add(colorSubsamplingGroup, 1, 1);

            // Widths scale with the display; for example, a factor of 1.5 gives 52, 465 and 52
            // pixels.
            videoTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int)(35 * scalingFactor)));
            videoTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int)(310 * scalingFactor)));
            videoTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int)(35 * scalingFactor)));
            videoTable.ResumeLayout();
            #endregion


            #region Current Status
            GroupBox currentStatusGroup = new GroupBox();
            currentStatusGroup.AutoSize = true;
            currentStatusGroup.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            currentStatusGroup.Dock = DockStyle.Fill;
            currentStatusGroup.Text = KxGuiResources.ConnPropsDlg_Title_CurrentStatus;

            // Controls added without a cell fill the two columns row by row, giving label/value
            // pairs for source, performance and encryption.
            TableLayoutPanel currentStatusTable = new TableLayoutPanel();
            currentStatusTable.AutoSize = true;
            currentStatusTable.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            currentStatusTable.Padding = new Padding(5, 5, 5, 0);
            currentStatusTable.Dock = DockStyle.Fill;
            currentStatusTable.ColumnCount = 2;
            currentStatusTable.RowCount = 3;
            currentStatusTable.SuspendLayout();
            {
                Padding statusLblBorder = new Padding(0, 2, 0, 2);

                currentStatusTable.Controls.Add(new Label() { Text = KxGuiResources.ConnPropsDlg_Source, AutoSize = true, Dock = DockStyle.Fill, Margin = statusLblBorder });
                currentStatusTable.Controls.Add(_resolutionLabel = new Label() { AutoSize = true, Dock = DockStyle.Fill, Margin = statusLblBorder });

                currentStatusTable.Controls.Add(new Label() { Text = KxGuiResources.ConnPropsDlg_Performance, AutoSize = true, Dock = DockStyle.Fill, Margin = statusLblBorder });
                currentStatusTable.Controls.Add(_performanceLabel = new Label() { AutoSize = true, Dock = DockStyle.Fill, Margin = statusLblBorder });

                TableLayoutPanel encInfoPanel = new TableLayoutPanel();
                encInfoPanel.AutoSize = true;
                encInfoPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                encInfoPanel.Dock = DockStyle.Fill;
                encInfoPanel.Margin = new Padding(0);
                encInfoPanel.ColumnCount = 2;
                encInfoPanel.SuspendLayout();

                encInfoPanel.Controls.Add(new Label() { Text = KxGuiResources.ConnPropsDlg_Encryption, AutoSize = true, Dock = DockStyle.Fill, Margin = statusLblBorder });
                // The info icon and its tooltip are created, but the icon is set hidden just
                // below.
                PictureBox helpPic = new PictureBox() { Image = KxGuiResources.img_Common_info, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(10, 0, 10, 0), Size = new Size(16, 16) };
                encInfoPanel.Controls.Add(helpPic);
                ToolTip helpToolTip = new ToolTip();
                helpToolTip.SetToolTip(helpPic, KxGuiResources.ConnPropsDlg_Encryption_HelpText);
                helpPic.Visible = false;
                currentStatusTable.Controls.Add(encInfoPanel);

                // Reads On when either the direct connection or the proxy uses SSL; the text is
                // fixed for the dialog's lifetime.
                currentStatusTable.Controls.Add(new Label()
                {
                    Text = ((_connectionParams.Ssl || _connectionParams.ProxyUseSsl) ? KxGuiResources.ConnPropsDlg_Encryption_On : KxGuiResources.ConnPropsDlg_Encryption_Off),
                    AutoSize = true,
                    Dock = DockStyle.Fill,
                    Margin = statusLblBorder
                });

                currentStatusTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
                currentStatusTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
                encInfoPanel.ResumeLayout();
            }
            currentStatusTable.ResumeLayout();

            currentStatusGroup.Controls.Add(currentStatusTable);
            #endregion


            #region Bottom
            TableLayoutPanel settingsPanel = new TableLayoutPanel();
            settingsPanel.SuspendLayout();
            settingsPanel.AutoSize = true;
            settingsPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            settingsPanel.Padding = new Padding(9, 9, 9, 3);
            settingsPanel.Margin = new Padding(0);
            settingsPanel.BorderStyle = BorderStyle.FixedSingle;
            settingsPanel.ColumnCount = 1;
            settingsPanel.RowCount = 2;
            settingsPanel.Controls.Add(videoTable, 0, 0);
            settingsPanel.Controls.Add(currentStatusGroup, 0, 1);
            settingsPanel.Dock = DockStyle.Fill;
            settingsPanel.ResumeLayout();

            TableLayoutPanel bottomPanel = new TableLayoutPanel();
            bottomPanel.AutoSize = true;
            bottomPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            bottomPanel.Padding = new Padding(0);
            bottomPanel.Margin = new Padding(0);
            bottomPanel.Dock = DockStyle.Fill;
            bottomPanel.ColumnCount = 3;
            bottomPanel.RowCount = 1;
            bottomPanel.SuspendLayout();

            FlowLayoutPanel rightButtons = new FlowLayoutPanel();
            rightButtons.AutoSize = true;
            rightButtons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            rightButtons.Padding = new Padding(9, 5, 9, 9);
            rightButtons.Margin = new Padding(0);
            rightButtons.Anchor = AnchorStyles.Right;
            rightButtons.SuspendLayout();

            Button btnReset = new Button();
            btnReset.Text = KxGuiResources.Reset;
            btnReset.AutoSize = true;
            // Adds 5 to the top margin, the same as the top padding of rightButtons, so Reset and
            // Help line up with OK, Cancel and Apply.
            btnReset.Margin = new Padding(9, btnReset.Margin.Top + 5, 3, 9);
            btnReset.Width = 10;
            btnReset.Click += new EventHandler(btnResetClicked);

            Button btnHelp = new Button();
            btnHelp.Text = KxGuiResources.Help;
            btnHelp.AutoSize = true;
            btnHelp.Margin = new Padding(3, btnHelp.Margin.Top + 5, 9, 9);
            btnHelp.Width = 10;
            btnHelp.Click += new EventHandler(btnHelpClicked);

            Button btnOK = new Button();
            btnOK.Text = KxGuiResources.OK;
            btnOK.AutoSize = true;
            btnOK.Width = 10;
            btnOK.Click += new EventHandler(btnOK_Click);

            Button btnCancel = new Button();
            btnCancel.AutoSize = true;
            btnCancel.Width = 10;
            btnCancel.Text = KxGuiResources.Cancel;
            btnCancel.Click += new EventHandler(btnCancel_Click);

            _btnApply = new Button();
            _btnApply.Click += new EventHandler(btnApply_Click);
            _btnApply.AutoSize = true;
            _btnApply.Width = 10;
            _btnApply.Text = KxGuiResources.Apply;
            _btnApply.Enabled = false;

            rightButtons.Controls.Add(btnOK);
            rightButtons.Controls.Add(btnCancel);
            rightButtons.Controls.Add(_btnApply);

            bottomPanel.Controls.Add(btnReset, 0, 0);
            bottomPanel.Controls.Add(btnHelp, 1, 0);
            bottomPanel.Controls.Add(rightButtons, 2, 0);

            {
                // Help is not in this set, so only these four buttons are equalized.
                Control[] buttons = {btnReset, btnOK, btnCancel, _btnApply};
                UIUtils.equalizeControls(buttons);
            }

            rightButtons.ResumeLayout();
            bottomPanel.ResumeLayout();
            #endregion


            #region Merging
            FlowLayoutPanel contentPanel = new FlowLayoutPanel();
            contentPanel.FlowDirection = FlowDirection.TopDown;
            contentPanel.AutoSize = true;
            contentPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            contentPanel.Margin = new Padding(0);
            contentPanel.SuspendLayout();

            contentPanel.Controls.Add(settingsPanel);
            contentPanel.Controls.Add(bottomPanel);

            contentPanel.ResumeLayout();
            this.Controls.Add(contentPanel);
            #endregion

            // Enter runs OK, which applies and closes; Escape runs Cancel, which closes without
            // applying.
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;

            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Text = KxGuiResources.ConnPropsDlg_Title;
            this.Padding = new Padding(0);
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);

            // The initial selections are made before any GUI listener exists, so filling the
            // controls from the core does not enable Apply.
            UpdateInitialEncodingSettings();
            UpdateInitialStatus();
            AddGuiListeners();
            AddStatusListeners();
        }

        /// <summary>
        /// Runs after the base dispose, whatever the value of disposing: it cancels and stops the
        /// core's video settings updates and removes the status handlers and the noise filter
        /// handler added in CreateEncodingAllModesPanel, so the core no longer calls into this
        /// dialog.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _core.CancelVideoSettings();
            _core.StopVideoSettingsUpdates();
            RemoveStatuslisteners();
            _core.VideoSettingsUpdated -= RcCoreNoiseFilterSettingsUpdated;
        }

        #region initial state
        /// <summary>
        /// Gives radio-button behaviour to a group of push-style check boxes: the chosen one is
        /// checked and italic, and every other one is unchecked and regular. A new Font is created
        /// for each button on each call.
        /// </summary>
        private void ToggleButtonPressed(List<CheckBox> allButtons, CheckBox button)
        {
            button.Checked = true;
            button.Font = new Font(button.Font, FontStyle.Italic);
            foreach (CheckBox i in allButtons)
            {
                if (i != button)
                {
                    i.Checked = false;
                    i.Font = new Font(i.Font, FontStyle.Regular);
                }
            }
        }

        private void AddGuiListeners()
        {
            // Changing the usage type swaps the preset panel and marks the dialog as changed.
            _typeCombo.SelectedValueChanged += delegate
            {
                ConnectionTypeChanged();
                _btnApply.Enabled = true;
            };
            // Ctrl+Alt+PageUp reveals the slider panel. Auto subsampling is switched off and
            // disabled because no preset supplies a subsampling in that mode, and
            // AutoSubsamplingChanged then re-enables the manual buttons. Once this panel is shown,
            // ConnectionTypeChanged returns early, so it stays until the dialog closes.
            _typeCombo.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.PageUp && e.Alt && e.Control)
                {
                    SetEncodingPanelChild(_allModesSliderPanel);
                    _autoSubsamplingCheckBox.Checked = false;
                    _autoSubsamplingCheckBox.Enabled = false;
                    AutoSubsamplingChanged();
                }
            };

            // Click is used rather than CheckedChanged, so code that sets Checked does not enable
            // Apply; by the time Click fires, WinForms has already toggled Checked.
            _autoSubsamplingCheckBox.Click += delegate
            {
                AutoSubsamplingChanged();
                _btnApply.Enabled = true;
            };

            // ValueChanged also fires when code moves the slider, for example when a preset button
            // is clicked or a core update arrives, so those paths enable Apply too.
            _connSpeedSlider.ValueChanged += delegate
            {
                _btnApply.Enabled = true;
            };

            _noiseFilterSlider.ValueChanged += delegate
            {
                _btnApply.Enabled = true;
            };

            // These handlers run alongside the selection handler attached in
            // CreateEncodingButtonPanel.
            foreach (CheckBox button in _combinationByButtonVideo.Keys)
            {
                button.Click += delegate
                {
                    _btnApply.Enabled = true;
                };
            }
            foreach (CheckBox button in _combinationByButtonText.Keys)
            {
                button.Click += delegate
                {
                    _btnApply.Enabled = true;
                };
            }
            foreach (CheckBox button in _subsamplingsByButton.Keys)
            {
                button.Click += delegate
                {
                    _btnApply.Enabled = true;
                };
            }
        }
        #endregion

        #region GUI generation
        /// <summary>
        /// Returns a grey panel holding a vertical bold label, one point larger than the default
        /// font, kept centred as the panel resizes.
        /// </summary>
        private Control CreateRotatedLabelPanel(string text, VerticalLabel.DrawMode drawMode)
        {
            Panel panel = new Panel();
            panel.BackColor = Color.FromArgb(215, 215, 215);
            panel.AutoSize = true;
            panel.Dock = DockStyle.Fill;
            panel.AutoSizeMode = AutoSizeMode.GrowOnly;

            VerticalLabel lbl = new VerticalLabel();
            Font labelFont = new Font(lbl.Font.FontFamily, lbl.Font.Size + 1, FontStyle.Bold);
            lbl.Font = labelFont;
            lbl.Text = text;
            lbl.TextDrawMode = drawMode;
            lbl.RenderingMode = TextRenderingHint.AntiAlias;
            lbl.TransparentBackground = true;

            SizeF size;
            using (Graphics g = this.CreateGraphics())
            {
                size = g.MeasureString(text, labelFont);
            }
            // Width and height are swapped from the measured string because the text is drawn
            // rotated; a string measuring 120 x 15 gives a label 15 wide and 120 tall.
            lbl.Size = new Size((int)Math.Ceiling(size.Height), (int)Math.Ceiling(size.Width));

            panel.Controls.Add(lbl);
            panel.SizeChanged += delegate
            {
                lbl.Location = new Point((panel.Size.Width - lbl.Size.Width) / 2, (panel.Size.Height - lbl.Size.Height) / 2);
            };

            // The label uses this font, so it is disposed only when the panel goes away.
            panel.Disposed += delegate
            {
                labelFont.Dispose();
            };

            return panel;
        }

        /// <summary>
        /// Builds a three-row table: one preset button per column in row 0, a category border in
        /// row 1 and a category label in row 2. Presets the core does not support are dropped
        /// first, and the dictionary passed in maps each button to its preset.
        /// </summary>
        private Panel CreateEncodingButtonPanel(List<CompressionInfo> combinations, Dictionary<CheckBox, CompressionInfo> combinationsByButton)
        {
            combinationsByButton.Clear();

            #region remove unsupported combinations
            List<CompressionInfo> supported = new List<CompressionInfo>();
            // A preset survives only if its compression is supported and that compression supports
            // its color depth.
            List<RcCoreConstants.Compression> supportedCompressions = _core.GetSupportedEncodingCompressions();
            foreach (CompressionInfo c in combinations)
            {
                if (!supportedCompressions.Contains(c.Compression.Value))
                {
                    continue;
                }
                if (!_core.GetSupportedColorDepthsForCompression(c.Compression.Value).Contains(c.ColorDepth.Value))
                {
                    continue;
                }

                supported.Add(c);
            }
            combinations = supported;
            #endregion

            #region putting buttons into the table
            TableLayoutPanel buttonpanel = new TableLayoutPanel();
            buttonpanel.SuspendLayout();
            buttonpanel.ColumnCount = combinations.Count;
            buttonpanel.RowCount = 3;

            // Width weights are 2 for names of up to two characters and 3 for longer ones. For
            // example, 8 presets with 3 long names give 16 + 3 = 19, so short columns get 200/19 =
            // 10% and long ones 300/19 = 15% with integer division, 95% in all.
            int totalRelativeWidth = combinations.Count * 2;
            foreach(CompressionInfo c in combinations)
            {
                if (c.CompressionName.Length > 2)
                {
                    ++totalRelativeWidth;
                }
            }

            foreach (CompressionInfo combination in combinations)
            {
                CheckBox btn = new CheckBox();
                btn.Text = combination.CompressionName;
                btn.TextAlign = ContentAlignment.MiddleCenter;
                btn.AutoSize = true;
                btn.Dock = DockStyle.Fill;
                btn.Margin = new Padding(0);
                btn.Appearance = Appearance.Button;
                buttonpanel.Controls.Add(btn);

                int relativeWidth = 2;
                if (combination.CompressionName.Length > 2)
                {
                    relativeWidth = 3;
                }
                int percentWidth = 100 * relativeWidth / totalRelativeWidth;
                buttonpanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, percentWidth));

                combinationsByButton.Add(btn, combination);

                CompressionInfo capturedCombination = combination;
                // WinForms toggles the box before Click, so clicking the selected button unchecks
                // it and ToggleButtonPressed checks it again. The click then syncs the slider
                // panel and, in auto mode, the subsampling buttons.
                btn.Click += delegate (object sender, EventArgs evt)
                {
                    ToggleButtonPressed(new List<CheckBox>(combinationsByButton.Keys), btn);
                    ConnectionButtonPressed(capturedCombination.Compression.Value, capturedCombination.ColorDepth.Value, capturedCombination.Subsampling.Value, capturedCombination.NoiseFilter.Value);
                };
            }

            // Needs at least one supported preset; with an empty list this index throws.
            string currCategory = combinations[0].Category;
            int catCount = 0, catPos = 0;
            // Runs one step past the end so the last open category is flushed. Example: categories
            // A,A,B give a span of 2 at column 0 and a span of 1 at column 2.
            for (int i = 0; i < combinations.Count + 1; ++i)
            {
                // c stays null on the extra pass, so the flushed category does not start a new
                // one.
                CompressionInfo c = null;
                if (i < combinations.Count)
                {
                    c = combinations[i];
                    if (currCategory.Equals(c.Category))
                    {
                        ++catCount;
                        continue;
                    }
                }

                Panel catBorderPanel = new PanelWithNoTopBorder();
                catBorderPanel.Height = 8;
                catBorderPanel.AutoSize = true;
                catBorderPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                catBorderPanel.Dock = DockStyle.Fill;
                catBorderPanel.Margin = new Padding(3, 0, 3, 0);
                catBorderPanel.Padding = new Padding(0, 3, 0, 2);
                // catPos is the first column of the current category, so each category starts
                // under its buttons.
                buttonpanel.Controls.Add(catBorderPanel, catPos, 1);

                Label catLbl = new Label();
                catLbl.Text = currCategory;
                catLbl.TextAlign = ContentAlignment.MiddleCenter;
                catLbl.AutoSize = true;
                catLbl.Dock = DockStyle.Fill;
                catLbl.Margin = new Padding(0);
                buttonpanel.Controls.Add(catLbl, catPos, 2);
                buttonpanel.SetColumnSpan(catLbl, catCount);
                buttonpanel.SetColumnSpan(catBorderPanel, catCount);

                catPos += catCount;

                if (c != null)
                {
                    // The column that broke the run is counted as the first member of the new
                    // category.
                    catCount = 1;
                    currCategory = c.Category;
                }
            }
            buttonpanel.ResumeLayout();
            #endregion

            return buttonpanel;
        }

        private Panel CreateEncodingAllModesPanel()
        {
            // Controls are added without cells, so row 0 holds the two sliders and row 1 holds
            // their labels beneath them.
            TableLayoutPanel slidePanel = new TableLayoutPanel();
            slidePanel.SuspendLayout();
            slidePanel.ColumnCount = 2;
            slidePanel.RowCount = 2;

            #region create conn speed slider
            _connSpeedSlider = new TrackBar();
            _connSpeedSlider.Dock = DockStyle.Fill;
            _connSpeedSlider.Orientation = Orientation.Horizontal;
            _connSpeedSlider.AutoSize = true;
            _connSpeedSlider.TickFrequency = 1;
            _connSpeedSlider.TickStyle = TickStyle.BottomRight;
            _connSpeedSlider.SmallChange = _connSpeedSlider.LargeChange = 1;
            _connSpeedSlider.ValueChanged += (object src, EventArgs args) => { SpeedChanged(); };
            _connSpeedSlider.Margin = new Padding(0);

            _connSpeedLabel = new Label();
            _connSpeedLabel.AutoSize = true;
            _connSpeedLabel.TextAlign = ContentAlignment.MiddleCenter;
            _connSpeedLabel.Margin = new Padding(0);
            _connSpeedLabel.Dock = DockStyle.Fill;
            #endregion

            #region create noise filter slider
            _noiseFilterSlider = new TrackBar();
            _noiseFilterSlider.Dock = DockStyle.Fill;
            _noiseFilterSlider.Orientation = Orientation.Horizontal;
            _noiseFilterSlider.AutoSize = true;
            _noiseFilterSlider.TickFrequency = 1;
            _noiseFilterSlider.TickStyle = TickStyle.BottomRight;
            _noiseFilterSlider.SmallChange = _noiseFilterSlider.LargeChange = 1;
            _noiseFilterSlider.Margin = new Padding(0);
            _noiseFilterSlider.ValueChanged += (object src, EventArgs args) => { NoiseFilterChanged(); };

            _noiseFilterLabel = new Label();
            _noiseFilterLabel.AutoSize = true;
            _noiseFilterLabel.TextAlign = ContentAlignment.MiddleCenter;
            _noiseFilterLabel.Margin = new Padding(0);
            _noiseFilterLabel.Dock = DockStyle.Fill;

            // Subscribed here and unsubscribed in Dispose, so core video settings updates move the
            // noise filter slider.
            _core.VideoSettingsUpdated += RcCoreNoiseFilterSettingsUpdated;
            _core.RequestVideoSettingsUpdates();

            VideoSettings vs = _core.GetVideoSettings();
            // The range comes from the core only when it reports noise filter support; otherwise
            // the TrackBar keeps its default range of 0 to 10.
            if (vs != null && vs.NoiseFilter != null && vs.NoiseFilter.Supported)
            {
                _noiseFilterSlider.Minimum = vs.NoiseFilter.MinValue;
                _noiseFilterSlider.Maximum = vs.NoiseFilter.MaxValue;
                _noiseFilterSlider.Value = vs.NoiseFilter.Value;
                NoiseFilterChanged();
            }
            #endregion

            slidePanel.Controls.Add(_connSpeedSlider);
            slidePanel.Controls.Add(_noiseFilterSlider);
            slidePanel.Controls.Add(_connSpeedLabel);
            slidePanel.Controls.Add(_noiseFilterLabel);

            _connSpeedStrings = new Dictionary<int, CompressionInfo>();

            int pos = 0;
            int confPos = 0;
            // Lists every supported compression and depth pair at consecutive positions and
            // records the position matching the core's current setting. For example, one
            // compression with two depths followed by LOW_BANDWIDTH_MODE with one depth gives
            // positions 0, 1 and 2, and only position 2 has a name without the compression part.
            foreach (RcCoreConstants.Compression compression in _core.GetSupportedEncodingCompressions())
            {
                foreach (RcCoreConstants.ColorDepth depth in _core.GetSupportedColorDepthsForCompression(compression))
                {
                    if (_core.GetEncodingCompression() == compression && _core.GetEncodingColorDepth() == depth)
                    {
                        confPos = pos;
                    }
                    // Names come from resource keys built from the enum names, "ColDepth_" plus
                    // the depth and "Compression_" plus the compression.
                    string name = KxGuiResources.ResourceManager.GetString("ColDepth_" + depth.ToString(), KxGuiResources.Culture);
                    if (compression != RcCoreConstants.Compression.LOW_BANDWIDTH_MODE)
                    {
                        name += ", " + KxGuiResources.ResourceManager.GetString("Compression_" + compression.ToString(), KxGuiResources.Culture);
                    }
                    _connSpeedStrings.Add(pos++, new CompressionInfo(name, compression, depth));
                }
            }
            _connSpeedSlider.Minimum = 0;
            _connSpeedSlider.Maximum = pos - 1;
            _connSpeedSlider.Value = confPos;
            SpeedChanged();

            slidePanel.ResumeLayout();
            return slidePanel;
        }

        /// <summary>
        /// Builds one row of subsampling buttons sorted by descending enum value. SUB_444_IfAvail
        /// gets a double-width column: with three subsamplings including it, four units give 25%
        /// columns and 50% for that button.
        /// </summary>
        private Panel CreateSubsamplingButtonPanel()
        {
            _subsamplingsByButton = new Dictionary<CheckBox, RcCoreConstants.ColorSubsampling>();

            List<RcCoreConstants.ColorSubsampling> supportedList = new List<RcCoreConstants.ColorSubsampling>(_core.GetSupportedEncodingColorSubsamplings());
            // Returns 1 when o2 is greater, which puts the larger enum value first.
            supportedList.Sort(delegate (RcCoreConstants.ColorSubsampling o1, RcCoreConstants.ColorSubsampling o2) { return (((int)o2 > (int)o1) ? 1 : ((o1 == o2) ? 0 : -1)); });
            TableLayoutPanel subsamplingButtons = new TableLayoutPanel();
            subsamplingButtons.SuspendLayout();
            subsamplingButtons.RowCount = 1;

            int totalRelativeWidth = supportedList.Count;
            if (supportedList.Contains(RcCoreConstants.ColorSubsampling.SUB_444_IfAvail))
            {
                totalRelativeWidth += 1;
            }

            subsamplingButtons.ColumnCount = totalRelativeWidth;

            foreach (RcCoreConstants.ColorSubsampling currType in supportedList)
            {
                CheckBox btn = new CheckBox();
                btn.Text = SubsamplingsByType[currType];
                btn.TextAlign = ContentAlignment.MiddleCenter;
                btn.AutoSize = true;
                btn.Dock = DockStyle.Fill;
                btn.Margin = new Padding(0);
                btn.Appearance = Appearance.Button;
                subsamplingButtons.Controls.Add(btn);

                int percentWidth = 100 / totalRelativeWidth;
                if (currType == RcCoreConstants.ColorSubsampling.SUB_444_IfAvail)
                {
                    percentWidth *= 2;
                }
                subsamplingButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, percentWidth));

                _subsamplingsByButton.Add(btn, currType);
                // Only enforces single selection; Apply is enabled by the handler added in
                // AddGuiListeners.
                btn.Click += delegate (object sender, EventArgs evt)
                {
                    ToggleButtonPressed(new List<CheckBox>(_subsamplingsByButton.Keys), btn);
                };
            }

            subsamplingButtons.ResumeLayout();
            return subsamplingButtons;
        }
        #endregion

        #region status labels
        private void UpdateResolutionLabel(Size resolution, int refreshRate)
        {
            _resolutionLabel.Text = String.Format(KxGuiResources.ConnPropsDlg_Source_Format, resolution.Width, resolution.Height, refreshRate);
        }

        private void UpdatePerformanceLabel(int fps, int bps)
        {
            // The byte rate is formatted by ConnectionInfoDialog.FormatSpeed before it is
            // inserted.
            _performanceLabel.Text = String.Format(KxGuiResources.ConnPropsDlg_Performace_Format, fps, ConnectionInfoDialog.FormatSpeed(bps));
        }

        private void UpdateInitialStatus()
        {
            _resolution = _core.GetResolution();
            // The refresh rate shows 0 until a VideoSettingsUpdated event reports a supported
            // value.
            _refreshRate = 0;
            UpdateResolutionLabel(_resolution, _refreshRate);

            _fps = _core.GetFramesPerSecond();
            _bps = _core.GetIncomingTrafficSpeed();
            UpdatePerformanceLabel(_fps, _bps);

            // A failed request is only logged, and the dialog still opens.
            try
            {
                _core.RequestVideoSettingsUpdates();
            }
            catch (Exception e)
            {
                Logger.Warn("Exception trying to request Video Settings Updates", e);
            }
        }

        private void AddStatusListeners()
        {
            _core.ResolutionChanged += RcCoreResolutionChanged;
            _core.FramesPerSecond += RcCoreFramesPerSecond;
            _core.IncomingTrafficSpeed += RcCoreIncomingTrafficSpeed;
            _core.VideoSettingsUpdated += RcCoreVideoSettingsUpdated;
        }

        private void RemoveStatuslisteners()
        {
            _core.ResolutionChanged -= RcCoreResolutionChanged;
            _core.FramesPerSecond -= RcCoreFramesPerSecond;
            _core.IncomingTrafficSpeed -= RcCoreIncomingTrafficSpeed;
            _core.VideoSettingsUpdated -= RcCoreVideoSettingsUpdated;
        }

        /// <summary>
        /// A resolution change requests video settings again, so the refresh rate shown follows the
        /// new mode.
        /// </summary>
        private void RcCoreResolutionChanged(object sender, Size resolution)
        {
            _resolution = resolution;
            UpdateResolutionLabel(_resolution, _refreshRate);
            try
            {
                _core.RequestVideoSettingsUpdates();
            }
            catch (Exception e)
            {
                Logger.Warn("Exception trying to request Video Settings Updates", e);
            }
        }

        private void RcCoreVideoSettingsUpdated(object sender, VideoSettings videosettings)
        {
            // An unsupported refresh rate leaves the previous value on screen.
            if (videosettings.RefreshRate.Supported)
            {
                _refreshRate = videosettings.RefreshRate.Value;
                UpdateResolutionLabel(_resolution, _refreshRate);
            }
        }

        private void RcCoreIncomingTrafficSpeed(object sender, int speed)
        {
            _bps = speed;
            UpdatePerformanceLabel(_fps, _bps);
        }

        private void RcCoreFramesPerSecond(object sender, int frames)
        {
            _fps = frames;
            UpdatePerformanceLabel(_fps, _bps);
        }
        #endregion

        #region UI update
        /// <summary>
        /// All three panels share the same parent, so layout is suspended once around the
        /// visibility changes and exactly one panel ends up visible.
        /// </summary>
        private void SetEncodingPanelChild(Control child)
        {
            child.Parent.SuspendLayout();

            Control[] childs = { _videoButtonPanel, _textButtonPanel, _allModesSliderPanel };

            foreach (Control c in childs)
            {
                c.Visible = (c == child);
            }

            child.Parent.ResumeLayout();
        }

        private void ConnectionTypeChanged()
        {
            // While the slider panel is shown, the usage type no longer swaps panels.
            if (_allModesSliderPanel.Visible)
            {
                return;
            }
            // Needs an item selected in the combo; a null item cannot be looked up.
            RcCoreConstants.PreferredConnectionType type = ConnTypesByString[(string)_typeCombo.SelectedItem];
            if (type == RcCoreConstants.PreferredConnectionType.VIDEO)
            {
                SetEncodingPanelChild(_videoButtonPanel);
            }
            else if (type == RcCoreConstants.PreferredConnectionType.TEXT)
            {
                SetEncodingPanelChild(_textButtonPanel);
            }
            // In auto mode this picks the subsampling of the newly visible panel's selected
            // preset; in manual mode it re-selects the button already checked.
            SelectSubsampling(GetSelectedSubsampling());
        }

        private void SpeedChanged()
        {
            int pos = _connSpeedSlider.Value;
            // Positions without an entry leave the label unchanged.
            if (_connSpeedStrings.ContainsKey(pos))
            {
                _connSpeedLabel.Text = String.Format(KxGuiResources.ConnPropsDlg_VideoMode, _connSpeedStrings[pos].CompressionName);
            }
        }

        /// <summary>
        /// Manual buttons are enabled only while auto is off. Switching auto on shows the preset's
        /// subsampling, or SUB_422 when no preset is selected.
        /// </summary>
        private void AutoSubsamplingChanged()
        {
            foreach (var current in _subsamplingsByButton.Keys)
            {
                current.Enabled = !_autoSubsamplingCheckBox.Checked;
            }
            if (_autoSubsamplingCheckBox.Checked)
            {
                SelectSubsampling(GetSelectedSubsampling());
            }
        }

        private void NoiseFilterChanged()
        {
            _noiseFilterLabel.Text = String.Format(KxGuiResources.ConnPropsDlg_NoiseFilter, _noiseFilterSlider.Value);
        }

        /// <summary>
        /// Minimum and Maximum are set before Value so the new value falls in range, and TrackBar
        /// throws for a value outside it. Because ValueChanged is hooked in AddGuiListeners, an
        /// update that moves the value also enables Apply.
        /// </summary>
        private void RcCoreNoiseFilterSettingsUpdated(object o, VideoSettings s)
        {
            _noiseFilterSlider.Minimum = s.NoiseFilter.MinValue;
            _noiseFilterSlider.Maximum = s.NoiseFilter.MaxValue;
            _noiseFilterSlider.Value = s.NoiseFilter.Value;
            NoiseFilterChanged();
        }
        #endregion

        private void SelectEncodingOnSlider(RcCoreConstants.Compression compression, RcCoreConstants.ColorDepth depth, int noiseFilter)
        {
            // Picks the first matching position; with no match the slider stays where it was. The
            // noise filter is set either way, so the value must lie within the slider's range.
            for (int i = 0; i < _connSpeedStrings.Count; ++i)
            {
                if (_connSpeedStrings[i].Compression == compression && _connSpeedStrings[i].ColorDepth == depth)
                {
                    _connSpeedSlider.Value = i;
                    SpeedChanged();
                    break;
                }
            }
            _noiseFilterSlider.Value = noiseFilter;
            NoiseFilterChanged();
        }

        /// <summary>
        /// Selects the first button whose preset matches both compression and depth and returns
        /// false when none matches.
        /// </summary>
        private bool SelectEncodingButton(Dictionary<CheckBox, CompressionInfo> buttons, RcCoreConstants.Compression compression, RcCoreConstants.ColorDepth depth)
        {
            foreach (KeyValuePair<CheckBox, CompressionInfo> button in buttons)
            {
                if(button.Value.Compression == compression && button.Value.ColorDepth == depth)
                {
                    button.Key.Checked = true;
                    ToggleButtonPressed(new List<CheckBox>(buttons.Keys), button.Key);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both panels are set on their own, so switching the usage type later shows a selected
        /// preset. Each falls back to JPEG_85 at 24 bits, and if that preset is filtered out too,
        /// the panel has nothing selected and the GetSelected* defaults apply.
        /// </summary>
        private void SelectEncodingButton(RcCoreConstants.Compression compression, RcCoreConstants.ColorDepth depth)
        {
            if(!SelectEncodingButton(_combinationByButtonVideo, compression, depth))
            {
                SelectEncodingButton(_combinationByButtonVideo, RcCoreConstants.Compression.JPEG_85, RcCoreConstants.ColorDepth.COLOR_24_BIT);
            }
            if(!SelectEncodingButton(_combinationByButtonText, compression, depth))
            {
                SelectEncodingButton(_combinationByButtonText, RcCoreConstants.Compression.JPEG_85, RcCoreConstants.ColorDepth.COLOR_24_BIT);
            }
        }

        /// <summary>
        /// Keeps the preset panels and the hidden slider pointing at the same encoding.
        /// </summary>
        private void SelectEncoding(RcCoreConstants.Compression compression, RcCoreConstants.ColorDepth depth, int noiseFilter)
        {
            SelectEncodingButton(compression, depth);
            SelectEncodingOnSlider(compression, depth, noiseFilter);
        }

        /// <summary>
        /// A subsampling with no button leaves the current selection unchanged.
        /// </summary>
        private void SelectSubsampling(RcCoreConstants.ColorSubsampling subsampling)
        {
            foreach (KeyValuePair<CheckBox, RcCoreConstants.ColorSubsampling> i in _subsamplingsByButton)
            {
                if (i.Value == subsampling)
                {
                    i.Key.Checked = true;
                    ToggleButtonPressed(new List<CheckBox>(_subsamplingsByButton.Keys), i.Key);
                    break;
                }
            }
        }

        /// <summary>
        /// The subsampling follows the preset only in auto mode, so a manual choice survives a
        /// change of preset.
        /// </summary>
        private void ConnectionButtonPressed(RcCoreConstants.Compression compression, RcCoreConstants.ColorDepth colorDepth, RcCoreConstants.ColorSubsampling subsampling, int noiseFilter)
        {
            SelectEncodingOnSlider(compression, colorDepth, noiseFilter);
            if (_autoSubsamplingCheckBox.Checked)
            {
                SelectSubsampling(subsampling);
            }
        }

        private void UpdateInitialEncodingSettings()
        {
            // UNSPECIFIED has no item in the combo, so it is shown as VIDEO.
            RcCoreConstants.PreferredConnectionType initialMode = _core.GetPreferredConnectionType();
            if (initialMode == RcCoreConstants.PreferredConnectionType.UNSPECIFIED)
            {
                initialMode = RcCoreConstants.PreferredConnectionType.VIDEO;
            }
            _typeCombo.SelectedItem = ConnTypesByType[initialMode];
            ConnectionTypeChanged();

            // Passes 0 for the noise filter, so the slider is set to 0 after
            // CreateEncodingAllModesPanel set it from the core.
            SelectEncoding(_core.GetEncodingCompression(), _core.GetEncodingColorDepth(), 0);

            // A null value means no Apply has stored the flag on the parent. Auto is then
            // inferred: it is on if no preset is selected or the preset's own subsampling equals
            // the core's. For example, JPEG_50 (SUB_420) with the core at SUB_420 turns auto on,
            // while the core at SUB_444_IfAvail turns it off.
            Boolean? parentAutoSubsamplingValue = _parent.IsAutoColorSubsampling;
            if (!parentAutoSubsamplingValue.HasValue)
            {
                CompressionInfo selected = GetSelectedCombination();
                _autoSubsamplingCheckBox.Checked = (selected == null || (selected.Subsampling == _core.GetEncodingColorSubsampling()));
            }
            else
            {
                _autoSubsamplingCheckBox.Checked = parentAutoSubsamplingValue.Value;
            }

            // In manual mode the button matching the core's actual subsampling is shown.
            if (!_autoSubsamplingCheckBox.Checked)
            {
                SelectSubsampling(_core.GetEncodingColorSubsampling());
            }

            AutoSubsamplingChanged();
        }

        /// <summary>
        /// Auto mode returns the selected preset's subsampling; manual mode returns the checked
        /// button's value. SUB_422 is the fallback when auto has no preset or manual has no checked
        /// button.
        /// </summary>
        private RcCoreConstants.ColorSubsampling GetSelectedSubsampling()
        {
            if (_autoSubsamplingCheckBox.Checked)
            {
                CompressionInfo c = GetSelectedCombination();
                if (c != null)
                {
                    return c.Subsampling.Value;
                }
            }
            else
            {
                foreach (KeyValuePair<CheckBox, RcCoreConstants.ColorSubsampling> current in _subsamplingsByButton)
                {
                    if (current.Key.Checked)
                    {
                        return current.Value;
                    }
                }
            }

            return RcCoreConstants.ColorSubsampling.SUB_422;
        }

        /// <summary>
        /// Returns null in slider mode. Otherwise it searches the video panel's presets when the
        /// combo shows VIDEO and the text panel's presets for TEXT, and returns the first checked
        /// one or null.
        /// </summary>
        private CompressionInfo GetSelectedCombination()
        {
            if (_allModesSliderPanel.Visible)
            {
                return null;
            }

            foreach (KeyValuePair<CheckBox, CompressionInfo> current in (ConnTypesByString[(string)_typeCombo.SelectedItem] == RcCoreConstants.PreferredConnectionType.VIDEO ? _combinationByButtonVideo : _combinationByButtonText))
            {
                if (current.Key.Checked)
                {
                    return current.Value;
                }
            }

            return null;
        }

        private RcCoreConstants.Compression GetSelectedCompression()
        {
            if (_allModesSliderPanel.Visible)
            {
                // The slider value is a key into _connSpeedStrings in slider mode.
                return _connSpeedStrings[_connSpeedSlider.Value].Compression.Value;
            }
            else
            {
                CompressionInfo comb = GetSelectedCombination();
                // Falls back to JPEG_85 when no preset is checked.
                return (comb == null) ? RcCoreConstants.Compression.JPEG_85 : comb.Compression.Value;
            }
        }

        private RcCoreConstants.ColorDepth GetSelectedColorDepth()
        {
            if (_allModesSliderPanel.Visible)
            {
                    return _connSpeedStrings[_connSpeedSlider.Value].ColorDepth.Value;
            }
            else
            {
                CompressionInfo comb = GetSelectedCombination();
                // Falls back to COLOR_24_BIT when no preset is checked.
                return (comb == null) ? RcCoreConstants.ColorDepth.COLOR_24_BIT : comb.ColorDepth.Value;
            }
        }

        private int GetSelectedNoiseFilter()
        {
            if (_allModesSliderPanel.Visible)
            {
                return _noiseFilterSlider.Value;
            }
            else
            {
                CompressionInfo comb = GetSelectedCombination();
                // Falls back to 1 when no preset is checked; in slider mode the slider value is
                // used directly.
                return (comb == null) ? 1 : comb.NoiseFilter.Value;
            }
        }

        #region Event Handlers
        private void btnOK_Click(object sender, EventArgs e)
        {
            // Applies even when Apply is disabled, so OK always pushes the current selection
            // before closing.
            btnApply_Click(sender, e);
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void btnApply_Click(object sender, EventArgs e)
        {
            // Every value is read before any core call, so the calls cannot change what gets
            // saved.
            _btnApply.Enabled = false;
            RcCoreConstants.PreferredConnectionType type = ConnTypesByString[(string)_typeCombo.SelectedItem];
            RcCoreConstants.Compression compression = GetSelectedCompression();
            RcCoreConstants.ColorDepth colorDepth = GetSelectedColorDepth();
            RcCoreConstants.ColorSubsampling subsampling = GetSelectedSubsampling();
            int noiseFilter = GetSelectedNoiseFilter();

            // The core is called in order: type, compression, color depth, subsampling, noise
            // filter. The compression and depth calls pass false and the subsampling call passes
            // true. A failure is logged and skips the remaining calls, but the preferences below
            // are still saved.
            try
            {
                _core.SetPreferredConnectionType(type);
                _core.SetEncodingCompression(compression, false);
                _core.SetEncodingColorDepth(colorDepth, false);
                _core.SetEncodingColorSubsampling(subsampling, true);
                _core.SetNoiseFilter(noiseFilter);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception trying to set color depth and connection speed.", ex);
            }

            // Stored even if the core calls failed, and read back when the dialog is next opened
            // on this frame.
            _parent.IsAutoColorSubsampling = _autoSubsamplingCheckBox.Checked;

            try
            {
                DevicePreferences currPrefs = _devPrefMgr.DevicePreferences;
                // Builds new preferences that replace color depth, compression, subsampling, type
                // and noise filter and copy every other field from the current ones.
                _devPrefMgr.PersistDevicePreferences(new DevicePreferences(colorDepth, currPrefs.Smoothing, compression, subsampling, type, noiseFilter, currPrefs.SmartCardReaderName, currPrefs.IpAddress, currPrefs.Description, currPrefs.DnsName, currPrefs.ProductType, currPrefs.Port, currPrefs.AutoConnectAudio, currPrefs.ConnectPlaybackDevice, currPrefs.PlaybackDevice, currPrefs.PlaybackFormat, currPrefs.PlaybackBufferSize, currPrefs.ConnectCaptureDevice, currPrefs.CaptureDevice, currPrefs.CaptureFormat, currPrefs.CaptureBufferSize));
            }
            catch (Exception ex)
            {
                Logger.Error("Exception on saving preferences", ex);
            }
        }

        /// <summary>
        /// Sets VIDEO usage, the JPEG_85 24-bit preset and noise filter 1, and turns auto
        /// subsampling on unless slider mode disabled it. It only enables Apply; nothing reaches
        /// the core until Apply or OK.
        /// </summary>
        private void btnResetClicked(object sender, EventArgs e)
        {
            _typeCombo.SelectedItem = ConnTypesByType[RcCoreConstants.PreferredConnectionType.VIDEO];
            ConnectionTypeChanged();

            SelectEncoding(RcCoreConstants.Compression.JPEG_85, RcCoreConstants.ColorDepth.COLOR_24_BIT, 1);

            if (_autoSubsamplingCheckBox.Enabled)
            {
                _autoSubsamplingCheckBox.Checked = true;
                AutoSubsamplingChanged();
            }

            _btnApply.Enabled = true;
        }

        private void btnHelpClicked(object sender, EventArgs e)
        {
            // Opens help at this dialog's topic key, with this dialog as the owner.
            HelpManager.ShowHelp("help_KX4ConnectionProperties", this);
        }
        #endregion

        #region IHelpWindowOwner implementation
        /// <summary>
        /// Declared to satisfy IHelpWindowOwner.
        /// </summary>
        public event TopMostChanged TopMostChangedEvent;

        public Control GetControlToPositionRelativeTo()
        {
            return this;
        }

        /// <summary>
        /// Tells the help window that this dialog is not top-most.
        /// </summary>
        public bool IsTopMost()
        {
            return false;
        }
        #endregion

    }
}
