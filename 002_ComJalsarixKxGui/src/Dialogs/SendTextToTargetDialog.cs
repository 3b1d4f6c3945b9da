/*
 * Collects free text to send to a target or to turn into a macro; the isConstruct flag only
 * chooses the title. A multiline, monospaced text box sized by the display scaling factor sits
 * above OK, Cancel and Clear buttons. OK and Cancel close the dialog through their DialogResult
 * values, and the entered text is exposed through TargetText. The Clear button's enabled state
 * follows the text through the TextChanged handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Com.Jalsarix.KxGui.Helpers;

namespace Com.Jalsarix.KxGui.Dialogs {
    internal class SendTextToTargetDialog: Form {
        private TextBox textbox;
        /// <summary>
        /// Enabled only while the text box is non-empty; TargetTextChanged keeps this in step.
        /// </summary>
        private Button _buttonClear;
        public SendTextToTargetDialog(bool isConstruct) {
            // The factor scales the text box's base size of 450 by 300; with a factor of 1.5 the
            // box becomes 675 by 450 pixels, truncated to whole pixels.
            double factor = this.GetScalingFactor();
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            
            SuspendLayout();
            
            FlowLayoutPanel txtEntryPanel = new FlowLayoutPanel() {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 0, 0, 0),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(1),
                Dock = DockStyle.Fill
            };

            textbox = new TextBox() {
		        Multiline = true,
		        Font = new Font(FontFamily.GenericMonospace, 14.0f),
		        ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                AcceptsReturn = true,
                Size = new Size((int)(450 * factor), (int)(300 * factor)), 
            };
            txtEntryPanel.Controls.Add(textbox);
            textbox.TextChanged += TargetTextChanged;
                        
            FlowLayoutPanel flowLayout = new FlowLayoutPanel() {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(9, 5, 9, 9),
                Margin = new Padding(0),
                Dock = DockStyle.Fill,
            };
            
            flowLayout.SuspendLayout();
            Button okButton = new Button() {
                Text = KxGuiResources.OK,
                AutoSize = true,
                DialogResult = DialogResult.OK,
            };
            Button cancelButton = new Button() {
                AutoSize = true,
                Text = KxGuiResources.Cancel,
                DialogResult = DialogResult.Cancel
            };
            _buttonClear = new Button() {
                AutoSize = true,
                Enabled = false,
                Text = KxGuiResources.Clear,
            };
            _buttonClear.Click += Clear;
            
            flowLayout.Controls.Add(okButton);
            flowLayout.Controls.Add(cancelButton);
            flowLayout.Controls.Add(_buttonClear);
            UIUtils.equalizeControls(okButton, cancelButton, _buttonClear);
            flowLayout.ResumeLayout();
            
            TableLayoutPanel mainPanel = new TableLayoutPanel() {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
                ColumnCount = 1,
                RowCount = 2,
            };
            mainPanel.SuspendLayout();
            mainPanel.Controls.Add(txtEntryPanel, 0, 0);
            mainPanel.Controls.Add(flowLayout, 0, 1);
            // Anchoring to Right pushes the button row to the right edge of the column.
            flowLayout.Anchor = AnchorStyles.Right;
            mainPanel.ResumeLayout();
            
            Controls.Add(mainPanel);

            AcceptButton = okButton;
            CancelButton = cancelButton;

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = isConstruct ? KxGuiResources.SendTextToTargetDialog_CreateMacroFromText : KxGuiResources.SendTextToTargetDialog_SendTextToTarget;
            Padding = new Padding(0);
            ShowInTaskbar = false;            
            
            ResumeLayout(false);
        }
        
        private void Clear(Object sender, EventArgs e) {
            // Setting an empty string raises TextChanged, which in turn disables the Clear button.
            textbox.Text = "";
        }
        
        private void TargetTextChanged(Object sender, EventArgs e) {
            // For example, typing "a" enables Clear, and deleting it again disables Clear.
            _buttonClear.Enabled = textbox.Text.Length > 0;
        }
        
        /// <summary>
        /// Returns the raw text, line breaks included, with no trimming.
        /// </summary>
        public string TargetText { get { return textbox.Text; } }
    }
}
