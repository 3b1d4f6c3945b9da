/*
 * Starts the program as a separate mono process, from an activation URL, a command line or the
 * login dialog, and checks both the DeviceServer's log and the windows the process prints. The
 * child runs this assembly's Main, which sets up a timer and then calls the program's Main. The
 * timer types login values into the dialog and prints each newly seen window. The test reads those
 * lines from standard output into shown. Each run gets its own JALSARIX_HOME directory, and
 * Dispose kills a process still running and stops the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Com.Jalsarix.KxGui;
using Com.Jalsarix.KxGui.Dialogs;
using Jalsarix.Stubs;
using Xunit;

namespace Jalsarix.Tests
{
    /// <summary>
    /// The program started from an activation URL, in its own process (each start ends the process
    /// with Environment.Exit): this assembly's Main runs the program's Main and prints each window
    /// it shows, with the text of a message box.
    /// </summary>
    public class StartTests : IDisposable
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Keys of windows already printed, so each distinct title and text is printed once.
            HashSet<string> seen = new HashSet<string>();
            // Host|port|user|password|port id for the login dialog: typed in and OK pressed; a dialog still open then is refused and cancelled.
            string[] login = Environment.GetEnvironmentVariable("JALSARIX_TEST_LOGIN")?.Split('|');
            bool loginFilled = false;
            // A WinForms timer ticks on the message loop the program's Main runs, so its handler
            // can touch forms directly.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                LoginDialog dialog = Application.OpenForms.OfType<LoginDialog>().FirstOrDefault(d => d.Visible);
                if (login != null && dialog != null)
                {
                    // On the first sight of the dialog, the Select assigns the login fields to the
                    // text boxes in order, with ToArray making it run, and OK is pressed; a dialog
                    // seen again is reported and cancelled.
                    if (loginFilled) Console.WriteLine("login refused");
                    else ConsoleWindow.Descendants(dialog).OfType<TextBoxBase>().Select((box, i) => box.Text = login[i]).ToArray();
                    (loginFilled ? dialog.CancelButton : dialog.AcceptButton).PerformClick();
                    loginFilled = true;
                }
                // Works on a copy of the open-forms list.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // Takes the second line of the window's texts; hidden forms are skipped.
                    string text = f.Visible ? ConsoleWindow.Texts(f).Split('\n')[1] : null;
                    // The key joins the form's hash, title and text, so a change of title or text
                    // prints the window again.
                    if (text != null && seen.Add(f.GetHashCode() + f.Text + text)) Console.WriteLine("window: " + f.Text + " | " + text);
                }
            };
            timer.Start();
            RemoteConsoleMain.Main(args);
            return 0;
        }

        /// <summary>
        /// Replaced by the discovery test, which restarts the server with a UDP port.
        /// </summary>
        private DeviceServer device;
        private Process program;
        /// <summary>
        /// Output lines of the program, added on the reader thread and read under the same lock.
        /// </summary>
        private readonly List<string> shown = new List<string>();

        public StartTests()
        {
            device = new DeviceServer(new DeviceSettings());
            device.Start();
        }

        /// <summary>Starts the program as ClickOnce does, from the activation URL.</summary>
        private void Start(string query)
        {
            // Runs this test assembly with no arguments; a non-empty query follows a question
            // mark.
            Run(typeof(StartTests).Assembly.Location, "", "https://127.0.0.1:" + device.Port + "/" + (query.Length > 0 ? "?" + query : ""));
        }

        /// <summary>
        /// Starts exe under mono, sets the activation URL and login variables only when given, and
        /// collects the process's standard output into shown.
        /// </summary>
        private void Run(string exe, string args, string activationUrl, string login = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            if (activationUrl != null) info.EnvironmentVariables["JALSARIX_ACTIVATION_URL"] = activationUrl;
            if (login != null) info.EnvironmentVariables["JALSARIX_TEST_LOGIN"] = login;
            // Preferences of its own, so that what it saves doesn't reach the other tests.
            info.EnvironmentVariables["JALSARIX_HOME"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            program = Process.Start(info);
            // Null data marks the end of the output and is not added.
            program.OutputDataReceived += (s, e) => { lock (shown) if (e.Data != null) shown.Add(e.Data); };
            program.BeginOutputReadLine();
        }

        /// <summary>
        /// Polls the output up to 900 times every 100 ms, about 90 seconds, and returns the first
        /// line containing text; if none appears, Assert.IsType&lt;string&gt;(null) fails the test.
        /// </summary>
        private string Window(string text)
        {
            Func<bool> found = () => { lock (shown) return shown.Any(l => l.Contains(text)); };
            for (int i = 0; i < 900 && !found(); i++) Thread.Sleep(100);
            lock (shown) return shown.FirstOrDefault(l => l.Contains(text)) ?? Assert.IsType<string>(null);
        }

        private void Expect(string line)
        {
            Assert.NotNull(device.WaitFor(line, 10000));
        }

        public void Dispose()
        {
            // Kills a program still running so that it doesn't outlive the test.
            if (program != null && !program.HasExited) program.Kill();
            device.Stop();
        }

        [Fact]
        public void DpaTokenConnectsWithTheTokenAsKey()
        {
            // Token, port, permissions and TCP port are in the URL, with SSL off; the server logs
            // the session key exchange.
            Start("appid=dpa&token=key&port=1&portid=P1&portname=Server%20One&perm=cccc&tcpport=" + device.Port + "&ssl=false");
            Expect("RFB session key response");
            Expect("RFB sent picture of port 1");
            Window("Server One");
        }

        [Fact]
        public void DpaSessionFetchesItsParametersAndOpensAFramePerMonitor()
        {
            // With two monitors, the program is expected to switch to both P1 and P2 and show a
            // window for each.
            device.Settings.Monitors = 2;
            Start("appid=dpa&sid=key");
            Expect("HTTP GET /akc_dpa_get_param.asp");
            Expect("RFB switch to port P1");
            Expect("RFB switch to port P2");
            Window("Server One");
            Window("Server Two");
        }

        [Fact]
        public void DpaErrorOfTheDeviceIsShown()
        {
            Start("appid=dpa&sid=expired");
            // The shown error carries the device's code and message, and no RFB connection is
            // made.
            Assert.Contains("[0x80000002] : The session on 127.0.0.1 has timed out.", Window("Error"));
            Assert.DoesNotContain(device.Lines(), l => l.StartsWith("RFB"));
        }

        [Fact]
        public void GatewayCertModeReadsCscInfoAndConnectsWithItsSession()
        {
            // The url parameter, URL-encoded, points at the server's CSC_Info page.
            Start("appid=ccsg&url=" + HttpUtility.UrlEncode("https://127.0.0.1:" + device.Port + "/CSC_Info"));
            Expect("HTTP GET /CSC_Info");
            Expect("RFB rdm session \"rdm\":\"key\"");
            Expect("RFB sent picture of port 1");
            Window("Server One");
        }

        [Fact]
        public void GatewayFileModeReadsTheUrlFromTheTempFileAndDeletesIt()
        {
            // A unique file name in the temp folder, holding the encoded url.
            string file = Path.Combine(Path.GetTempPath(), "csc" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, "url=" + HttpUtility.UrlEncode("https://127.0.0.1:" + device.Port + "/CSC_Info"));
            // Only the file name goes in link2; the program is expected to find the file in the
            // temp folder.
            Start("appid=ccsg&link2=" + Path.GetFileName(file));
            Expect("RFB rdm session");
            Window("Server One");
            // The program deletes the file after reading it.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void CommandLineStartConnectsToTheNamedPort()
        {
            // Host, port, credentials and port id come from the command line, with no activation
            // URL; the window is titled with the given port name.
            Run(typeof(StartTests).Assembly.Location, "/host=127.0.0.1 /port=" + device.Port + " /username=admin /password=secret /portid=P1 /portname=Server", null);
            Expect("RFB sent picture of port 1");
            Window("window: Server");
        }

        [Theory]
        [InlineData("127.0.0.1")]
        [InlineData("localhost")]
        public void StartWithoutArgumentsConnectsWithTheLoginDialogsValues(string host)
        {
            // No arguments or URL, so the login dialog appears and the timer in Main fills it with
            // host, port, user, password and port id.
            Run(typeof(StartTests).Assembly.Location, "", null, host + "|" + device.Port + "|admin|secret|P1");
            Expect("RFB sent picture of port 1");
            Window("window: unknown");
            // The dialog must have accepted the values on the first try.
            Assert.DoesNotContain(shown, l => l.Contains("login refused"));
        }

        [Fact]
        public void LoginDialogRefusesAnEmptyHostAndCancelEndsTheProgram()
        {
            // An empty host is refused, the dialog stays open, and the timer then cancels it.
            Run(typeof(StartTests).Assembly.Location, "", null, "|" + device.Port + "|admin|secret|P1");
            Window("login refused");
            Assert.True(program.WaitForExit(30000));
            // A refused login makes no RFB connection.
            Assert.DoesNotContain(device.Lines(), l => l.StartsWith("RFB"));
        }

        [Fact]
        public void PlainActivationOpensTheBrowserFrame()
        {
            Start("");
            Assert.Contains("KVM Client", Window("KVM Client"));
        }
    
        [Fact]
        public void BrowserModeExampleDrivesConsolesScanDiscoveryAndFavourites()
        {
            // Restarts the server with a discovery port.
            device.Stop();
            int udp;
            // Binding to port 0 lets the system pick a free UDP port, which is read and then
            // released for the server.
            using (System.Net.Sockets.UdpClient probe = new System.Net.Sockets.UdpClient(0)) udp = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint).Port;
            device = new DeviceServer(new DeviceSettings { DiscoveryPort = udp });
            device.Start();
            // Runs BrowserPage.exe from this assembly's folder with host, port, key and the UDP
            // port; it prints "page:" lines as it goes.
            Run(Path.Combine(Path.GetDirectoryName(typeof(StartTests).Assembly.Location), "BrowserPage.exe"), "127.0.0.1 " + device.Port + " key " + udp, null);
            Window("page: used ports 1_1");
            Window("page: used ports 2_1");
            // Both ports are in use together.
            Window("page: used ports 1_1 2_1");
            Expect("RSP scan request for ports P1,P2, referral id " + RspSession.ReferralId);
            Expect("RFB client init, flags 2");
            // Discovery on the UDP port finds the server, which answers with this name.
            Assert.Contains("Device stand-in", Window("page: discovered 127.0.0.1"));
            Assert.Contains("Device stand-in", Window("page: client discovered"));
            Window("page: has 127.0.0.1 True");
            // The page ends the process itself; exit code 0 is expected.
            Assert.True(program.WaitForExit(60000));
            Assert.Equal(0, program.ExitCode);
        }
    }
}
