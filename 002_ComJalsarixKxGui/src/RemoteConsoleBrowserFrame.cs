/*
 * Hosts a device's web-based remote console in an embedded WebBrowser with a status bar and
 * progress bar. The constructor builds the browser and the layout and restores the saved window
 * size. Load creates a BrowserMediator, exposes it to page script and navigates to the device URL.
 * Browser events then drive the window title, the status text (with some substrings rewritten),
 * the progress bar and the zoom, while key handling turns off browser shortcuts and briefly
 * cancels navigation after Backspace. Through IRemoteConsoleLoaderMgmt the form creates, updates
 * and destroys a RemoteConsoleLoader, and closing the window logs out, saves its size and ends the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using Com.Jalsarix.Core;
using Com.Jalsarix.KxGui.FavoriteDevices;
using Com.Jalsarix.KxGui.Preferences;
using log4net;
using Com.Jalsarix.KxGui.Helpers;
using Timer = System.Timers.Timer;

namespace Com.Jalsarix.KxGui
{
    public class RemoteConsoleBrowserFrame : Form, IRemoteConsoleLoaderMgmt
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(RemoteConsoleBrowserFrame));

        /// <summary>
        /// User textes that are in the browser status and can't be changed via webbrowser can be changed here
        /// </summary>
        private static readonly string[,] forbiddenStringReplacements = {
                                                                            { "/dotnetClient", "/akc" },
                                                                            { "?client=dotnet", "" }
                                                                        };

        /// <summary>
        /// Appended, after a space, to the process-wide user agent in CreateWebBrowser.
        /// </summary>
        private const string Agent = "JalsarixAKC";

        private readonly ExtendedWebBrowser _webBrowser;
        private BrowserMediator _browserMediator;
        private RemoteConsoleLoader _remoteConsoleLoader;
        private readonly string _deviceAddress;
        private readonly string _deviceUrl;
        private readonly DevicePreferencesManager _devicePreferencesManager;
        private readonly ApplicationPreferencesManager _applicationPreferencesManager;
        private Label _statusLabel;
        private ProgressBar _progressBar;
        /// <summary>
        /// True from Navigated until DocumentCompleted; while it is set, ProgressChanged leaves the
        /// bar's visibility alone.
        /// </summary>
        private bool _navigatedCalled;
        /// <summary>
        /// Set by BlockNavigation and cleared by the timer about 100 ms later; while it is true,
        /// BrowserNavigating cancels every navigation.
        /// </summary>
        private bool _blockNavigation;
        private Timer _navigationTimer;

        public string DeviceAddress
        {
            get { return _deviceAddress; }
        }

        public RemoteConsoleLoader RemoteConsoleLoader
        {
            get { return _remoteConsoleLoader; }
        }

        // Keys for which the browser's own shortcuts are disabled
        readonly List<Keys> notAllowedKeys = new List<Keys>() { Keys.LButton|Keys.MButton|Keys.Space|Keys.Alt,
                                                                Keys.LButton|Keys.RButton|Keys.MButton|Keys.Space|Keys.Alt,
                                                                Keys.MButton|Keys.Space|Keys.Alt,
                                                                Keys.Back,
                                                                Keys.F10|Keys.Shift,
                                                                Keys.F5, 
                                                                Keys.R|Keys.Control, 
                                                                Keys.F5|Keys.Control, 
                                                                Keys.Escape,
                                                                Keys.L|Keys.Control, 
                                                                Keys.O|Keys.Control, 
                                                                Keys.N|Keys.Control, 
                                                                Keys.W|Keys.Control,
                                                                Keys.BrowserBack, //do not navigate backwards or forewards
                                                                Keys.BrowserFavorites,
                                                                Keys.BrowserForward,
                                                                Keys.BrowserHome,
                                                                Keys.BrowserRefresh,
                                                                Keys.BrowserSearch,
                                                                Keys.BrowserStop
                                                              };

        /// <summary>
        /// Key under which UIUtils reads and writes the window size; it is shared by SetFormSize in
        /// the constructor and SaveFormSize on closing.
        /// </summary>
        private readonly string PLACEMENTPATH = "Software\\App\\Jalsarix\\RAKC\\rcbf";

        public RemoteConsoleBrowserFrame(string deviceAddress, string deviceUrl,DevicePreferencesManager devicePreferencesManager, ApplicationPreferencesManager applicationPreferencesManager)
        {
            _deviceAddress = deviceAddress;
            _deviceUrl = deviceUrl;
            _devicePreferencesManager = devicePreferencesManager;
            _applicationPreferencesManager = applicationPreferencesManager;

            // The browser is created before LayoutChildren because LayoutChildren adds _webBrowser
            // to the root panel.
            SuspendLayout();
            _webBrowser = CreateWebBrowser();
            LayoutChildren();
            ResumeLayout();
            
            Load += RemoteConsoleBrowserFrame_Load;
            FormClosing += RemoteConsoleBrowserFrame_FormClosing;

            UIUtils.SetupIcon(this);

            //
            // If the user has already adjust the size of our form in the past
            // then apply this size again.
            //
            var workingArea = Screen.FromControl(this).WorkingArea;
            // The whole working area at the origin is passed to UIUtils.SetFormSize along with the
            // saved-size key.
            var bounds = new Rectangle(new Point(), workingArea.Size);
            UIUtils.SetFormSize(PLACEMENTPATH, this, bounds);
        }

        private void RemoteConsoleBrowserFrame_FormClosing(object sender, FormClosingEventArgs e)
        {
            // _browserMediator is created in Load, so this handler relies on Load having run
            // first.
            _browserMediator.Cleanup();
            _browserMediator.Logout();

            //
            // Save changes in window now so that geometry isn't lost if application crashes during exit
            //
            UIUtils.SaveFormSize(PLACEMENTPATH, this);

            HelpManager.Cleanup();
            // Ends the whole process, so closing this window ends the application; the steps above
            // must come before it.
            Environment.Exit(0);
        }

        private void RemoteConsoleBrowserFrame_Load(object sender, EventArgs e)
        {
            Text = KxGuiResources.Browser_Window_Title;
            var favoriteDevicesManager = new FavoriteDevicesManager(_applicationPreferencesManager);
            _browserMediator = new BrowserMediator(_webBrowser, favoriteDevicesManager, this, _applicationPreferencesManager, _devicePreferencesManager);

            // Set before Navigate so that page script on the very first page can already reach the
            // mediator.
            _webBrowser.ObjectForScripting = _browserMediator;
            _webBrowser.Navigate(_deviceUrl);
            favoriteDevicesManager.Init();
        }

        private ExtendedWebBrowser CreateWebBrowser()
        {
            var browser = new ExtendedWebBrowser(this)
                          {
                              Dock = DockStyle.Fill,
                              Margin = new Padding(0),
                              AllowWebBrowserDrop = false,
                              IsWebBrowserContextMenuEnabled = false
                          };
            browser.DocumentTitleChanged += WebBrowserDocumentTitleChanged;
            browser.StatusTextChanged += BrowserStatusTextChanged;
            browser.EncryptionLevelChanged += browser_EncryptionLevelChanged;
            browser.Navigated += BrowserNavigated;
            browser.ProgressChanged += BrowserProgressChanged;
            browser.DocumentCompleted += BrowserDocumentCompleted;
            browser.PreviewKeyDown += BrowserPreviewKeyDown;
            browser.Navigating += BrowserNavigating;

            // First get the length required to store the existing user agent string.
            int agentLen = 0;
            // First call passes a null buffer only to learn the required length in agentLen; the
            // second call fills a buffer of that capacity.
            Win32.UrlMkGetSessionOption(Win32.URLMON_OPTION_USERAGENT, null, 0, ref agentLen, 0);
            // Now get the user agent string and append the "JalsarixAKC" string to it.
            StringBuilder existingUserAgent = new StringBuilder(agentLen);
            Win32.UrlMkGetSessionOption(Win32.URLMON_OPTION_USERAGENT, existingUserAgent, existingUserAgent.Capacity, ref agentLen, 0);
            string userAgent = existingUserAgent + " " + Agent;
            // UrlMkSetSessionOption changes the user agent for the whole process's URL moniker
            // session, which is why this runs before Load navigates.
            Win32.UrlMkSetSessionOption(Win32.URLMON_OPTION_USERAGENT, userAgent, userAgent.Length, 0);

            return browser;
        }
         
        private void BrowserNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // Cancelling here suppresses any navigation, including one started by page script, for
            // as long as the block window lasts.
            if (_blockNavigation)
                e.Cancel = true;
        }

        private void BrowserPreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Shortcuts are re-enabled or disabled on every key, so the setting only reflects the
            // latest key. KeyData is compared exactly, modifiers included: Ctrl+R matches
            // Keys.R|Keys.Control, but Ctrl+Shift+R does not.
            _webBrowser.WebBrowserShortcutsEnabled = !notAllowedKeys.Contains(e.KeyData);

            //disable back navigation shortcut caused by the user that press the backspace on an input form
            if (e.KeyData == Keys.Back || e.KeyData == Keys.BrowserBack)
            {
                BlockNavigation();
            }
        }

        private void BlockNavigation() 
        {
            lock (this)
            {
                _blockNavigation = true;
                // System.Timers.Timer fires on a thread-pool thread, not the UI thread, which is
                // why both methods lock the form while touching the flag and the timer.
                _navigationTimer = new Timer(100); //set timer at least to 50 ms to make sure the browser did not navigate
                // One-shot: UnblockNavigation runs once and disposes the timer.
                _navigationTimer.AutoReset = false;
                _navigationTimer.Elapsed += (sender, args) => UnblockNavigation(); ;
                _navigationTimer.Start();
            }
        }

        private void UnblockNavigation()
        {
            lock (this)
            {
                // Clearing the flag first lets navigation resume even if no timer is stored.
                _blockNavigation = false;
                if (_navigationTimer != null)
                { 
                    _navigationTimer.Stop();
                    _navigationTimer.Dispose();
                    _navigationTimer = null;
                }

            }
        }

        private void BrowserDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            _progressBar.Visible = false;
            _navigatedCalled = false;
            // Zoom uses the 100-based percentage: a scaling factor of 1.5 gives Zoom(150). It is
            // applied after each completed document and only when the runtime version is 4 or
            // later.
            if (Environment.Version.Major >= 4)
            {
                _webBrowser.Zoom((int) (100*this.GetScalingFactor()));
            }
        }

        private void BrowserProgressChanged(object sender, WebBrowserProgressChangedEventArgs e)
        {
            // Maximum is set before Value so the range check below compares against the new
            // maximum.
            _progressBar.Maximum = (int)e.MaximumProgress;
            // ProgressBar.Value throws if set outside Minimum..Maximum, so out-of-range values
            // such as -1 are skipped.
            if (e.CurrentProgress >= 0 && e.CurrentProgress <= e.MaximumProgress)
            {
                _progressBar.Value = (int)e.CurrentProgress;
            }
            if (!_navigatedCalled && e.CurrentProgress > 0 && e.CurrentProgress <= e.MaximumProgress)
            {
                _progressBar.Visible = true;
            }
            // A CurrentProgress of -1 marks the end of loading, so the bar is hidden again unless
            // Navigated has taken over.
            if (!_navigatedCalled && e.CurrentProgress == -1)
            {
                _progressBar.Visible = false;
            }
        }

        private void BrowserNavigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            // Shows the bar from zero at each navigation; DocumentCompleted hides it and clears
            // _navigatedCalled.
            _progressBar.Visible = true;
            _progressBar.Value = 0;
            _navigatedCalled = true;
        }

        private void browser_EncryptionLevelChanged(object sender, EventArgs e)
        {
        }

        private void BrowserStatusTextChanged(object sender, EventArgs e)
        {
            var statusText = _webBrowser.StatusText;
            // The array has two columns, so Length / 2 is the row count: 4 / 2 = 2 pairs. For
            // example, "/dotnetClient/page?client=dotnet" becomes "/akc/page".
            for(int i = 0; i < forbiddenStringReplacements.Length / 2; i++)
            {
                statusText = statusText.Replace(forbiddenStringReplacements[i, 0], forbiddenStringReplacements[i, 1]);
            }
            _statusLabel.Text = statusText;
        }

        private void WebBrowserDocumentTitleChanged(object sender, EventArgs e)
        {
            // An empty or null title falls back to the plain resource title instead of leaving a
            // leading " - ".
            if (!String.IsNullOrEmpty(_webBrowser.DocumentTitle))
                Text = _webBrowser.DocumentTitle + " - " + KxGuiResources.Browser_Window_Title;
            else
                Text = KxGuiResources.Browser_Window_Title;
        }


        private void LayoutChildren()
        {
            var rootPanel = new TableLayoutPanel();
            rootPanel.SuspendLayout();
            rootPanel.Margin = new Padding(0);
            rootPanel.Dock = DockStyle.Fill;
            rootPanel.ColumnCount = 1;
            rootPanel.RowCount = 2;
            // Row 0 gives the browser all remaining height; row 1 sizes itself to the status bar.
            rootPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rootPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _webBrowser.Dock = DockStyle.Fill;
            rootPanel.Controls.Add(_webBrowser, 0, 0);

            var statusBarPanel = new TableLayoutPanel();
            statusBarPanel.Margin = new Padding(0);
            statusBarPanel.AutoSize = true;
            statusBarPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            statusBarPanel.CellBorderStyle = TableLayoutPanelCellBorderStyle.OutsetDouble;
            statusBarPanel.ColumnCount = 2;
            statusBarPanel.RowCount = 1;
            // The label column takes the remaining width and the progress column shrinks to its
            // content.
            statusBarPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            statusBarPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _statusLabel = new Label();
            _statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            _statusLabel.Margin = new Padding(0);
            _statusLabel.Dock = DockStyle.Fill;

            // Ensure that the minimum size of the ProgressBar is taken into account
            // and remove the margin to make it look similar to the IE7 behavior.
            var progressContainer = new Panel();
            progressContainer.Margin = new Padding(0);
            progressContainer.AutoSize = true;
            progressContainer.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            _progressBar = new ProgressBar();
            _progressBar.Margin = new Padding(0);
            _progressBar.AutoSize = true;

            // Without this minimum the auto-sized container would collapse when the bar is hidden
            // or not yet measured.
            progressContainer.MinimumSize = _progressBar.GetPreferredSize(Size.Empty);
            progressContainer.Controls.Add(_progressBar);
            progressContainer.Dock = DockStyle.Right;

            // Hidden until ProgressChanged or Navigated shows it.
            _progressBar.Visible = false;

            statusBarPanel.Controls.Add(_statusLabel, 0, 0);
            statusBarPanel.Controls.Add(progressContainer, 1, 0);

            statusBarPanel.Dock = DockStyle.Bottom;
            rootPanel.Controls.Add(statusBarPanel, 0, 1);

            rootPanel.ResumeLayout();
            Controls.Add(rootPanel);
        }

        #region Public

        public void InitRemoteConsoleLoader(string param)
        {
            // Must run before UpdateRemoteConsoleLoader, which uses _remoteConsoleLoader without a
            // null check.
            _remoteConsoleLoader = new RemoteConsoleLoader(param, DeviceAddress, _devicePreferencesManager, _applicationPreferencesManager, this);
            _remoteConsoleLoader.UseMultipleGuiThreads = true;
        }

        public void UpdateRemoteConsoleLoader(string param)
        {
            // Throws NullReferenceException if called before Init or after Cleanup.
            _remoteConsoleLoader.Update(param);
        }

        public void CleanupRemoteConsoleLoader()
        {
            _remoteConsoleLoader.Destroy();
            // Cleared so that a later InitRemoteConsoleLoader starts with a new loader; Update or
            // Cleanup before that would fail on the null field.
            _remoteConsoleLoader = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                //
                // Avoid leaking of gdi objects
                //
                UIUtils.DestroyIcon(Icon.Handle);
            }
            // Releases the icon handle only on explicit disposal, then lets the base Form dispose
            // its controls.
            base.Dispose(disposing);
        }

        #endregion


        /// <summary>
        /// WebBrowser subclass that keeps the native IWebBrowser2 interface for optical zoom and
        /// closes the owning form when its child window is destroyed.
        /// </summary>
        private class ExtendedWebBrowser : WebBrowser
        {
            private readonly RemoteConsoleBrowserFrame _parent;

            public ExtendedWebBrowser(RemoteConsoleBrowserFrame parent)
            {
                _parent = parent;
            }

            protected override void AttachInterfaces(object nativeActiveXObject)
            {
                base.AttachInterfaces(nativeActiveXObject);

                // Kept so Zoom can call ExecWB directly; it is valid only between AttachInterfaces
                // and DetachInterfaces.
                axIWebBrowser2 = (Win32.IWebBrowser2)nativeActiveXObject;
            }

            protected override void DetachInterfaces()
            {
                base.DetachInterfaces();

                // After detach Zoom will hit a null reference, which its catch block swallows.
                axIWebBrowser2 = null;
            }

            protected override void WndProc(ref Message m)
            {
                const int WM_PARENTNOTIFY = 0x210;
                const int WM_DESTROY = 2;
                // WM_PARENTNOTIFY with a wParam equal to WM_DESTROY means a child window of the
                // browser is being destroyed, and the form is closed in response. Through
                // FormClosing, that ends the process.
                if (m.Msg == WM_PARENTNOTIFY){
                    if( m.WParam.ToInt32() == WM_DESTROY ){
                        _parent.Close();
                    }
                }

                // The message is always passed on to the base handler, even after Close.
                base.WndProc(ref m);
            }

            private Win32.IWebBrowser2 axIWebBrowser2;

            /// <summary>
            /// Valid zoom factors must be between 50 (indicating 50% of normal size) and 1600 (indicating 1600% of normal size), inclusive. 
            /// If you call this method with an incorrect factor, no error or exception is raised; 
            /// however, the factor is automatically adjusted into the required range of valid values.
            /// </summary>
            /// <param name="factor"></param>
            public void Zoom(int factor)
            {
                // Values outside 50..1600 are clamped by the browser, not here.
                object zoom = factor;
                // ExecWB takes both arguments by reference as objects, so the factor and the
                // unused output value are boxed into locals first.
                object zero = 0;
                try
                {
                    // Find out how to call this function: http://msdn.microsoft.com/en-us/library/aa770041%28v=vs.85%29.aspx
                    axIWebBrowser2.ExecWB(Win32.OLECMDID.OLECMDID_OPTICAL_ZOOM, Win32.OLECMDEXECOPT.OLECMDEXECOPT_DONTPROMPTUSER, ref zoom, ref zero);
                }
                catch (Exception)
                {
                    // Ignore any exception
                }
            }

        }


    }
}
