/*
 * Lets the user view and change the G2 encoding settings: connection speed, color depth and
 * smoothing. The constructor fills the combo boxes from what the core reports as supported and
 * selects the core's current values by building equal-comparing CompressionInfo and DepthInfo
 * keys. Any edit enables Apply. Apply, which OK also calls, sends only the settings that differ
 * from the core's current state, then saves a new DevicePreferences when the choices differ from
 * the stored ones. Choosing Auto speed disables the color depth box, and Apply then leaves depth
 * alone.
 */
using System;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.RcCore;
using log4net;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace Com.Jalsarix.KxGui.Dialogs
{
    internal class ConnectionPropertiesDialogG2 : ConnectionPropertiesDialog
    {
        /// <summary>
        /// Holds CompressionInfo entries. The Auto entry, when present, is the one with a null
        /// compression.
        /// </summary>
        private readonly ComboBox          _connectionSpeeds;
        private readonly ComboBox          _colorDepth;
        /// <summary>
        /// The bar's integer value is the numeric value of a Smoothing enum member, converted in
        /// both directions with Enum.Format and Enum.Parse.
        /// </summary>
        private readonly TrackBar          _smoothing;
        private readonly SmoothingSlider   _slider;
        /// <summary>
        /// Enabled by any edit through ValueChanged and disabled again at the start of each apply.
        /// </summary>
        private readonly Button            _btnApply;

        public ConnectionPropertiesDialogG2(RcCore.RcCore core, DevicePreferencesManager devicePreferencesManager) : base(core, devicePreferencesManager)
        {

            StartPosition                  = FormStartPosition.CenterParent;
            AutoSize                       = true;
            AutoSizeMode                   = AutoSizeMode.GrowAndShrink;
            // This is paired with ResumeLayout(false) at the end of the constructor, so the form
            // is laid out once after all its controls exist.
            SuspendLayout();

            //
            //  First Setup the Tablelayout that holds the controls
            //
            TableLayoutPanel mainTable = new TableLayoutPanel();
            mainTable.SuspendLayout();
            mainTable.AutoSize             = true;
            mainTable.AutoSizeMode         = AutoSizeMode.GrowAndShrink;
            mainTable.Padding              = new Padding(9, 9, 9, 3);
            mainTable.Margin               = new Padding(0);
            mainTable.BorderStyle          = BorderStyle.FixedSingle;
            mainTable.ColumnCount          = 2;
            mainTable.RowCount             = 3;

            Label connectionSpeedLabel = new Label();
            connectionSpeedLabel.Text      = KxGuiResources.ConnPropsDlg_ConSpeed;
            connectionSpeedLabel.AutoSize  = true;
            mainTable.Controls.Add(connectionSpeedLabel, 0, 0);
            connectionSpeedLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            connectionSpeedLabel.Dock      = DockStyle.Fill;

            _connectionSpeeds = new ComboBox();
            _connectionSpeeds.DropDownStyle= ComboBoxStyle.DropDownList;
            mainTable.Controls.Add(_connectionSpeeds, 1, 0);
            _connectionSpeeds.Dock         = DockStyle.Fill;

            if (core.IsEncodingAutoSupported())
            {
                    // The Auto entry's null compression is what checkSpeed and btnApply_Click use
                    // to recognise it.
                    _connectionSpeeds.Items.Add(new CompressionInfo(KxGuiResources.Compression_LEVEL_Auto, null));
            }

            foreach (RcCoreConstants.Compression compression in core.GetSupportedEncodingCompressions())
            {
                if (compression.Equals(RcCoreConstants.Compression.LAN))
                {
					// just add compression LAN, if we have a appropriate core version
					if (core.IsEthernetGigabitSupported())
                    {
                        String name = KxGuiResources.ResourceManager.GetString("Compression_" + compression.ToString(), KxGuiResources.Culture);
                        _connectionSpeeds.Items.Add(new CompressionInfo(name,
                                                                        compression));
                    }
                }
                else
                {
                    // The display text comes from the resource "Compression_" plus the enum member
                    // name.
                    String name = KxGuiResources.ResourceManager.GetString("Compression_" + compression.ToString(), KxGuiResources.Culture);
                    _connectionSpeeds.Items.Add(new CompressionInfo(name,
                                                                    compression));
                    // Sub-entries use the keys "_1" to "_9" and stop at the first missing or empty
                    // one. For example, if _1 and _2 exist but _3 does not, the compression gets
                    // three entries in total. All of them carry the same compression, so they
                    // compare equal to the main entry.
                    for (int i = 1; i < 10; ++i)
                    {
                        String subName = KxGuiResources.ResourceManager.GetString("Compression_" + compression.ToString() + "_" + i.ToString(), KxGuiResources.Culture);
                        if (String.IsNullOrEmpty(subName))
                        {
                            break;
                        }
                        _connectionSpeeds.Items.Add(new CompressionInfo(subName,
                                                                        compression));
                    }
                }
            }

            // The ComboBox finds the first item that Equals the key. The main entry is added
            // before its sub-entries, so it is the one selected for the core's compression.
            if (core.IsEncodingAutoSupported() && core.IsEncodingAuto())
            {
                    _connectionSpeeds.SelectedItem = new CompressionInfo("", null);
            }
            else
            {
                _connectionSpeeds.SelectedItem = new CompressionInfo("", core.GetEncodingCompression() );
            }

            UIUtils.SizeTheCombo(_connectionSpeeds);
            UIUtils.ComboBoxSelectionTracker connectionSelectionTracker = new UIUtils.ComboBoxSelectionTracker(_connectionSpeeds);
            // Any change to the selection only enables Apply. Nothing is sent to the core until
            // Apply or OK.
            connectionSelectionTracker.SelectedIndexChanged += ValueChanged;

            Label colorDepthLabel = new Label();
            colorDepthLabel.Text       = KxGuiResources.ConnPropsDlg_Color_Depth;
            colorDepthLabel.AutoSize   = true;
            mainTable.Controls.Add ( colorDepthLabel, 0, 1);
            colorDepthLabel.TextAlign  = System.Drawing.ContentAlignment.MiddleRight;
            colorDepthLabel.Dock       = DockStyle.Fill;

            _colorDepth = new ComboBox();
            _colorDepth.DropDownStyle  = ComboBoxStyle.DropDownList;
            mainTable.Controls.Add(_colorDepth, 1, 1);
            _colorDepth.Dock           = DockStyle.Fill;

            foreach(RcCoreConstants.ColorDepth depth in core.GetSupportedEncodingColorDepths())
            {
                String colDepthName = KxGuiResources.ResourceManager.GetString("ColDepth_" + depth.ToString(), KxGuiResources.Culture);
                DepthInfo depthInfo = new DepthInfo(colDepthName, depth);
                _colorDepth.Items.Add(depthInfo);
            }
            // DepthInfo equality uses the depth alone, so the empty name here still selects the
            // listed entry for the core's current depth.
            _colorDepth.SelectedItem = new DepthInfo("", core.GetEncodingColorDepth());
            UIUtils.SizeTheCombo(_colorDepth);

            UIUtils.ComboBoxSelectionTracker colorDepthSelectionTracker = new UIUtils.ComboBoxSelectionTracker(_colorDepth);
            colorDepthSelectionTracker.SelectedIndexChanged += ValueChanged;

            Label smoothingLabel   = new Label();
            smoothingLabel.Text    = KxGuiResources.ConnPropsDlg_Smoothing;
            smoothingLabel.AutoSize= true;
            mainTable.Controls.Add ( smoothingLabel, 0, 2);
            smoothingLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            smoothingLabel.Dock    = DockStyle.Fill; 

            _smoothing             = new TrackBar();
            // The TrackBar stays in initialization until EndInit further down, so Minimum, Maximum
            // and Value are set as one batch.
            _smoothing.BeginInit();
            // Enum.Format with "D" gives the member's underlying number as a string, and
            // Int32.Parse turns that into a TrackBar limit.
            _smoothing.Minimum     = Int32.Parse(Enum.Format(typeof(RcCoreConstants.Smoothing) ,RcCoreConstants.Smoothing.LOW, "D"));
            _smoothing.Maximum     = Int32.Parse(Enum.Format(typeof(RcCoreConstants.Smoothing) ,RcCoreConstants.Smoothing.HIGH, "D"));
            _smoothing.LargeChange = 1;
            // The slider is first built for the LOW to HIGH range. The ICT branch below may widen
            // that range and rebuild it.
            _slider = new SmoothingSlider(_smoothing);
            mainTable.Controls.Add(_slider, 1, 2);
            _slider.Dock = DockStyle.Fill;

            RcCoreConstants.Smoothing smoothing = _core.GetSmoothing();
            // With ICT support the range is widened to include NONE before Value is set. Otherwise
            // a core value of NONE is mapped to LOW, so the value stays inside the LOW to HIGH
            // range.
            if (_core.IsEncodingIctSupported())
            {
                HandleSecretCodesToDisableSmoothing();
            }
            else if (smoothing.Equals(RcCoreConstants.Smoothing.NONE))
            {
                //workaround, as this is only supported by ICT devices yet and e.g. G2 will return wrong smoothing
                smoothing = RcCoreConstants.Smoothing.LOW;
            }


            // Value is assigned only after the range has been settled, so a value of NONE is
            // accepted when NONE is allowed.
            _smoothing.Value       = Int32.Parse(Enum.Format(typeof(RcCoreConstants.Smoothing), smoothing, "D"));
            _smoothing.ValueChanged      += ValueChanged;
            // The key handler lets Ctrl+Alt+PageUp widen the range later, while the dialog is
            // open.
            _smoothing.KeyDown += SmoothingKeyDown;
            
            mainTable.Dock         = DockStyle.Fill;
            mainTable.ResumeLayout();

            //
            //  Buttons
            //
            FlowLayoutPanel    buttons             = new FlowLayoutPanel();
            buttons.AutoSize                       = true;
            buttons.AutoSizeMode                   = AutoSizeMode.GrowAndShrink;
            buttons.Padding                        = new Padding(9, 3, 9, 9);
            buttons.Margin                         = new Padding(0);
            buttons.SuspendLayout();

            Button okButton         = new Button();
            okButton.Text           = KxGuiResources.OK;
            okButton.AutoSize       = true;
            okButton.Click         += btnOK_Click;

            Button cancelButton     = new Button();
            cancelButton.AutoSize   = true;
            cancelButton.Text       = KxGuiResources.Cancel;
            cancelButton.Click     += btnCancel_Click;

            _btnApply               = new Button();
            _btnApply.Click        += btnApply_Click;
            _btnApply.AutoSize      = true;
            _btnApply.Text          = KxGuiResources.Apply;
            _btnApply.Enabled       = false;

            buttons.Controls.Add(okButton);
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(_btnApply);
            UIUtils.equalizeControls(new Button[] { okButton, cancelButton, _btnApply });
            buttons.ResumeLayout();

            //
            //  Now put everything together
            //
            FlowLayoutPanel parentPanel = new FlowLayoutPanel();
            parentPanel.FlowDirection = FlowDirection.TopDown;
            parentPanel.AutoSize = true;
            parentPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            parentPanel.Margin = new Padding(0);
            parentPanel.SuspendLayout();
            parentPanel.Controls.Add(mainTable);
            parentPanel.Controls.Add(buttons);
            buttons.Anchor = AnchorStyles.Right;
            parentPanel.ResumeLayout();

            //
            //  Setup dialog
            //
            _smoothing.EndInit();
            this.Controls.Add(parentPanel);
            AcceptButton    = okButton;
            CancelButton     =  cancelButton;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            Text            = KxGuiResources.ConnPropsDlg_Title;
            Padding         = new Padding(0);
            ShowInTaskbar   = false;
            ResumeLayout(false);
            //
            //  enable / diable stuff based on states
            _connectionSpeeds.SelectedIndexChanged += _connectionSpeeds_SelectedIndexChanged;
            checkSpeed();
        }

        void SmoothingKeyDown(object sender, KeyEventArgs e)
        {
            // All three are required: PageUp with both Alt and Control held.
            if ((e.KeyCode == Keys.PageUp) && e.Alt && e.Control)
            {
                HandleSecretCodesToDisableSmoothing();
            }
        }

        /// <summary>
        /// do not use. hack to implement secret key sequence to disable smoothing
        /// fo performance tests ONLY
        /// </summary>
        void HandleSecretCodesToDisableSmoothing()
        {
            // Lowering Minimum to NONE changes the bar's range, so Create rebuilds the slider
            // layout to match. Running it again is harmless, because Minimum is just set to the
            // same value.
            _smoothing.Minimum     = Int32.Parse(Enum.Format(typeof(RcCoreConstants.Smoothing), RcCoreConstants.Smoothing.NONE, "D"));
            _slider.Create();
        }

        void _connectionSpeeds_SelectedIndexChanged(object sender,
            EventArgs e)
        {
            checkSpeed();
        }

        private void checkSpeed()
        {
            // Color depth can be chosen only for a concrete compression. The Auto entry, or no
            // selection at all, disables it.
            CompressionInfo compInfo = (CompressionInfo)_connectionSpeeds.SelectedItem;
            if (compInfo != null && compInfo.Compression != null)
            {
                _colorDepth.Enabled = true;
            }
            else
            {
                _colorDepth.Enabled = false;
            }
        }

        /*
        *    If something was changed, enable Apply button
        */
        void ValueChanged(object sender, EventArgs e)
        {
            _btnApply.Enabled      = true;
        }

        void btnOK_Click(object sender, EventArgs e)
        {
            // OK always applies, even when Apply is disabled. Unchanged settings are filtered out
            // inside btnApply_Click, so nothing redundant is sent or saved.
            btnApply_Click(sender, e);
            Close();
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Sends the selected settings to the core, then saves preferences. A failed core call
        /// (IOException) is only logged, and the remaining settings and the save still run.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            _btnApply.Enabled          = false;

            CompressionInfo compInfo   = (CompressionInfo) _connectionSpeeds.SelectedItem;
            DevicePreferences devPrefs = _devPrefMgr.DevicePreferences;
            
            RcCoreConstants.Compression? newCompression = null;
            bool                         changedComp    = false;
            bool                         changedDepth   = false;
            bool                         changedSmooth  = false;
            RcCoreConstants.ColorDepth?  newColorDepth  = null;
            // The compression change is detected by comparing the entry's display name with the
            // stored ConnectionSpeed.
            if (!compInfo.CompressionName.Equals(devPrefs.ConnectionSpeed))
            {
                changedComp = true;
                newCompression = compInfo.Compression;
            }

            // A throwaway all-null key equals only the Auto entry, because every other entry has a
            // non-null compression.
            if (new CompressionInfo("", null).Equals(compInfo))
            {
                if (!_core.IsEncodingAuto())
                {
                    try
                    {
                        _core.SetEncodingToAuto();
                    }
                    catch (IOException exc)
                    {
                        Logger.Error("Exception on setting Compression", exc);
                    }
                }
                // With Auto selected, a non-null stored speed is marked as changed. newCompression
                // can still be null here, and a null ConnectionSpeed is then saved to record Auto.
                if (null != devPrefs.ConnectionSpeed)    //save auto speed
                {
                    changedComp = true;
                }


            }
            else
            {
                // The auto state is read once before any setter runs. When leaving Auto, both
                // compression and depth are sent even if their values already match.
                bool              isAuto      = _core.IsEncodingAuto();
                if (isAuto  || !_core.GetEncodingCompression().Equals(compInfo.Compression))
                {
                    try {

                        _core.SetEncodingCompression(compInfo.Compression.Value, true);
                    }
                    catch (IOException exc)
                    {
                        Logger.Error("Exception on setting Compression", exc);
                    }
                }

                // The cast assumes a depth entry is selected. The constructor selected the core's
                // current depth.
                DepthInfo depthInfo       = (DepthInfo)      _colorDepth.SelectedItem;
                if (isAuto || !_core.GetEncodingColorDepth().Equals(depthInfo.Depth))
                {
                    try
                    {
                        _core.SetEncodingColorDepth(depthInfo.Depth, true);
                    }
                    catch (IOException exc)
                    {
                        Logger.Error("Exception on setting ColorDepth", exc);
                    }
                }
                
                if (!depthInfo.DepthName.Equals(devPrefs.ColorDepth))
                {
                    changedDepth  = true;
                    newColorDepth = depthInfo.Depth;
                }
            }

            // Enum.Parse accepts a numeric string. For example, a bar value of 2 becomes the
            // Smoothing member whose underlying value is 2.
            RcCoreConstants.Smoothing newSmoothing = (RcCoreConstants.Smoothing)System.Enum.Parse(typeof(RcCoreConstants.Smoothing), _smoothing.Value.ToString());
            // Smoothing is sent only when it differs from the core's current value. This happens
            // whether or not the speed is Auto.
            if (!_core.GetSmoothing().Equals(newSmoothing) )
            {
                try {
                    _core.SetSmoothing(newSmoothing);
                }
                catch (IOException exc)
                {
                    Logger.Error("Exception on setting Smoothing", exc);
                }
            }
            if (!newSmoothing.Equals(devPrefs.Smoothing))
            {
                changedSmooth = true;
            }

            // Nothing is saved when the speed, depth and smoothing choices all match what is
            // stored.
            if (changedComp || changedDepth || changedSmooth)
            {
                try
                {
                    // Builds a full copy of the stored preferences and replaces only the fields
                    // that changed. Every other field is carried over unchanged.
                    _devPrefMgr.PersistDevicePreferences(new DevicePreferences(changedDepth  ? newColorDepth  : devPrefs.ColorDepth,
                                                                               changedSmooth ? newSmoothing    : devPrefs.Smoothing,
                                                                               changedComp   ? newCompression  : devPrefs.ConnectionSpeed,
                                                                               devPrefs.ColorSubsampling,
                                                                               devPrefs.PreferredConnectionType,
                                                                               devPrefs.NoiseFilter,
                                                                               devPrefs.SmartCardReaderName,
                                                                               devPrefs.IpAddress,
                                                                               devPrefs.Description,
                                                                               devPrefs.DnsName,
                                                                               devPrefs.ProductType,
                                                                               devPrefs.Port,
                                                                               devPrefs.AutoConnectAudio,
                                                                               devPrefs.ConnectPlaybackDevice,
                                                                               devPrefs.PlaybackDevice,
                                                                               devPrefs.PlaybackFormat,
                                                                               devPrefs.PlaybackBufferSize,
                                                                               devPrefs.ConnectCaptureDevice,
                                                                               devPrefs.CaptureDevice,
                                                                               devPrefs.CaptureFormat,
                                                                               devPrefs.CaptureBufferSize));
                }
                catch (Exception exc)
                {
                    // Any save failure is caught and logged, so OK still closes the dialog.
                    Logger.Error("Exception on saving preferences", exc);
                }
            }
        }
    }
}
