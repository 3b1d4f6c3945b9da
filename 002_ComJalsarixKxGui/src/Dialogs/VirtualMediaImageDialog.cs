/*
 * A modal Windows Forms dialog that lets the user pick a virtual media source (a local optical
 * drive, a local .iso file, or a remote image listed per host) and then starts an asynchronous
 * connection through the supplied connect helper. The constructor builds the whole layout in code,
 * fills the drive list and the remote host and image lists, and subscribes to the core's remote
 * ISO list change event, which Dispose unsubscribes. OK picks a protocol for the chosen source,
 * begins the connect delegate on a worker thread and shows a progress dialog modally. A failed
 * connect is marshalled back to the UI thread, which closes the progress dialog and reports the
 * error. The progress dialog field is shared by the OK handler, the error cleanup, CloseDialogs
 * and DisposeProgressDialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.VmCore;
using log4net;

namespace Com.Jalsarix.KxGui.Dialogs
{
    /// <summary>
    /// Implementing IDialogClose lets outside code close this dialog together with any progress
    /// dialog it has open, through CloseDialogs.
    /// </summary>
    internal class VirtualMediaImageDialog : Form, VMHelper.IDialogClose
    {
        private static readonly ILog Logger = LogManager.GetLogger(
            typeof (VirtualMediaImageDialog));

        private readonly RcCore.RcCore _rcCore;

        /// <summary>
        /// Host and image pairs offered for remote mounting. The constructor sets it, and
        /// RemoteIsoListChanged replaces it; LoadRiso groups it into _rIsoData.
        /// </summary>
        private List<VMMountRequestResponse> _remoteIsoList;
        private readonly RadioButton _radioCd;
        private readonly ComboBox _comboDrives;
        private readonly RadioButton _radioIso;
        private readonly RadioButton _radioRiso;
        private readonly ComboBox _comboHosts;
        private readonly ComboBox _comboImages;
        private readonly TextBox _txtUsename;
        private readonly TextBox _txtPass;
        /// <summary>
        /// Maps each host to its image names, in list order. For example, the pairs (hostA, img1),
        /// (hostA, img2) and (hostB, img3) give hostA -&gt; [img1, img2] and hostB -&gt; [img3].
        /// Only LoadRiso fills the host combo, so this map is built before any host selection
        /// handler reads it.
        /// </summary>
        private Dictionary<string, List<string>> _rIsoData;
        private readonly TextBox _localIsoText;
        private readonly Button _btnBrowse;
        private readonly Label _lblImagePath;
        private readonly Label _lblHost;
        private readonly Label _lblRImage;
        private readonly Label _lblUsername;
        private readonly Label _lblPassword;
        /// <summary>
        /// Set just before a connect starts and cleared by the error cleanup or
        /// DisposeProgressDialog; null while no connection attempt is in progress.
        /// </summary>
        private VirtualMediaProgressDialog _virtualMediaProgressDialog;
        /// <summary>
        /// Reset to the protocol that matches the chosen source before each connect, so
        /// GetConnectDelegate returns the delegate type that BtnOkClick casts it to.
        /// </summary>
        private readonly VMHelper.IVMProxyConnectHelper _vmConnectHelper;

        public VirtualMediaImageDialog(List<VMMountRequestResponse> remoteISOList, VMHelper.IVMProxyConnectHelper vmConnectHelper,
                                       RcCore.RcCore rcCore)
        {
            _rcCore = rcCore;
            _remoteIsoList = remoteISOList;
            _vmConnectHelper = vmConnectHelper;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Layout stays suspended while every child control is created, and is resumed once at
            // the end of the constructor.
            SuspendLayout();
            var topPanel = new FlowLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(8, 8, 8, 2),
                    BorderStyle = BorderStyle.FixedSingle,
                    Margin = new Padding(1),
                    Dock = DockStyle.Fill
                };
            var instructionsLabel = new Label
                {
                    Text = KxGuiResources.VirtualMediaImage_Instruction,
                    AutoSize = true
                };
            topPanel.Controls.Add(instructionsLabel);

            /* We need to check the dimensions of the radio button glyph
             * so that we can create the empty Panel in the alignment column
             * with the exact same width.
             */
            var iglyphSize = Size.Empty;
            using (Graphics g = CreateGraphics())
            {
                // Only the glyph width is used, to size the spacer panel in the first column.
                iglyphSize = RadioButtonRenderer.GetGlyphSize(
                    g,
                    System.Windows.Forms.VisualStyles.RadioButtonState.UncheckedNormal
                    );
            }

            var middlePanel = new TableLayoutPanel();
            middlePanel.SuspendLayout();
            middlePanel.AutoSize = true;
            middlePanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            middlePanel.Padding = new Padding(8, 2, 8, 2);
            middlePanel.BorderStyle = BorderStyle.FixedSingle;
            // Column 0 auto-sizes to the spacer and the radio glyph, and columns 1 and 2 share the
            // remaining width evenly. The ten rows hold, in order: CD radio, drive combo, ISO
            // radio, path label, path box with Browse, remote radio, host and image labels, host
            // and image combos, credential labels, and credential boxes.
            middlePanel.ColumnCount = 3;
            middlePanel.RowCount = 10;
            middlePanel.Dock = DockStyle.Fill;
            middlePanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            middlePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,
                                                         50.0F));
            middlePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,
                                                         50.0F));
            _radioCd = new RadioButton
                {
                    Text = KxGuiResources.VirtualMediaImage_Radio_CD,
                    AutoSize = true
                };
            middlePanel.Controls.Add(_radioCd, 0, 0);
            _radioCd.TextAlign = ContentAlignment.MiddleLeft;
            _radioCd.Dock = DockStyle.Fill;
            _radioCd.TabIndex = 1;
            // Each radio spans all three columns, so its text is not squeezed into the auto-sized
            // first column.
            middlePanel.SetColumnSpan(_radioCd, 3);
            _radioCd.Margin = new Padding(3, 3, 3, 0);
            _radioCd.CheckedChanged += RadioCdCheckedChanged;
            // This one-pixel-high spacer, as wide as a radio glyph, sets the width of the
            // auto-sized column 0 for every row. That indents the inputs in columns 1 and 2 under
            // the radio text.
            var emptyPanel1 = new Panel();
            emptyPanel1.Size = new Size(iglyphSize.Width, 1);
            middlePanel.Controls.Add(emptyPanel1, 0, 1);
            emptyPanel1.Margin = new Padding(3, 0, 2, 0);
            // DropDownList restricts the choice to listed items; BtnOkClick casts the selected
            // item to a drive entry.
            _comboDrives = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList};
            middlePanel.Controls.Add(_comboDrives, 1, 1);
            _comboDrives.Dock = DockStyle.Fill;
            _comboDrives.TabIndex = 2;
            _comboDrives.Margin = new Padding(0, 3, 3, 3);
            // Starts disabled; LoadCDDrives checks the CD radio when drives exist, and
            // RadioCdCheckedChanged then enables it.
            _comboDrives.Enabled = false;
            _radioIso = new RadioButton
                {
                    Text = KxGuiResources.VirtualMediaImage_Radio_ISO,
                    AutoSize = true
                };
            middlePanel.Controls.Add(_radioIso, 0, 2);
            _radioIso.TextAlign = ContentAlignment.MiddleLeft;
            _radioIso.Dock = DockStyle.Fill;
            _radioIso.TabIndex = 3;
            middlePanel.SetColumnSpan(_radioIso, 3);
            // The 20-pixel top margin visually separates each radio's group from the one above.
            _radioIso.Margin = new Padding(3, 20, 3, 0);
            _radioIso.CheckedChanged += RadioIsoCheckedChanged;
            _lblImagePath = new Label
                {
                    Text = KxGuiResources.VirtualMediaImage_ISOImage_Path,
                    AutoSize = true
                };
            middlePanel.Controls.Add(_lblImagePath, 1, 3);
            _lblImagePath.TextAlign = ContentAlignment.MiddleLeft;
            _lblImagePath.Dock = DockStyle.Fill;
            _lblImagePath.TabIndex = 4;
            _lblImagePath.Margin = new Padding(0, 3, 3, 0);
            _lblImagePath.Enabled = false;
            _localIsoText = new TextBox();
            middlePanel.Controls.Add(_localIsoText, 1, 4);
            _localIsoText.Dock = DockStyle.Fill;
            _localIsoText.TabIndex = 5;
            _localIsoText.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _localIsoText.Margin = new Padding(0, 3, 3, 3);
            _localIsoText.Enabled = false;
            _btnBrowse = new Button
                {
                    Text = KxGuiResources.VirtualMediaImage_Browse,
                    AutoSize = true
                };
            middlePanel.Controls.Add(_btnBrowse, 2, 4);
            _btnBrowse.TabIndex = 6;
            _btnBrowse.Enabled = false;
            _btnBrowse.Click += BtnBrowseClick;
            _radioRiso = new RadioButton
                {
                    Text = KxGuiResources.VirtualMediaImage_Radio_RISO,
                    AutoSize = true
                };
            middlePanel.Controls.Add(_radioRiso, 0, 5);
            _radioRiso.TextAlign = ContentAlignment.MiddleLeft;
            _radioRiso.Dock = DockStyle.Fill;
            _radioRiso.TabIndex = 7;
            middlePanel.SetColumnSpan(_radioRiso, 3);
            _radioRiso.Margin = new Padding(3, 20, 3, 0);
            _radioRiso.CheckedChanged += RadioRisoCheckedChanged;
            _lblHost = new Label
                {
                    Text = KxGuiResources.VirtualMediaImage_RISO_Host,
                    AutoSize = true
                };
            middlePanel.Controls.Add(_lblHost, 1, 6);
            _lblHost.TextAlign = ContentAlignment.MiddleLeft;
            _lblHost.Dock = DockStyle.Fill;
            _lblHost.TabIndex = 8;
            _lblHost.Margin = new Padding(0, 3, 3, 0);
            _lblRImage = new Label
                {
                    Text = KxGuiResources.VirtualMediaImage_RISO_Image,
                    AutoSize = true
                };
            middlePanel.Controls.Add(_lblRImage, 2, 6);
            _lblRImage.TextAlign = ContentAlignment.MiddleLeft;
            _lblRImage.Dock = DockStyle.Fill;
            // Tab indices interleave the two columns so the keyboard order runs host combo (9),
            // image combo (11), user name (13), then password (15).
            _lblRImage.TabIndex = 10;
            _lblRImage.Margin = new Padding(3, 3, 3, 0);
            _comboHosts = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList};
            middlePanel.Controls.Add(_comboHosts, 1, 7);
            _comboHosts.Dock = DockStyle.Fill;
            _comboHosts.TabIndex = 9;
            _comboHosts.Margin = new Padding(0, 3, 3, 3);
            // Each host change refills the image combo with that host's images.
            _comboHosts.SelectedIndexChanged += ComboHostsSelectedIndexChanged;
            _comboImages = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList};
            middlePanel.Controls.Add(_comboImages, 2, 7);
            _comboImages.Dock = DockStyle.Fill;
            _comboImages.TabIndex = 11;
            _lblUsername = new Label
                {
                    Text = KxGuiResources.VirtualMediaImage_RISO_user,
                    AutoSize = true
                };
            middlePanel.Controls.Add(_lblUsername, 1, 8);
            _lblUsername.TextAlign = ContentAlignment.MiddleLeft;
            _lblUsername.Dock = DockStyle.Fill;
            _lblUsername.TabIndex = 12;
            _lblUsername.Margin = new Padding(0, 3, 3, 0);
            _lblPassword = new Label
                {
                    Text = KxGuiResources.VirtualMediaImage_RISO_pass,
                    AutoSize = true
                };
            middlePanel.Controls.Add(_lblPassword, 2, 8);
            _lblPassword.TextAlign = ContentAlignment.MiddleLeft;
            _lblPassword.Dock = DockStyle.Fill;
            _lblPassword.TabIndex = 14;
            _lblPassword.Margin = new Padding(3, 3, 3, 0);
            _txtUsename = new TextBox();
            middlePanel.Controls.Add(_txtUsename, 1, 9);
            _txtUsename.Dock = DockStyle.Fill;
            // Both credential boxes cap input at 255 characters.
            _txtUsename.MaxLength = 255;
            _txtUsename.TabIndex = 13;
            _txtUsename.Margin = new Padding(0, 3, 3, 6);
            _txtPass = new TextBox();
            _txtPass.UseSystemPasswordChar = true;
            middlePanel.Controls.Add(_txtPass, 2, 9);
            _txtPass.Dock = DockStyle.Fill;
            _txtPass.MaxLength = 255;
            _txtPass.TabIndex = 15;
            _txtPass.Margin = new Padding(3, 3, 3, 6);
            middlePanel.Margin = new Padding(1);
            middlePanel.Dock = DockStyle.Fill;
            middlePanel.ResumeLayout();
            var bottomPanel = new FlowLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(9, 3, 9, 9),
                    Margin = new Padding(0),
                    Dock = DockStyle.Fill
                };
            bottomPanel.SuspendLayout();
            var btnOk = new Button
                {
                    Text = KxGuiResources.OK,
                    AutoSize = true
                };
            btnOk.Click += BtnOkClick;
            var btnCancel = new Button
                {
                    AutoSize = true,
                    Text = KxGuiResources.Cancel
                };
            bottomPanel.Controls.Add(btnOk);
            bottomPanel.Controls.Add(btnCancel);
            UIUtils.equalizeControls(new Control[] {btnOk, btnCancel});
            bottomPanel.ResumeLayout();
            var primaryLayout = new TableLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Margin = new Padding(0),
                    ColumnCount = 1,
                    RowCount = 3
                };
            primaryLayout.SuspendLayout();
            primaryLayout.Controls.Add(topPanel, 0, 0);
            primaryLayout.Controls.Add(middlePanel, 0, 1);
            primaryLayout.Controls.Add(bottomPanel, 0, 2);
            // Right anchoring keeps the OK and Cancel buttons at the right edge of the
            // single-column layout.
            bottomPanel.Anchor = AnchorStyles.Right;
            primaryLayout.ResumeLayout();
            Controls.Add(primaryLayout);
            // Enter triggers OK and Escape triggers Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = KxGuiResources.VirtualMediaImage_Dlg_Title;
            Padding = new Padding(0);
            ShowInTaskbar = false;
            ResumeLayout(false);
            // Must run after the radios and drive combo exist. Checking a radio inside it fires
            // that radio's handler, which enables the matching inputs.
            LoadCDDrives();
            // The remote option is available only when at least one remote image was passed in.
            _radioRiso.Enabled = remoteISOList != null && remoteISOList.Count > 0;
            // The remote inputs are disabled explicitly, because the remote radio's handler has
            // not run yet.
            _comboHosts.Enabled = false;
            _comboImages.Enabled = false;
            _txtUsename.Enabled = false;
            _txtPass.Enabled = false;
            _lblHost.Enabled = false;
            _lblRImage.Enabled = false;
            _lblUsername.Enabled = false;
            _lblPassword.Enabled = false;
            // Guarded because LoadRiso enumerates the list, which may be null or empty here.
            if (_radioRiso.Enabled)
            {
                LoadRiso();
            }
            // Unsubscribed in Dispose, so the core stops calling back into a disposed dialog.
            _rcCore.RemoteIsoListChanged += RemoteIsoListChanged;
            Load += new EventHandler(VirtualMediaImageDialog_Load);
        }


        void VirtualMediaImageDialog_Load(object sender, EventArgs e)
        {
            // Owner is dereferenced here and in CleanupOnConnectError, so the dialog must be shown
            // with an owner.
            TopMost = Owner.TopMost;
        }

        #region Events

        /// <summary>
        /// Validates the chosen source, starts the matching asynchronous connect, and then blocks
        /// on the modal progress dialog until the connection attempt ends or the dialog is closed
        /// from outside.
        /// </summary>
        private void BtnOkClick(object sender, EventArgs e)
        {
            if (_radioIso.Checked || _radioCd.Checked)
            {
                // Local drives and local image files connect over the MSP protocol; remote images
                // use RFB in the other branch.
                _vmConnectHelper.ResetIVMConnectHelper(VMHelper.ProtoType.MSP);
                RedirectableObject redirectableObject = null;
                if (_radioIso.Checked)
                {
                    // The checks run in order: empty path, missing file, unreadable path, wrong
                    // extension. Each one shows its own message and leaves the dialog open.
                    if (string.IsNullOrEmpty(_localIsoText.Text))
                    {
                        MsgBox.Show(this, KxGuiResources.VirtualMediaImage_Select_File,
                                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    if (!File.Exists(_localIsoText.Text))
                    {
                        MsgBox.Show(this, KxGuiResources.VirtualMediaImage_File_NotExist,
                                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    bool isValid = false;
                    try
                    {
                        // FileInfo can throw on malformed paths, hence the try. The comparison
                        // ignores case, so "disk.ISO" passes and "disk.img" fails.
                        isValid =
                            new FileInfo(_localIsoText.Text).Extension.Equals(
                                ".iso", StringComparison.InvariantCultureIgnoreCase);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(
                            "Error happened accessing the selected iso file : " + _localIsoText.Text,
                            ex);
                        MsgBox.Show(this, KxGuiResources.VirtualMediaImage_File_Not_Readable, Text,
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    if (!isValid)
                    {
                        MsgBox.Show(this, KxGuiResources.VirtualMediaImage_File_Not_Valid,
                                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    try
                    {
                        // A file with the right extension can still be rejected here; that failure
                        // is reported with the same "not valid" message.
                        redirectableObject = RedirectableObject.GetIsoImageFile(_localIsoText.Text, VMHelper.VMLogger);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(
                            "Error happened accessing the selected iso file : " + _localIsoText.Text,
                            ex);
                        MsgBox.Show(this, KxGuiResources.VirtualMediaImage_File_Not_Valid,
                                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                else
                {
                    // The CD radio is disabled when no drives exist, so the placeholder text item
                    // cannot reach this cast through that radio.
                    redirectableObject = ((VMHelper.DriveInfo) _comboDrives.SelectedItem).Drive;
                }
                // Assigned before the connect starts, because the failure callback's cleanup
                // closes this instance.
                _virtualMediaProgressDialog = new VirtualMediaProgressDialog();
                VMConnectHelper.AsynConnectDrive asynConnectDrive =
                    (VMConnectHelper.AsynConnectDrive) _vmConnectHelper.GetConnectDelegate();
                // The delegate runs on a thread-pool thread, and the callback also runs off the UI
                // thread. EndInvoke rethrows any exception the connect raised.
                asynConnectDrive.BeginInvoke(redirectableObject, false, result =>
                                                                            {
                                                                                // The callback gets only the IAsyncResult, so the
                                                                                // delegate is recovered from AsyncResult in order to
                                                                                // call EndInvoke on it.
                                                                                var call =
                                                                                    (VMConnectHelper.AsynConnectDrive)
                                                                                    ((System.Runtime.
                                                                                        Remoting.
                                                                                        Messaging.
                                                                                        AsyncResult)
                                                                                     result).AsyncDelegate;
                                                                                try
                                                                                {
                                                                                    call.EndInvoke(result);
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                    var m =
                                                                                        new VMConnectHelper.ConnectCleanup(
                                                                                            CleanupOnConnectError);
                                                                                    // The cleanup touches forms, so it is queued to this
                                                                                    // form's UI thread instead of running on the
                                                                                    // callback thread.
                                                                                    BeginInvoke(m,
                                                                                                new object[] { ex });
                                                                                }
                                                                            }, null);

                // Blocks until the progress dialog closes, either through the error cleanup,
                // DisposeProgressDialog or CloseDialogs.
                _virtualMediaProgressDialog.ShowDialog(this);
                // Resetting to None keeps this dialog open after the progress dialog returns.
                DialogResult = DialogResult.None;
            }
            else
            {
                _vmConnectHelper.ResetIVMConnectHelper(VMHelper.ProtoType.RFB);
                _virtualMediaProgressDialog = new VirtualMediaProgressDialog();
                VMRISOConnectHelper.AsynConnectRISO asynConnectRISO =
                    (VMRISOConnectHelper.AsynConnectRISO) _vmConnectHelper.GetConnectDelegate();
                // Reached when neither local option is checked. SelectedItem is dereferenced, so a
                // host and an image must be selected; LoadRiso selects the first of each whenever
                // the list is non-empty.
                asynConnectRISO.BeginInvoke(_comboHosts.SelectedItem.ToString(), _comboImages.SelectedItem.ToString(),
                                            _txtUsename.Text, _txtPass.Text,
                                            result =>
                                                {
                                                    var call =
                                                        (VMRISOConnectHelper.AsynConnectRISO)
                                                        ((System.Runtime.Remoting.Messaging.AsyncResult) result).
                                                            AsyncDelegate;
                                                    try
                                                    {
                                                        call.EndInvoke(result);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // As in the local branch, a connect failure is
                                                        // handed to the UI thread for cleanup.
                                                        var end = new VMConnectHelper.ConnectCleanup(CleanupOnConnectError);
                                                        BeginInvoke(end, new object[] { ex });
                                                    }
                                                }, null);
                _virtualMediaProgressDialog.ShowDialog(this);
                DialogResult = DialogResult.None;
            }
        }

        /// <summary>
        /// Runs on the UI thread after a failed connect. It closes the progress dialog, which lets
        /// the blocked ShowDialog in BtnOkClick return. A VmException's own message is shown; any
        /// other exception gets the generic text.
        /// </summary>
        private void CleanupOnConnectError(Exception e)
        {
            var vmException = e as VmCore.VmException;

            _virtualMediaProgressDialog.Close();
            var promptClose = new MethodInvoker(_virtualMediaProgressDialog.Dispose);
            // Dispose is queued rather than called directly, so it runs after the current message
            // is handled and the progress dialog's ShowDialog has unwound.
            BeginInvoke(promptClose);
            _virtualMediaProgressDialog = null;
            var msg = KxGuiResources.VMConnection_UnexpectedError;
            if (vmException != null)
            {
                msg = vmException.Message;
                Logger.Error("Error happened during Virtual Media connection.", e);
            }
            else
            {
                Logger.Error("Unexpected Error happened during Virtual Media connection.",
                             e);
            }
            MsgBox.Show(this, msg, Owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Opens a file picker limited to *.iso, starting in the home directory; only an OK result
        /// copies the chosen path into the path box.
        /// </summary>
        private void BtnBrowseClick(object sender, EventArgs e)
        {
            using (var opendlg = new OpenFileDialog())
            {
                opendlg.Filter = KxGuiResources.VirtualMediaImage_iso_type + "|*.iso";
                opendlg.InitialDirectory = UIUtils.HOMEDIR;
                opendlg.Title = KxGuiResources.VirtualMediaImage_OpenFile_Title;
                if (DialogResult.OK == MsgBox.ShowDialog(opendlg, this))
                {
                    _localIsoText.Text = opendlg.FileName;
                }
            }
        }

        /// <summary>
        /// The drive combo is usable only while the CD option is chosen.
        /// </summary>
        private void RadioCdCheckedChanged(object sender, EventArgs e)
        {
            _comboDrives.Enabled = _radioCd.Checked;
        }

        private void RadioIsoCheckedChanged(object sender, EventArgs e)
        {
            // The path is cleared when the ISO option is deselected, so a stale path is not kept
            // for a later OK.
            if (!_radioIso.Checked)
            {
                _localIsoText.Text = string.Empty;
            }
            _lblImagePath.Enabled = _localIsoText.Enabled = _btnBrowse.Enabled = _radioIso.Checked;
        }

        private void RadioRisoCheckedChanged(object sender, EventArgs e)
        {
            // Typed credentials are discarded when the remote option is deselected.
            if (!_radioRiso.Checked)
            {
                _txtUsename.Text = string.Empty;
                _txtPass.Text = string.Empty;
            }
            // A chained assignment sets every remote input and label to the radio's checked state.
            _txtUsename.Enabled = _txtPass.Enabled = _lblHost.Enabled = _lblRImage.Enabled = _comboHosts.Enabled =
                                                                                              _lblUsername.Enabled =
                                                                                              _lblPassword.Enabled =
                                                                                              _comboImages.Enabled = _radioRiso.Checked;
        }

        private void ComboHostsSelectedIndexChanged(object sender, EventArgs e)
        {
            // Clears before refilling, so an empty map leaves the image combo empty instead of
            // keeping the old host's images.
            _comboImages.Items.Clear();
            if (_rIsoData.Count > 0)
            {
                // The selected host is a key of _rIsoData, and its image list becomes the combo
                // items. For example, hostA selected gives [img1, img2] with img1 preselected.
                _comboImages.Items.AddRange(_rIsoData[(string) _comboHosts.SelectedItem].ToArray<object>());
                _comboImages.SelectedIndex = 0;
                UIUtils.SizeTheComboDropDown(_comboImages);
            }
        }

        /// <summary>
        /// Replaces the remote list, rebuilds the host and image combos, and updates whether the
        /// remote option is available.
        /// </summary>
        private void RemoteIsoListChanged(object sender, List<VMMountRequestResponse> list)
        {
            _remoteIsoList = list;
            LoadRiso();
            _radioRiso.Enabled = _remoteIsoList != null && _remoteIsoList.Count > 0;
            // If the remote option disappears while it is selected, the selection moves to the CD
            // option, or to the ISO option when no drives exist.
            if (!_radioRiso.Enabled && _radioRiso.Checked)
            {
                _radioRiso.Checked = false;
                if (_radioCd.Enabled)
                {
                    _radioCd.Checked = true;
                }
                else
                {
                    _radioIso.Checked = true;
                }
            }
            // Called with null arguments only to refresh the image combo for the current host.
            ComboHostsSelectedIndexChanged(null, null);
        }

        #endregion

        /// <summary>
        /// Rebuilds _rIsoData from _remoteIsoList, grouping images by host, then refills the host
        /// combo.
        /// </summary>
        private void LoadRiso()
        {
            _rIsoData = new Dictionary<string, List<string>>();
            foreach (VMMountRequestResponse iso in _remoteIsoList)
            {
                if (_rIsoData.ContainsKey(iso.Host))
                {
                    _rIsoData[iso.Host].Add(iso.Image);
                }
                else
                {
                    var values = new List<string>();
                    values.Add(iso.Image);
                    _rIsoData.Add(iso.Host, values);
                }
            }
            _comboHosts.Items.Clear();
            if (_rIsoData.Count > 0)
            {
                _comboHosts.Items.AddRange(_rIsoData.Keys.ToArray<object>());
                // Setting SelectedIndex raises SelectedIndexChanged, which fills the image combo
                // for the first host.
                _comboHosts.SelectedIndex = 0;
                UIUtils.SizeTheComboDropDown(_comboHosts);
            }
        }

        /// <summary>
        /// Fills the drive combo and chooses the initial option: CD when at least one drive is
        /// found, otherwise ISO.
        /// </summary>
        private void LoadCDDrives()
        {
            VMHelper.DriveInfo[] drives = VMHelper.GetCDDrives();
            if (drives.Length > 0)
            {
                _comboDrives.Items.AddRange(drives);
                _radioCd.Checked = true;
                _comboDrives.SelectedIndex = 0;
            }
            else
            {
                // With no drives, a placeholder text is shown and the CD radio is disabled, so the
                // drive cast in BtnOkClick is never reached.
                _comboDrives.Items.Add(KxGuiResources.VirtualMediaImage_N0_Drives);
                _comboDrives.SelectedIndex = 0;
                _radioCd.Enabled = false;
                _comboDrives.Enabled = false;
                _radioIso.Checked = true;
            }
            UIUtils.SizeTheComboDropDown(_comboDrives);
        }

        #region IDialogClose Members

        /// <summary>
        /// Does nothing once the form is disposed. Otherwise it sets AllowClose before closing any
        /// open progress dialog, then closes this form.
        /// </summary>
        public void CloseDialogs()
        {
            if (!IsDisposed)
            {
                if (_virtualMediaProgressDialog != null)
                {
                    _virtualMediaProgressDialog.AllowClose = true;
                    _virtualMediaProgressDialog.Close();
                }
                Close();
            }
        }

        #endregion

        /// <summary>
        /// The instance is copied to a local before the field is cleared, so the Dispose queued
        /// through BeginInvoke still targets the closed dialog.
        /// </summary>
        public void DisposeProgressDialog()
        {
            if (_virtualMediaProgressDialog != null)
            {
                _virtualMediaProgressDialog.AllowClose = true;
                _virtualMediaProgressDialog.Close();
                var virtualMediaProgressDialog = _virtualMediaProgressDialog;
                _virtualMediaProgressDialog = null;
                var promptClose = new MethodInvoker(virtualMediaProgressDialog.Dispose);
                BeginInvoke(promptClose);
            }
        }

        /// <summary>
        /// Disposes a progress dialog still held in the field and detaches from the core's remote
        /// list event before the base form disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_virtualMediaProgressDialog != null)
                {
                    _virtualMediaProgressDialog.Dispose();
                    _virtualMediaProgressDialog = null;
                }
                _rcCore.RemoteIsoListChanged -= RemoteIsoListChanged;
            }
            base.Dispose(disposing);
        }
    }
}
