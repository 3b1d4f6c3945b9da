/*
 * Lets the user choose capture and playback buffer sizes in 40 ms steps, then applies them to the
 * audio core and saves them in the device preferences. The constructor hooks ResetValues to the
 * core's connect and disconnect events, builds the controls and fills them. Dispose unhooks those
 * events. ResetValues enables each slider only when the shared audio bean has a format for that
 * direction, then reads the size from the core or from saved preferences. The OK handler converts
 * slider steps back to milliseconds, pushes them to the core, saves a rebuilt preferences object
 * and closes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.AudioCore;

namespace Com.Jalsarix.KxGui.Dialogs {
    internal class AudioSettingsDialog : Form {

         /// <summary>
         /// Audio engine that supplies the current buffer sizes and receives the new ones on OK.
         /// Its connect and disconnect events trigger a refresh of the controls.
         /// </summary>
         readonly global::Com.Jalsarix.AudioCore.AudioCore audioCore;

         /// <summary>
         /// Its CaptureFormat and PlaybackFormat being non-null decides which slider and field are
         /// enabled.
         /// </summary>
         readonly AudioBean audioBean;

         /// <summary>
         /// Supplies fallback buffer sizes when the core is not used, and stores the rebuilt
         /// preferences on OK.
         /// </summary>
         readonly DevicePreferencesManager prefMan;

        private TrackBar micSlider;
        private TrackBar spkSlider;

        private TextBox micField;
        private TextBox spkField;

        /// <summary>
        /// Sizes in milliseconds. These starting values only fill the text fields inside CreateGui,
        /// before ResetValues replaces them.
        /// </summary>
        private int micBlkSize = 120;
        private int spkBlkSize = 40;

        public AudioSettingsDialog(global::Com.Jalsarix.AudioCore.AudioCore audioCore, AudioBean audioBean, DevicePreferencesManager prefMan) {
        
            this.audioCore = audioCore;
            this.audioBean = audioBean;
            this.prefMan = prefMan;

            // Both events go to overloads that ignore their arguments and call ResetValues. The
            // enabled sliders therefore follow whether formats are available as the connection
            // changes.
            audioCore.Connected += ResetValues;
            audioCore.Disconnected += ResetValues;
            
            Text = KxGuiResources.Audio_SettingsTitle;
            StartPosition = FormStartPosition.CenterParent;
            
            CreateGui();
            // Must come after CreateGui, because ResetValues reads and writes the sliders and
            // fields that CreateGui creates.
            ResetValues();
            
            // Refreshes again on display, so the values reflect the core's state when the dialog
            // appears, not when it was built.
            Shown += (sender, e) => ResetValues();
        }

        protected override void Dispose(bool disposing) {

            base.Dispose(disposing);

            // The event handlers are removed only on a managed dispose. Without this, the core's
            // events would keep a reference to the dialog and keep calling ResetValues.
            if (disposing) {

                audioCore.Connected -= ResetValues;
                audioCore.Disconnected -= ResetValues;
            }
        }

        /// <summary> AudioCore disconnected </summary>
        private void ResetValues(object sender, bool disconnectedlocally, Exception e) {
            ResetValues();
        }

        /// <summary> AudioCore connected </summary>
        private void ResetValues(object sender) {
            ResetValues();
        }

        /// <summary>
        /// Each size comes from the core when that slider is enabled. Otherwise it comes from the
        /// saved preference if that is zero or more, or else falls back to 120 ms for capture or 40
        /// ms for playback. For example, with no capture format and a saved capture size of -1,
        /// micBlkSize becomes 120, the slider goes to step 3, and the field shows 120.
        /// </summary>
        private void ResetValues() {

            micSlider.Enabled = audioBean.CaptureFormat != null;
            spkSlider.Enabled = audioBean.PlaybackFormat != null;

            micField.Enabled = audioBean.CaptureFormat != null;
            spkField.Enabled = audioBean.PlaybackFormat != null;

            micBlkSize = audioCore != null && micSlider.Enabled ? audioCore.GetCaptureBufferSizeMs() : prefMan.DevicePreferences.CaptureBufferSize >= 0 ? prefMan.DevicePreferences.CaptureBufferSize : 120;
            spkBlkSize = audioCore != null && spkSlider.Enabled ? audioCore.GetPlaybackBufferSizeMs() : prefMan.DevicePreferences.PlaybackBufferSize >= 0 ? prefMan.DevicePreferences.PlaybackBufferSize : 40;

            // Setting the slider can raise ValueChanged, which writes the step multiple into the
            // field. The next line then overwrites the field with the size as read, so a 130 ms
            // size shows 130 beside step 3.
            SetValue(micSlider, micBlkSize);
            micField.Text = micBlkSize.ToString();

            SetValue(spkSlider, spkBlkSize);
            spkField.Text = spkBlkSize.ToString();
        }

        private void CreateGui() {

            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            AutoSize = true;

            // background 
            SuspendLayout();
            // ####################################################################################


            var tlpPref = new TableLayoutPanel();
            tlpPref.SuspendLayout();

            tlpPref.AutoSize = true;
            tlpPref.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // With four columns, the eight controls added below fill two rows in the order they
            // are added: label, slider, value field, unit label.
            tlpPref.ColumnCount = 4;
            tlpPref.RowCount = 2;
            tlpPref.Padding = new Padding(10);

            var micLbl = new Label {
                Text = KxGuiResources.Audio_CaptureBufferSize,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill
            };
            tlpPref.Controls.Add(micLbl);
            
            // Steps 1 to 10, times 40, cover 40 to 400 ms. Each key or mouse change moves exactly
            // one step.
            micSlider = new TrackBar {
                AutoSize = false,
                Size = new Size(200, 25),
                Minimum = 1,
                Maximum = 10,
                TickFrequency = 1,
                LargeChange = 1,
                SmallChange = 1
            };
            micSlider.ValueChanged += SliderValueChanged;

            // The same handler serves both KeyDown and KeyUp, so the listed keys are swallowed in
            // both directions.
            micSlider.KeyDown += HandleSliderKey;
            micSlider.KeyUp += HandleSliderKey;

            tlpPref.Controls.Add(micSlider);

            // Read-only, so the value can change only through the slider handlers and ResetValues.
            micField = new TextBox {
                Text = micBlkSize.ToString(),
                AutoSize = false,
                Width = 50,
                ReadOnly = true,
                Margin = new Padding(0, 5, 0, 0)
            };
            tlpPref.Controls.Add(micField);

            var micLbl2 = new Label {
                Text = KxGuiResources.Audio_Milliseconds,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill
            };
            tlpPref.Controls.Add(micLbl2);
           
            var spkLbl = new Label {
                Text = KxGuiResources.Audio_PlaybackBufferSize,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill
            };
            tlpPref.Controls.Add(spkLbl);

            spkSlider = new TrackBar {
                AutoSize = false,
                Size = new Size(200, 25),
                Minimum = 1,
                Maximum = 10,
                TickFrequency = 1,
                LargeChange = 1,
                SmallChange = 1
            };
            spkSlider.ValueChanged += SliderValueChanged;

            spkSlider.KeyDown += HandleSliderKey;
            spkSlider.KeyUp += HandleSliderKey;
            
            tlpPref.Controls.Add(spkSlider);
            
            spkField = new TextBox {
                Text = spkBlkSize.ToString(),
                AutoSize = false,
                Width = 50,
                ReadOnly = true,
                Margin = new Padding(0, 5, 0, 0)
            };
            tlpPref.Controls.Add(spkField);

            var spkLbl2 = new Label {
                Text = KxGuiResources.Audio_Milliseconds,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill
            };
            tlpPref.Controls.Add(spkLbl2);

        
            // Adds 10 pixels to every side of each control's existing margin. For example, a value
            // field's top margin of 5 becomes 15.
            foreach (Control c in tlpPref.Controls) {
                var margin = c.Margin;
                c.Margin = new Padding(margin.Left + 10, margin.Top + 10, margin.Right + 10, margin.Bottom + 10);
            }
            tlpPref.Dock = DockStyle.Fill;
            
            tlpPref.ResumeLayout();

            // ####################################################################################
            // ok/cancle button line
            var ctrlBtnLin = new FlowLayoutPanel {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(9, 3, 9, 9),
                Margin = new Padding(0),
                Dock = DockStyle.Fill
            };
            ctrlBtnLin.SuspendLayout();

            var btnOk = new Button {
                Text = KxGuiResources.OK, 
                AutoSize = true
            };
            // Only OK has a click handler. Cancel changes neither the core nor the preferences.
            btnOk.Click += BtnOkClick;

            var btnCancel = new Button {
                AutoSize = true, 
                Text = KxGuiResources.Cancel
            };

            ctrlBtnLin.Controls.Add(btnOk);
            ctrlBtnLin.Controls.Add(btnCancel);

            UIUtils.equalizeControls(btnOk, btnCancel);

            ctrlBtnLin.ResumeLayout();

            // ####################################################################################
            // main layout 
            var tableLayoutPanel1 = new TableLayoutPanel {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
                ColumnCount = 1,
                RowCount = 2
            };

            // ##########################################
            tableLayoutPanel1.SuspendLayout();
            tableLayoutPanel1.Controls.Add(tlpPref, 0, 0);
            tableLayoutPanel1.Controls.Add(ctrlBtnLin, 0, 1);
            ctrlBtnLin.Anchor = AnchorStyles.Right;
            // ###########################################
            tableLayoutPanel1.ResumeLayout();
            Controls.Add(tableLayoutPanel1);

            // Enter activates OK and Escape activates Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // Ends the SuspendLayout from the start of this method without forcing an immediate
            // layout pass.
            ResumeLayout(false);

            // ####################
        }

        /// <summary> Ignore up,down,page up/down keys for sliders </summary>
        private void HandleSliderKey(object sender, KeyEventArgs e) {

            // Left, Right, Home and End are not filtered, so those keys can still move the slider.
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown) {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows the selected step times 40 in the matching field. For example, step 5 shows 200.
        /// </summary>
        private void SliderValueChanged(object sender, EventArgs e) {
                
            if (sender == micSlider) {
                micField.Text = GetValue(micSlider).ToString();
                
            } else if (sender == spkSlider) {        
                spkField.Text = GetValue(spkSlider).ToString();
            }
        }
        
        /// <summary>
        /// Each direction is applied only when its slider is enabled. A failure in the core's
        /// setter is written to the console and ignored. The preferences are still saved afterwards
        /// with the slider value.
        /// </summary>
        private void BtnOkClick(object sender, EventArgs e) {
            
            if (micSlider.Enabled) {
                micBlkSize = GetValue(micSlider);
                Console.WriteLine("New mic value: " + micBlkSize);

                try {
                    // micBlkSize is always a multiple of 40 between 40 and 400 here, since it
                    // comes from GetValue.
                    audioCore.SetCaptureBufferSizeMs(micBlkSize);
                } catch (Exception) {
                    Console.WriteLine("Could not set capture buffer size");
                }
            }

            if (spkSlider.Enabled) {
                spkBlkSize = GetValue(spkSlider);
                Console.WriteLine("New spkeaker value: " + spkBlkSize);
            
                try {
                    audioCore.SetPlaybackBufferSizeMs(spkBlkSize);
                } catch (Exception) {
                    Console.WriteLine("Could not set playback buffer size");
                }
            }

            // Save  info in preferences as well
            DevicePreferences old = prefMan.DevicePreferences;

            // Copies every existing setting unchanged and swaps in the new buffer size only for
            // enabled directions. A disabled direction keeps its previously saved size.
            DevicePreferences newPref = new DevicePreferences(old.ColorDepth, old.Smoothing, old.ConnectionSpeed, 
                                                              old.ColorSubsampling, old.PreferredConnectionType, old.NoiseFilter, old.SmartCardReaderName,
                                                              old.IpAddress, old.Description, old.DnsName, old.ProductType, old.Port,
                                                              old.AutoConnectAudio, old.ConnectPlaybackDevice, old.PlaybackDevice,
                                                              old.PlaybackFormat, spkSlider.Enabled ? spkBlkSize : old.PlaybackBufferSize,
                                                              old.ConnectCaptureDevice, old.CaptureDevice, old.CaptureFormat,
                                                              micSlider.Enabled ? micBlkSize : old.CaptureBufferSize);

            // Saving happens whether or not the core accepted the sizes above.
            prefMan.PersistDevicePreferences(newPref);

            // Closes only after both the core update and the save have been attempted.
            Close();
        }

        private void SetValue(TrackBar slider, int value) {
            // Integer division maps milliseconds to a slider step, e.g. 120 ms gives 3 and 130 ms
            // also gives 3. A result outside 1..10 (under 40 ms or 440 ms and up) is clamped to
            // the slider's range.
            slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, value / 40));
        }

        private int GetValue(TrackBar slider) {
            // Inverse of SetValue for multiples of 40. For example, step 3 returns 120.
            return slider.Value * 40;
        }
    }
}
