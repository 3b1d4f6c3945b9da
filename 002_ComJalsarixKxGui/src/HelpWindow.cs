/*
 * Shows help pages in a form that hosts a WebBrowser filling its client area and takes its caption
 * from the loaded page's title. The form's size and position are set through UIUtils.SetFormSize,
 * using the placement key and the working area of the parent's screen. SetHelpUri lets an already
 * open window navigate to another page.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Com.Jalsarix.KxGui
{
    internal class HelpWindow : Form
    {
        internal const string PLACEMENTPATH = @"Software\App\Jalsarix\RAKC\helpwindow";

        private readonly Control _parent;
        private readonly WebBrowser _webBrowser;

        public HelpWindow(Uri helpUri, Control parent)
        {
            _parent = parent;
            _webBrowser = new WebBrowser();
            _webBrowser.Url = helpUri;
            _webBrowser.Dock = DockStyle.Fill;
            _webBrowser.DocumentTitleChanged += WebBrowserDocumentTitleChanged;
            Controls.Add(_webBrowser);

            // Get the maximal size of the parent (the client screen should not be hidden) 
            StartPosition = FormStartPosition.Manual;
            Rectangle maxSize = Screen.FromControl(_parent).WorkingArea;
            UIUtils.SetFormSize(PLACEMENTPATH, this, maxSize);

            // Jalsarix Logo
            UIUtils.SetupIcon(this);
        }

        private void WebBrowserDocumentTitleChanged(Object sender, EventArgs e)
        {
            // Runs on every title change of the loaded page, so navigating through SetHelpUri
            // updates the caption too.
            Text = _webBrowser.DocumentTitle;
        }

        internal void SetHelpUri(Uri helpUri)
        {
            _webBrowser.Url = helpUri;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                UIUtils.DestroyIcon(Icon.Handle);

            base.Dispose(disposing);
        }
    }
}
