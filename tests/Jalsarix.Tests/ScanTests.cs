/*
 * Drives the scan window end to end on its own GUI thread against a DeviceServer. The test builds
 * the browser frame and its console loader from session parameters and opens a ScanFrame over two
 * ports. It then pauses, picks a thumbnail, resumes and double-clicks, and checks each step in the
 * server's log. Every access to a control goes through ui.OnUi so that it runs on the thread that
 * created the forms. Cleanup closes the scan window, waits for its disposal, disposes the browser
 * frame and finally stops the server.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Com.Jalsarix.KxGui;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.KxGui.Scan;
using Com.Jalsarix.RcCore;
using Jalsarix.Stubs;
using Xunit;

namespace Jalsarix.Tests
{
    /// <summary>
    /// The scan window as the browser frame opens it for the device page's Scan call (the frame is
    /// not shown: its page can't load under Mono), with its thumbnails and button used as a user does.
    /// </summary>
    public class ScanTests
    {
        [Fact]
        public void ScanWindowScansPausesResumesAtAPortAndOpensItsConsole()
        {
            DeviceServer device = new DeviceServer(new DeviceSettings());
            device.Start();
            ScanFrame scan = null;
            RemoteConsoleBrowserFrame browser = null;
            try
            {
                // The delegate runs on the new GUI thread and builds every form there; scan and
                // browser are captured so later OnUi calls can reach them.
                using (GuiThread ui = new GuiThread(marshal =>
                {
                    ApplicationPreferencesManager appPrefs = new ApplicationPreferencesManager();
                    DevicePreferencesManager devPrefs = new DevicePreferencesManager("127.0.0.1");
                    browser = new RemoteConsoleBrowserFrame("127.0.0.1", "https://127.0.0.1:" + device.Port + "/", devPrefs, appPrefs);
                    // Parameters in the form of param tags: session id, host and the server's
                    // port.
                    browser.InitRemoteConsoleLoader("<param name=\"SESSION_ID\" value=\"key\"/><param name=\"HOST\" value=\"127.0.0.1\"/>" +
                        "<param name=\"PORT\" value=\"" + device.Port + "\"/>");
                    // Keeps consoles on this same GUI thread; the later check for a console whose
                    // InvokeRequired is false relies on it.
                    browser.RemoteConsoleLoader.UseMultipleGuiThreads = false;
                    // Two ports with control and read-write permissions; their unique ids P1 and
                    // P2 are what the server logs.
                    KvmPort[] ports = { new KvmPort("1", "P1", "Server One", KvmPort.KvmPermissions.CONTROL, KvmPort.VmPermissions.READWRITE, true),
                                        new KvmPort("2", "P2", "Server Two", KvmPort.KvmPermissions.CONTROL, KvmPort.VmPermissions.READWRITE, true) };
                    scan = new ScanFrame(ports, appPrefs, devPrefs, browser);
                    scan.Show();
                }))
                {
                    // Finds the thumbnail for a unique port id and calls Control's protected
                    // OnClick or OnDoubleClick on it by reflection, on the GUI thread, as a user's
                    // click would.
                    Action<string, string> use = (method, portId) => ui.OnUi(() =>
                    {
                        ThumbnailControl thumbnail = ConsoleWindow.Descendants(scan).OfType<ThumbnailControl>().First(t => t.Port.UniquePortId == portId);
                        return typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(thumbnail, new object[] { EventArgs.Empty });
                    });
                    try
                    {
                        // The scan request for both ports comes first, followed by the scan's own
                        // RFB connection.
                        Assert.NotNull(device.WaitFor("RSP scan request for ports P1,P2, referral id " + RspSession.ReferralId, 20000));
                        Assert.NotNull(device.WaitFor("RFB client init, flags 2", 10000));
                        // The first button in the window is the pause button.
                        Button pause = ui.OnUi(() => ConsoleWindow.Descendants(scan).OfType<Button>().First());
                        ui.OnUi(() => { pause.PerformClick(); return 0; });
                        Assert.Equal("Resume", ui.OnUi(() => pause.Text));
                        // Clicking P2's thumbnail while paused switches the scan there, and the
                        // button returns to Pause.
                        use("OnClick", "P2");
                        Assert.Equal("Pause", ui.OnUi(() => pause.Text));
                        Assert.NotNull(device.WaitFor("RFB switch to port P2", 10000));
                        // Paused at P2, the button resumes there.
                        ui.OnUi(() => { pause.PerformClick(); pause.PerformClick(); return 0; });
                        // A second switch to P2 in the log shows that the resume started from P2.
                        ConsoleWindow.WaitUntil(() => device.Lines().Count(l => l.Contains("RFB switch to port P2")) == 2);
                        // Double-clicking P1 opens its console, a separate connection whose client
                        // init carries flags 0.
                        use("OnDoubleClick", "P1");
                        Assert.NotNull(device.WaitFor("RFB client init, flags 0", 10000));
                        // A console titled after P1's name and owned by this GUI thread must
                        // appear.
                        ConsoleWindow.WaitUntil(() => ui.OnUi(() => Application.OpenForms.OfType<RemoteConsoleFrame>().Any(f => !f.InvokeRequired && f.Text.StartsWith("Server One"))));
                        // Opening the console leaves the scan paused.
                        Assert.Equal("Resume", ui.OnUi(() => pause.Text));
                    }
                    finally
                    {
                        // The scan window closes once its session has ended; the consoles close with the thread.
                        ui.OnUi(() => { scan.Close(); return 0; });
                        // Waits for the close to finish before disposing the browser frame the
                        // scan window was given.
                        ConsoleWindow.WaitUntil(() => ui.OnUi(() => scan.IsDisposed));
                        ui.OnUi(() => { browser.Dispose(); return 0; });
                    }
                }
            }
            finally
            {
                device.Stop();
            }
        }
    }
}
