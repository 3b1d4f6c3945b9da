/*
 * Shows and edits the terminal block configuration held by an RcCore instance in a fixed dialog.
 * The constructor reads the current configuration and builds the layout: a state label, an on/off
 * radio with its buttons, a blink radio with an interval box, and OK, Cancel and Apply buttons. A
 * pulse button is added only when the core reports pulse support. On, Off and Pulse apply at once,
 * while radio and interval changes only enable Apply, and Apply or OK then infer the action from
 * the control states. After each successful apply, and on every TerminalBlockConfigChanged event
 * from the core, FillData refreshes the stored config and the enabled state of each control.
 */
using System;
using System.Windows.Forms;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui.Dialogs
{
    internal class ExternalDeviceSettingsDialog : Form
    {
        private readonly RcCore.RcCore _rcCore;

        /// <summary>
        /// Last configuration shown by FillData; ActionClicked compares against its Action to
        /// decide which of On and Off stays disabled.
        /// </summary>
        private TerminalBlockConfig _config;

        private readonly Button _btnApply;
        private readonly Label _stateLabel;
        private readonly RadioButton _onOffRadio;
        private readonly RadioButton _blinkRadio;
        private readonly Button _onButton;
        private readonly Button _offButton;
        /// <summary>
        /// Stays null when the core reports no pulse support, so every use of it is null-checked
        /// and its presence also switches the interval layout and range.
        /// </summary>
        private readonly Button _pulseButton;
        private readonly TextBox _blinkIntervalInput;
        private readonly Label _blinkIntervalLabel;

        public ExternalDeviceSettingsDialog(RcCore.RcCore rccore)
        {
            // Button widths scale with this factor, so a factor of 1.5 turns the base width of 80
            // into 120.
            var scaling = this.GetScalingFactor();
            _config = rccore.GetTerminalBlockConfig();

            _rcCore = rccore;
            this.StartPosition = FormStartPosition.CenterParent;            
            this.AutoSize = true;            
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Layout stays suspended while the whole tree is built and resumes with
            // ResumeLayout(false) near the end of the constructor.
            this.SuspendLayout();

            var mainTableLayout = new TableLayoutPanel();
            mainTableLayout.SuspendLayout();
            mainTableLayout.AutoSize = true;
            mainTableLayout.Dock = DockStyle.Fill;
            mainTableLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            mainTableLayout.ColumnCount = 1;
            mainTableLayout.RowCount = 2;
            mainTableLayout.Padding = new Padding(10);
            _stateLabel = new Label {AutoSize = true, Dock = DockStyle.Fill};
            mainTableLayout.Controls.Add(_stateLabel);

            var actionGroupBox = new GroupBox();
            actionGroupBox.AutoSize = true;
            actionGroupBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            actionGroupBox.Dock = DockStyle.Fill;
            actionGroupBox.Text = KxGuiResources.ExternalDevice_Actions;

            var actionTableLayout = new TableLayoutPanel();
            actionTableLayout.AutoSize = true;
            actionTableLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            actionTableLayout.Dock = DockStyle.Fill;
            actionTableLayout.ColumnCount = 1;
            actionTableLayout.RowCount = 4;
            actionTableLayout.SuspendLayout();

            _onOffRadio = new RadioButton { Text = KxGuiResources.ExternalDevice_TurnOnOff, AutoSize = true, Dock = DockStyle.Fill };
            actionTableLayout.Controls.Add(_onOffRadio);

            var onOffButtonTableLayout = new TableLayoutPanel();
            onOffButtonTableLayout.AutoSize = true;
            onOffButtonTableLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            onOffButtonTableLayout.Dock = DockStyle.Fill;            
            onOffButtonTableLayout.SuspendLayout();
            onOffButtonTableLayout.Margin  = new Padding(20, 0, 10, 0);

            _onButton = new Button { Text = KxGuiResources.ExternalDevice_TurnOn, Dock = DockStyle.Left, Width = (int)(80 * scaling) };
            onOffButtonTableLayout.Controls.Add(_onButton);
            _offButton = new Button { Text = KxGuiResources.ExternalDevice_TurnOff, Dock = DockStyle.Left, Width = (int)(80 * scaling) };
            onOffButtonTableLayout.Controls.Add(_offButton);
            if (_rcCore.IsTerminalBlockPulseSupported())
            {
                _pulseButton = new Button {Text = KxGuiResources.ExternalDevice_Pulse, Dock= DockStyle.Left, Width = (int)(80 * scaling) };
                onOffButtonTableLayout.Controls.Add(_pulseButton);
            }
            // One column per button added above, so two columns without pulse support and three
            // with it.
            onOffButtonTableLayout.ColumnCount = onOffButtonTableLayout.Controls.Count;
            onOffButtonTableLayout.RowCount = 1;

            onOffButtonTableLayout.ResumeLayout();

            actionTableLayout.Controls.Add(onOffButtonTableLayout);

            _blinkRadio = new RadioButton { Text = KxGuiResources.ExternalDevice_Blink, AutoSize = true, Dock = DockStyle.Fill };
            actionTableLayout.Controls.Add(_blinkRadio);

            var intervalTableLayout = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill
            };
            intervalTableLayout.SuspendLayout();
            intervalTableLayout.Margin = new Padding(0);

            // With a pulse button the interval serves pulses as well, so its label sits above the
            // box in two rows; otherwise box and label share one row.
            _blinkIntervalInput = new TextBox { AutoSize = true, Dock = DockStyle.Fill, Width = (int)(30 * scaling)};
            if (_pulseButton != null)
            {
                _blinkIntervalInput.Margin = new Padding(24, 5, 14, 5);
                _blinkIntervalLabel = new Label
                {
                    Text = KxGuiResources.ExternalDevice_PulseBlinkInterval,
                    AutoSize = true,
                    Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft
                };
                intervalTableLayout.ColumnCount = 1;
                intervalTableLayout.RowCount = 2;
                intervalTableLayout.Controls.Add(_blinkIntervalLabel);
                intervalTableLayout.Controls.Add(_blinkIntervalInput);
            }
            else
            {
                _blinkIntervalInput.Margin = new Padding(24, 5, 5, 5);                
                _blinkIntervalLabel = new Label
                {
                    Text = KxGuiResources.ExternalDevice_BlinkInterval,
                    AutoSize = true,
                    Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft
                };
                intervalTableLayout.ColumnCount = 2;
                intervalTableLayout.RowCount = 1;
                intervalTableLayout.Controls.Add(_blinkIntervalInput);
                intervalTableLayout.Controls.Add(_blinkIntervalLabel);
            }
            

            intervalTableLayout.ResumeLayout();

            actionTableLayout.Controls.Add(intervalTableLayout);

            actionTableLayout.ResumeLayout();

            actionGroupBox.Controls.Add(actionTableLayout);
            mainTableLayout.Controls.Add(actionGroupBox);

            mainTableLayout.ResumeLayout();

            var buttonsTableLayout = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(9, 3, 9, 9),
                Margin = new Padding(0)
            };
            buttonsTableLayout.SuspendLayout();

            var btnOk = new Button
            {
                Text = KxGuiResources.OK,
                AutoSize = true
            };

            var btnCancel = new Button
            {
                AutoSize = true,
                Text = KxGuiResources.Cancel
            };

            _btnApply = new Button
            {
                AutoSize = true,
                Text = KxGuiResources.Apply,
                Enabled = false
            };

            buttonsTableLayout.Controls.Add(btnOk);
            buttonsTableLayout.Controls.Add(btnCancel);
            buttonsTableLayout.Controls.Add(_btnApply);

            Control[] buttons = new Control[] { btnOk, btnCancel, _btnApply };
            UIUtils.equalizeControls(buttons);

            buttonsTableLayout.ResumeLayout();

            var tableLayout = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0)
            };
            tableLayout.SuspendLayout();

            tableLayout.Controls.Add(mainTableLayout);
            tableLayout.Controls.Add(buttonsTableLayout);

            buttonsTableLayout.Anchor = AnchorStyles.Right;
            tableLayout.ResumeLayout();

            // Filling runs before the handlers are attached, so setting the interval text here
            // cannot fire IntervalChanged and enable Apply.
            FillData(_config);

            _onOffRadio.Click += ActionClicked;
            _onButton.Click += ActionClicked;
            _offButton.Click += ActionClicked;
            _blinkRadio.Click += ActionClicked;
            if (_pulseButton != null)
            {
                _pulseButton.Click += ActionClicked;
            }
            _blinkIntervalInput.TextChanged += IntervalChanged;
            _btnApply.Click += btnApply_Click;
            btnOk.Click += btnOK_Click;
            _btnApply.Enabled = false;

            this.Controls.Add(tableLayout);

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Text = KxGuiResources.ExternalDevice_Title;
            this.Padding = new Padding(0);
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);

            // Apply is disabled once more after the form appears, so the dialog opens with no
            // pending change.
            Shown += DialogShown;
            // This subscription is removed in Dispose, so a disposed dialog no longer receives
            // configuration updates.
            rccore.TerminalBlockConfigChanged += TerminalBlockConfigChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribes before base disposal so the core stops calling FillData on controls
            // that are being torn down.
            _rcCore.TerminalBlockConfigChanged -= TerminalBlockConfigChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Pushes configuration changes from the core into the controls. This also replaces
        /// _config, which later on/off enablement depends on.
        /// </summary>
        private void TerminalBlockConfigChanged(object sender, TerminalBlockConfig config)
        {
            FillData(config);
        }

        private void DialogShown(object sender, EventArgs e)
        {
            _btnApply.Enabled = false;
        }

        private void IntervalChanged(object sender, EventArgs e)
        {
            _btnApply.Enabled = true;
        }

        /// <summary>
        /// Shared handler for both radios and the On, Off and Pulse buttons. Any of these clicks
        /// marks a pending change by enabling Apply.
        /// </summary>
        private void ActionClicked(object sender, EventArgs e)
        {
            _btnApply.Enabled = true;

            // The interval stays editable whenever a pulse button exists, because the interval is
            // then also used for pulses, not only for blinking.
            _blinkIntervalInput.Enabled = _blinkIntervalLabel.Enabled = _blinkRadio.Checked || _pulseButton != null;
            // On and Off work only in on/off mode, and the one matching the current action stays
            // disabled. With _config at ON, On is disabled and Off enabled; with BLINK, both are
            // enabled.
            _onButton.Enabled = _onOffRadio.Checked && _config.Action != TerminalBlockConfig.ActionType.ON;
            _offButton.Enabled = _onOffRadio.Checked && _config.Action != TerminalBlockConfig.ActionType.OFF;
            if (_pulseButton != null)
                 _pulseButton.Enabled = _onOffRadio.Checked;
            // Only the three push buttons apply immediately with an explicit action. Radio clicks
            // just update enablement and wait for Apply or OK.
            if (sender == _onButton) //On
            {
                ApplySettings(TerminalBlockConfig.ActionType.ON);
            }
            else if (sender == _offButton) //Off
            {
                ApplySettings(TerminalBlockConfig.ActionType.OFF);                
            }
            else if (_pulseButton != null && sender == _pulseButton) //Pulse
            {
                ApplySettings(TerminalBlockConfig.ActionType.PULSE);                
            }
        }

        /// <summary>
        /// Rereads the configuration from the core rather than using _config, then checks that the
        /// block is enabled. It validates the interval only if the box is enabled, picks the action
        /// and pushes the update. Each failure shows a message and returns false, which OK uses to
        /// keep the dialog open.
        /// </summary>
        private bool ApplySettings(TerminalBlockConfig.ActionType? action)
        {
            var actualConfig = _rcCore.GetTerminalBlockConfig();
            if (!actualConfig.Enabled)
            {
                MsgBox.Show(this, KxGuiResources.ExternalDevice_IsDisabled, KxGuiResources.Options_InvalidValue, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (_blinkIntervalInput.Enabled)
            {
                // The allowed range is 1 to 100 with pulse support and 1 to 10 without. For
                // example, "15" without pulse, "0" or "abc" are all rejected, and the message
                // names the maximum.
                int max = _pulseButton != null ? 100 : 10;
                int interval = -1;
                if (!int.TryParse(_blinkIntervalInput.Text, out interval) || interval < 1 || interval > max)
                {
                    MsgBox.Show(this, string.Format(KxGuiResources.ExternalDevice_IntervalWrong, max), KxGuiResources.Options_InvalidValue, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                actualConfig.BlinkInterval = interval;
            }

            // A null action comes from Apply or OK and is inferred from the controls. In on/off
            // mode, the enabled button is the opposite of the current state, so that state is
            // kept. If both buttons share one state, BLINK is chosen.
            if (!action.HasValue)
            {
                if (_onOffRadio.Checked)
                {
                    if (_onButton.Enabled == _offButton.Enabled)
                    {
                        action = TerminalBlockConfig.ActionType.BLINK;
                    } else if (_onButton.Enabled)
                    {
                        // On is enabled only while the device is off, so the current OFF state is
                        // kept.
                        action = TerminalBlockConfig.ActionType.OFF;
                    }
                    else
                    {
                        action = TerminalBlockConfig.ActionType.ON;
                    }                   
                }
                else if (_blinkRadio.Checked)
                {
                    action = TerminalBlockConfig.ActionType.BLINK;
                }
            }
            // If neither radio is checked and no action was passed, the action read from the core
            // is left unchanged.
            actualConfig.Action = action ?? actualConfig.Action;
                        
            // Any exception from the update shows an error and returns false. FillData is then
            // skipped, so the user's input stays on screen.
            try
            {
                _rcCore.UpdateTerminalBlockConfig(actualConfig);
                FillData(actualConfig);
            }
            catch (Exception)
            {
                MsgBox.Show(this, KxGuiResources.ExternalDevice_Error, KxGuiResources.NOTIFICATION_TITLE_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
                        
            return true;
        }

        /// <summary>
        /// Applies only when changes are pending, shown by Apply being enabled. If applying fails
        /// the dialog stays open; otherwise it closes.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            if (_btnApply.Enabled)
            {
                var success = ApplySettings(null);
                if (!success)
                {
                    return;
                }
            }
            this.Close();
        }

        private void btnApply_Click(object sender, EventArgs e)
        {
            // Apply is disabled only after a successful apply. FillData inside ApplySettings can
            // rewrite the interval text and, through IntervalChanged, enable it again first.
            if (ApplySettings(null))
            {
                _btnApply.Enabled = false;
            }
        }

        /// <summary>
        /// Sets the state label, radio choice and interval text from the given config, and stores
        /// the config as _config. When the config is disabled, every action control is disabled. On
        /// is enabled only while the action is OFF and Off only while it is ON. For a PULSE action
        /// neither radio ends up checked.
        /// </summary>
        private void FillData(TerminalBlockConfig config)
        {
            _config = config;

            _stateLabel.Text = string.Format(KxGuiResources.ExternalDevice_State_Format, GetStateString(config));

            _onOffRadio.Checked = config.Action == TerminalBlockConfig.ActionType.OFF || config.Action == TerminalBlockConfig.ActionType.ON;
            _blinkRadio.Checked = config.Action == TerminalBlockConfig.ActionType.BLINK;
            _blinkIntervalInput.Text = config.BlinkInterval + "";
            _onOffRadio.Enabled = config.Enabled;
            _onButton.Enabled = config.Enabled && config.Action == TerminalBlockConfig.ActionType.OFF;
            _offButton.Enabled = config.Enabled && config.Action == TerminalBlockConfig.ActionType.ON;
            if (_pulseButton != null)
                _pulseButton.Enabled = config.Enabled && (config.Action == TerminalBlockConfig.ActionType.ON || config.Action == TerminalBlockConfig.ActionType.OFF);
            _blinkRadio.Enabled = config.Enabled;
            _blinkIntervalInput.Enabled = config.Enabled && (config.Action == TerminalBlockConfig.ActionType.BLINK || _pulseButton != null);
            _blinkIntervalLabel.Enabled = config.Enabled && (config.Action == TerminalBlockConfig.ActionType.BLINK || _pulseButton != null);
        }

        /// <summary>
        /// A disabled configuration reports Disabled whatever its action is. Values outside the
        /// four known actions fall through to Unknown.
        /// </summary>
        private string GetStateString(TerminalBlockConfig config)
        {
            if (!config.Enabled)
            {
                return KxGuiResources.ExternalDevice_State_Disabled;
            }
            switch (config.Action)
            {
                case TerminalBlockConfig.ActionType.OFF:
                    return KxGuiResources.ExternalDevice_State_Off;
                case TerminalBlockConfig.ActionType.ON:
                    return KxGuiResources.ExternalDevice_State_On;
                case TerminalBlockConfig.ActionType.BLINK:
                    return KxGuiResources.ExternalDevice_State_Blink;
                case TerminalBlockConfig.ActionType.PULSE:
                    return KxGuiResources.ExternalDevice_State_Pulse;
                default:
                    return KxGuiResources.ExternalDevice_State_Unknown;
            }
        }
    }
}
