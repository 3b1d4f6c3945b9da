/*
 * Runs the remote-console core against a DeviceServer on the local machine, checking log in,
 * decoding of the screen picture, key events, port switching, scan sessions and the quantisation
 * tables. xUnit builds a new instance for each test, so each test gets its own started server, and
 * Dispose stops it and disconnects any core kept in the core field. The server's log is read
 * through WaitFor, whose result is checked for null after a timeout. The picture is read as a
 * snapshot from the core and compared pixel by pixel with RfbSession.Pixel.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Com.Jalsarix.Core;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;
using Com.Jalsarix.RcCore.Scan;
using Jalsarix.Stubs;
using log4net;
using Xunit;

namespace Jalsarix.Tests
{
    /// <summary>
    /// The remote console against the device stand-in's RFB side.
    /// </summary>
    public class RcCoreTests : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger("rc");
        /// <summary>
        /// One server per test instance; the tests read its port, its log and its settings (user,
        /// password).
        /// </summary>
        private readonly DeviceServer device = new DeviceServer(new DeviceSettings());
        /// <summary>
        /// Set by Connect so that Dispose can end the session; a test that makes its own core
        /// leaves it null.
        /// </summary>
        private RcCore core;

        public RcCoreTests()
        {
            device.Start();
        }

        public void Dispose()
        {
            if (core != null)
            {
                core.Disconnect();
                core.Dispose();
            }
            device.Stop();
        }

        /// <summary>
        /// Loads the graphical core, keeps it in the field for Dispose, and logs in to the local
        /// server's port with the configured user and the given password.
        /// </summary>
        private RcCore Connect(string password)
        {
            Control control;
            core = RcCoreFactory.LoadGraphicalRcCore(Log, null, out control);
            core.ConnectRcWithUserLogin("127.0.0.1", device.Port, false, "1", device.Settings.User, password);
            return core;
        }

        /// <summary>
        /// True only when a snapshot exists, has RfbSession's size and matches RfbSession.Pixel for
        /// the given port at every pixel; the bitmap is disposed after each check.
        /// </summary>
        private static bool Shows(RcCore rc, string port)
        {
            using (Bitmap b = rc.GetSnapshot())
            {
                if (b == null || b.Width != RfbSession.Width || b.Height != RfbSession.Height) return false;
                for (int y = 0; y < b.Height; y++)
                    for (int x = 0; x < b.Width; x++)
                        if (b.GetPixel(x, y).ToArgb() != RfbSession.Pixel(port, x, y)) return false;
                return true;
            }
        }

        /// <summary>
        /// Polls up to 100 times with 50 ms sleeps, about five seconds, then asserts the condition
        /// once more, so a late success still passes and a timeout fails.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void ConnectsAndDecodesTheDevicePicture()
        {
            int connected = 0;
            // The handler is attached only after the login call returns, so a count of 1 means
            // Connected fires once, after that call.
            Connect(device.Settings.Password).Connected += s => connected++;
            // Waits for the server to send port 1's picture before polling the snapshot.
            Assert.NotNull(device.WaitFor("RFB sent picture of port 1", 10000));
            WaitUntil(() => Shows(core, "1"));
            Assert.Equal(1, connected);
            // The server offers two ports.
            Assert.Equal(2, core.GetPortList().Count);
            Assert.Equal(new Size(RfbSession.Width, RfbSession.Height), core.GetResolution());
        }

        [Fact]
        public void WrongPasswordGivesTheDeviceErrorNotification()
        {
            Control control;
            // The device ends this session itself; the core is not disconnected again.
            RcCore core = RcCoreFactory.LoadGraphicalRcCore(Log, null, out control);
            NotificationEvent notification = null;
            ManualResetEvent down = new ManualResetEvent(false);
            core.ReceivedNotification += (s, e) => notification = e;
            core.Disconnected += (s, locally, e) => down.Set();
            core.ConnectRcWithUserLogin("127.0.0.1", device.Port, false, "1", device.Settings.User, "wrong");
            // Waits up to ten seconds for the server to end the session after the wrong password.
            Assert.True(down.WaitOne(10000));
            Assert.Equal(ErrorCodes.PP_ERR_RFB_AUTH_FAILED, notification.ErrorCode);
            // The failed log-in notification is expected to be one that ends the session.
            Assert.True(notification.IsQuit());
            Assert.StartsWith("Authentication failed", notification.GetMessage());
        }

        [Fact]
        public void KeyboardMacroReachesTheDevice()
        {
            Connect(device.Settings.Password);
            Assert.NotNull(device.WaitFor("RFB sent picture", 10000));
            // The macro presses left Control, types "a" and releases Control.
            KeyboardMacro macro = new KeyboardMacro("ctrl-a");
            macro.Add(Keys.LControlKey, true);
            macro.Add(new KeySequence("a"));
            macro.Add(Keys.LControlKey, false);
            ManualResetEvent sent = new ManualResetEvent(false);
            // KeyboardMacroSent signals that the core has sent the macro.
            core.KeyboardMacroSent += (s, m) => sent.Set();
            core.SendKeyboardMacro(macro);
            Assert.True(sent.WaitOne(5000));
            // Waiting for the last release ensures all four key lines are in the log before they
            // are compared in order.
            Assert.NotNull(device.WaitFor("RFB key 0x1d released", 5000));
            Assert.Equal(new[] { "RFB key 0x1d pressed", "RFB key 0x1e pressed", "RFB key 0x1e released", "RFB key 0x1d released" },
                device.Lines().FindAll(l => l.StartsWith("RFB key")).ToArray());
        }

        [Fact]
        public void PortSwitchShowsTheOtherPort()
        {
            Connect(device.Settings.Password);
            // A zero timeout only checks the log as it stands, so WaitUntil does the polling for
            // both conditions.
            WaitUntil(() => device.WaitFor("RFB sent picture of port 1", 0) != null && Shows(core, "1"));
            string switchedTo = null;
            core.SwitchedToPort += (s, p) => switchedTo = p;
            core.SwitchKvmPort("2");
            // The server logs the switch by the port's unique id P2.
            Assert.NotNull(device.WaitFor("RFB switch to port P2", 5000));
            WaitUntil(() => Shows(core, "2"));
            Assert.NotNull(switchedTo);
        }
    
        [Fact]
        public void ScanSessionGetsItsReferralId()
        {
            // The scan session logs in with the same user and password, but through
            // ScanCoreFactory rather than the console core.
            ScanSession scan = ScanCoreFactory.GetDefault().CreateScanSessionWithUsernameAndPassword(
                Log, null, "127.0.0.1", device.Port, false, device.Settings.User, device.Settings.Password);
            int referral = 0;
            ManualResetEvent created = new ManualResetEvent(false);
            // ScanSessionCreated hands over the referral id the server assigned.
            scan.ScanSessionCreated += (s, id) => { referral = id; created.Set(); };
            // Scanning is started by unique port ids, which the server logs in the order given.
            scan.Start(new[] { "P1", "P2" });
            Assert.True(created.WaitOne(5000));
            Assert.Equal(RspSession.ReferralId, referral);
            Assert.NotNull(device.WaitFor("RSP scan request for ports P1,P2", 1000));
            Assert.NotNull(device.WaitFor("RSP pong", 5000));
            // Closing the session makes the server log a quit.
            scan.Close();
            Assert.NotNull(device.WaitFor("RSP quit", 5000));
        }

        [Fact]
        public void IctQuantisationScalesTheAnnexKTablesToEachQuality()
        {
            // Quality 50 (ccr 7) is the Annex K table itself, in zig-zag order: 16, 11, 12, 14, ...
            Assert.Equal(new[] { 16, 11, 12, 14, 12, 10 }, IctTables.Quantisation(7, false).Take(6));
            // Below 50 by 5000/q percent, kept within 255: quality 9 makes 16 into 89 and the chroma 99s into 255.
            Assert.Equal(89, IctTables.Quantisation(0, false)[0]);
            // Quality 9 scales by 5000/9, about 556 percent: 16 × 5.56 ≈ 89, and the chroma
            // table's last zig-zag entry 99 becomes about 550, capped to 255; the true argument
            // selects chroma.
            Assert.Equal(255, IctTables.Quantisation(0, true)[63]);
            // From 50 on by 200 - 2q percent, rounded: quality 92.5 makes 16 into 2 and 99 into 15.
            Assert.Equal(2, IctTables.Quantisation(15, false)[0]);
            // At quality 92.5 the scale is 200 - 185 = 15 percent: 16 × 0.15 = 2.4 rounds to 2 and
            // 99 × 0.15 = 14.85 rounds to 15.
            Assert.Equal(15, IctTables.Quantisation(15, true)[63]);
        }
    }
}
