using System.Windows.Forms;
using System.Drawing;

namespace Com.Jalsarix.KxGui.Dialogs
{
    /// <summary>
    /// Modal Dialog that interrupts the application till Connection Setup to new Switch/Inlet is complete successfully.
    /// It also shows a progress bar that indicates the application is busy in setting up the connection.
    /// </summary>
    class ConnectProgressDialog : Form
    {
        public ConnectProgressDialog()
        {
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.SuspendLayout();

            TableLayoutPanel mainPanel = new TableLayoutPanel();
            mainPanel.SuspendLayout();
            mainPanel.AutoSize = true;
            mainPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            mainPanel.Padding = new Padding(9, 35, 9, 35);
            mainPanel.Margin = new Padding(0);
            mainPanel.BorderStyle = BorderStyle.FixedSingle;
            
            mainPanel.ColumnCount = 1;
            mainPanel.RowCount = 2;
            
            Label connectionStatusLabel = new Label();
            connectionStatusLabel.Text = KxGuiResources.StatusBar_Intializing_Connection;
            connectionStatusLabel.AutoSize = true;
            mainPanel.Controls.Add(connectionStatusLabel, 0, 0);
            connectionStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            connectionStatusLabel.Dock = DockStyle.Fill;

            ProgressBar connectionProgressBar = new ProgressBar();
            connectionProgressBar.Style = ProgressBarStyle.Marquee;
            connectionProgressBar.AutoSize = true;
            mainPanel.Controls.Add(connectionProgressBar, 0, 1);
            connectionProgressBar.Dock = DockStyle.Fill;

            mainPanel.Dock = DockStyle.Fill;

            mainPanel.ResumeLayout();

            this.Controls.Add(mainPanel);

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            this.Text = KxGuiResources.Browser_Window_Title;
            this.Padding = new Padding(0);

            this.ResumeLayout(false);
            this.FormClosing += new FormClosingEventHandler(ConnectProgressDialog_FormClosing);

            // The target width is 30% of the working area of the screen the form is on, e.g. 1920
            // px gives 576 px.
            int preferredWidth = (int) (Screen.FromControl(this).WorkingArea.Width * 0.30);

            // Save the height for adjusting the width
            int preferredHeight = this.Height;

            // Only widen, never shrink: if the content already needs more than 30% of the screen,
            // the auto size is kept.
            if (this.Width < preferredWidth)
            {
                // AutoSize must be off first, or GrowAndShrink would snap the width back to the
                // content size.
                this.AutoSize = false;
                this.Width = preferredWidth;
                this.Height = preferredHeight;
            }

            // Centering waits for Load so it uses the size fixed above, not the size at
            // construction.
            this.Load += new System.EventHandler(ConnectProgressDialog_Load);
        }

        /// <summary>
        /// Centers the window on the screen once the sizing adjustments are done.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectProgressDialog_Load(object sender, System.EventArgs e)
        {
            this.CenterToScreen();
        }

        /// <summary>
        /// This maintains the modal behavior of the dialog and prevents closing the dialog by any external events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ConnectProgressDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Every close request is cancelled, whatever its reason, so the window cannot be
            // closed while the handler stays attached.
            e.Cancel = true;
        } // end ConnectProgressDialog_FormClosing
    }
}
