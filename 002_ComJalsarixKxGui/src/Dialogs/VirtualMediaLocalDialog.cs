/*
 * Lets the user choose a local drive to redirect as virtual media, optionally writable, and starts
 * the connection in the background. The read-write checkbox depends on two things: the granted
 * permission and whether the selected drive is an internal hard disk. On OK, the chosen drive and
 * write flag go to a connect delegate run asynchronously, while a modal progress dialog blocks
 * this form. If the connect fails, the error is marshalled back to the UI thread, where the
 * progress dialog is torn down and the error is shown. CloseDialogs and Dispose both act on the
 * progress dialog reference shared with these paths.
 */
using System;
using System.Windows.Forms;
using Com.Jalsarix.KxGui.Dialogs;
using System.Drawing;
using static Com.Jalsarix.RcCore.KvmPort;
using static Com.Jalsarix.KxGui.VMHelper;
using log4net;
using Com.Jalsarix.VmCore;

namespace Com.Jalsarix.KxGui.Dialogs
{
    /// <summary>
    /// This is the dialog that allows for connection of a local drive
    /// to the KVM client.
    /// </summary>
    internal class VirtualMediaLocalDialog : Form, IDialogClose
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(VirtualMediaLocalDialog));
        /// <summary>
        /// Supplies the connect delegate that BtnOkClick starts asynchronously.
        /// </summary>
        private readonly IVMConnectHelper _vmConnectHelper;
        private readonly CheckBox _readWrite;
        private readonly ComboBox _drives;
        /// <summary>
        /// Read by the selection handler. When true, the checkbox stays enabled even for internal
        /// hard disks.
        /// </summary>
        private bool _overrideReadWrite = false;
        /// <summary>
        /// These two fields are filled on each OK click and passed as the arguments to the connect
        /// delegate.
        /// </summary>
        private bool _writeEnabled;
        private RedirectableObject _selectedRedirectable;
        /// <summary>
        /// Non-null from an OK click until error cleanup or disposal clears it. CloseDialogs and
        /// Dispose check it for null before using it.
        /// </summary>
        private VirtualMediaProgressDialog _virtualMediaProgressDialog;
        /// <summary>
        /// driveInfos must hold at least one drive, because the constructor selects index 0 and
        /// casts the selected item.
        /// </summary>
        public VirtualMediaLocalDialog(DriveInfo[] driveInfos, VmPermissions vmPermissions, IVMConnectHelper vmConnectHelper)
        {
            _vmConnectHelper = vmConnectHelper;

            StartPosition = FormStartPosition.CenterParent;

            // the dialog will autosize
            AutoSize = true; 

            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            SuspendLayout();


            // first panel contains instructions
            FlowLayoutPanel topPanel = new FlowLayoutPanel();
            
            topPanel.AutoSize = true;
            
            topPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            
            topPanel.Padding = new Padding(8, 8, 8, 2); // padding from text to panel
            
            topPanel.Margin = new Padding(0);
            topPanel.BorderStyle = BorderStyle.FixedSingle;
            topPanel.Margin = new Padding(1); // padding from the container
            topPanel.Dock = DockStyle.Fill;

            Label instructions = new Label();
            instructions.Text = KxGuiResources.VirtualMediaLocal_Instruction;
            instructions.AutoSize = true;
            topPanel.Controls.Add(instructions);
            
            // second panel is the combos and buttons
            TableLayoutPanel selectionPanel = new TableLayoutPanel();
            selectionPanel.SuspendLayout();
            selectionPanel.AutoSize = true;
            
            selectionPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            
            selectionPanel.Padding = new Padding(8, 2, 8, 2);
            
            selectionPanel.Margin = new Padding(0);
            
            selectionPanel.BorderStyle = BorderStyle.FixedSingle;
            
            selectionPanel.ColumnCount = 1;
            selectionPanel.RowCount = 3;
            selectionPanel.Dock = DockStyle.Fill;

            Label localDrive = new Label();
            localDrive.Text = KxGuiResources.VirtualMediaLocal_Lbl_Local_Drive;
            localDrive.AutoSize = true;
            selectionPanel.Controls.Add(localDrive,0,0);
            localDrive.TextAlign = ContentAlignment.MiddleLeft;
            localDrive.Dock = DockStyle.Fill;

            _drives = new ComboBox();
            _drives.DropDownStyle = ComboBoxStyle.DropDownList;
            selectionPanel.Controls.Add(_drives,1,0);
            _drives.Dock = DockStyle.Fill;
            _drives.Items.AddRange(driveInfos);
            _drives.SelectedIndex = 0;
            
            UIUtils.SizeTheCombo(_drives);
            
            _readWrite = new CheckBox();
            _readWrite.Text = KxGuiResources.VirtualMediaLocal_Read_Write;
            _readWrite.AutoSize = true;
            selectionPanel.Controls.Add(_readWrite, 2, 0);
            _readWrite.Dock = DockStyle.Fill;

            // Only an exact READWRITE permission enables writing. Any other value keeps the
            // checkbox disabled for the dialog's lifetime.
            bool readWriteAllowed = VmPermissions.READWRITE.Equals(vmPermissions);

            // The initial state follows the first drive. For example, if that drive is an internal
            // hard disk, the checkbox starts disabled even when writing is permitted.
            _readWrite.Enabled = readWriteAllowed && !((DriveInfo) _drives.SelectedItem).IsInternalHardDisk();

            // The handlers are attached only when writing is permitted. The selection handler does
            // not re-check the permission, so attaching it otherwise could enable the checkbox.
            if (readWriteAllowed)
            {
                _drives.KeyDown += DrivesKeyDown;
                _drives.SelectedIndexChanged += DrivesSelectedIndexChanged;
            }
            
            selectionPanel.Margin = new Padding(1); // padding from the container
            selectionPanel.Dock = DockStyle.Fill;
            selectionPanel.ResumeLayout();

            // third panel is the buttons
            FlowLayoutPanel middlePanel = new FlowLayoutPanel();
            middlePanel.AutoSize = true;

            middlePanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            middlePanel.Padding = new Padding(9, 3, 9, 9);
            middlePanel.Margin = new Padding(0);
            middlePanel.Dock = DockStyle.Fill;

            middlePanel.SuspendLayout();

            Button OK = new Button();
            OK.Text = KxGuiResources.OK;
            OK.AutoSize = true;
            OK.Click += BtnOkClick;

            Button cancel = new Button();
            cancel.AutoSize = true;
            cancel.Text = KxGuiResources.Cancel;

            middlePanel.Controls.Add(OK);
            middlePanel.Controls.Add(cancel);

            Control[] buttonsToEqualize = new Control[] { OK, cancel };
            UIUtils.equalizeControls(buttonsToEqualize);
            middlePanel.ResumeLayout();

            // TABLE LAYOUT TO THE DIALOG
            TableLayoutPanel contentPanel = new TableLayoutPanel();
            contentPanel.AutoSize = true;
            contentPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            contentPanel.Margin = new Padding(0); // padding from the container
            contentPanel.ColumnCount = 1;
            contentPanel.RowCount = 3;
            contentPanel.SuspendLayout();
            
            contentPanel.Controls.Add(topPanel, 0, 0);
            contentPanel.Controls.Add(selectionPanel, 0, 1);
            contentPanel.Controls.Add(middlePanel, 0, 2); 
            // Right-anchoring the button row aligns OK and Cancel with the right edge of the wider
            // panels above it.
            middlePanel.Anchor = AnchorStyles.Right;

            contentPanel.ResumeLayout();

            Controls.Add(contentPanel);

            // Enter runs BtnOkClick. Escape closes the dialog without starting a connection.
            AcceptButton = OK;
            CancelButton = cancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = KxGuiResources.VirtualMediaLocal_Dlg_Title;
            Padding = new Padding(0); // padding from dialog border
            ShowInTaskbar = false;

            ResumeLayout(false);
        }

        private void DrivesKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void DrivesSelectedIndexChanged(object sender, EventArgs e)
        {
            // Switching to an internal hard disk disables and unchecks the box, unless the
            // override is set. Switching back to another drive re-enables it, but the user must
            // tick it again.
            _readWrite.Enabled = (!((DriveInfo) _drives.SelectedItem).IsInternalHardDisk() || _overrideReadWrite);
            if (!_readWrite.Enabled) _readWrite.Checked = false;
        }

        private void BtnOkClick(object sender, EventArgs e)
        {
            _selectedRedirectable = ((DriveInfo) _drives.SelectedItem).Drive;
            // Reset on every click. Without this, a previous confirmation could carry over when
            // the box is now unticked.
            _writeEnabled = false;

            if (_readWrite.Checked)
            {
                // A checked box alone is not enough. Writing is enabled only if the user also
                // answers Yes to the warning; answering No still connects, but read-only.
                if (MsgBox.Show(this, KxGuiResources.VirtualMediaLocal_Write_Warn, KxGuiResources.VirtualMediaLocal_Write_Warn_Title, 
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    == DialogResult.Yes)
                {
                    _writeEnabled = true;
                }
            }

            // A fresh progress dialog is made for each attempt and stored in the field, so the
            // error cleanup and CloseDialogs can reach it.
            _virtualMediaProgressDialog = new VirtualMediaProgressDialog();
            // The helper must return an AsynConnectDrive delegate, or this cast throws before any
            // connection starts.
            VMConnectHelper.AsynConnectDrive connectDrive = (VMConnectHelper.AsynConnectDrive)_vmConnectHelper.GetConnectDelegate();
            // BeginInvoke runs the connect on a thread-pool thread. The callback also runs off the
            // UI thread once the connect finishes.
            connectDrive.BeginInvoke(_selectedRedirectable, _writeEnabled, delegate(IAsyncResult result)
            {
                VMConnectHelper.AsynConnectDrive d =
                    (VMConnectHelper.AsynConnectDrive) ((System.Runtime.Remoting.Messaging.AsyncResult) result).AsyncDelegate;
                try
                {
                    // EndInvoke rethrows any exception raised by the connect. This is how a
                    // failure reaches the catch below.
                    d.EndInvoke(result);

                }
                catch (Exception ex)
                {
                    VMConnectHelper.ConnectCleanup del = new VMConnectHelper.ConnectCleanup(CleanupOnConnectError);
                    // Control.BeginInvoke posts the cleanup to this form's UI thread. The callback
                    // itself must not touch controls from the worker thread.
                    BeginInvoke(del, new object[] {ex});
                }
            }, null);
            // Blocks here until the progress dialog closes. Meanwhile the posted cleanup and any
            // CloseDialogs call still run on this thread.
            _virtualMediaProgressDialog.ShowDialog(this);
            // Keeps this form open after the progress dialog returns. It closes only through
            // Cancel or CloseDialogs.
            DialogResult = DialogResult.None;
        }


        /// <summary>
        /// Cleanup on Error during connect a device.
        /// 
        /// Do this here because this code is run on the main thread.
        /// 
        /// It's important to run this code integrated with the main UI thread because
        /// the Configure Drive dialog is running on the main thread.  
        /// 
        /// If at this time the connect attempt failed we don't want 
        /// to close the Configure Drive dialog which is still visible to the user. 
        /// This code needs to run well before the Configure Drive is closed.
        /// </summary>
        /// <param name="e"></param>
        private void CleanupOnConnectError(Exception e)
        {
            VmException vme = e as VmException;
            _virtualMediaProgressDialog.Close();
            // Dispose is posted rather than called directly, so it runs on a later message after
            // Close has been processed. The reference is then cleared so CloseDialogs and Dispose
            // skip it.
            MethodInvoker mi = _virtualMediaProgressDialog.Dispose;
            BeginInvoke(mi);
            _virtualMediaProgressDialog = null;
            string message = KxGuiResources.VMConnection_UnexpectedError;
            // A VmException carries its own message for the user. Any other exception falls back
            // to the generic resource text.
            if (null != vme)
            {
                message = vme.Message;
                Logger.Error("Error happened during Virtual Media connection.", e);
            }
            else
            {
                Logger.Error("Unexpected Error happened during Virtual Media connection.", e);
            }
            // Uses the owner's title as the caption, so this form must have an Owner set when a
            // connect fails.
            MsgBox.Show(this, message, Owner.Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        /// <summary>
        /// Implementation of interface IDialogClose.
        /// 
        /// Close all open dialogs.
        /// </summary>
        public void CloseDialogs()
        {
            // Returns early once the form is disposed, so a late call does nothing instead of
            // touching disposed controls.
            if (IsDisposed) return;
            if (null != _virtualMediaProgressDialog)
            {
                // The progress dialog cancels every close request until this flag is set, so it
                // must be set before Close.
                _virtualMediaProgressDialog.AllowClose = true;
                _virtualMediaProgressDialog.Close();
            }
            Close();
        }

        public void DisposeProgressDialog()
        {
            
        }

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {

            // Disposes the progress dialog only when it is still referenced. The error path has
            // already cleared the field and scheduled its own Dispose.
            if (disposing && _virtualMediaProgressDialog != null)
            {
                _virtualMediaProgressDialog.Dispose();
                _virtualMediaProgressDialog = null;
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
