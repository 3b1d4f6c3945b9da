/*
 * Shows a modal login form that collects host, port, user name, password and port ID, and builds a
 * LoginData from them. A caller may set the public properties and call PopulateFields to pre-fill
 * the fields. When OK is clicked, validate checks the fields in order and stops at the first
 * failure. Only when every check passes does createResult build Result, and only then is
 * DialogResult set, which closes the form. The host is resolved through DNS twice: once in
 * validate as a check, and again in createResult to get the address.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using Com.Jalsarix.KxGui.model;

namespace Com.Jalsarix.KxGui.Dialogs
{
    public class LoginDialog:Form
    {
        /// <summary>
        /// These values are read only by PopulateFields. What the user types is never written back
        /// to them; it is returned through Result instead.
        /// </summary>
        public IPAddress Host { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string PortId { get; set; }

        /// <summary>
        /// Assigned only after validate passes on an OK click. It stays null if the dialog is
        /// cancelled.
        /// </summary>
        public LoginData Result { get; private set; }

        private TextBox tbHost;
        private MaskedTextBox tbPort;
        private TextBox tbUsername;
        private TextBox tbPassword;
        private TextBox tbPortId;

        public LoginDialog() {

            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            SuspendLayout();

            // content panel
            TableLayoutPanel contentPanel = new TableLayoutPanel();
            contentPanel.SuspendLayout();
            contentPanel.AutoSize = true;
            contentPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            contentPanel.Margin = new Padding(0);
            contentPanel.ColumnCount = 3;
            contentPanel.RowCount = 5;

            Label lblHost = new Label();
            lblHost.Text = KxGuiResources.Host;
            lblHost.AutoSize = true;
            contentPanel.Controls.Add(lblHost, 0, 0);
            lblHost.TextAlign = ContentAlignment.MiddleRight;
            lblHost.Dock = DockStyle.Fill;

            tbHost = new TextBox();
            contentPanel.Controls.Add(tbHost,1,0);
            tbHost.Dock = DockStyle.Fill;
            tbHost.MaxLength = 126;

            Label lblPort = new Label();
            lblPort.Text = KxGuiResources.Port;
            lblPort.AutoSize = true;
            contentPanel.Controls.Add(lblPort, 0, 1);
            lblPort.TextAlign = ContentAlignment.MiddleRight;
            lblPort.Dock = DockStyle.Fill;

            tbPort = new MaskedTextBox();
            // In the mask, '0' is a required digit and '9' an optional one. The field therefore
            // takes three to five digits: "22" is incomplete, while "8080" and "65535" fit.
            tbPort.Mask = "00099";
            // Unfilled positions show as spaces rather than underscores. This is why validate
            // trims the text before parsing it.
            tbPort.PromptChar = ' ';
            tbPort.ResetOnPrompt = false;
            tbPort.ResetOnSpace = false;
            contentPanel.Controls.Add(tbPort, 1, 1);
            tbPort.Dock = DockStyle.Fill;

            Label lblUsername = new Label();
            lblUsername.Text = KxGuiResources.Username;
            lblUsername.AutoSize = true;
            contentPanel.Controls.Add(lblUsername, 0, 2);
            lblUsername.TextAlign = ContentAlignment.MiddleRight;
            lblUsername.Dock = DockStyle.Fill;

            tbUsername = new TextBox();
            tbUsername.MaxLength = 16;
            contentPanel.Controls.Add(tbUsername, 1, 2);
            // The long placeholder text makes PreferredSize wide enough for an IPv6-style value.
            // The box is sized to that width and then cleared, so the field starts empty but the
            // column keeps its width.
            tbUsername.Text = "CCCC:CCCC:CCCC:CCCC:CCCC:CCCC:CCCC:CCCC";
            tbUsername.Size = tbUsername.PreferredSize;
            tbUsername.Text = string.Empty;
            tbUsername.Dock = DockStyle.Fill;

            Label lblPassword = new Label();
            lblPassword.Text = KxGuiResources.Password;
            lblPassword.AutoSize = true;
            contentPanel.Controls.Add(lblPassword, 0, 3);
            lblPassword.TextAlign = ContentAlignment.MiddleRight;
            lblPassword.Dock = DockStyle.Fill;

            tbPassword = new TextBox();
            tbPassword.UseSystemPasswordChar = true;
            tbPassword.MaxLength = 64;
            contentPanel.Controls.Add(tbPassword, 1, 3);
            tbPassword.Dock = DockStyle.Fill;

            Label lblPortID = new Label();
            lblPortID.Text = KxGuiResources.PortID;
            lblPortID.AutoSize = true;
            contentPanel.Controls.Add(lblPortID, 0, 4);
            lblPortID.TextAlign = ContentAlignment.MiddleRight;
            lblPortID.Dock = DockStyle.Fill;

            tbPortId = new TextBox();
            contentPanel.Controls.Add(tbPortId, 1, 4);
            tbPortId.Dock = DockStyle.Fill;

            contentPanel.Dock = DockStyle.Fill;
            contentPanel.ResumeLayout();


            // buttons
            FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
            buttonPanel.AutoSize = true;
            buttonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonPanel.Margin = new Padding(0,3, 0, 0); // padding from the container
            buttonPanel.SuspendLayout();

            Button OK = new Button();
            OK.Text = KxGuiResources.OK;
            OK.AutoSize = true;
            // The OK button has no DialogResult of its own. The form closes only when btnOK_Click
            // assigns one, so a failed validation leaves the dialog open with the user's entries
            // intact.
            OK.Click += btnOK_Click;

            Button cancel = new Button();
            cancel.AutoSize = true;
            cancel.Text = KxGuiResources.Cancel;

            buttonPanel.Controls.Add(OK);
            buttonPanel.Controls.Add(cancel);

            // Gives OK and Cancel a common size so the two buttons line up.
            Control[] buttonsToEqualize = new Control[] { OK, cancel };
            UIUtils.equalizeControls(buttonsToEqualize);
            buttonPanel.ResumeLayout();


            // main layout
            FlowLayoutPanel mainPanel = new FlowLayoutPanel();
            mainPanel.FlowDirection = FlowDirection.TopDown;
            mainPanel.AutoSize = true;
            mainPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            mainPanel.Margin = new Padding(0);
            mainPanel.SuspendLayout();
            mainPanel.Controls.Add(contentPanel);
            mainPanel.Controls.Add(buttonPanel);
            // Right-anchoring inside the top-down flow pushes the button row to the right edge of
            // the wider table above it.
            buttonPanel.Anchor = AnchorStyles.Right;
            mainPanel.ResumeLayout();

            Controls.Add(mainPanel);
			ResumeLayout(false);
            // Pressing Enter activates OK and runs the same validation. Pressing Escape activates
            // Cancel, which never touches Result.
            AcceptButton = OK;
            CancelButton = cancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = KxGuiResources.Login_Title;
            Padding = new Padding(9, 9, 9, 9);
            Icon = KxGuiResources.icon_Common_Jalsarix_Title;
        }

        /// <summary>
        /// Validation failures leave both Result and DialogResult untouched, so the user can
        /// correct the field and press OK again.
        /// </summary>
        void btnOK_Click(object sender, EventArgs e)
        {
            if (validate())
            {
                Result = createResult();
                // Result is set before DialogResult. Assigning DialogResult ends the modal loop,
                // so the caller can read Result as soon as ShowDialog returns.
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Call this after construction and before showing the form. Host must be non-null, or the
        /// first line throws; null strings simply leave the other boxes empty.
        /// </summary>
        public void PopulateFields() {
            tbHost.Text = Host.ToString();
            tbPort.Text = Port.ToString();
            tbUsername.Text = UserName;
            tbPassword.Text = Password;
            tbPortId.Text = PortId;
        }

        /// <summary>
        /// Checks run in this order: host, port, user name, password, port ID. Each later check
        /// shows an error box and moves focus to the bad field. Overrides can replace the rules but
        /// must keep createResult able to parse the host and port.
        /// </summary>
        protected virtual bool validate() {
            // An empty host fails quietly, with no message to the user.
            if (String.IsNullOrEmpty(tbHost.Text))
                return false;

            try {
                // The resolved addresses are thrown away; this call only proves the name can be
                // resolved. Failures are written to the console and reject the input without a
                // message box.
                Dns.GetHostAddresses(tbHost.Text);
            } catch (ArgumentException e) {
                Console.WriteLine(e.StackTrace);
                return false;
            }
            catch (System.Net.Sockets.SocketException e) {
                Console.WriteLine(e.StackTrace);
                return false;
            }

            try {
                // The mask allows at most five digits, so the value fits in an int and only
                // FormatException can come from non-numeric or blank text. For example, "8080 "
                // trims to 8080, while all blanks fails.
                int.Parse(tbPort.Text.Trim());
            } catch (FormatException) {
                MessageBox.Show(this, KxGuiResources.Login_InvalidPort,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                tbPort.Select();
                return false;
            }

            if (string.IsNullOrEmpty(tbUsername.Text))
            {
                MessageBox.Show(this, KxGuiResources.Login_Username,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                tbUsername.Select();
                return false;
            }

            if (string.IsNullOrEmpty(tbPassword.Text))
            {
                MessageBox.Show(this, KxGuiResources.Login_Password,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                tbPassword.Select();
                return false;
            }

            if (string.IsNullOrEmpty(tbPortId.Text))
            {
                MessageBox.Show(this, KxGuiResources.Login_PortId,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                tbPortId.Select();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Assumes validate has already passed. That is what makes the host resolvable and the port
        /// text numeric here.
        /// </summary>
        protected virtual LoginData createResult()
        {
            IPAddress address;
            if (!IPAddress.TryParse(tbHost.Text, out address))
                address = Dns.GetHostAddresses(tbHost.Text)[0];
            return new LoginData(new IPEndPoint(address, int.Parse(tbPort.Text)),
                    tbUsername.Text, tbPassword.Text, tbPortId.Text);
        }
    }
}
