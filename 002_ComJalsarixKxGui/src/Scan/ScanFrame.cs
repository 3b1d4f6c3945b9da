/*
 * Runs a KVM port scan in a window and lets the user pause, resume or open a port from it. On Load
 * the window asks the device for a scan session, authenticating by the first credential that is
 * present. When the session reports its referral id, the ScanConnector starts cycling through the
 * ports, feeding the thumbnail panel and the large view. The pause button, aborts and quit
 * notifications all pass through SetPaused so the flag and the button text agree. Closing is done
 * in two passes, so the session can disconnect before the window goes away.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Com.Jalsarix.Core;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Scan;
using log4net;

namespace Com.Jalsarix.KxGui.Scan
{
    /// <summary>
    /// The scan window: a thumbnail of each port and the view of the port being shown. The device
    /// gives the scan a referral id (a scan session); the ports are then connected read-only in
    /// turn. A click resumes the scan at a port, a double click opens the port's console.
    /// </summary>
    internal class ScanFrame : Form
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ScanFrame));
        /// <summary>
        /// The ports in scan order; the first one also supplies the RDM session and proxy id for
        /// the whole scan.
        /// </summary>
        private readonly KvmPort[] _ports;
        private readonly IRemoteConsoleLoaderMgmt _loaderMgmt;
        private readonly ScanConnector _connector;
        private readonly ThumbnailPanel _thumbnails;
        private readonly KvmViewPanel _kvmView;
        private readonly Button _pauseButton;
        /// <summary>
        /// Null until StartScanSession has created it, and it stays null if creation throws.
        /// </summary>
        private ScanSession _scanSession;
        private bool _paused;

        public ScanFrame(KvmPort[] ports, ApplicationPreferencesManager applicationPreferencesManager,
                         DevicePreferencesManager devicePreferencesManager, IRemoteConsoleLoaderMgmt loaderMgmt)
        {
            _ports = ports;
            _loaderMgmt = loaderMgmt;
            ApplicationPreferences prefs = applicationPreferencesManager.AppPreferences;
            Text = KxGuiResources.Scan_Window_Title;
            UIUtils.SetupIcon(this);
            // The stored intervals are multiplied by 1000 on the way in, so a stored 5 reaches the
            // connector as 5000.
            _connector = new ScanConnector(this, Logger, loaderMgmt.RemoteConsoleLoader.DeviceConnectionParamertes, devicePreferencesManager,
                ports, prefs.ScanDisplayInterval * 1000, prefs.PortScanInterval * 1000);
            _connector.ScanAborted += (s, evt) => ScanStopped(evt.GetMessage());
            // A connect error stops the scan without a message box, because ScanStopped shows
            // nothing for a null message.
            _connector.ScanAbortedOnConnectError += s => ScanStopped(null);
            _thumbnails = new ThumbnailPanel(ports, this, prefs.ScanOrientation, prefs.ScanThumbnailSize, _connector) { Dock = DockStyle.Fill, AutoScroll = true };
            _kvmView = new KvmViewPanel(_connector, this) { Dock = DockStyle.Fill };

            SplitContainer split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = prefs.ScanOrientation == Orientation.Horizontal ? Orientation.Horizontal : Orientation.Vertical
            };
            split.Panel1.Controls.Add(_thumbnails);
            split.Panel2.Controls.Add(_kvmView);
            _pauseButton = new Button { Text = KxGuiResources.Scan_Pause, AutoSize = true, Dock = DockStyle.Top };
            _pauseButton.Click += (s, e) =>
            {
                if (_paused) Resume(); else Pause();
            };
            Controls.Add(split);
            Controls.Add(_pauseButton);
            Width = 800;
            Height = 600;
            Load += (s, e) => StartScanSession();
            FormClosing += (s, e) => Stop(e);
            // Runs only when the close really completes, which is after the session's Disconnected
            // handler has closed the window a second time.
            FormClosed += (s, e) => _scanSession?.Dispose();
        }

        /// <summary>Asks the device for a scan session; its referral id starts the scan.</summary>
        private void StartScanSession()
        {
            DeviceConnectionParams p = _loaderMgmt.RemoteConsoleLoader.DeviceConnectionParamertes;
            try
            {
                ScanCore core = ScanCoreFactory.GetDefault();
                string rdm = p.GetRdmSession(_ports[0].UniquePortId);
                // The credential is chosen in this order: an EricKey when set, otherwise the first
                // port's RDM session id, otherwise the user name and password.
                _scanSession = p.EricKey != null
                    ? core.CreateScanSessionWithEricKey(Logger, this, p.Host, p.TcpPort, p.Ssl, p.EricKey)
                    : rdm != null
                        ? core.CreateScanSessionWithRdmSessionID(Logger, this, p.Host, p.TcpPort, p.Ssl, rdm, p.GetProxyConnectionId(_ports[0].UniquePortId), p.ProxyUseSsl)
                        : core.CreateScanSessionWithUsernameAndPassword(Logger, this, p.Host, p.TcpPort, p.Ssl, p.Username, p.Password);
                // The connector is idle until the device returns the referral id, so no port is
                // scanned before this event fires.
                _scanSession.ScanSessionCreated += (s, referralId) => _connector.Start(referralId);
                _scanSession.ReceivedNotification += (s, evt) =>
                {
                    if (evt.IsQuit()) ScanStopped(evt.GetMessage());
                };
                // Every port id is sent, in array order.
                _scanSession.Start(_ports.Select(port => port.UniquePortId).ToArray());
            }
            catch (Exception e)
            {
                Logger.Error("Could not start the scan session", e);
                ScanStopped(e.Message);
            }
        }

        private void ScanStopped(string message)
        {
            // Only the flag and the button change here; the connector is not told to pause.
            SetPaused(true);
            if (message != null)
            {
                MsgBox.Show(this, message, KxGuiResources.Scan_Window_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void SetPaused(bool paused)
        {
            _paused = paused;
            _pauseButton.Text = paused ? KxGuiResources.Scan_Resume : KxGuiResources.Scan_Pause;
        }

        public void Pause()
        {
            _connector.Pause();
            SetPaused(true);
        }

        /// <summary>Goes on with the port at which the scan was paused.</summary>
        public void Resume()
        {
            _connector.Resume();
            SetPaused(false);
        }

        public void ResumeAt(KvmPort port)
        {
            _connector.ResumeAt(port);
            SetPaused(false);
        }

        /// <summary>Stops the scan and opens the port's console.</summary>
        public void ConnectRemoteConsole(KvmPort port)
        {
            // The scan is paused first, so the scan connection is not active while the console
            // connects.
            Pause();
            _loaderMgmt.RemoteConsoleLoader.Connect(port);
        }

        /// <summary>
        /// Stops the scan on the first close. The scan session reports its end through this
        /// window, so the window stays until the session has ended.
        /// </summary>
        private void Stop(FormClosingEventArgs e)
        {
            // The second Close, raised from the Disconnected handler, returns here and lets the
            // window close.
            if (_stopped) return;
            _stopped = true;
            _connector.Stop();
            _connector.Dispose();
            if (_scanSession != null)
            {
                // The close is cancelled while the session shuts down. Without a session, for
                // example when its creation failed, the window closes at once.
                e.Cancel = true;
                _scanSession.Disconnected += (s, locally, ex) => Close();
                _scanSession.Close();
            }
        }

        private bool _stopped;
    }
}
