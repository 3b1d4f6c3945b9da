using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using log4net;
using System.Runtime.Remoting.Messaging;

namespace Com.Jalsarix.KxGui.Dialogs
{
    internal class AboutDialog: Form
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AboutDialog));
        private readonly WebUtils _webUtils;
        private readonly DeviceConnectionParams _deviceConnectionParams;
        /// <summary>
        /// Collects the text of the info labels in display order. Name and version each end a line.
        /// Each label/value pair becomes "label value" plus a newline, because the label adds its
        /// text and the value adds a space, its own text and the newline. BtnCcClick copies this
        /// string.
        /// </summary>
        private string _clipData = String.Empty;
        private const string LIC_FILE_PATH = "/license/licences.asp";
        private const string PRIVACY_STATEMENT_URL = "https://www.vendor.example/about-us/legal/privacy-statement";
        /// <summary>
        /// Used through Delegate.BeginInvoke/EndInvoke so that LoadHtmlFile runs off the UI thread.
        /// </summary>
        private delegate string AsyncLoadHtmlFile(Uri url);
        /// <summary>
        /// Typed callback passed to Control.BeginInvoke so that HandleLicenseInfo runs on the UI
        /// thread with the fetched HTML.
        /// </summary>
        private delegate void ParseHtmlCallback(string htmlRes);
        /// <summary>
        /// Holds only the style block until AboutDialog_Load or HandleLicenseInfo appends to its
        /// DocumentText.
        /// </summary>
        private readonly WebBrowser _licBrowser;
        private readonly WebBrowser _privBrowser;
        private readonly WebBrowser _copyRightBrowser;

        public AboutDialog(WebUtils webUtils, DeviceConnectionParams deviceConnectionParams)
        {
            this._webUtils = webUtils;
            this._deviceConnectionParams = deviceConnectionParams;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Layout is batched until ResumeLayout(false) at the end of the constructor, so each
            // Add and property change does not trigger a relayout.
            SuspendLayout();

            //1st table
            TableLayoutPanel infoTable = new TableLayoutPanel();
            infoTable.AutoSize = true;
            infoTable.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            infoTable.SuspendLayout();
            infoTable.Padding = new Padding(9,9,9,0);
            infoTable.Margin = new Padding(0);
            infoTable.ColumnCount = 2;
            // Row 0 holds the logo, which is present only for the two matching OEMs, so otherwise
            // it stays empty. Rows 1–2 hold the name and version across both columns, and rows 3–6
            // hold right-aligned labels with left-aligned values.
            infoTable.RowCount = 7;
            infoTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            infoTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            //logo
            if (Oem.IsOemJalsarix())
            {
                var picLogo = new PictureBox();
                picLogo.Image = KxGuiResources.img_Common_Jalsarix_logo;
                picLogo.AutoSize = true;
                picLogo.Margin = new Padding(0);
                picLogo.Anchor = AnchorStyles.None;
                infoTable.Controls.Add(picLogo, 0, 0);
                // This replaces the zero margin set before the Add, leaving 15 pixels between the
                // logo and the name row.
                picLogo.Margin = new Padding(3, 3, 3, 15);
                infoTable.SetColumnSpan(picLogo, 2);
            }
            else if (Oem.IsOem("brilenor"))
            {
                var picLogo = new PictureBox();
                picLogo.Image = KxGuiResources.img_BRILENOR_logo;
                picLogo.AutoSize = true;
                picLogo.Margin = new Padding(0);
                picLogo.Anchor = AnchorStyles.None;
                infoTable.Controls.Add(picLogo, 0, 0);
                picLogo.Margin = new Padding(3, 3, 3, 15);
                infoTable.SetColumnSpan(picLogo, 2);
            }

            //Name of console app
            Label name = new Label();
            name.Text = KxGuiResources.About_Name;
            name.AutoSize = true;
            infoTable.Controls.Add(name, 0, 1);
            name.Anchor = AnchorStyles.None;
            // The name and version end their clipboard line at once. The pair rows below leave the
            // line open until the value label closes it.
            _clipData += name.Text + Environment.NewLine;
            infoTable.SetColumnSpan(name, 2);

            //Version of console
            Label version = new Label();
            version.Text = String.Format(KxGuiResources.About_Version, RemoteConsoleMain.GetProductVersion());
            version.AutoSize = true;
            infoTable.Controls.Add(version, 0, 2);
            version.Anchor = AnchorStyles.None;
            _clipData += version.Text + Environment.NewLine;
            infoTable.SetColumnSpan(version, 2);

            //CLR Version
            Label clrVersion = new Label();
            clrVersion.Text = KxGuiResources.About_CLR_Version;
            clrVersion.AutoSize = true;
            infoTable.Controls.Add(clrVersion, 0, 3);
            clrVersion.Anchor = AnchorStyles.Right;
            // No newline here. The value label appends " value" plus a newline to complete this
            // clipboard line.
            _clipData += clrVersion.Text;
            clrVersion.Margin = new Padding(3, 10, 0, 0);
            clrVersion.TextAlign = ContentAlignment.TopRight;

            Label clrVersionVal = new Label();
            clrVersionVal.Text = Environment.Version.ToString();
            clrVersionVal.AutoSize = true;
            infoTable.Controls.Add(clrVersionVal, 1, 3);
            clrVersionVal.Anchor = AnchorStyles.Left;
            _clipData += " " + clrVersionVal.Text + Environment.NewLine;
            clrVersionVal.Margin = new Padding(0, 15, 3, 0);

            //OS
            Label osName = new Label();
            osName.Text = KxGuiResources.About_OS;
            osName.AutoSize = true;
            infoTable.Controls.Add(osName, 0, 4);
            osName.Anchor = AnchorStyles.Right;
            osName.Margin = new Padding(3, 0, 0, 0);
            _clipData += osName.Text;
            osName.TextAlign = ContentAlignment.TopRight;

            Label osNameVal = new Label();
            osNameVal.Text = UIUtils.GetOSName() + " " + Environment.OSVersion.ServicePack;
            osNameVal.AutoSize = true;
            infoTable.Controls.Add(osNameVal, 1, 4);
            osNameVal.Anchor = AnchorStyles.Left;
            osNameVal.Margin = new Padding(0, 0, 3, 0);
            _clipData += " " + osNameVal.Text + Environment.NewLine;

            //OS Version
            Label osVersion = new Label();
            osVersion.Text = KxGuiResources.About_OS_Version;
            osVersion.AutoSize = true;
            infoTable.Controls.Add(osVersion, 0, 5);
            osVersion.Anchor = AnchorStyles.Right;
            osVersion.Margin = new Padding(3, 0, 0, 0);
            _clipData += osVersion.Text;
            osVersion.TextAlign = ContentAlignment.TopRight;

            Label osVersionVal = new Label();
            osVersionVal.Text = Environment.OSVersion.Version.ToString();
            osVersionVal.AutoSize = true;
            infoTable.Controls.Add(osVersionVal, 1, 5);
            osVersionVal.Anchor = AnchorStyles.Left;
            osVersionVal.Margin = new Padding(0, 0, 3, 0);
            _clipData += " " + osVersionVal.Text + Environment.NewLine;

            //Architecture
            Label sysArch = new Label();
            sysArch.Text = KxGuiResources.About_SysArch;
            sysArch.AutoSize = true;
            infoTable.Controls.Add(sysArch, 0, 6);
            sysArch.Anchor = AnchorStyles.Right;
            sysArch.Margin = new Padding(3, 0, 0, 0);
            _clipData += sysArch.Text;
            sysArch.TextAlign = ContentAlignment.TopRight;

            Label sysArchVal = new Label();
            sysArchVal.Text = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            sysArchVal.AutoSize = true;
            infoTable.Controls.Add(sysArchVal, 1, 6);
            sysArchVal.Anchor = AnchorStyles.Left;
            sysArchVal.Margin = new Padding(0, 0, 3, 0);
            _clipData += " " + sysArchVal.Text + Environment.NewLine;

            infoTable.ResumeLayout(true);
            infoTable.Dock = DockStyle.Fill;

            //2nd table
            TableLayoutPanel licTable = new TableLayoutPanel();
            licTable.AutoSize = true;
            licTable.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            licTable.SuspendLayout();
            licTable.Margin = new Padding(0);
            licTable.Padding = new Padding(9, 0, 9, 3);
            licTable.ColumnCount = 1;
            licTable.RowCount = 3;
            
            // CSS prepended to every browser document. It puts name.Font.FontFamily into the
            // font-family rule for body and table, with a fixed 12px size.
            string customStyle =
                "<style type=\"text/css\">" +
                "body { " +
                    "font-family: " + name.Font.FontFamily + "; " +
                    "font-size: " + 12 + "px; " +
                "}" +
                "table { " +
                    "font-family: " + name.Font.FontFamily + "; " +
                    "font-size: " + 12 + "px; " +
                "}" +
                "</style>";
            
            //License browser
            _licBrowser = new WebBrowser();
            // Only the style for now. License content arrives asynchronously after Load, so the
            // pane is filled in place later.
            _licBrowser.DocumentText = customStyle;
            _licBrowser.Size = new Size(450, 224);

            //Privacy Statement browser
            _privBrowser = new WebBrowser();
            // A static bold heading plus a link whose text and target are both
            // PRIVACY_STATEMENT_URL, opened in a new window via target _blank.
            _privBrowser.DocumentText = customStyle +
                "<b>" + KxGuiResources.About_PrivacyStatement + "</b>" +
                "<br>" +
                "<a target=\"_blank\" href=\"" + PRIVACY_STATEMENT_URL +
                "\">" + PRIVACY_STATEMENT_URL + "</a>";
            _privBrowser.Size = new Size(450, 64);

            //Copyright browser
            _copyRightBrowser = new WebBrowser();
            _copyRightBrowser.Size = new Size(450, 48);
            _copyRightBrowser.DocumentText = customStyle + KxGuiResources.CopyRightText;

            FlowLayoutPanel wrapLic = EncapusulateWebBrowser(_licBrowser);
            wrapLic.Margin = new Padding(3, 10, 3, 0);
            licTable.Controls.Add(wrapLic, 0, 0);
            FlowLayoutPanel wrapPriv = EncapusulateWebBrowser(_privBrowser);
            wrapPriv.Margin = new Padding(3, 10, 3, 0);
            licTable.Controls.Add(wrapPriv, 0, 1);
            FlowLayoutPanel wrapCopyRight = EncapusulateWebBrowser(_copyRightBrowser);
            wrapCopyRight.Margin = new Padding(3, 10, 3, 0);
            licTable.Controls.Add(wrapCopyRight, 0, 2);

            licTable.ResumeLayout(true);
            licTable.Dock = DockStyle.Fill;

            //Buttons
            FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
            buttonPanel.AutoSize = true;
            buttonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonPanel.Padding = new Padding(9,3,9,9);
            buttonPanel.Margin = new Padding(0);
            buttonPanel.SuspendLayout();

            var copyButton = new Button();
            copyButton.Text = KxGuiResources.ConnectionInfo_CopyToClip;
            copyButton.AutoSize = true;
            copyButton.Click += this.BtnCcClick;

            var closeButton = new Button();
            closeButton.AutoSize = true;
            closeButton.Text = KxGuiResources.Close;
            closeButton.Click += this.BtnCloseClick;

            buttonPanel.Controls.Add(copyButton);
            buttonPanel.Controls.Add(closeButton);
            UIUtils.equalizeControls(copyButton, closeButton);
            buttonPanel.ResumeLayout();
            buttonPanel.Anchor = AnchorStyles.Right;

            //Main table
            var mainTable = new TableLayoutPanel();
            mainTable.SuspendLayout();
            mainTable.AutoSize = true;
            mainTable.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            mainTable.Margin = new Padding(0);
            mainTable.ColumnCount = 1;
            mainTable.RowCount = 5;

            mainTable.Controls.Add(infoTable, 0, 0);
            mainTable.Controls.Add(licTable, 0, 1);
            mainTable.Controls.Add(buttonPanel, 0, 2);
            
            mainTable.Dock = DockStyle.Fill;
            mainTable.ResumeLayout();

            Controls.Add(mainTable);

            // Pressing Esc triggers closeButton, which runs BtnCloseClick and disposes the form.
            CancelButton = closeButton;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = KxGuiResources.About_Dlg_Title;
            this.Padding = new Padding(0);
            ShowInTaskbar = false;
            // The false argument skips an immediate layout pass. The form is laid out when it is
            // shown.
            ResumeLayout(false);

            // The network fetch is started from Load, so it begins only when the dialog is
            // actually shown.
            Load += this.AboutDialog_Load;
        }

        private void AboutDialog_Load(object sender, EventArgs ev)
        {
            if (_deviceConnectionParams != null)
            {
                var uriLicUrl = new Uri("https://" + WebUtils.GetIpv6UrlCompatibleAddr(_deviceConnectionParams.Host) + ":" + _deviceConnectionParams.TcpPort + LIC_FILE_PATH);
                var cb = new AsyncLoadHtmlFile(LoadHtmlFile);
                // The callback runs on the worker thread that executed LoadHtmlFile, so it touches
                // no controls. Casting to AsyncResult recovers the delegate needed for EndInvoke.
                cb.BeginInvoke(uriLicUrl, delegate(IAsyncResult result)
                {
                    var cb2 = ((AsyncResult)result).AsyncDelegate as AsyncLoadHtmlFile;
                    ParseHtmlCallback c = this.HandleLicenseInfo;
                    string val = null;
                    try
                    {
                        // EndInvoke rethrows any exception from GetHTTPSResponse. It is logged,
                        // val stays null, and HandleLicenseInfo then shows the failure text.
                        val = cb2.EndInvoke(result);
                    }
                    catch (Exception exc)
                    {
                        Logger.Error("Failed to get the License file", exc);
                    }
                    // The dialog may have been closed during the fetch. Control.BeginInvoke on a
                    // disposed form would throw, so the UI update is skipped then.
                    if (!IsDisposed)
                        BeginInvoke(c, val);
                }, null);
            }
            else
            {
                // Without connection params, nothing can be fetched. The failure message is
                // appended, and BeginInvoke queues that update instead of running it inside the
                // Load handler.
                MethodInvoker c = delegate() { _licBrowser.DocumentText += KxGuiResources.About_LICFILE_GETFAIL; };
                BeginInvoke(c);
            }

            CenterToParent();
        }

        /// <summary>
        /// Wraps a browser in a bordered, auto-sizing FlowLayoutPanel. It also turns off file drop,
        /// browser keyboard shortcuts and the context menu on the embedded page.
        /// </summary>
        private static FlowLayoutPanel EncapusulateWebBrowser(WebBrowser browser)
        {
            FlowLayoutPanel wrapBrowser = new FlowLayoutPanel();
            wrapBrowser.Margin = new Padding(0);
            wrapBrowser.AutoSize = true;
            wrapBrowser.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            wrapBrowser.Dock = DockStyle.Fill;
            wrapBrowser.Controls.Add(browser);
            wrapBrowser.BorderStyle = BorderStyle.FixedSingle;
            browser.AllowWebBrowserDrop = false;
            browser.WebBrowserShortcutsEnabled = false;
            browser.IsWebBrowserContextMenuEnabled = false;
            browser.Dock = DockStyle.Fill;
            browser.AutoSize = true;
            browser.Margin = new Padding(0);
            return wrapBrowser;
        }

        /// <summary>
        /// Runs on a thread-pool thread via AsyncLoadHtmlFile. Its return value or exception
        /// reaches the UI through EndInvoke in the Load callback.
        /// </summary>
        private string LoadHtmlFile(Uri licUrl)
        {
            return this._webUtils.GetHTTPSResponse(licUrl, null);
        }

        private void BtnCloseClick(object sender, EventArgs e)
        {
            // Disposing closes the form and its browsers. A pending license fetch sees IsDisposed
            // and skips its update.
            Dispose();
        }

        private void BtnCcClick(object sender, EventArgs e)
        {
            // Puts the text accumulated in _clipData on the clipboard.
            Clipboard.SetDataObject(this._clipData);
        }

        /// <summary>
        /// Runs on the UI thread. It builds the license HTML from the page and appends it to the
        /// license pane, or appends the failure text when the fetch returned null or empty.
        /// </summary>
        private void HandleLicenseInfo(string val)
        {
            if (!IsDisposed)
            {
                string licStatement;
                if (!String.IsNullOrEmpty(val))
                {
                    try
                    {
                        // Takes the content of the cell with id "licstatement": the text between
                        // the first '>' after the marker and the next "</td". For example, <td
                        // id="licstatement" class="c">Text</td> gives "Text". A missing marker
                        // makes IndexOf start at -1 and throw, and the catch then substitutes the
                        // failure text.
                        int idx = val.IndexOf("<td id=\"licstatement\"");
                        idx = val.IndexOf(">", idx) + 1;
                        int endIdx = val.IndexOf("</td", idx);
                        licStatement = ReassignHref(val.Substring(idx, endIdx - idx));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error parsing License infor from device", ex);
                        licStatement = KxGuiResources.About_LICFILE_GETFAIL;
                    }

                    try
                    {
                        // The table is handled separately, so a failure there still keeps the
                        // statement. If ParseTable returns null, ReassignHref throws on it, which
                        // also lands in this catch and appends no table.
                        licStatement += ReassignHref(AboutDialog.ParseTable(val));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error parsing License infor from device", ex);
                    }
                }
                else
                {
                    licStatement = KxGuiResources.About_LICFILE_GETFAIL;
                }

                // Appended rather than assigned, so the style block set in the constructor stays
                // at the front of the document.
                _licBrowser.DocumentText += licStatement;
            }
        }

        /// <summary>
        /// Extracts the whole &lt;table&gt; element that carries id="licences". It searches back
        /// from the id to the nearest "&lt;table", then forward to the closing tag's '&gt;'. Input
        /// under 16 characters returns null. If the id is absent, the search index is -1 and
        /// Substring throws.
        /// </summary>
        private static string ParseTable(string table)
        {
            if (String.IsNullOrEmpty(table) || table.Length < 16)
                return null;

            int tStart = table.IndexOf("id=\"licences\"");
            tStart = table.Substring(0, tStart).LastIndexOf("<table");
            int tEnd = tStart + table.Substring(tStart).IndexOf("</table");
            // Moves tEnd just past the '>' of "</table". For example, with "</table>" starting at
            // 100, '>' is at offset 7, so tEnd becomes 100 + 1 + 7 = 108.
            tEnd = tEnd + 1 + table.Substring(tEnd).IndexOf(">");

            string packages = table.Substring(tStart, tEnd - tStart);
            var rx = new Regex("<table[^>]*>");
            // A count of 1 replaces only the first opening tag, which is the licences table
            // itself, with a bordered table and a caption. Any nested tables keep their tags.
            packages = rx.Replace(packages, 
                "<table border=\"1\" rules=\"all\"><caption align=\"left\"><b>" + 
                KxGuiResources.About_Packages_Title + "</b></caption>",1);
            // These two replacements strip wrappers of the form A_("text"), leaving the inner
            // text. For example, A_("GPL") becomes GPL.
            packages = packages.Replace("A_(\"", "");
            packages = packages.Replace("\")", "");

            return packages;
        }

        private String ReassignHref(string html)
        {
            return html.Replace(
                    "a href=\"/license/", 
                    "a href=\"https://" +
                    WebUtils.GetIpv6UrlCompatibleAddr(_deviceConnectionParams.Host) + ":" + _deviceConnectionParams.TcpPort + "/license/");
        }
    }
}
