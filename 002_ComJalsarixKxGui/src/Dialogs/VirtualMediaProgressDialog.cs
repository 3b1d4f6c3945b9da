/*
 * Displays a fixed "connecting" message in a small modal window that cannot be closed until its
 * owner permits it. The FormClosing handler cancels every close request, including the title-bar
 * close button, until AllowClose is set to true.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Com.Jalsarix.KxGui.Dialogs
{
    public class VirtualMediaProgressDialog : Form
    {

        /// <summary>
        /// Stays false from construction until a caller sets AllowClose.
        /// </summary>
        private bool _allowClose;

        public VirtualMediaProgressDialog()
        {

            StartPosition = FormStartPosition.CenterParent;

            // the dialog will autosize
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            SuspendLayout();

            FlowLayoutPanel topPanel = new FlowLayoutPanel();
            topPanel.BorderStyle = BorderStyle.FixedSingle;
            topPanel.Dock = DockStyle.Fill;
            topPanel.Margin = new Padding(0);
            // The large top and bottom padding sets the window's height around the single-line
            // message.
            topPanel.Padding = new Padding(9, 45, 9, 45);
            topPanel.AutoSize = true;
            topPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            Label instructions = new Label();
            instructions.Text = KxGuiResources.VMConnectionProgress_Message;
            instructions.Dock = DockStyle.Fill;
            instructions.TextAlign = ContentAlignment.MiddleCenter;
            instructions.AutoSize = true;
            topPanel.Controls.Add(instructions);

            Controls.Add(topPanel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = Com.Jalsarix.KxGui.KxGuiResources.VMConnectionProgress_Title;
            Padding = new Padding(0); // padding from dialog border
            ShowInTaskbar = false;

            ResumeLayout(false);

            // Every close attempt goes through this handler.
            FormClosing += VirtualMediaProgressDialog_FormClosing;
        }

        /// <summary>
        /// Write-only. It is set to true just before a programmatic Close that is meant to succeed.
        /// </summary>
        public bool AllowClose
        {
            set { _allowClose = value; }
        }

        private void VirtualMediaProgressDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_allowClose)
            {
                // Cancelling here keeps ShowDialog blocking in its caller.
                e.Cancel = true;
            }
        }
    }
}
