/*
 * A modal Windows Forms dialog that lets the user pick an audio playback device and a capture
 * device, each with a format, and then connects them through the audio core. The constructor
 * builds two device panels, seeds them from the stored device preferences, and subscribes to the
 * core's Connected and ReceivedNotification events. Pressing OK copies the choices into the shared
 * audio bean, shows a progress window and starts the connection. The outcome arrives through the
 * core's events: success saves the preferences, applies buffer sizes and closes the dialog, and a
 * notification reports the result and re-enables the buttons.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using log4net;
using Com.Jalsarix;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.Core;
using Com.Jalsarix.AudioCore;
using Com.Jalsarix.KxGui.Preferences;

namespace Com.Jalsarix.KxGui.Dialogs
{
    class AudioDialog : Form
    {
        private CheckBox checkBoxPlayback;
        private ComboBox comboBoxPlaybackDevice;
        private Label labelPlaybackFormat;
        private ComboBox comboBoxPlaybackFormat;
        private CheckBox checkBoxAutoConnect;
        private CheckBox checkBoxCapture;
        private ComboBox comboBoxCaptureDevice;
        private Label labelCaptureFormat;
        private ComboBox comboBoxCaptureFormat;

        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// Owner for message boxes, including those shown after this dialog has closed.
        /// </summary>
        private Form parent;

        /// <summary>
        /// Non-null only while a connection attempt is pending; it is cleared through
        /// DisposeProgressDialog.
        /// </summary>
        private AudioProgressDialog progressDialog;

        private readonly AudioCore.AudioCore audiocore;
        private readonly AudioBean audioBean;
        /// <summary>
        /// When non-null, the playback format is fixed by the caller: the format combo stays
        /// disabled and this value is not written back to preferences.
        /// </summary>
        private readonly String targetPlaybackFormat;
        /// <summary>
        /// When non-null, the capture format is fixed, the format combo is disabled and the capture
        /// checkbox is forced off.
        /// </summary>
        private readonly String targetCaptureFormat;
        private readonly DevicePreferencesManager prefMan;
        private readonly ILog logger;

        /// <summary>
        /// Snapshots of the available devices taken once at construction; OnLoad uses their counts
        /// to decide whether the dialog can open at all.
        /// </summary>
        private List<AudioDevice> playbackDevices;
        private List<AudioDevice> captureDevices;

        public AudioDialog(AudioCore.AudioCore audiocore, AudioBean audioBean, String targetPlaybackFormat, String targetCaptureFormat, ILog logger, Form parent, DevicePreferencesManager prefMan) {
            this.audiocore = audiocore;
            this.audioBean = audioBean;
            this.targetPlaybackFormat = targetPlaybackFormat;
            this.targetCaptureFormat = targetCaptureFormat;
            this.logger = logger;
            this.parent = parent;
            this.prefMan = prefMan;

            // Devices are read before the panels are built because CreateDevicePanel fills the
            // combos from these lists.
            playbackDevices = AudioDevice.PlaybackDevices;
            captureDevices = AudioDevice.CaptureDevices;

            // Controls are created here, before CreateDevicePanel configures and places them, so
            // the fields stay valid for CheckEnabled and BtnOkClick.
            checkBoxPlayback = new CheckBox();
            checkBoxPlayback.Text = KxGuiResources.Audio_ConnectPlaybackDevice;
            comboBoxPlaybackDevice = new ComboBox();
            comboBoxPlaybackFormat = new ComboBox();
            labelPlaybackFormat = new Label();
            labelPlaybackFormat.Text = KxGuiResources.Audio_Format;
            checkBoxAutoConnect = new CheckBox();
            checkBoxAutoConnect.Text = KxGuiResources.Audio_AutoConnectSpeaker;

            checkBoxCapture = new CheckBox();
            checkBoxCapture.Text = KxGuiResources.Audio_ConnectCaptureDevice;
            comboBoxCaptureDevice = new ComboBox();
            comboBoxCaptureFormat = new ComboBox();
            labelCaptureFormat = new Label();
            labelCaptureFormat.Text = KxGuiResources.Audio_Format;

            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            SuspendLayout();
            
            // The playback panel carries the auto-connect checkbox as an extra row and passes
            // allowShare true, so its checkbox is always enabled when devices exist.
            Control devicePanel = CreateDevicePanel(KxGuiResources.Audio_Playback, checkBoxPlayback, comboBoxPlaybackDevice, comboBoxPlaybackFormat, labelPlaybackFormat, playbackDevices, prefMan.DevicePreferences.ConnectPlaybackDevice, prefMan.DevicePreferences.PlaybackDevice, true, targetPlaybackFormat, new Control[] { checkBoxAutoConnect });
            checkBoxAutoConnect.Checked = prefMan.DevicePreferences.AutoConnectAudio;

            // Capture passes allowShare false, so a fixed target capture format disables and
            // unchecks the capture checkbox.
            Control capturePanel = CreateDevicePanel(KxGuiResources.Audio_Capture, checkBoxCapture, comboBoxCaptureDevice, comboBoxCaptureFormat, labelCaptureFormat, captureDevices, prefMan.DevicePreferences.ConnectCaptureDevice, prefMan.DevicePreferences.CaptureDevice, false, targetCaptureFormat, null);

            FlowLayoutPanel footerPanel = new FlowLayoutPanel();
            footerPanel.AutoSize = true;
            footerPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            footerPanel.Padding = new Padding(9, 3, 9, 9);
            footerPanel.Margin = new Padding(0);
            footerPanel.Dock = DockStyle.Fill;
            footerPanel.SuspendLayout();
            
            btnOK = new Button();
            btnOK.Text = KxGuiResources.OK;
            btnOK.AutoSize = true;
            btnOK.Click += new EventHandler(BtnOkClick);
            footerPanel.Controls.Add(btnOK);
            
            btnCancel = new Button();
            btnCancel.AutoSize = true;
            btnCancel.Text = KxGuiResources.Cancel;
            footerPanel.Controls.Add(btnCancel);

            // The two buttons are sized to match each other.
            UIUtils.equalizeControls(new Button[]{btnOK, btnCancel});

            footerPanel.ResumeLayout();

            TableLayoutPanel tablePanel = new TableLayoutPanel();
            tablePanel.AutoSize = true;
            tablePanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tablePanel.Margin = new Padding(0);
            tablePanel.ColumnCount = 1;
            tablePanel.RowCount = 3;
            tablePanel.SuspendLayout();
            tablePanel.Controls.Add(devicePanel, 0, 0);
            tablePanel.Controls.Add(capturePanel, 0, 1);
            tablePanel.Controls.Add(footerPanel, 0, 2);
            // Anchoring the footer right inside the single-column table pushes the buttons to the
            // right edge.
            footerPanel.Anchor = AnchorStyles.Right;
            tablePanel.ResumeLayout();

            Controls.Add(tablePanel);

            AcceptButton = btnOK;
            CancelButton = btnCancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = KxGuiResources.Audio_ConnectAudioDevice;
            Padding = new Padding(0);
            ShowInTaskbar = false;
            ResumeLayout(false);

            // Handlers are attached only after the panels set their initial SelectedIndex, so
            // building the panels does not fire CheckDeviceChanged.
            checkBoxPlayback.CheckedChanged += new EventHandler(CheckEnabledChanged);
            checkBoxCapture.CheckedChanged += new EventHandler(CheckEnabledChanged);
            comboBoxPlaybackDevice.SelectedIndexChanged += new EventHandler(CheckDeviceChanged);
            comboBoxCaptureDevice.SelectedIndexChanged += new EventHandler(CheckDeviceChanged);

            // The initial format lists use the fixed target format when one is given and otherwise
            // the stored preference. Later device changes pass only the target, which may be null.
            CheckEnabled();
            CheckFormat(comboBoxPlaybackDevice, comboBoxPlaybackFormat, targetPlaybackFormat != null ? targetPlaybackFormat : prefMan.DevicePreferences.PlaybackFormat);
            CheckFormat(comboBoxCaptureDevice, comboBoxCaptureFormat, targetCaptureFormat != null ? targetCaptureFormat : prefMan.DevicePreferences.CaptureFormat);
            
            // Subscribed last, once every control exists. Dispose removes both handlers.
            audiocore.Connected += AudioConnected;
            audiocore.ReceivedNotification += AudioReceivedNotification;
        }

        /// <summary>
        /// When neither device list has entries, the form reports an error to the parent and closes
        /// itself before base.OnLoad runs, so it never appears.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            if (playbackDevices.Count == 0 && captureDevices.Count == 0) {
                audioBean.errorMessage(parent, KxGuiResources.Audio_NoDevices);
                Close();
                this.Dispose();
            } else {
                base.OnLoad(e);
            }
        }

        /// <summary>
        /// Unhooking the core events stops the core from calling into a disposed form. Any open
        /// progress window is closed as well.
        /// </summary>
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if (disposing) {
                audiocore.Connected -= AudioConnected;
                audiocore.ReceivedNotification -= AudioReceivedNotification;
                DisposeProgressDialog();
            }
        }

        /// <summary>
        /// Configures the given controls and stacks them in a group box: checkbox, device combo,
        /// format label, format combo, then any additional items. It also sets the checkbox state
        /// and preselects a device. With an empty device list the checkbox is disabled and the
        /// device combo stays empty.
        /// </summary>
        private Control CreateDevicePanel(String text, CheckBox check, ComboBox deviceCombo, ComboBox formatCombo, Label label, List<AudioDevice> devices, Boolean connect, String device, Boolean allowShare, String targetFormat, Control[] additionalItems) {
            double factor = this.GetScalingFactor();
            check.AutoSize = true;
            check.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Sizes scale with the display factor: at a factor of 1.5 each combo becomes 450 by
            // 36.
            deviceCombo.Size = new Size((int)(300 * factor), (int)(24 * factor));
            deviceCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            formatCombo.Size = new Size((int)(300 * factor), (int)(24 * factor));
            formatCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            label.AutoSize = true;
            label.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            TableLayoutPanel innerPanel = new TableLayoutPanel();
            innerPanel.AutoSize = true;
            innerPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            innerPanel.ColumnCount = 1;
            innerPanel.RowCount = 4;
            innerPanel.SuspendLayout();
            innerPanel.Controls.Add(check, 0, 0);
            innerPanel.Controls.Add(deviceCombo, 0, 1);
            innerPanel.Controls.Add(label, 0, 2);
            innerPanel.Controls.Add(formatCombo, 0, 3);

            if (additionalItems != null) {
                foreach (Control c in additionalItems) {
                    c.AutoSize = true;
                    // Each extra control goes into a new row: RowCount is read as the row index
                    // and then incremented, so the first extra item lands in row 4.
                    innerPanel.Controls.Add(c, 0, innerPanel.RowCount++);
                }
            }
            innerPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            innerPanel.Padding = new Padding(0);
            innerPanel.Margin = new Padding(0);
            innerPanel.ResumeLayout();

            GroupBox panel = new GroupBox();
            panel.SuspendLayout();
            panel.AutoSize = true;
            panel.Controls.Add(innerPanel);
            panel.Text = text;
            panel.Padding = new Padding(10, 20, 10, 0);
            panel.Margin = new Padding(10);
            panel.Dock = DockStyle.Fill;
            panel.ResumeLayout();

            if (devices.Count <= 0) {
                check.Enabled = false;
            } else {
                if (allowShare) {
                    check.Enabled = true;
                    check.Checked = connect;
                } else {
                    // With a fixed target format, capture cannot be toggled and starts unchecked.
                    // Without one, the stored connect flag is restored.
                    check.Enabled = targetFormat == null;
                    check.Checked = targetFormat == null ? connect : false;
                }

                // The last device matching the stored name wins. If none matches, the index stays
                // 0 and the first device is selected.
                int index = 0;
                int i = 0, len = devices.Count;
                for (; i < len; i++) {
                    AudioDevice audioDevice = devices[i];
                    deviceCombo.Items.Add(audioDevice);
                    if (global::Com.Jalsarix.KxGui.Helpers.AudioHelper.DeviceMatches(audioDevice, device)) {
                        index = i;
                    }
                }
                deviceCombo.SelectedIndex = index;
            }
            return panel;
        }

        /// <summary>
        /// Keeps the enabled state of the controls in step with both checkboxes.
        /// </summary>
        private void CheckEnabledChanged(object sender, EventArgs e) {
            CheckEnabled();
        }

        /// <summary>
        /// Rebuilds only the format list that belongs to the combo whose selection changed.
        /// </summary>
        private void CheckDeviceChanged(object sender, EventArgs e) {
            if (sender == comboBoxPlaybackDevice) {
                CheckFormat(comboBoxPlaybackDevice, comboBoxPlaybackFormat, targetPlaybackFormat);
            } else if (sender == comboBoxCaptureDevice) {
                CheckFormat(comboBoxCaptureDevice, comboBoxCaptureFormat, targetCaptureFormat);
            }
        }

        private void CheckEnabled() {
            // OK is usable only when at least one section is checked, so BtnOkClick normally has
            // at least one device to connect.
            btnOK.Enabled = checkBoxCapture.Checked || checkBoxPlayback.Checked;
            comboBoxPlaybackDevice.Enabled = checkBoxPlayback.Checked;
            comboBoxPlaybackFormat.Enabled = checkBoxPlayback.Checked && targetPlaybackFormat == null;
            labelPlaybackFormat.Enabled = checkBoxPlayback.Checked && targetPlaybackFormat == null;
            checkBoxAutoConnect.Enabled = checkBoxPlayback.Checked;
            comboBoxCaptureDevice.Enabled = checkBoxCapture.Checked;
            comboBoxCaptureFormat.Enabled = checkBoxCapture.Checked && targetCaptureFormat == null;
            labelCaptureFormat.Enabled = checkBoxCapture.Checked && targetCaptureFormat == null;
        }

        /// <summary>
        /// Refills the format combo with the selected device's supported formats and picks one. It
        /// does nothing when no device is selected, for example when the device list is empty.
        /// </summary>
        private void CheckFormat(ComboBox dev, ComboBox fmt, String preselect) {
            var audioDev = dev.SelectedItem;
            if (audioDev == null)
                return;
            AudioDevice audioDevice = (AudioDevice) audioDev;

            // Captured before Clear so that, without a preselect, the previous selection can be
            // kept when the same object reappears.
            Object prevFormat = fmt.SelectedItem;
            fmt.Items.Clear();

            int index = -1;
            List<AudioFormat> formats = audioDevice.SupportedFormats;
            int i = 0, len = formats.Count;
            for (; i < len; i++) {
                AudioFormat format = formats[i];
                fmt.Items.Add(format);
                // The && binds tighter than ||. A format is chosen either by reference equality
                // with the previous item when there is no preselect, or by matching its short
                // string to the preselect. If several formats match, the last one wins.
                if (preselect == null && (object)format == prevFormat || format.ToShortString().Equals(preselect)) {
                    index = i;
                }
            }
            // If nothing matched, a preselect is parsed and inserted at the top, shifting the real
            // formats down. For example, formats A and B with preselect X give the list X, A, B
            // with X selected. Without a preselect, the first format is chosen.
            if (index == -1) {
                if (preselect != null) {
                    fmt.Items.Insert(0, AudioFormat.FromShortString(preselect));
                }
                fmt.SelectedIndex = 0;
            } else {
                fmt.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Only a visible progress window is closed and released. A hidden one keeps its field
        /// value.
        /// </summary>
        private void DisposeProgressDialog() {
            if (progressDialog != null && progressDialog.Visible) {
                progressDialog.Close();
                progressDialog.Dispose();
                progressDialog = null;
            }
        }

        /// <summary>
        /// Handles the core's response to a connection attempt. Either way, the progress window is
        /// removed afterwards.
        /// </summary>
        private void AudioReceivedNotification(object sender, NotificationEvent evt) {
            // This one error code closes the dialog and shows a fixed warning instead of passing
            // the event to the bean.
            if (evt.ErrorCode == -1862139899) {
                Close();
                MsgBox.Show(parent, KxGuiResources.Audio_UsbnotconnConnectionMessage, KxGuiResources.NOTIFICATION_TITLE_WARNING, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } else {
                // Other notifications go through the bean. Errors and quits also disconnect the
                // core, and the buttons are re-enabled so the user can retry or cancel.
                audioBean.notificationReceived(parent, evt);
                if (evt.IsError() || evt.IsQuit()) {
                    audiocore.Disconnect();
                }
                btnOK.Enabled = btnCancel.Enabled = true;
            }
            DisposeProgressDialog();
        }

        /// <summary>
        /// Builds a fresh preferences object that copies every non-audio field unchanged and
        /// replaces the audio fields from the bean, which ConnectAudio filled.
        /// </summary>
        private void SavePreferences() {
            // A side counts as connected only when both its device and its format are set.
            // Otherwise its stored device and format are kept but its connect flag becomes false.
            bool hasPlayback = audioBean.PlaybackDevice != null && audioBean.PlaybackFormat != null;
            bool hasCapture = audioBean.CaptureDevice != null && audioBean.CaptureFormat != null;
            DevicePreferences pref = prefMan.DevicePreferences;
            // Arguments are positional. For example, with playback on and no fixed target, the
            // device name and the format's short string replace the stored values. With a fixed
            // target, the stored format is kept.
            DevicePreferences newPref = new DevicePreferences(
            pref.ColorDepth,
            pref.Smoothing,
            pref.ConnectionSpeed,
            pref.ColorSubsampling,
            pref.PreferredConnectionType,
            pref.NoiseFilter,
            pref.SmartCardReaderName,
            pref.IpAddress,
            pref.Description, pref.DnsName, pref.ProductType, pref.Port,
            audioBean.AutoConnectAudio,
            hasPlayback,
            hasPlayback ? audioBean.PlaybackDevice.ToString() : pref.PlaybackDevice,
            targetPlaybackFormat == null ? (hasPlayback ? audioBean.PlaybackFormat.ToShortString() : pref.PlaybackFormat) : pref.PlaybackFormat,
            pref.PlaybackBufferSize,
            hasCapture,
            hasCapture ? audioBean.CaptureDevice.ToString() : pref.CaptureDevice,
            targetCaptureFormat == null ? (hasCapture ? audioBean.CaptureFormat.ToShortString() : pref.CaptureFormat) : pref.CaptureFormat,
            pref.CaptureBufferSize
           );

            prefMan.PersistDevicePreferences(newPref);
        }


        /// <summary>
        /// Copies the current preferences unchanged except for the auto-connect flag, which is set
        /// to false, and persists them. It needs no dialog instance.
        /// </summary>
        public static void SaveFalseAsAutoConnectAudio(DevicePreferencesManager manager) {
            DevicePreferences pref = manager.DevicePreferences;
            DevicePreferences newPref = new DevicePreferences(
            pref.ColorDepth,
            pref.Smoothing,
            pref.ConnectionSpeed,
            pref.ColorSubsampling,
            pref.PreferredConnectionType,
            pref.NoiseFilter,
            pref.SmartCardReaderName,
            pref.IpAddress,
            pref.Description, pref.DnsName, pref.ProductType, pref.Port,
            false,
            pref.ConnectPlaybackDevice, pref.PlaybackDevice, pref.PlaybackFormat, pref.PlaybackBufferSize,
            pref.ConnectCaptureDevice, pref.CaptureDevice, pref.CaptureFormat, pref.CaptureBufferSize);

            manager.PersistDevicePreferences(newPref);
        }

        private void ApplyBufferSizes() {
            try {
                // set buffer size for playback and capture, if set and different from default
                int bufferSize = prefMan.DevicePreferences.PlaybackBufferSize;
                int resultBufferSize = bufferSize;
                // A negative setting skips the call, as does a playback setting of exactly 40 or
                // no playback format. For example, a setting of 60 with playback selected calls
                // SetPlaybackBufferSizeMs(60).
                if (bufferSize >= 0 && resultBufferSize != 40 && audioBean.PlaybackFormat != null) {
                    audiocore.SetPlaybackBufferSizeMs(resultBufferSize);
                }
                bufferSize = prefMan.DevicePreferences.CaptureBufferSize;
                resultBufferSize = bufferSize;
                // The same rule applies to capture, with 120 as the value that is skipped.
                if (bufferSize >= 0 && resultBufferSize != 120 && audioBean.CaptureFormat != null) {
                    audiocore.SetCaptureBufferSizeMs(resultBufferSize);
                }
            } catch (Exception e) { // no failure here should prevent successful connection
                logger.Warn("Could not set buffer size.", e);
            }
        }

        /// <summary>
        /// Runs on a successful connection. Preferences are saved before the buffer sizes are
        /// applied, and the progress window goes away before this form closes and the success
        /// message appears over the parent.
        /// </summary>
        private void AudioConnected(Object sender) {
            SavePreferences();
            ApplyBufferSizes();
            DisposeProgressDialog();
            Close();
            MsgBox.Show(parent, KxGuiResources.Audio_SuccessfulConnectionMessage, KxGuiResources.Audio_SuccessfulConnectionTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Collects selections only from the sections whose checkboxes are ticked, then starts the
        /// connection.
        /// </summary>
        private void BtnOkClick(object sender, EventArgs e) {
            AudioDevice playbackDevice = null;
            AudioDevice captureDevice = null;
            AudioFormat playbackFormat = null;
            AudioFormat captureFormat = null;
            Boolean autoConnectAudio = checkBoxAutoConnect.Checked;

            if (checkBoxPlayback.Checked) {
                playbackDevice = (AudioDevice) comboBoxPlaybackDevice.SelectedItem;
                playbackFormat = (AudioFormat) comboBoxPlaybackFormat.SelectedItem;
            }

            if (checkBoxCapture.Checked) {
                captureDevice = (AudioDevice) comboBoxCaptureDevice.SelectedItem;
                captureFormat = (AudioFormat) comboBoxCaptureFormat.SelectedItem;
            }

            // Nothing happens when neither checked section has a selected format.
            if (playbackFormat == null && captureFormat == null) {
                return;
            }

            // The buttons stay disabled until AudioReceivedNotification or an exception below
            // re-enables them. On success the form closes instead.
            btnOK.Enabled = btnCancel.Enabled = false;
            progressDialog = new AudioProgressDialog();
            progressDialog.Show(this);

            try {
                ConnectAudio(playbackDevice, playbackFormat, captureDevice, captureFormat, autoConnectAudio);
            } catch (AudioException ae) {
                logger.Error(T.@_("Unexpected Error happened during Audio connection."), ae);
                audioBean.errorMessage(this, ae.Message);
                DisposeProgressDialog();
                btnOK.Enabled = btnCancel.Enabled = true;
            } catch (System.Exception ex) {
                logger.Error(T.@_("Unexpected Error happened during Audio connection."), ex);
                audioBean.errorMessage(parent, T.@_("Unexpected Error happened during Audio connection."));
                DisposeProgressDialog();
                btnOK.Enabled = btnCancel.Enabled = true;
            }
        }

        /// <summary>
        /// The choices are stored in the bean before connecting because SavePreferences and
        /// ApplyBufferSizes read them from there once the core reports success.
        /// </summary>
        private void ConnectAudio(AudioDevice playbackDevice, AudioFormat playbackFormat, AudioDevice captureDevice, AudioFormat captureFormat, Boolean autoConnectAudio) {
            audioBean.PlaybackDevice = playbackDevice;
            audioBean.PlaybackFormat = playbackFormat;
            audioBean.CaptureDevice = captureDevice;
            audioBean.CaptureFormat = captureFormat;
            audioBean.AutoConnectAudio = autoConnectAudio;

            // EricKey takes precedence over RdmSession. Only the RdmSession path also passes the
            // proxy connection id and its SSL flag.
            if (audioBean.EricKey != null) {
                audiocore.ConnectAudioWithEricKey(audioBean.Host, audioBean.Port, audioBean.SslMode, audioBean.RfbSessionId, audioBean.MsIndex, playbackDevice, playbackFormat, captureDevice, captureFormat, audioBean.EricKey);
            } else if (audioBean.RdmSession != null) {
                audiocore.ConnectAudioWithRdmSession(audioBean.Host, audioBean.Port, audioBean.SslMode, audioBean.RfbSessionId, audioBean.MsIndex, playbackDevice, playbackFormat, captureDevice, captureFormat, audioBean.RdmSession, audioBean.ProxyConnectionId, audioBean.ProxyUseSsl);
            } else {
                throw new AudioException(T.@_("Authentication parameters missing!"));
            }
        }
    }

    /// <summary>
    /// A small modeless window with a single centred message and no buttons. BtnOkClick shows it
    /// while a connection is pending, and the owning dialog closes it.
    /// </summary>
    class AudioProgressDialog : Form
    {
        public AudioProgressDialog() {
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            SuspendLayout();

            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.BorderStyle = BorderStyle.FixedSingle;
            panel.Dock = DockStyle.Fill;
            panel.Margin = new Padding(0);
            // The large vertical padding gives the message a tall window around it.
            panel.Padding = new Padding(9, 45, 9, 45);
            panel.AutoSize = true;
            panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            Label l = new Label();
            l.Text = KxGuiResources.Audio_ConnectionInProgressMessage;
            l.Dock = DockStyle.Fill;
            l.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            l.AutoSize = true;
            panel.Controls.Add(l);

            this.Controls.Add(panel);
            
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = KxGuiResources.Audio_ConnectionInProgressTitle;
            Padding = new Padding(0);
            ShowInTaskbar = false;
            ResumeLayout(false);
        }
    }
}
