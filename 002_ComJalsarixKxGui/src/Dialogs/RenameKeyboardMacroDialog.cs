/*
 * Asks for a new keyboard macro name, starting from the current one, and exposes the edited text
 * through MacroName. The constructor stacks a caption, a text box and an OK/Cancel row in one
 * auto-sized column. Both buttons carry DialogResult values, so clicking either ends the dialog
 * with that result without any click handler.
 */
using System.Windows.Forms;

namespace Com.Jalsarix.KxGui.Dialogs {

    internal class RenameKeyboardMacroDialog: Form {
        
        private TextBox _nameBox;
        
        /// <summary>
        /// Reads the text box directly, so it returns whatever is typed at that moment, including
        /// an unchanged or empty name; nothing is trimmed or validated here.
        /// </summary>
        public string MacroName {
            get {
                return _nameBox.Text;
            }
        }

        public RenameKeyboardMacroDialog(string oldName) {
            // CenterParent positions the dialog over the owner passed when it is shown.
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            
            SuspendLayout();
            
            FlowLayoutPanel flowLayout = new FlowLayoutPanel() {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(9, 5, 9, 5),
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
            flowLayout.Controls.Add(okButton);
            flowLayout.Controls.Add(cancelButton);
            UIUtils.equalizeControls(okButton, cancelButton);
            flowLayout.ResumeLayout();
            
            Label _nameLabel = new Label() {
                Text = KxGuiResources.RenameKeyboardMacroDialog_NewName,
                AutoSize = true,
                Dock = DockStyle.Fill,
            };
            
            // The box is pre-filled with oldName, so accepting without editing returns the old
            // name; a null oldName leaves the box empty.
            _nameBox = new TextBox() {
                Text = oldName,
                AutoSize = true,
                Dock = DockStyle.Fill,
            };
            
            TableLayoutPanel mainPanel = new TableLayoutPanel() {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
                Padding = new Padding(9, 9, 9, 9),
                ColumnCount = 1,
                RowCount = 2,
            };
            mainPanel.SuspendLayout();
            mainPanel.Controls.Add(_nameLabel, 0, 0);
            mainPanel.Controls.Add(_nameBox, 0, 1);
            // The button row goes into a third row, and the table adds that row beyond its initial
            // RowCount.
            mainPanel.Controls.Add(flowLayout, 0, 2);
            // Anchoring only to Bottom centres the button row horizontally within its cell.
            flowLayout.Anchor = AnchorStyles.Bottom;
            mainPanel.ResumeLayout();
            
            Controls.Add(mainPanel);
            
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = KxGuiResources.RenameKeyboardMacroDialog_RenameKeyboardMacro;
            Padding = new Padding(0);
            ShowInTaskbar = false;            
            
            ResumeLayout(false);
            
            // Enter presses OK and Escape presses Cancel, and each button's DialogResult closes
            // the dialog with that value.
            CancelButton = cancelButton;
            AcceptButton = okButton;
        }
    }
}
