// Example: in browser mode the device's web page drives the program through BrowserMediator, the
// object that the browser frame hands the page as window.external. Mono's browser control has no
// engine, so the page can't load; this program does the page's part. It opens the program's browser
// frame on the device, takes the mediator from the frame's browser and calls it as the page's
// scripts do, one call every few seconds, printing what it gets back; the program's own classes do
// the rest. Closing the frame ends the program.
// Usage (from bin/, with a display): mono BrowserPage.exe <host> <port> <session id> [<UDP discovery port>]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Com.Jalsarix.KxGui;
using Com.Jalsarix.KxGui.Preferences;

namespace Jalsarix.Examples
{
    public static class BrowserPage
    {
        private static IEnumerable<Control> Descendants(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));
        }

        [STAThread]
        public static void Main(string[] args)
        {
            string host = args[0], port = args[1], session = args[2];
            RemoteConsoleBrowserFrame frame = new RemoteConsoleBrowserFrame(host, "https://" + host + ":" + port + "/auth.asp?client=dotnet",
                new DevicePreferencesManager(host), new ApplicationPreferencesManager());
            BrowserMediator page = null;
            Action<string> print = line => Console.WriteLine("page: " + line);
            Queue<Action> steps = new Queue<Action>(new Action[]
            {
                () => page.Init("<param name=\"SESSION_ID\" value=\"" + session + "\"/><param name=\"HOST\" value=\"" + host + "\"/>"
                    + "<param name=\"PORT\" value=\"" + port + "\"/>"),
                // The frame puts each console on a GUI thread of its own; calls handed between
                // two GUI threads can stall in Mono's WinForms, so here they share the frame's.
                () => frame.RemoteConsoleLoader.UseMultipleGuiThreads = false,
                () => page.Connect(0, "", "1", "P1", "Server One", "kvm", "cccc"),
                () => print("used ports " + page.GetUsedPorts()),
                () => page.Connect(1, "1", "2", "P2", "Server Two", "kvm", "cccc"),
                () => print("used ports " + page.GetUsedPorts()),
                () => page.Disconnect("2"),
                () => page.ConnectPorts("1\n2", "P1\nP2", "Server One\nServer Two", "kvm\nkvm", "cccc\ncccc", "0\n1", "0\n160", "0\n0"),
                () => print("used ports " + page.GetUsedPorts()),
                () => page.DisconnectAll(),
                () => page.Scan("1\n2", "P1\nP2", "Server One\nServer Two", "kvm\nkvm", "cccc\ncccc"),
                () => print("discovered " + page.DiscoverDevices(host, int.Parse(port))),
                // Without a server: a broadcast on the discovery port, answered by each device.
                () => print("client discovered " + (args.Length > 3 ? page.DiscoverDevices(null, int.Parse(args[3])) : "")),
                () => print("favourites " + page.AddDiscoveredToFavorites(host, true)),
                () => print("has " + host + " " + page.FavListHasThisKey(host)),
                () => print("favourites " + page.DeleteFromFavorites(host)),
                () => print("favourites " + page.AddDeviceToFavorites(host, "Device stand-in", port, "KX")),
                // A connect from the page pauses the scan; then the user closes the scan window and the frame.
                () => page.Connect(0, "", "2", "P2", "Server Two", "kvm", "cccc"),
                () => page.DisconnectAll(),
                () => Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "ScanFrame").Close(),
                () => frame.Close()
            });
            Timer timer = new Timer { Interval = 3000 };
            timer.Tick += (s, e) =>
            {
                page = page ?? (BrowserMediator)Descendants(frame).OfType<WebBrowser>().First().ObjectForScripting;
                steps.Dequeue()();
            };
            frame.Shown += (s, e) => timer.Start();
            Application.Run(frame);
        }
    }
}
