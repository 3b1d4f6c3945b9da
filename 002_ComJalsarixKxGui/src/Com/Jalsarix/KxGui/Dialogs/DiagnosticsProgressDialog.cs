/*
 * Collects a diagnostics bundle from a remote device session and writes it to a zip file the user
 * chooses, while showing a small progress window. A state machine drives the work. It grabs a
 * screenshot, then asks the remote core for a raw video snapshot and waits for its event. After
 * that it downloads diagnostics over HTTPS, gathers the client log, asks for a target path and
 * writes the archive. Each transition goes through SetState, which posts HandleState onto the UI
 * thread, while the download and the zip writing run on worker threads. Results collect in
 * instance fields until SaveZipFile reads them, and an error state shows a message box and
 * disposes the dialog.
 */
using Ionic.Zip;
using log4net;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.Core;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui.Dialogs
{
    class DiagnosticsProgressDialog : Form
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DiagnosticsProgressDialog));
        /// <summary>
        /// Window class style bit that CreateParams ORs in; per its name it removes the close box.
        /// Together with the cancelled FormClosing, the window goes away only through Dispose.
        /// </summary>
        private const int CP_NOCLOSE_BUTTON = 0x200;

        /// <summary>
        /// Steps in the order of the normal flow. HandleState returns early on STATE_DISPOSED, and
        /// its default branch turns any value not listed there into Snapshot_InternalError.
        /// </summary>
        private enum State
        {
            STATE_REQUEST_SCREENSHOT = 0,
            STATE_REQUEST_RAW_SNAPSHOT = 1,
            STATE_DOWNLOAD_DIAG = 2,
            STATE_FETCH_LOG = 3,
            STATE_PREPARE_ZIP = 4,
            STATE_GENERATE_ZIP = 5,
            STATE_FINISHED = 6,
            STATE_ERROR = 7,
            STATE_DISPOSED = 8,
        };

        private const State startState = State.STATE_REQUEST_SCREENSHOT;

        private readonly global::Com.Jalsarix.RcCore.RcCore _rccore = null;
        private readonly DeviceConnectionParams _connectionParams = null;

        private readonly Label _messageLabel;

        private readonly Button _cancelButton;
        /// <summary>
        /// Starts at its default value 0, STATE_REQUEST_SCREENSHOT, which is where the Shown
        /// handler begins. Volatile because worker threads and core event callbacks write it as
        /// well as the UI thread.
        /// </summary>
        private volatile State _state;

        private string _zipFile = null;
        private string _errorMessage = null;
        /// <summary>
        /// Results gathered by the steps. Each may stay null (for example, no session key means no
        /// _diagData), and SaveZipFile adds only the non-null ones to the archive.
        /// </summary>
        private Snapshot _rawSnapshot = null;
        private Bitmap _screenshotImage = null;
        private Bitmap _rawSnapshotImage = null;
        private Byte[] _diagData = null;
        private Byte[] _clientLogData = null;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams ret = base.CreateParams;
                ret.ClassStyle |= CP_NOCLOSE_BUTTON;
                return ret;
            }
        }

        public DiagnosticsProgressDialog(global::Com.Jalsarix.RcCore.RcCore rccore, DeviceConnectionParams connectionParams)
        {
            this._rccore = rccore;
            this._connectionParams = connectionParams;

            this.SuspendLayout();

            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;

            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Only the minimum width is scaled, so a factor of 1.5 gives 750 pixels; the paddings
            // stay in unscaled pixels.
            double scalingFactor = this.GetScalingFactor();

            TableLayoutPanel tlp = new TableLayoutPanel();
            tlp.MinimumSize = new Size((int)(500 * scalingFactor), 1);
            tlp.Dock = DockStyle.Fill;
            tlp.Margin = new Padding(0);
            tlp.Padding = new Padding(9, 35, 9, 35);
            tlp.AutoSize = true;
            tlp.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            _messageLabel = new Label();
            _messageLabel.Text = "ffff";
            _messageLabel.Dock = DockStyle.Fill; // the label should take the whole width of the container
            _messageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter; // one still need the center alignment if autoSize was set to false
            _messageLabel.Anchor = AnchorStyles.None; // disable all anchors. This helps the panel to grow in both directtions equally. 
            _messageLabel.AutoSize = true;

            tlp.Controls.Add(_messageLabel);

            TableLayoutPanel buttons = new TableLayoutPanel();
            buttons.RowCount = buttons.ColumnCount = 1;
            buttons.Dock = DockStyle.Fill;
            buttons.Margin = new Padding(0);
            buttons.AutoSize = true;
            buttons.Padding = new Padding(5);
            buttons.AutoSizeMode = AutoSizeMode.GrowOnly;

            _cancelButton = new Button();
            _cancelButton.Text = KxGuiResources.Cancel;
            _cancelButton.Anchor = AnchorStyles.None;
            buttons.Controls.Add(_cancelButton);

            FlowLayoutPanel flp = new FlowLayoutPanel();
            flp.FlowDirection = FlowDirection.TopDown;
            flp.Dock = DockStyle.Fill;
            flp.Margin = new Padding(0);
            flp.Padding = new Padding(0);
            flp.AutoSize = true;
            flp.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            flp.Controls.Add(tlp);
            flp.Controls.Add(buttons);

            this.Controls.Add(flp);

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            this.Text = KxGuiResources.VMConnectionProgress_Title;
            this.Padding = new Padding(0);
            this.ShowInTaskbar = false;

            this.ResumeLayout(false);

            // Every close request is cancelled, so the window ends only through Dispose, called
            // from Cancel, the error branch or STATE_FINISHED.
            FormClosing += (object sender, FormClosingEventArgs e) => { e.Cancel = true; };
            // Work starts once the window is visible. Passing true defers the first step through
            // BeginInvoke, so the Shown handler returns first.
            Shown += (object s, EventArgs e) => { this.HandleState(true); };
            // Disposing sets STATE_DISPOSED, so any later SetState or queued HandleState,
            // including one from a running worker thread, returns without acting.
            _cancelButton.Click += (object s, EventArgs e) => { this.Dispose(); };

            if (null != this._rccore)
            {
                // These events drive the wait in STATE_REQUEST_RAW_SNAPSHOT; Dispose removes the
                // subscriptions again.
                this._rccore.ReceivedNotification += this.OnReceivedNotification;
                this._rccore.RawVideoSnapshotReceived += this.OnReceivedSnapshot;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Marked before unhooking, so callbacks or queued calls arriving during teardown
                // see the disposed state and stop.
                this._state = State.STATE_DISPOSED;
                if (null != this._rccore)
                {
                    this._rccore.ReceivedNotification -= this.OnReceivedNotification;
                    this._rccore.RawVideoSnapshotReceived -= this.OnReceivedSnapshot;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Handles only the two raw framebuffer errors; every other notification code returns
        /// without touching the state. The matching message is stored before SetState so the error
        /// branch can show it.
        /// </summary>
        private void OnReceivedNotification(object sender, Core.NotificationEvent e)
        {
            switch(e.ErrorCode)
            {
                case ErrorCodes.PP_ERR_RFB_VIDEO_RAW_FB_DENIED: // Screenshot Permission
                    this._errorMessage = KxGuiResources.Snapshot_Denied;
                    break;
                case ErrorCodes.PP_ERR_RFB_VIDEO_RAW_FB_FAILED:
                    this._errorMessage = KxGuiResources.Snapshot_Failed;
                    break;
                default:
                    return;
            };
            this.SetState(DiagnosticsProgressDialog.State.STATE_ERROR);
        }

        /// <summary>
        /// Fires after RequestRawVideoSnapshot succeeded and is the only path from waiting for the
        /// snapshot to the diagnostics download.
        /// </summary>
        private void OnReceivedSnapshot(object sender, Snapshot rawSnapshot, Bitmap snapshotImage)
        {
            this._rawSnapshot = rawSnapshot;
            this._rawSnapshotImage = snapshotImage;
            this.SetState(State.STATE_DOWNLOAD_DIAG);
        }

        /// <summary>
        /// Ignored once disposed. Otherwise it always defers through HandleState(true), so steps
        /// never nest inside each other and run on the UI thread even when a worker calls.
        /// </summary>
        private void SetState(State state)
        {
            if (State.STATE_DISPOSED == this._state || this.IsDisposed)
            {
                return;
            }
            this._state = state;
            this.HandleState(true);
        }

        private void HandleState(bool later)
        {
            // don't keep waiting after form is closed
            // because it can crash the app
            if (State.STATE_DISPOSED == this._state || this.IsDisposed)
            {
                return;
            }

            // With later set, or when called from a non-UI thread, the call is queued to the UI
            // thread and handled on a later message loop turn with later false. For example, a
            // worker finishing the download lands here, and FETCH_LOG then runs on the UI thread.
            if (later || this.InvokeRequired)
            {
                this.BeginInvoke((Action)(() => { this.HandleState(false); }));
                return;
            }
            switch (this._state)
            {
                case State.STATE_ERROR:
                    // Falls back to a generic text when no step set _errorMessage.
                    MsgBox.Show(this, this._errorMessage ?? KxGuiResources.AnErrorOccurred, KxGuiResources.NOTIFICATION_TITLE_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.Dispose();
                    break;
                case State.STATE_REQUEST_SCREENSHOT:
                    this._messageLabel.Text = KxGuiResources.Snapshot_GettingScreenshot;
                    // Stored for SaveZipFile, which skips the PNG entry when this is null.
                    this._screenshotImage = this._rccore.GetSnapshot();
                    this.SetState(State.STATE_REQUEST_RAW_SNAPSHOT);
                    break;
                case State.STATE_REQUEST_RAW_SNAPSHOT:
                    this._messageLabel.Text = KxGuiResources.Snapshot_FetchingSnapshot;
                    try
                    {
                        // Uses the first color format the core reports, so an empty list throws
                        // here and ends in the error state. On success the state stays unchanged,
                        // and the dialog waits for OnReceivedSnapshot or an error notification.
                        this._rccore.RequestRawVideoSnapshot(this._rccore.GetSupportedColorFormatsForRawVideo()[0]);
                        this._messageLabel.Text = KxGuiResources.Snapshot_WaitingForSnapshot;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Could not request Raw Video Snapshot", ex);
                        this._errorMessage = KxGuiResources.Snapshot_ExceptionRequestingSnapshot;
                        this.SetState(State.STATE_ERROR);
                    }
                    break;
                case State.STATE_DOWNLOAD_DIAG:
                    this._messageLabel.Text = KxGuiResources.Snapshot_FetchingDiagnostics;
                    // The HTTP download runs off the UI thread, and the worker reports back
                    // through SetState, which marshals to the UI thread.
                    new Thread(new ThreadStart(delegate()
                    {
                        if (this.DownloadDiagnostics())
                        {
                            this.SetState(State.STATE_FETCH_LOG);
                        }
                        else
                        {
                            this.SetState(State.STATE_ERROR);
                        }
                    })).Start();
                    break;
                case State.STATE_FETCH_LOG:
                    this._messageLabel.Text = KxGuiResources.Snapshot_CollectingClientLog;
                    this._clientLogData = GetLoggedBytes();
                    this.SetState(State.STATE_PREPARE_ZIP);
                    break;
                case State.STATE_PREPARE_ZIP:
                    // From here on Cancel is disabled, so disposing cannot interrupt the save
                    // dialog or the zip writing.
                    this._cancelButton.Enabled = false;
                    this._messageLabel.Text = KxGuiResources.Snapshot_PreparingZipFile;
                    // A cancelled save dialog ends the flow as finished, without writing anything
                    // and without an error.
                    if (this.AskForZipFile())
                    {
                        this.SetState(State.STATE_GENERATE_ZIP);
                    }
                    else
                    {
                        this.SetState(State.STATE_FINISHED);
                    }
                    break;
                case State.STATE_GENERATE_ZIP:
                    this._messageLabel.Text = KxGuiResources.Snapshot_WritingZipFile;
                    // Zip writing runs on a worker; SaveZipFile sets _errorMessage itself before
                    // returning false.
                    new Thread(new ThreadStart(delegate()
                    {
                        if (this.SaveZipFile())
                        {
                            this.SetState(State.STATE_FINISHED);
                        }
                        else
                        {
                            this.SetState(State.STATE_ERROR);
                        }
                    })).Start();
                    break;
                case State.STATE_FINISHED:
                    this._messageLabel.Text = KxGuiResources.Snapshot_Finished;
                    this.Dispose();
                    break;
                default:
                    this._errorMessage = KxGuiResources.Snapshot_InternalError;
                    this.SetState(State.STATE_ERROR);
                    break;
            }
        }

        /// <summary>
        /// Returns true on success and also when the connection has no session key; in that case
        /// _diagData stays null and the zip gets no diagnostics entry. False means the request
        /// failed and _errorMessage is set.
        /// </summary>
        private Boolean DownloadDiagnostics()
        {
            string ericKey = null;
            if (null != this._connectionParams.EricKey)
            {
                ericKey = this._connectionParams.EricKey;
            }
            else
            {
                Logger.Info("No authentication information found. Cannot download diagnostics data.");
                return true;
            }

            // ServerCertificateValidationCallback is process-wide, so the current one is saved and
            // restored in finally even when the request throws.
            RemoteCertificateValidationCallback oldValidationCallback = ServicePointManager.ServerCertificateValidationCallback;
            try
            {
                HttpWebRequest req = null;
                // Delegates to any callback installed before. With none, a certificate is accepted
                // only when there are no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return null != oldValidationCallback ? oldValidationCallback(sender, certificate, chain, sslPolicyErrors) : SslPolicyErrors.None == sslPolicyErrors; };
                // Two device interfaces. With ICT4K encoding support it sends a GET to a CGI
                // endpoint authenticated by a header; otherwise it sends a multipart form POST
                // authenticated by a session cookie.
                if (this._rccore.IsEncodingIct4KSupported())
                {
                    // Starts from SystemDefault and ORs in every enum member whose name begins
                    // with Tls, so all TLS versions the runtime defines are allowed. The finally
                    // block does not reset this value.
                    var tlsProtocols = SecurityProtocolType.SystemDefault;
                    foreach (SecurityProtocolType sp in Enum.GetValues(typeof(SecurityProtocolType)))
                    {
                        if (sp.ToString().StartsWith("Tls"))
                        {
                            tlsProtocols = tlsProtocols | sp;
                        }
                    }

                    ServicePointManager.SecurityProtocol = tlsProtocols;
                    var url = "https://" + UrlHelper.GetDeviceUrl(this._connectionParams.Host, this._connectionParams.TcpPort, out _) + "/cgi-bin/diag-data.cgi";
                    req = (HttpWebRequest)WebRequest.Create(url);
                    req.KeepAlive = false;
                    req.ProtocolVersion = HttpVersion.Version10;
                    req.Method = "GET";
                    req.Headers["X-SessionToken"] = ericKey;
                }
                else
                {
                    // The body carries the two form fields posted to the device page, and the same
                    // boundary string must appear in the Content-Type header set below.
                    string boundary = "---------------------------7de1041e4917dc";
                    var builder = new StringBuilder();
                    builder.Append("--" + boundary + "\r\n");
                    builder.Append("Content-Disposition: form-data; name=\"action_save_diagnostics\"\r\n");
                    builder.Append("\r\nSave to File\r\n");
                    builder.Append("--" + boundary + "\r\n");
                    builder.Append("Content-Disposition: form-data; name=\"__templates__\"\r\n");
                    builder.Append("\r\ndiagnostics\r\n");
                    builder.Append("--" + boundary + "--\r\n");
                    var baseurl = "https://" + UrlHelper.GetDeviceUrl(this._connectionParams.Host, this._connectionParams.TcpPort, out _);
                    req = (HttpWebRequest)WebRequest.Create(baseurl + "/diagnostics.asp");
                    req.KeepAlive = false;
                    req.ProtocolVersion = HttpVersion.Version10;
                    req.Method = "POST";
                    req.CookieContainer = new CookieContainer();
                    req.CookieContainer.Add(new Uri(baseurl), new Cookie("pp_session_id", ericKey));
                    // ContentLength must match the bytes written, so it is taken from the encoded
                    // ASCII array rather than the string.
                    byte[] values = System.Text.Encoding.ASCII.GetBytes(builder.ToString());
                    req.ContentType = "multipart/form-data; boundary=" + boundary;
                    req.ContentLength = values.Length;
                    Stream reqStream = req.GetRequestStream();
                    reqStream.Write(values, 0, values.Length);
                    reqStream.Close();
                }

                // GetResponse throws on HTTP error statuses, which lands in the catch and yields
                // false.
                var res = (HttpWebResponse)req.GetResponse();
                using (Stream stream = res.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    int numBytesRead;
                    // Copies the response in 100-byte chunks until Read returns 0; a 250-byte
                    // body, for example, takes reads of 100, 100 and 50.
                    byte[] data = new byte[100];
                    while ((numBytesRead = stream.Read(data, 0, data.Length)) > 0)
                    {
                        ms.Write(data, 0, numBytesRead);
                    }

                    this._diagData = ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not download diagnostics data", ex);
                this._errorMessage = KxGuiResources.Snapshot_ErrorDownloadDiagnostics;
                return false;
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = oldValidationCallback;
            }
            return true;
        }

        private byte[] GetLoggedBytes()
        {
            // Turns the client's in-memory log text into UTF-8 bytes for the akc.log entry.
            return System.Text.Encoding.UTF8.GetBytes(RemoteConsoleMain.LoggedEvents);
        }

        /// <summary>
        /// Returns false when the user dismisses the dialog. Only on OK is _zipFile set, so
        /// STATE_GENERATE_ZIP always has a path.
        /// </summary>
        private Boolean AskForZipFile()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = KxGuiResources.Snapshot_zip_type + "|*.zip";
                dlg.FilterIndex = 1;
                dlg.InitialDirectory = UIUtils.HOMEDIR;
                dlg.DefaultExt = "zip";

                if (MsgBox.ShowDialog(dlg, this) != DialogResult.OK)
                {
                    return false;
                }
                this._zipFile = dlg.FileName;
            }
            return true;
        }

        /// <summary>
        /// Both images are converted before the archive is built, so a PNG failure stops before any
        /// file is written; ImageToPngData sets the message.
        /// </summary>
        private Boolean SaveZipFile()
        {
            Byte[] rawImageData = null;
            Byte[] screenshotImageData = null;

            if (null != this._rawSnapshotImage)
            {
                rawImageData = ImageToPngData(this._rawSnapshotImage);
                if (null == rawImageData)
                {
                    return false;
                }
            }
            if (null != this._screenshotImage)
            {
                screenshotImageData = ImageToPngData(this._screenshotImage);
                if (null == screenshotImageData)
                {
                    return false;
                }
            }

            using (ZipFile zipFile = new ZipFile())
            {
                try
                {
                    if (null != this._rawSnapshot)
                    {
                        // Only RGB24 and the three YCbCr formats are written; any other format
                        // adds no raw entry.
                        switch (this._rawSnapshot.ColorFormat)
                        {
                            case RcCoreConstants.ColorFormat.RGB24:
                                zipFile.AddEntry("raw_video_rgb24.bin", this._rawSnapshot.Data);
                                break;
                            case RcCoreConstants.ColorFormat.YCBCR422:
                            case RcCoreConstants.ColorFormat.YCBCR420:
                            case RcCoreConstants.ColorFormat.YCBCR444:
                                // The enum name minus YCBCR gives the suffix, so YCBCR422 becomes
                                // 422 and yields raw_video_ycbcr422.bin and
                                // raw_video_ycbcr422.txt.
                                string colorFormat = Enum.GetName(typeof(RcCoreConstants.ColorFormat), this._rawSnapshot.ColorFormat).Replace("YCBCR", "");
                                zipFile.AddEntry("raw_video_ycbcr" + colorFormat + ".bin", this._rawSnapshot.Data);

                                // We need to create a snaphot _rawSnapshot.Data as txt
                                var tempBuilder = new StringBuilder();
                                // The header line of the text dump depends on the same ICT4K check
                                // used for the download, and only the ICT4K variant names the
                                // color format.
                                if (this._rccore.IsEncodingIct4KSupported())
                                {
                                    tempBuilder.Append("Encoder=he_lbe, quality=15, color=" + colorFormat + ", size=" +
                                        this._rawSnapshot.Size.Width + "x" + this._rawSnapshot.Size.Height + "\n");
                                }
                                else
                                {
                                    tempBuilder.Append("Encoder=lbe, quality=15, size=" +
                                        this._rawSnapshot.Size.Width + "x" + this._rawSnapshot.Size.Height + "\n");
                                }
                                using (var strMemoryStream = new MemoryStream(this._rawSnapshot.Data))
                                {
                                    // Writes four bytes per line as lowercase hex. If the length
                                    // is not a multiple of four, ReadByte returns -1 past the end,
                                    // which the byte cast turns into ff; six bytes, for example,
                                    // give two lines, the second ending in ffff.
                                    for (var iPos = 0; iPos < this._rawSnapshot.Data.Length; iPos += 4)
                                    {
                                        for (var j = 0; j < 4; j++)
                                        {
                                            var read = strMemoryStream.CanRead ? strMemoryStream.ReadByte() : 0;
                                            var hex = (byte)read;
                                            tempBuilder.Append(hex.ToString("x2"));
                                        }
                                        tempBuilder.Append("\n");
                                    }
                                }
                                
                                zipFile.AddEntry("raw_video_ycbcr" + colorFormat + ".txt", tempBuilder.ToString()); 
                                break;
                        }
                    }
                    if (null != rawImageData)
                    {
                        zipFile.AddEntry("raw_video_image.png", rawImageData);
                    }
                    if (null != screenshotImageData)
                    {
                        zipFile.AddEntry("screenshot_image.png", screenshotImageData);
                    }
                    if (null != this._diagData)
                    {
                        // The entry name follows the download branch: data from the ICT4K endpoint
                        // is stored as diagnostics.zip, and the form download as diagnostics_save.
                        zipFile.AddEntry(this._rccore.IsEncodingIct4KSupported() ? "diagnostics.zip" : "diagnostics_save", this._diagData);
                    }
                    if (null != this._clientLogData)
                    {
                        zipFile.AddEntry("akc.log", this._clientLogData);
                    }
                    // Writes all entries to the chosen path. Any exception while adding or saving
                    // becomes false with the zip error message.
                    zipFile.Save(this._zipFile);
                }
                catch (Exception ex)
                {
                    this._errorMessage = KxGuiResources.Snapshot_ErrorCreatingZipFile;
                    Logger.Warn("Error creating zip file", ex);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null on any failure and sets _errorMessage, which SaveZipFile treats as a reason
        /// to stop.
        /// </summary>
        private Byte[] ImageToPngData(Bitmap image)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    image.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
            catch (Exception)
            {
                Logger.Warn("Error creating png file");
                this._errorMessage = KxGuiResources.Snapshot_ErrorWritingPng;
                return null;
            }
        }
    }
}
