/*
 * Shows a message next to an information icon, with an optional caller-supplied control under the
 * message and an OK/Cancel button row below. The constructor builds a two-column grid, with the
 * icon spanning both rows, and stacks it above the button row in a top-down flow panel. Every
 * panel auto-sizes, so the form fits its content. On Load, a message too wide for half the screen
 * is rewrapped, and then the form is centred on its parent. OK sets DialogResult.OK and closes the
 * form, while Cancel is wired only as the form's CancelButton.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Com.Jalsarix.KxGui.Dialogs {

    internal class InputMessageDialog : Form {

        private Label _lblMessage;

        /// <summary>
        /// component may be null, in which case the right column's second row stays empty;
        /// otherwise its AutoSize, Dock and Margin are overwritten here.
        /// </summary>
        public InputMessageDialog(string title, string message, Control component) {
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Layout stays suspended while the control tree is built and is resumed with
            // ResumeLayout(false) at the end, so no layout pass runs halfway through construction.
            SuspendLayout();
            TableLayoutPanel main = new TableLayoutPanel() {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(9, 9, 9, 3),
                Margin = new Padding(0),
                ColumnCount = 2,
                RowCount = 2,
            };
            main.SuspendLayout();
            {
                PictureBox _iconBox = new PictureBox() {
                    Image = SystemIcons.Information.ToBitmap(),
                    AutoSize = true,
                };
                main.Controls.Add(_iconBox, 0, 0);
                _iconBox.Dock = DockStyle.Fill;
                // Spanning both rows keeps the icon beside both the message and the optional
                // control, instead of pushing the control under the icon.
                main.SetRowSpan(_iconBox, 2);
                _iconBox.Margin = new Padding(3);
                
                _lblMessage = new Label() {
                    Text = message,
                    AutoSize = true,
                };
                main.Controls.Add(_lblMessage, 1, 0);
                _lblMessage.TextAlign = ContentAlignment.MiddleLeft;
                _lblMessage.Dock = DockStyle.Fill;
                // The left margin of 9 separates the text from the icon, and the optional control
                // gets the same margin so both line up.
                _lblMessage.Margin = new Padding(9, 3, 3, 3);
                
                if (component != null) {
                    component.AutoSize = true;
                    component.Dock = DockStyle.Fill;
                    main.Controls.Add(component, 1, 1);
                    component.Margin = new Padding(9, 3, 3, 3);
                }
            }
            main.Dock = DockStyle.Fill;
            main.ResumeLayout();

            FlowLayoutPanel flowLayout = new FlowLayoutPanel() {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(9, 3, 9, 9),
                Margin = new Padding(0),
            };
            flowLayout.SuspendLayout();
            Button btnOk = new Button() {
                Text = KxGuiResources.OK,
                AutoSize = true,
            };
            btnOk.Click += BtnOkClick;
            Button btnCancel = new Button() {
                Text = KxGuiResources.Cancel,
                AutoSize = true,
            };
            flowLayout.Controls.Add(btnOk);
            flowLayout.Controls.Add(btnCancel);
            UIUtils.equalizeControls(btnOk, btnCancel);
            flowLayout.ResumeLayout();
            
            FlowLayoutPanel mainPanel = new FlowLayoutPanel() {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
            };
            mainPanel.SuspendLayout();
            mainPanel.Controls.Add(main);
            mainPanel.Controls.Add(flowLayout);
            // With Anchor None in a top-down flow panel, the button row is centred horizontally
            // under the wider grid above it.
            flowLayout.Anchor = AnchorStyles.None;
            mainPanel.ResumeLayout();
            
            Controls.Add(mainPanel);
            // Enter runs btnOk's Click handler and Escape clicks btnCancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = title;
            Padding = new Padding(0);
            ShowInTaskbar = false;
            
            ResumeLayout(false);
            // The message width is checked on Load, just before the form is first shown, so the
            // limit comes from the screen the form is on.
            Load += SingleMouseDialog_Load;
        }        
        
        private void SingleMouseDialog_Load(object sender, EventArgs e) {
            // Size.Empty leaves the label unconstrained, giving the width the text needs without
            // wrapping.
            Size preferredSize = _lblMessage.GetPreferredSize(Size.Empty);
            // Integer arithmetic gives half the screen width; for a 1920-pixel screen, 1920 * 5 /
            // 10 = 960.
            int maxWidth = Screen.FromControl(this).Bounds.Width * 5 / 10;
            if (preferredSize.Width > maxWidth) {
                _lblMessage.AutoSize = false;
                // Turning AutoSize off lets the explicit size stick; asking for the preferred size
                // within maxWidth returns the wrapped height, so a 1200-pixel line becomes about
                // two lines within 960 pixels, and the auto-sizing form grows to match.
                _lblMessage.Size = _lblMessage.GetPreferredSize(new Size(maxWidth, Screen.FromControl(this).Bounds.Height));
            }
            // Centring happens after any resize, so the final size is what gets centred.
            CenterToParent();
        }        

        private void BtnOkClick(object sender, EventArgs e) {
            // DialogResult is set before Close so that whoever shows the dialog sees OK.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
