using System;
using System.Linq;
using System.Reflection;
using System.Threading;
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
            Control marshal = null;
            ScanFrame scan = null;
            RemoteConsoleBrowserFrame browser = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                marshal = new Control();
                marshal.CreateControl();
                ApplicationPreferencesManager appPrefs = new ApplicationPreferencesManager();
                DevicePreferencesManager devPrefs = new DevicePreferencesManager("127.0.0.1");
                browser = new RemoteConsoleBrowserFrame("127.0.0.1", "https://127.0.0.1:" + device.Port + "/", devPrefs, appPrefs);
                browser.InitRemoteConsoleLoader("<param name=\"SESSION_ID\" value=\"key\"/><param name=\"HOST\" value=\"127.0.0.1\"/>" +
                    "<param name=\"PORT\" value=\"" + device.Port + "\"/>");
                browser.RemoteConsoleLoader.UseMultipleGuiThreads = false;
                KvmPort[] ports = { new KvmPort("1", "P1", "Server One", KvmPort.KvmPermissions.CONTROL, KvmPort.VmPermissions.READWRITE, true),
                                    new KvmPort("2", "P2", "Server Two", KvmPort.KvmPermissions.CONTROL, KvmPort.VmPermissions.READWRITE, true) };
                scan = new ScanFrame(ports, appPrefs, devPrefs, browser);
                scan.Show();
                ready.Set();
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Func<Func<object>, object> onUi = f => marshal.Invoke(f);
            Action<string, string> use = (method, portId) => onUi(() =>
            {
                ThumbnailControl thumbnail = ConsoleWindow.Descendants(scan).OfType<ThumbnailControl>().First(t => t.Port.UniquePortId == portId);
                typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(thumbnail, new object[] { EventArgs.Empty });
                return null;
            });
            try
            {
                Assert.True(ready.WaitOne(20000));
                Assert.NotNull(device.WaitFor("RSP scan request for ports P1,P2, referral id " + RspSession.ReferralId, 20000));
                Assert.NotNull(device.WaitFor("RFB client init, flags 2", 10000));
                Button pause = (Button)onUi(() => ConsoleWindow.Descendants(scan).OfType<Button>().First());
                onUi(() => { pause.PerformClick(); return null; });
                Assert.Equal("Resume", onUi(() => pause.Text));
                use("OnClick", "P2");
                Assert.Equal("Pause", onUi(() => pause.Text));
                Assert.NotNull(device.WaitFor("RFB switch to port P2", 10000));
                use("OnDoubleClick", "P1");
                Assert.NotNull(device.WaitFor("RFB client init, flags 0", 10000));
                ConsoleWindow.WaitUntil(() => (bool)onUi(() => Application.OpenForms.OfType<RemoteConsoleFrame>().Any(f => !f.InvokeRequired && f.Text.StartsWith("Server One"))));
                Assert.Equal("Resume", onUi(() => pause.Text));
            }
            finally
            {
                onUi(() => { scan.Close(); return null; });
                ConsoleWindow.WaitUntil(() => (bool)onUi(() => scan.IsDisposed));
                onUi(() =>
                {
                    foreach (Form f in Application.OpenForms.OfType<RemoteConsoleFrame>().Where(f => !f.InvokeRequired).ToList()) f.Close();
                    browser.Dispose();
                    Application.ExitThread();
                    return null;
                });
                ui.Join(10000);
                device.Stop();
            }
        }
    }
}
