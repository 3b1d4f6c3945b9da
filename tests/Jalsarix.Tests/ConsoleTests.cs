using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Com.Jalsarix.KxGui;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.RcCore;
using Jalsarix.Stubs;
using Xunit;

namespace Jalsarix.Tests
{
    /// <summary>
    /// The console window as Main opens it from the command line, connected to the device
    /// stand-in, with its menus clicked as a user does.
    /// </summary>
    /// <summary>A GUI thread of its own, set up by the test, with a control that runs code on it.</summary>
    internal class GuiThread : IDisposable
    {
        private readonly Thread ui;
        private Control marshal;

        /// <summary>
        /// Starts a single-threaded apartment thread, creates the marshalling control on it, and
        /// runs setup there before that thread's message loop starts. The constructor returns only
        /// once setup has finished, so OnUi can rely on marshal being assigned and on everything
        /// setup created already living on that thread.
        /// </summary>
        public GuiThread(Action<Control> setup)
        {
            // Set only after setup returns. Waiting on it keeps the test thread from calling OnUi
            // while marshal is still null or while setup is still creating its forms.
            ManualResetEvent ready = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                marshal = new Control();
                // CreateControl gives the control a handle on this thread, which ties Invoke to
                // it. Without a handle, Invoke would have no thread to post to.
                marshal.CreateControl();
                setup(marshal);
                ready.Set();
                // Application.Run without a form keeps this thread's message loop running until
                // ExitThread. The loop carries out Invoke calls and the events of any forms that
                // setup opened.
                Application.Run();
            });
            // Windows Forms controls and common dialogs need a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if its loop never ends.
            ui.IsBackground = true;
            ui.Start();
            // The assert fails after 20 seconds if setup never completes.
            Assert.True(ready.WaitOne(20000));
        }

        /// <summary>
        /// Invoke blocks until f has run on the GUI thread and then hands back its result as
        /// object, which is cast back to T. An exception thrown by f reaches the caller.
        /// </summary>
        public T OnUi<T>(Func<T> f)
        {
            return (T)marshal.Invoke(f);
        }

        /// <summary>Closes the thread's windows and ends it.</summary>
        public void Dispose()
        {
            OnUi(() =>
            {
                // Application.OpenForms lists the forms of every thread, so only those created on
                // this thread (InvokeRequired false) are closed. ToList copies them first because
                // each Close removes a form from the collection being walked.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired).ToList()) f.Close();
                // Ends the Application.Run loop started in the constructor, which lets the thread
                // finish.
                Application.ExitThread();
                // The return value only satisfies OnUi's Func<T>; it is discarded.
                return 0;
            });
            // Waits at most 10 seconds; the result of Join is not checked.
            ui.Join(10000);
        }
    }

    /// <summary>
    /// Starts a device server, then a GUI thread that shows the console frame connected to it, and
    /// offers the helpers the tests drive it with. Each lookup runs on the GUI thread through OnUi,
    /// and each wait polls with WaitUntil. Dispose closes the windows, ends the thread and stops
    /// the server, so tests create one in a using block.
    /// </summary>
    internal class ConsoleWindow : IDisposable
    {
        /// <summary>
        /// Tests read its log lines through WaitFor and Lines, and read or change its Settings.
        /// </summary>
        public readonly DeviceServer device;
        /// <summary>
        /// Assigned on the GUI thread before shown is set, so it is readable once the constructor
        /// has returned.
        /// </summary>
        public RemoteConsoleFrame frame;

        private readonly Thread ui;
        /// <summary>
        /// The constructor never assigns this control on the GUI thread, so Dispose's BeginInvoke
        /// calls depend on a value set elsewhere.
        /// </summary>
        private Control marshal;
        /// <summary>
        /// Signalled once the frame is shown and its connection has been started, before the
        /// message loop runs.
        /// </summary>
        private readonly ManualResetEvent shown = new ManualResetEvent(false);

        /// <summary>
        /// password replaces settings.Password for the login, so a test can send a wrong one. When
        /// ericKey is true, settings.Key is passed in the connection parameters; otherwise null is
        /// passed. portId becomes the second value of the port descriptor, and "Server One" is its
        /// display name.
        /// </summary>
        public ConsoleWindow(DeviceSettings settings = null, string password = null, bool ericKey = false, string portId = "P1")
        {
            // A null settings argument falls back to default device settings. The same object is
            // handed to the server and then read for the user, password and key.
            settings = settings ?? new DeviceSettings();
            // The server is started before the GUI thread so that device.Port is known when the
            // connection parameters are built.
            device = new DeviceServer(settings);
            device.Start();
            ui = new Thread(() =>
            {
                marshal = new Control();
                marshal.CreateControl();
                // The frame is built on the GUI thread, so its handle, and every Invoke made
                // through OnUi, belongs to that thread.
                frame = new RemoteConsoleFrame(new ApplicationPreferencesManager(), null, null, 0, 1, null);
                frame.Show();
                frame.ConnectToRemoteConsole(
                    new KvmPort("P1", portId, "Server One", KvmPort.KvmPermissions.CONTROL, KvmPort.VmPermissions.READWRITE, true),
                    null, null,
                    new DeviceConnectionParams("127.0.0.1", device.Port, false, ericKey ? settings.Key : null, settings.User, password ?? settings.Password,
                        null, null, null, null, null, null, null),
                    new DevicePreferencesManager("127.0.0.1"));
                // Set before Application.Run: the constructor does not wait for the picture. Ready
                // does that.
                shown.Set();
                // While a handler is attached, exceptions thrown by event handlers inside the
                // message loop come here instead of ending the loop. Every other exception is
                // swallowed and the loop goes on. Rethrowing WindowClosed lets it escape
                // Application.Run to the catch below, which ends the thread quietly.
                Application.ThreadException += (sender, e) =>
                {
                    if (e.Exception is WindowClosed) throw e.Exception;
                };
                try
                {
                    // Runs until the frame closes or a WindowClosed escapes. Modal dialogs opened
                    // later run nested loops inside this call.
                    Application.Run(frame);
                }
                catch (WindowClosed)
                {
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // Fails the test if the frame has not been shown within 20 seconds.
            Assert.True(shown.WaitOne(20000));
        }

        /// <summary>
        /// Closes the forms, message boxes standing one in another from the innermost; then ends
        /// the thread, whose loops Mono keeps for dialogs disposed under another one, as Mono's
        /// X11 driver breaks when the next window's thread runs beside it: an exception thrown
        /// on it leaves all loops.
        /// </summary>
        public void Dispose()
        {
            // First phase: on each round, close the most recently opened visible form. When
            // message boxes are opened one inside another, that is the innermost, so each nested
            // modal loop returns before its parent is closed. The phase ends when no visible form
            // is left, when the thread has ended, or after 50 rounds of up to 200 ms each.
            bool empty = false;
            for (int i = 0; i < 50 && ui.IsAlive && !empty; i++)
            {
                // BeginInvoke queues the close without waiting for it. The Join that follows gives
                // it up to 200 ms and also ends early if the thread finishes.
                marshal.BeginInvoke(new MethodInvoker(() =>
                {
                    Form last = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    // empty is written on the GUI thread and read by this loop's condition, and it
                    // stops the first phase.
                    if (last != null) last.Close(); else empty = true;
                }));
                ui.Join(200);
            }
            // Second phase, for a thread that is still alive: each round starts a one-millisecond
            // timer whose tick throws WindowClosed. The ThreadException handler rethrows it, and
            // the loop around it ends. Up to 50 rounds are queued, each waiting up to 100 ms, in
            // case one throw leaves only one nested loop.
            for (int i = 0; i < 50 && ui.IsAlive; i++)
            {
                marshal.BeginInvoke(new MethodInvoker(() =>
                {
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1 };
                    timer.Tick += (sender, e) =>
                    {
                        // The timer is disposed in its first tick, so each queued timer throws
                        // only once.
                        timer.Dispose();
                        throw new WindowClosed();
                    };
                    timer.Start();
                }));
                ui.Join(100);
            }
            // The server is stopped last, after the window's thread has been given its chance to
            // end.
            device.Stop();
        }

        /// <summary>
        /// Tests call this before clicking. The device must have sent the picture of port 1, and
        /// the Keyboard menu becomes enabled only after the console has set itself up for the
        /// connection.
        /// </summary>
        public void Ready()
        {
            Assert.NotNull(device.WaitFor("RFB sent picture of port 1", 20000));
            WaitUntil(() => Menu("Keyboard").Enabled);
        }

        public T OnUi<T>(Func<T> f)
        {
            // Goes through the frame rather than marshal; like GuiThread.OnUi, it blocks until f
            // has run and rethrows its exceptions.
            return (T)frame.Invoke(f);
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Polls up to 200 times at 50 ms, about ten seconds in all, on the test thread. The
            // final assert checks once more, so a condition that turns true on the last pause
            // still passes.
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// Depth-first search by exact text through each item and then its drop-down. Separators
        /// and other non-menu items are skipped. The first match in menu order wins, and null means
        /// no match. It reads controls, so it must run on the GUI thread; Menu calls it inside
        /// OnUi.
        /// </summary>
        public static ToolStripMenuItem Find(ToolStripItemCollection items, string text)
        {
            foreach (ToolStripItem item in items)
            {
                ToolStripMenuItem mi = item as ToolStripMenuItem;
                if (mi == null) continue;
                if (mi.Text == text) return mi;
                ToolStripMenuItem sub = Find(mi.DropDownItems, text);
                if (sub != null) return sub;
            }
            return null;
        }

        /// <summary>The menu item with this text; "Menu>Item" looks for the item in that menu.</summary>
        public ToolStripMenuItem Menu(string text)
        {
            return OnUi(() =>
            {
                ToolStripMenuItem item = null;
                foreach (string name in text.Split('>'))
                    if ((item = Find(item == null ? Descendants(frame).OfType<MenuStrip>().First().Items : item.DropDownItems, name)) == null) return null;
                return item;
            });
        }

        /// <summary>Whether a user can click the item: it and every menu above it are shown and enabled.</summary>
        public bool Reachable(ToolStripItem item)
        {
            return OnUi(() =>
            {
                for (ToolStripItem i = item; i != null; i = i.OwnerItem)
                    if (!i.Available || !i.Enabled || (i.OwnerItem == null && !i.Owner.Visible)) return false;
                return true;
            });
        }

        /// <summary>Clicks the menu item once a user can reach it; a dialog it opens keeps running.</summary>
        public void Click(string text)
        {
            ToolStripMenuItem item = null;
            // item is assigned inside the condition, so after the wait it holds the item that was
            // found reachable.
            WaitUntil(() => (item = Menu(text)) != null && Reachable(item));
            // BeginInvoke does not wait for the click. A modal dialog the click opens would
            // otherwise block the test thread until the dialog closed. Tests find such dialogs
            // afterwards with Dialog.
            frame.BeginInvoke(new MethodInvoker(item.PerformClick));
        }

        /// <summary>
        /// The cast cannot fail, because only forms of type T pass the condition.
        /// </summary>
        public T Dialog<T>() where T : Form
        {
            return (T)Dialog(f => f is T);
        }

        /// <summary>The open form that satisfies the condition, once it shows.</summary>
        public Form Dialog(Func<Form, bool> which)
        {
            Form dlg = null;
            WaitUntil(() => (dlg = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && which(f)))) != null);
            return dlg;
        }

        /// <summary>Clicks the button of the form with this text.</summary>
        public void Press(Form form, string text)
        {
            Button b = OnUi(() => ButtonOf(form, text));
            frame.BeginInvoke(new MethodInvoker(b.PerformClick));
        }

        /// <summary>The button of the form with this text, its mnemonic left out; call it on the form's thread.</summary>
        public static Button ButtonOf(Form form, string text)
        {
            return Descendants(form).OfType<Button>().First(x => x.Text.Replace("&", "") == text);
        }

        /// <summary>Mono's file dialog: types the file name and presses the button.</summary>
        public void ChooseFile(string path, string button)
        {
            Form dlg = Dialog(f => f.GetType().FullName.Contains("CommonDialog"));
            OnUi(() => Descendants(dlg).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path);
            Press(dlg, button);
        }

        /// <summary>
        /// Waits up to ten seconds. Because only the line's presence is tested, an earlier line
        /// with the same text also satisfies it.
        /// </summary>
        public void Expect(string line)
        {
            Assert.NotNull(device.WaitFor(line, 10000));
        }

        /// <summary>
        /// Lists children before their own children, depth-first. The sequence is evaluated lazily,
        /// so it has to be enumerated on the control's thread; callers do that inside OnUi.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Control> Descendants(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));
        }

        /// <summary>All the texts of the form and its controls (Mono's message box paints its own).</summary>
        public static string Texts(Control c)
        {
            System.Reflection.FieldInfo text = c.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return c.Text + "\n" + (text != null ? text.GetValue(c) : "") + "\n" + string.Join("\n", Descendants(c).Select(x => x.Text));
        }
    }

    /// <summary>
    /// Thrown only by the timer in Dispose, and the only exception the ThreadException handler
    /// rethrows.
    /// </summary>
    internal class WindowClosed : Exception
    {
    }

    public class ConsoleTests
    {
        [Fact]
        public void ConnectsAndShowsTheDevicePicture()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                // Polls until the core reports the device's resolution, then compares one pixel of
                // a fresh snapshot with the colour the device sent at (5, 5). The snapshot is
                // disposed on the test thread.
                ConsoleWindow.WaitUntil(() => w.OnUi(() => w.frame.RcApiCore.GetResolution()) == new System.Drawing.Size(RfbSession.Width, RfbSession.Height));
                using (System.Drawing.Bitmap b = w.OnUi(() => w.frame.RcApiCore.GetSnapshot()))
                    Assert.Equal(RfbSession.Pixel("1", 5, 5), b.GetPixel(5, 5).ToArgb());
                // The window title includes the port's display name given in the constructor.
                Assert.Contains("Server One", w.OnUi(() => w.frame.Text));
                // Some control of the frame shows the resolution as the text "160 x 120".
                Assert.Contains("160 x 120", w.OnUi(() => ConsoleWindow.Texts(w.frame)));
            }
        }

        [Fact]
        public void SendsCtrlAltDel()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                // Each Expect waits for its own line on its own. The test checks the three presses
                // and the release of the first key, not the order in which they arrive.
                w.Click("Send Ctrl+Alt+Del");
                w.Expect("RFB key 0x1d pressed");
                w.Expect("RFB key 0x38 pressed");
                w.Expect("RFB key 0x153 pressed");
                w.Expect("RFB key 0x1d released");
            }
        }

        [Fact]
        public void VideoMenuCommandsReachTheDevice()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                // Each menu command must produce its own device line before the next one is
                // clicked.
                w.Click("Refresh Screen");
                w.Expect("RFB video refresh");
                w.Click("Auto-sense Video Settings");
                w.Expect("RFB video setting 18=0");
                w.Click("Calibrate Color");
                w.Expect("RFB video setting 19=0");
            }
        }

        [Fact]
        public void MouseModeAndSync()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                w.Click("Intelligent");
                // Only the start of the line is checked, so any reported mode value passes.
                w.Expect("RFB connection parameter current_mouse_mode=");
                w.Click("Synchronize Mouse");
                w.Expect("RFB mouse sync");
            }
        }

        [Fact]
        public void CursorShapeIsSetOnThePicture()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                w.Click("Crosshair");
                // The crosshair shape has to appear on some descendant of the frame, and after
                // Default it must be gone from all of them.
                ConsoleWindow.WaitUntil(() => w.OnUi(() => ConsoleWindow.Descendants(w.frame).Any(c => c.Cursor == Cursors.Cross)));
                w.Click("Default");
                ConsoleWindow.WaitUntil(() => w.OnUi(() => !ConsoleWindow.Descendants(w.frame).Any(c => c.Cursor == Cursors.Cross)));
            }
        }

        [Fact]
        public void ExternalDeviceIsTurnedOnPulsedAndBlinks()
        {
            // Device version "01.32" and port id "Server One" are the settings under which the
            // external device item is offered in this test.
            using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { RfbVersion = "01.32" }, portId: "Server One"))
            {
                w.Ready();
                w.Click("External Device Settings...");
                Form dlg = w.Dialog(f => f.Text == "External Device Settings");
                // The state text is filled in after the dialog opens, so it is polled rather than
                // read once.
                ConsoleWindow.WaitUntil(() => w.OnUi(() => ConsoleWindow.Texts(dlg).Contains("State: Off")));
                w.Press(dlg, "Turn on");
                w.Expect("RFB external device action 1 interval 1");
                ConsoleWindow.WaitUntil(() => w.OnUi(() => ConsoleWindow.Texts(dlg).Contains("State: On")));
                // Set when the core reports an interval of 3, which is the device's answer to the
                // Apply below. It is subscribed before the Apply so the event cannot be missed.
                ManualResetEventSlim echoed = new ManualResetEventSlim();
                w.frame.RcApiCore.TerminalBlockConfigChanged += (s, c) => { if (c.BlinkInterval == 3) echoed.Set(); };
                // After a pulse neither action is checked: Apply keeps the device's action and sends the new interval.
                // All in one UI call, so the device's answer to the pulse does not refill the dialog in between.
                w.OnUi(() =>
                {
                    // Inside OnUi the code already runs on the GUI thread, so the buttons are
                    // clicked directly instead of through Press.
                    ConsoleWindow.ButtonOf(dlg, "Pulse").PerformClick();
                    ConsoleWindow.Descendants(dlg).OfType<TextBox>().First().Text = "3";
                    ConsoleWindow.ButtonOf(dlg, "Apply").PerformClick();
                    return 0;
                });
                w.Expect("RFB external device pulse");
                // Only the interval part of the line is checked, because after a pulse the action
                // that goes with it is the device's own.
                w.Expect(" interval 3");
                // The dialog shows the device's answer before the Blink choice below.
                Assert.True(echoed.Wait(10000));
                // The radio button is clicked rather than having Checked set, so the dialog's
                // click handling runs.
                w.OnUi(() => { ConsoleWindow.Descendants(dlg).OfType<RadioButton>().First(r => r.Text == "Blink").PerformClick(); return 0; });
                w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<TextBox>().First().Text = "5");
                // OK sends the Blink action with interval 5 and closes the dialog, which the last
                // wait checks.
                w.Press(dlg, "OK");
                w.Expect("RFB external device action 2 interval 5");
                ConsoleWindow.WaitUntil(() => w.OnUi(() => !dlg.Visible));
            }
        }

        [Fact]
        public void AudioIsConnectedTunedConnectedOnStartAndDisconnected()
        {
            // Device preferences are stored per host string and shared by every test. This test
            // changes the automatic audio connection and the buffer size, so the saved copy is
            // written back in the finally block.
            DevicePreferences old = new DevicePreferencesManager("127.0.0.1").DevicePreferences;
            try
            {
                // The third argument passes the device's key with the connection.
                using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { Licensed = { "audio" } }, null, true))
                {
                    w.Ready();
                    w.Click("Connect Audio...");
                    Form dlg = w.Dialog<AudioDialog>();
                    // The check boxes are found by the start of their labels, and they are set
                    // directly on the GUI thread.
                    w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<CheckBox>().First(c => c.Text.StartsWith("Connect capture")).Checked = true);
                    w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<CheckBox>().First(c => c.Text.StartsWith("Connect audio automatically")).Checked = true);
                    w.Press(dlg, "OK");
                    w.Expect("RAP sent");
                    w.Expect("RAP received");
                    // The confirmation box is found by its text through Texts, which also reads
                    // the message box's private text field.
                    w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("The audio device was connected.")), "OK");
                    // Reads the status bar's private tooltip field through reflection, then joins
                    // the tooltip of every control in the bar with "|". Each call takes a new
                    // reading on the GUI thread.
                    Func<string> tips = () => w.OnUi(() =>
                    {
                        Control bar = ConsoleWindow.Descendants(w.frame).First(c => c is Com.Jalsarix.KxGui.StatusBar);
                        ToolTip tip = (ToolTip)bar.GetType().GetField("tooltip", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(bar);
                        return string.Join("|", ConsoleWindow.Descendants(bar).Select(tip.GetToolTip));
                    });
                    ConsoleWindow.WaitUntil(() => tips().Contains("Speakers: playing") && tips().Contains("Microphone: on"));
                    w.Click("Audio Settings...");
                    Form settings = w.Dialog(f => f.Text == "Audio Settings");
                    // The last track bar of the dialog is moved to position 5. For this position,
                    // both the device line and the saved preference show 200 ms.
                    w.OnUi(() => ConsoleWindow.Descendants(settings).OfType<TrackBar>().Last().Value = 5);
                    w.Press(settings, "OK");
                    w.Expect("RAP block size of device 1: 200 ms");
                    // The preference file is read again on each poll, because it is saved after
                    // the dialog closes.
                    ConsoleWindow.WaitUntil(() => new DevicePreferencesManager("127.0.0.1").DevicePreferences.PlaybackBufferSize == 200);
                }
                // No Ready and no click: the automatic connection saved by the first window makes
                // this window ask for audio as soon as it starts.
                using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { Licensed = { "audio" } }, null, true))
                {
                    w.Expect("RAP connection request: slot 0 rfb session 4711 playback");
                    w.Click("Disconnect Audio");
                    w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("disconnect the audio device?")), "Yes");
                    w.Expect("RAP quit");
                    w.Dialog(f => ConsoleWindow.Texts(f).Contains("The audio device was disconnected."));
                    // Disconnecting through the menu clears the automatic connection in the
                    // preferences.
                    Assert.False(new DevicePreferencesManager("127.0.0.1").DevicePreferences.AutoConnectAudio);
                }
            }
            finally
            {
                // Runs even when an assert fails, so the next test sees the preferences from
                // before.
                new DevicePreferencesManager("127.0.0.1").PersistDevicePreferences(old);
            }
        }

        [Fact]
        public void IsoImageIsConnectedAndDisconnected()
        {
            // Twenty sectors of 2048 bytes. Sector 16 begins with the byte 1 followed by the ASCII
            // text "CD001", so the device's read of sector 16 prints those six bytes in hex as 01
            // 43 44 30 30 31.
            byte[] iso = new byte[20 * 2048];
            iso[16 * 2048] = 1;
            System.Text.Encoding.ASCII.GetBytes("CD001").CopyTo(iso, 16 * 2048 + 1);
            // A GUID in the name keeps parallel or repeated runs from sharing the file.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "console-" + Guid.NewGuid() + ".iso");
            System.IO.File.WriteAllBytes(path, iso);
            using (ConsoleWindow w = new ConsoleWindow(null, null, true))
            {
                w.Ready();
                w.Click("Connect CD-ROM/ISO Image...");
                Form dlg = w.Dialog<VirtualMediaImageDialog>();
                w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<RadioButton>().First(r => r.Text == "ISO image:").Checked = true);
                // After the ISO image choice, the path box is the first text box that is both
                // enabled and visible.
                w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<TextBox>().First(t => t.Enabled && t.Visible).Text = path);
                w.Press(dlg, "OK");
                w.Expect("MSP read sector 16: 01 43 44 30 30 31");
                w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("The virtual media was connected.")), "OK");
                // The disconnect item is named after the connected file.
                w.Click("Disconnect " + System.IO.Path.GetFileName(path));
                // The confirmation is any visible form with a question mark in its texts; the
                // connect dialog is excluded so that it cannot match.
                w.Press(w.Dialog(f => f != dlg && ConsoleWindow.Texts(f).Contains("?")), "Yes");
                w.Expect("MSP quit");
            }
            System.IO.File.Delete(path);
        }

        /// <summary>Asks the device to mount the image of its list, as the device's user with this password.</summary>
        private static Form RequestRemoteIso(ConsoleWindow w, string password)
        {
            w.Click("Connect CD-ROM/ISO Image...");
            Form dlg = w.Dialog<VirtualMediaImageDialog>();
            w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<RadioButton>().First(r => r.Text == "Remote server ISO image:").Checked = true);
            w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<TextBox>().Where(t => t.Enabled).Select((t, i) => t.Text = i == 0 ? w.device.Settings.User : password).ToList());
            w.Press(dlg, "OK");
            return dlg;
        }

        [Fact]
        public void RemoteIsoOfTheDeviceIsMountedAndUnmounted()
        {
            using (ConsoleWindow w = new ConsoleWindow(null, null, true))
            {
                w.Ready();
                // With the device's own password, the mount of the image from the device's list
                // succeeds.
                Form dlg = RequestRemoteIso(w, w.device.Settings.Password);
                w.Expect("RFB remote ISO mount slot 1: /images/tools.iso on isoserver as admin, done");
                w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("The virtual media was connected.")), "OK");
                w.Click("Disconnect tools.iso");
                w.Press(w.Dialog(f => f != dlg && ConsoleWindow.Texts(f).Contains("?")), "Yes");
                w.Expect("RFB remote ISO unmount slot 1");
            }
        }

        [Fact]
        public void SmartCardReaderIsMountedOverTlsCardRemovedMountedOnStartAndUnmounted()
        {
            DevicePreferences old = new DevicePreferencesManager("127.0.0.1").DevicePreferences;
            try
            {
                using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { Licensed = { "smartcard" } }, null, true))
                {
                    w.Ready();
                    w.Click("Smart Card Reader...");
                    Form dlg = w.Dialog<SmartCardReaderDialog>();
                    // Single fails unless the dialog has exactly one list box; its first entry is
                    // chosen.
                    w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<ListBox>().Single().SelectedIndex = 0);
                    w.Press(dlg, "Mount");
                    Form mounting = w.Dialog<SmartCardMountInProgressDialog>();
                    // With the single box of this dialog checked, the reader name is later found
                    // saved in the device preferences.
                    w.OnUi(() => ConsoleWindow.Descendants(mounting).OfType<CheckBox>().Single().Checked = true);
                    w.Press(mounting, "OK");
                    w.Expect("CRP mount reader");
                    w.Expect("CRP response APDU 1: 00 a4 04 00 07 a0 00 00 02 47 10 01 90 00");
                    w.Press(dlg, "Remove/Reinsert Card");
                    w.Expect("CRP card removed");
                    // Only the prefix is checked; the second answer's bytes may differ after the
                    // card is removed.
                    w.Expect("CRP response APDU 2: ");
                    Assert.Equal("Jalsarix Virtual Reader 0", new DevicePreferencesManager("127.0.0.1").DevicePreferences.SmartCardReaderName);
                    // Unmounted before the window closes: under Mono a session ending after its
                    // window is gone reports to a dead control and the process dies.
                    w.Press(dlg, "Unmount");
                    w.Expect("CRP quit");
                    // Unmounting clears the saved reader name, which is read again from the
                    // preferences on each poll.
                    ConsoleWindow.WaitUntil(() => new DevicePreferencesManager("127.0.0.1").DevicePreferences.SmartCardReaderName == null);
                }
                // Saving the name again makes the next window mount the reader as soon as it
                // starts, without any click.
                SmartCardMountInProgressDialog.SaveCardReaderName("Jalsarix Virtual Reader 0", new DevicePreferencesManager("127.0.0.1"));
                using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { Licensed = { "smartcard" } }, null, true))
                {
                    w.Expect("CRP mount reader");
                    // The card's first answer is awaited, so the unmount does not race the session.
                    w.Expect("CRP response APDU 1: ");
                    w.Click("Smart Card Reader...");
                    // The dialog is found again because this window opened a new one.
                    w.Press(w.Dialog<SmartCardReaderDialog>(), "Unmount");
                    w.Expect("CRP quit");
                }
            }
            finally
            {
                new DevicePreferencesManager("127.0.0.1").PersistDevicePreferences(old);
            }
        }

        [Fact]
        public void RefusedRemoteIsoMountAndUnmountShowTheDeviceError()
        {
            using (ConsoleWindow w = new ConsoleWindow(null, null, true))
            {
                w.Ready();
                // The wrong password makes the device refuse the mount, and the console shows the
                // device's error in a message box.
                Form dlg = RequestRemoteIso(w, "wrong");
                w.Expect("RFB remote ISO mount slot 1: /images/tools.iso on isoserver as admin, denied");
                w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("The virtual media connection to Server One was denied.")), "OK");
                // Mounted with the right password, then the device refuses the unmount, when no connect dialog is left.
                w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<TextBox>().Last(t => t.Enabled).Text = w.device.Settings.Password);
                // The connect dialog is still open after the refusal, so OK is pressed on it again
                // with the corrected password.
                w.Press(dlg, "OK");
                w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("The virtual media was connected.")), "OK");
                // The password is changed after the mount succeeds, so the device refuses the
                // unmount that follows.
                w.device.Settings.Password = "changed";
                w.Click("Disconnect tools.iso");
                w.Press(w.Dialog(f => f != dlg && ConsoleWindow.Texts(f).Contains("?")), "Yes");
                w.Expect("RFB remote ISO unmount slot 1: /images/tools.iso on isoserver as admin, denied");
                w.Dialog(f => ConsoleWindow.Texts(f).Contains("The virtual media connection to Server One was denied."));
            }
        }

        [Fact]
        public void DriveOfTheDriveLibraryIsConnectedReadWriteAndDisconnected()
        {
            // A fresh directory holds three image files. The environment variable names it for the
            // drive list, and the dialog offers each file with its kind, as the sorted assert
            // below expects.
            string drives = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "console-drives-" + Guid.NewGuid());
            System.IO.Directory.CreateDirectory(drives);
            // 64 sectors of 512 bytes, so the device reports sector size 512 and last sector 63.
            // "DISKDATA" at offset 0 is what the read of sector 0 prints as 44 49 53 4b 44 41 54
            // 41.
            byte[] disk = new byte[64 * 512];
            System.Text.Encoding.ASCII.GetBytes("DISKDATA").CopyTo(disk, 0);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(drives, "disk.hdd"), disk);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(drives, "stick.img"), disk);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(drives, "cd.iso"), new byte[20 * 2048]);
            Environment.SetEnvironmentVariable("JALSARIX_DRIVES_DIR", drives);
            using (ConsoleWindow w = new ConsoleWindow(null, null, true))
            {
                w.Ready();
                w.Click("Connect Drive...");
                Form dlg = w.Dialog<VirtualMediaLocalDialog>();
                ComboBox drive = w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<ComboBox>().Single());
                Assert.Equal(new[] { "cd.iso (CD-ROM)", "disk.hdd (Hard Disk Partition)", "stick.img (Removable)" },
                    w.OnUi(() => drive.Items.Cast<object>().Select(d => d.ToString()).OrderBy(d => d).ToArray()));
                w.OnUi(() => drive.SelectedIndex = drive.FindString("disk.hdd"));
                // With the dialog's only check box checked, the device reports read-only False and
                // accepts the write to sector 0.
                w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<CheckBox>().Single().Checked = true);
                w.Press(dlg, "OK");
                // Connecting the drive first asks for confirmation.
                w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("Do you want to continue?")), "Yes");
                w.Expect("read-only False sector size 512 last sector 63");
                w.Expect("MSP read sector 0: 44 49 53 4b 44 41 54 41");
                w.Expect("MSP write sector 0: accepted");
                w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("The virtual media was connected.")), "OK");
                w.Click("Disconnect disk.hdd");
                w.Press(w.Dialog(f => f != dlg && ConsoleWindow.Texts(f).Contains("?")), "Yes");
                w.Expect("MSP quit");
                w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("The drive was disconnected.")), "OK");
                // A CD-ROM drive connected through the drive item is shown on that item, which its disconnect resets.
                w.Click("Connect Drive...");
                dlg = w.Dialog<VirtualMediaLocalDialog>();
                drive = w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<ComboBox>().Single());
                w.OnUi(() => drive.SelectedIndex = drive.FindString("cd.iso"));
                // This time the new dialog's check box is left as it opens, and the device refuses
                // the write.
                w.Press(dlg, "OK");
                w.Expect("MSP write sector 0: refused");
                w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("The virtual media was connected.")), "OK");
                w.Click("Disconnect cd.iso");
                // The item is checked while the confirmation is still open, so it shows the state
                // after the disconnect click.
                Assert.NotNull(w.Menu("Connect CD-ROM/ISO Image..."));
                w.Press(w.Dialog(f => f != dlg && ConsoleWindow.Texts(f).Contains("?")), "Yes");
                // Both disconnects in this test end with the same line, so the count is compared
                // with 2; Expect alone would match the first quit.
                ConsoleWindow.WaitUntil(() => w.device.Lines().Count(l => l.Contains("MSP quit")) == 2);
            }
            System.IO.Directory.Delete(drives, true);
        }

        [Fact]
        public void PortIsSwitchedFromThePortList()
        {
            // No ConsoleWindow here: the loader opens the frames itself on a GUI thread of its
            // own, so the device server is started and stopped by the test.
            DeviceServer device = new DeviceServer(new DeviceSettings());
            device.Start();
            RemoteConsoleLoader loader = null;
            try
            {
                using (GuiThread ui = new GuiThread(marshal =>
                {
                    // The parameter text carries the device's key as session id, plus its host and
                    // port. The marshal control is passed so the loader works on the GUI thread.
                    loader = new RemoteConsoleLoader("<param name=\"SESSION_ID\" value=\"" + device.Settings.Key + "\"/><param name=\"HOST\" value=\"127.0.0.1\"/>" +
                        "<param name=\"PORT\" value=\"" + device.Port + "\"/>", "127.0.0.1", new DevicePreferencesManager("127.0.0.1"), new ApplicationPreferencesManager(), marshal);
                    // Opens port "1" first, with no previous port.
                    loader.Connect(0, null, "1", "P1", "Server One", KvmPort.KvmPermissions.CONTROL, KvmPort.VmPermissions.READWRITE, true, null);
                }))
                {
                    Assert.NotNull(device.WaitFor("RFB sent picture of port 1", 20000));
                    // Runs on the GUI thread, naming "1" as the port being left and "2" with id P2
                    // as the new one. The device then logs the switch and a picture of port 2.
                    ui.OnUi(() => { loader.Connect(1, "1", "2", "P2", "Server Two", KvmPort.KvmPermissions.CONTROL, KvmPort.VmPermissions.READWRITE, true, null); return 0; });
                    Assert.NotNull(device.WaitFor("RFB switch to port P2", 10000));
                    Assert.NotNull(device.WaitFor("RFB sent picture of port 2", 10000));
                    // Only the frame created on this GUI thread is considered, because OpenForms
                    // also lists other threads' forms. Its title must come to start with the new
                    // port's name.
                    ConsoleWindow.WaitUntil(() => ui.OnUi(() => Application.OpenForms.Cast<Form>().First(f => f is RemoteConsoleFrame && !f.InvokeRequired).Text).StartsWith("Server Two"));
                }
            }
            finally
            {
                // Runs after the GUI thread has been disposed, even when an assert fails.
                device.Stop();
            }
        }

        [Fact]
        public void ExitRaisesTheExitEvent()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                // Incremented on the GUI thread by the event and read by the test thread's poll.
                int exits = 0;
                // The handler is attached on the GUI thread, where the frame raises the event.
                w.OnUi(() => { w.frame.ExitHandlerEvent += () => exits++; return 0; });
                w.Click("Exit");
                ConsoleWindow.WaitUntil(() => exits == 1);
            }
        }

        [Fact]
        public void WrongPasswordShowsTheDeviceError()
        {
            using (ConsoleWindow w = new ConsoleWindow(null, "wrong"))
            {
                // Ready is not called, because a refused login never sends a picture. The test
                // waits for the refusal and then for any open form that shows the error text.
                w.Expect("RFB authentication refused");
                ConsoleWindow.WaitUntil(() => w.OnUi(() => Application.OpenForms.Cast<Form>().Any(f => ConsoleWindow.Texts(f).Contains("user name or password is wrong"))));
            }
        }

        [Fact]
        public void PropertiesAreAppliedAndSavedPerDevice()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                w.Click("Properties...");
                ConnectionPropertiesDialog dlg = w.Dialog<ConnectionPropertiesDialog>();
                // Read before the change, so the wait below can tell the newly saved speed from
                // one an earlier test saved.
                RcCoreConstants.Compression before = w.OnUi(() => w.frame.RcApiCore.GetEncodingCompression());
                w.OnUi(() =>
                {
                    ComboBox speeds = ConsoleWindow.Descendants(dlg).OfType<ComboBox>().First();
                    // Switches between indexes 3 and 4, so the selection always changes whatever
                    // it was before.
                    speeds.SelectedIndex = speeds.SelectedIndex == 3 ? 4 : 3;
                    return 0;
                });
                w.Press(dlg, "OK");
                // An earlier test may have saved a speed already: wait for the new one.
                ConsoleWindow.WaitUntil(() => new DevicePreferencesManager("127.0.0.1").DevicePreferences.ConnectionSpeed is RcCoreConstants.Compression c && c != before);
                RcCoreConstants.Compression saved = new DevicePreferencesManager("127.0.0.1").DevicePreferences.ConnectionSpeed.Value;
                // The saved speed must also be the one the core is using.
                Assert.Equal(saved, w.OnUi(() => w.frame.RcApiCore.GetEncodingCompression()));
            }
        }

        [Fact]
        public void InfoShowsTheConnection()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                w.Click("Info...");
                ConnectionInfoDialog dlg = w.Dialog<ConnectionInfoDialog>();
                // A row whose third cell holds the host address. Calling Equals on the literal
                // also copes with empty cells.
                ConsoleWindow.WaitUntil(() => w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<DataGridView>().First().Rows
                    .Cast<DataGridViewRow>().Any(r => "127.0.0.1".Equals(r.Cells[2].Value))));
            }
        }

        [Fact]
        public void SendsTextToTheTarget()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                w.Click("Send Text to Target...");
                SendTextToTargetDialog dlg = w.Dialog<SendTextToTargetDialog>();
                // Two letters give presses and releases of their keys; the test checks the press
                // of the first and the release of the second.
                w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<TextBox>().First().Text = "ab");
                w.Press(dlg, "OK");
                w.Expect("RFB key 0x1e pressed");
                w.Expect("RFB key 0x30 released");
            }
        }

        [Fact]
        public void UsbProfileIsChosenFromTheMenu()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                w.Click("Windows");
                w.Expect("RFB USB profile 2");
            }
        }

        [Fact]
        public void VideoSettingsChangeSaveAndCancel()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                // The device's request for video settings is awaited before the dialog is opened.
                w.Expect("RFB video settings request");
                Thread.Sleep(500);
                w.Click("Video Settings...");
                VideoSettingsDialog dlg = w.Dialog<VideoSettingsDialog>();
                w.OnUi(() =>
                {
                    // The first enabled field below its maximum is raised by one. Its value always
                    // changes, so Apply becomes enabled.
                    NumericUpDown n = ConsoleWindow.Descendants(dlg).OfType<NumericUpDown>().First(x => x.Enabled && x.Value < x.Maximum);
                    n.Value = n.Value + 1;
                    return 0;
                });
                ConsoleWindow.WaitUntil(() => w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<Button>().First(b => b.Text == "Apply").Enabled));
                w.Press(dlg, "Apply");
                w.Expect("RFB video setting 16=0");
                // Cancel after Apply still sends its own device line and closes the dialog.
                w.Press(dlg, "Cancel");
                w.Expect("RFB video setting 17=0");
                ConsoleWindow.WaitUntil(() => !w.OnUi(() => dlg.Visible));
            }
        }

        [Fact]
        public void ViewMenuTogglesToolbarStatusBarScalingAndFullScreen()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                // The exact type is compared, so MenuStrip and StatusStrip, which derive from
                // ToolStrip, are not mistaken for the toolbar.
                Func<Type, bool> shown = t => w.OnUi(() => ConsoleWindow.Descendants(w.frame).First(c => c.GetType() == t).Visible);
                // The starting states are recorded because saved preferences may leave any of them
                // on or off. Each click must then flip its state.
                bool status = shown(typeof(Com.Jalsarix.KxGui.StatusBar)), tools = shown(typeof(ToolStrip)), scaled = w.Menu("Scale Video").Checked;
                w.Click("Status Bar");
                ConsoleWindow.WaitUntil(() => shown(typeof(Com.Jalsarix.KxGui.StatusBar)) != status);
                w.Click("Toolbar");
                ConsoleWindow.WaitUntil(() => shown(typeof(ToolStrip)) != tools);
                w.Click("Scale Video");
                ConsoleWindow.WaitUntil(() => w.Menu("Scale Video").Checked != scaled);
                w.Click("Full Screen");
                // Full screen first shows a reminder that has to be confirmed.
                w.Press(w.Dialog<InputMessageDialog>(), "OK");
                ConsoleWindow.WaitUntil(() => w.OnUi(() => w.frame.FormBorderStyle == FormBorderStyle.None));
            }
        }

        [Fact]
        public void OptionsAreSavedAndApplied()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                // The current setting is read first, and the opposite is chosen so that saving
                // always changes it.
                bool logging = new ApplicationPreferencesManager().AppPreferences.LogEnabled;
                w.Click("Options...");
                OptionsDialog dlg = w.Dialog<OptionsDialog>();
                w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<CheckBox>().First(c => c.Text == "Enable logging").Checked = !logging);
                w.Press(dlg, "OK");
                ConsoleWindow.WaitUntil(() => new ApplicationPreferencesManager().AppPreferences.LogEnabled == !logging);
            }
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                w.Click("About...");
                AboutDialog dlg = w.Dialog<AboutDialog>();
                // The About text must contain the version the program itself reports.
                Assert.Contains("Version " + RemoteConsoleMain.GetProductVersion(), w.OnUi(() => ConsoleWindow.Texts(dlg)));
                w.Press(dlg, "Close");
            }
        }

        [Fact]
        public void PowerControlIsConfirmedAndSent()
        {
            // The power item is offered with the "power" licence and device version "01.31".
            using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { RfbVersion = "01.31", Licensed = { "power" } }))
            {
                w.Ready();
                w.Click("Power Cycle");
                w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("power cycle the target")), "Yes");
                w.Expect("RFB power cycle");
                // The frame's texts show the message once the device has finished the operation.
                ConsoleWindow.WaitUntil(() => w.OnUi(() => ConsoleWindow.Texts(w.frame)).Contains("The power control operation has finished."));
            }
        }

        [Fact]
        public void KeyboardMacroIsCreatedRunAndExportedAndImported()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                w.Click("Keyboard Macros...");
                Form list = w.Dialog(f => f.Text == "Keyboard Macros");
                w.Press(list, "Add...");
                Form edit = w.Dialog(f => f.Text == "Add Keyboard Macro");
                w.OnUi(() =>
                {
                    ConsoleWindow.Descendants(edit).OfType<TextBox>().First().Text = "Alt";
                    // The hotkey box is the combo box that offers "Ctrl+Alt+9", and the key list
                    // is the list box that offers "Left Alt". Both are chosen by their item text.
                    ComboBox hotkey = ConsoleWindow.Descendants(edit).OfType<ComboBox>().First(c => c.Items.Cast<object>().Any(i => i.ToString() == "Ctrl+Alt+9"));
                    hotkey.SelectedItem = hotkey.Items.Cast<object>().First(i => i.ToString() == "Ctrl+Alt+9");
                    ListBox keys = ConsoleWindow.Descendants(edit).OfType<ListBox>().First(l => l.Items.Cast<object>().Any(i => i.ToString() == "Left Alt"));
                    keys.SelectedItem = keys.Items.Cast<object>().First(i => i.ToString() == "Left Alt");
                    return 0;
                });
                w.Press(edit, "Add Key");
                w.Press(edit, "OK");
                ListBox macros = w.OnUi(() => ConsoleWindow.Descendants(list).OfType<ListBox>().First());
                // The macro list is polled until it holds exactly the one new macro.
                ConsoleWindow.WaitUntil(() => w.OnUi(() => macros.Items.Count) == 1);
                w.OnUi(() => macros.SelectedIndex = 0);
                w.Press(list, "Run Macro");
                w.Expect("RFB key 0x38 pressed");
                w.Expect("RFB key 0x38 released");
                w.Press(list, "Close");
                // Closing the list saves the macros. Ctrl+Alt+9 is stored as hotkey 9.
                ConsoleWindow.WaitUntil(() => KeyboardMacroManager.LoadKeyboardMacros().ContainsKey("Alt"));
                Assert.Equal(9, ((Com.Jalsarix.KxGui.Preferences.KeyboardMacro)KeyboardMacroManager.LoadKeyboardMacros()["Alt"]).HotKey);

                string file = System.IO.Path.Combine(Utils.HOME_DIR, "exported.xml");
                w.Click("Export Macros...");
                Form export = w.Dialog(f => f.Text == "Export Keyboard Macros");
                // Marks the first macro for export before the save dialog opens.
                w.OnUi(() => { CheckedListBox l = ConsoleWindow.Descendants(export).OfType<CheckedListBox>().First(); l.SetItemChecked(0, true); return 0; });
                w.Press(export, "OK");
                w.ChooseFile(file, "Save");
                ConsoleWindow.WaitUntil(() => KeyboardMacroManager.LoadKeyboardMacros(file).ContainsKey("Alt"));

                // Renaming the macro in the file makes the import add an entry under a new name,
                // which the final wait looks for.
                System.IO.File.WriteAllText(file, System.IO.File.ReadAllText(file).Replace("name=\"Alt\"", "name=\"Imported\""));
                w.Click("Import Macros...");
                // Import asks for the file first, and only then shows the list of macros in it.
                w.ChooseFile(file, "Open");
                Form import = w.Dialog(f => f.Text == "Import Keyboard Macros");
                w.OnUi(() => { CheckedListBox l = ConsoleWindow.Descendants(import).OfType<CheckedListBox>().First(); l.SetItemChecked(0, true); return 0; });
                w.Press(import, "OK");
                ConsoleWindow.WaitUntil(() => KeyboardMacroManager.LoadKeyboardMacros().ContainsKey("Imported"));
            }
        }

        [Fact]
        public void ScreenshotIsSavedToAFile()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                string file = System.IO.Path.Combine(Utils.HOME_DIR, "screen.jpg");
                w.Click("Screenshot from Target...");
                w.ChooseFile(file, "Save");
                // Polls until the file exists and is not empty.
                ConsoleWindow.WaitUntil(() => System.IO.File.Exists(file) && new System.IO.FileInfo(file).Length > 0);
                Thread.Sleep(200);
                // The image keeps the file open until it is disposed, so it is read inside a using
                // block.
                using (System.Drawing.Image image = System.Drawing.Image.FromFile(file))
                    Assert.Equal(new System.Drawing.Size(RfbSession.Width, RfbSession.Height), image.Size);
            }
        }

        [Fact]
        public void DiagnosticSnapshotZipHoldsRawVideoScreenshotDiagnosticsAndLog()
        {
            using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { RfbVersion = "01.31" }, ericKey: true))
            {
                w.Ready();
                string file = System.IO.Path.Combine(Utils.HOME_DIR, "snapshot.zip");
                w.Click("Diagnostic Snapshot...");
                // The raw video is requested as soon as the item is clicked, before the save
                // dialog appears.
                w.Expect("RFB raw video snapshot, format 0");
                w.ChooseFile(file, "Save");
                w.Expect("HTTP diagnostics sent");
                // The progress dialog closing marks the end of writing the archive, so the zip is
                // read only after that.
                ConsoleWindow.WaitUntil(() => w.OnUi(() => !Application.OpenForms.OfType<DiagnosticsProgressDialog>().Any()));
                using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(file))
                {
                    // The entries are compared after sorting, so their order inside the archive
                    // does not matter.
                    Assert.Equal(new[] { "akc.log", "diagnostics_save", "raw_video_image.png", "raw_video_rgb24.bin", "screenshot_image.png" },
                        zip.EntryFileNames.OrderBy(n => n));
                    // The raw picture's length must be exactly RfbSession.Width × 128 × 3 bytes.
                    Assert.Equal(RfbSession.Width * 128 * 3, zip["raw_video_rgb24.bin"].UncompressedSize);
                }
            }
        }

        [Fact]
        public void SingleMouseCursorIsSwitchedOnAfterTheReminder()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                w.Click("Single Mouse Cursor");
                // Switching on single cursor mode first shows a reminder; only after OK is the
                // item checked.
                w.Press(w.Dialog<InputMessageDialog>(), "OK");
                ConsoleWindow.WaitUntil(() => w.OnUi(() => w.Menu("Single Mouse Cursor").Checked));
                ConsoleWindow.WaitUntil(() => w.OnUi(() => w.frame.Text).Contains("Press Ctrl+Alt+Q to exit single mouse mode"));
            }
        }

        [Fact]
        public void UnlicensedAudioSmartCardAndPowerAreRefusedWithTheirLicenceTips()
        {
            // None of the three features is added to Licensed here, so the device reports each one
            // as unlicensed.
            using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { RfbVersion = "01.31" }))
            {
                w.Ready();
                foreach (string[] item in new[] { new[] { "Power", "Power control is not licensed on this device." },
                                                  new[] { "Connect Audio...", "Audio is not licensed on this device." },
                                                  new[] { "Smart Card Reader...", "Smart card redirection is not licensed on this device." } })
                {
                    ToolStripMenuItem mi = w.Menu(item[0]);
                    // The tip arrives only after the device has answered, so it is polled. The
                    // item must then be unreachable for a user.
                    ConsoleWindow.WaitUntil(() => w.OnUi(() => mi.ToolTipText) == item[1]);
                    Assert.False(w.Reachable(mi));
                }
            }
        }

        [Fact]
        public void CimKeyboardMouseOptionsSendCtrlNumLock()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                w.Click("Keyboard/Mouse Options...");
                w.Expect("RFB key 0x1d pressed");
                w.Expect("RFB key 0x45 pressed");
                w.Expect("RFB key 0x1d released");
            }
        }

        [Fact]
        public void SunKeysAreOfferedForTheSunLayout()
        {
            // The "sun" layout adds the Sun Keys menu, which the path form of Menu searches.
            using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { KeyboardLayout = "sun" }))
            {
                w.Ready();
                w.Click("Sun Keys>Stop");
                w.Expect("RFB key 0x75 pressed");
            }
        }

        [Fact]
        public void ScanSettingsAreSaved()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                // Chooses 12 or 13, whichever differs from the stored interval, so that saving
                // always changes it.
                int interval = new ApplicationPreferencesManager().AppPreferences.ScanDisplayInterval == 12 ? 13 : 12;
                w.Click("Options...");
                OptionsDialog dlg = w.Dialog<OptionsDialog>();
                w.OnUi(() =>
                {
                    TabControl tabs = ConsoleWindow.Descendants(dlg).OfType<TabControl>().First();
                    tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(t => t.Text == "Scan Settings");
                    // The assignment expression yields the string, which gives OnUi a result type.
                    return ConsoleWindow.Descendants(tabs.SelectedTab).OfType<TextBox>().First().Text = interval.ToString();
                });
                w.Press(dlg, "OK");
                ConsoleWindow.WaitUntil(() => new ApplicationPreferencesManager().AppPreferences.ScanDisplayInterval == interval);
            }
        }

        [Fact]
        public void LockKeyLedsFollowTheTarget()
        {
            using (ConsoleWindow w = new ConsoleWindow())
            {
                w.Ready();
                // The lock key indicator is found by its text. It starts disabled and is enabled
                // only after the device reports the LED on.
                Control caps = w.OnUi(() => ConsoleWindow.Descendants(w.frame).First(c => c.Text == "CAPS"));
                Assert.False(w.OnUi(() => caps.Enabled));
                Com.Jalsarix.RcCore.KeyboardMacro macro = new Com.Jalsarix.RcCore.KeyboardMacro("caps");
                macro.Add(Keys.CapsLock, true);
                macro.Add(Keys.CapsLock, false);
                // Sends a press and a release of Caps Lock through the core, on the GUI thread.
                w.OnUi(() => { w.frame.RcApiCore.SendKeyboardMacro(macro); return 0; });
                w.Expect("RFB capslockled on");
                ConsoleWindow.WaitUntil(() => w.OnUi(() => caps.Enabled));
            }
        }

        [Fact]
        public void DeviceHidesTheMenuAndToolbar()
        {
            using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { HideMenu = true }))
            {
                // Ready is not used: it waits for the Keyboard menu, which the hidden menu does
                // not offer.
                w.Expect("RFB sent picture of port 1");
                ConsoleWindow.WaitUntil(() => w.Menu("Send Ctrl+Alt+Del") == null);
                Assert.NotNull(w.Menu("Exit"));
                // The toolbar is the first ToolStrip that is neither the menu bar nor a status
                // strip.
                Assert.False(w.OnUi(() => ConsoleWindow.Descendants(w.frame).OfType<ToolStrip>().First(t => !(t is MenuStrip) && !(t is StatusStrip)).Visible));
            }
        }

        [Fact]
        public void HdmiAudioConnectsWithoutAVirtualMediaSlot()
        {
            using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { HdmiAudioFormat = "48000/16/2", Licensed = { "audio" } }, null, true))
            {
                w.Ready();
                w.Click("Connect Audio...");
                w.Press(w.Dialog<AudioDialog>(), "OK");
                // With HDMI audio set on the device, audio is requested on slot 255 rather than on
                // a virtual media slot.
                w.Expect("RAP connection request: slot 255");
                w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("The audio device was connected.")), "OK");
                w.Click("Disconnect Audio");
                w.Press(w.Dialog(f => ConsoleWindow.Texts(f).Contains("disconnect the audio device?")), "Yes");
                w.Expect("RAP quit");
            }
        }

        [Fact]
        public void OnScreenDisplayBlanksThePictureAndShowsNoVideo()
        {
            using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { Osd = "No video from target server" }))
            {
                w.Ready();
                ConsoleWindow.WaitUntil(() => w.OnUi(() => ConsoleWindow.Texts(w.frame)).Contains("No video"));
                object osd = w.OnUi(() =>
                {
                    // The renderer is found by the start of its type name. Its "_osd" field is
                    // declared two base types up and is read through reflection.
                    Control renderer = ConsoleWindow.Descendants(w.frame).First(c => c.GetType().Name.StartsWith("RemoteConsoleRenderer"));
                    return renderer.GetType().BaseType.BaseType.GetField("_osd", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(renderer);
                });
                // The display object's own OsdBlank method must report the picture as blanked.
                Assert.True((bool)osd.GetType().GetMethod("OsdBlank").Invoke(osd, null));
            }
        }

        [Fact]
        public void DeviceMessageIsShown()
        {
            using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { Message = "Target maintenance at noon" }))
            {
                w.Ready();
                ConsoleWindow.WaitUntil(() => w.OnUi(() => ConsoleWindow.Texts(w.frame)).Contains("Target maintenance at noon"));
            }
        }

        /// <summary>The console shows the stand-in's colours at the middle of its bars and squares, within a small tolerance.</summary>
        private static void ShowsThePicture(ConsoleWindow w)
        {
            // Samples 12 points: for each x in 20, 60, 100 and 140, the points (x, 30), (x − 16,
            // 68) and (x − 8, 68); for x = 20 that gives (20, 30), (4, 68) and (12, 68). Each
            // channel must differ by less than 40 from the colour the device sent. A fresh
            // snapshot is taken and disposed on every poll.
            Func<bool> close = () =>
            {
                using (System.Drawing.Bitmap b = w.OnUi(() => w.frame.RcApiCore.GetSnapshot()))
                    return new[] { 20, 60, 100, 140 }.SelectMany(x => new[] { new[] { x, 30 }, new[] { x - 16, 68 }, new[] { x - 8, 68 } }).All(p =>
                    {
                        System.Drawing.Color got = b.GetPixel(p[0], p[1]), want = System.Drawing.Color.FromArgb(RfbSession.Pixel("1", p[0], p[1]));
                        return Math.Abs(got.R - want.R) < 40 && Math.Abs(got.G - want.G) < 40 && Math.Abs(got.B - want.B) < 40;
                    });
            };
            ConsoleWindow.WaitUntil(close);
        }

        /// <summary>Clicks Apply and waits for the picture in the coding that the device prints.</summary>
        private static void ApplyAndExpect(ConsoleWindow w, Form dlg, string sent)
        {
            // Lines with this text may already exist from an earlier Apply, so the count before
            // pressing is the baseline, and the wait looks for a new one.
            int before = w.device.Lines().Count(l => l.Contains(sent));
            w.Press(dlg, "Apply");
            ConsoleWindow.WaitUntil(() => w.device.Lines().Count(l => l.Contains(sent)) > before);
            ShowsThePicture(w);
        }

        [Fact]
        public void IctPictureIsShownAtTheJpegLevelsChosenInTheIctDialog()
        {
            using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { RfbVersion = "01.30", Ict = "yes" }))
            {
                w.Ready();
                // The device has to log the encoding it was asked for before the picture is
                // checked.
                w.Expect("ICT encoding 129");
                ShowsThePicture(w);
                // The device reports automatic encoding, supported and in use: the dialog opens with it checked.
                Com.Jalsarix.RcCore.Impl.RcCoreImpl core = (Com.Jalsarix.RcCore.Impl.RcCoreImpl)w.frame.RcApiCore;
                core.HandleEncodingAutoSupportedChanged(true);
                core.HandleEncodingAutoChanged(true);
                ConsoleWindow.WaitUntil(() => core.IsEncodingAutoSupported() && core.IsEncodingAuto());
                w.Click("Properties...");
                ConnectionPropertiesDialogICT dlg = w.Dialog<ConnectionPropertiesDialogICT>();
                Assert.True(w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<CheckBox>().Single(c => c.Text == "Automatic").Checked));
                // Clears every box labelled Automatic. ToList makes the lazy Select run on the GUI
                // thread.
                w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<CheckBox>().Where(c => c.Text == "Automatic").Select(c => c.Checked = false).ToList());
                TrackBar speed = w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<TrackBar>().First());
                // Moves the slider to the position and returns the "Video mode:" label text for
                // it. Calling it therefore leaves the slider at that position.
                Func<int, string> level = position => w.OnUi(() =>
                {
                    speed.Value = position;
                    return ConsoleWindow.Descendants(dlg).OfType<Label>().First(l => l.Text.StartsWith("Video mode:")).Text;
                });
                int now = w.OnUi(() => speed.Value);
                // Two JPEG levels other than the one in use.
                foreach (int position in Enumerable.Range(0, w.OnUi(() => speed.Maximum) + 1).Where(p => p != now && level(p).Contains("JPEG")).Take(2).ToList())
                {
                    // level(position) moves the slider back to that position before Apply. The
                    // percent is taken from its label: a label containing "JPEG 80%" would give
                    // "encoding 129 quality 80 (4:2:0)".
                    ApplyAndExpect(w, dlg, "encoding 129 quality " + System.Text.RegularExpressions.Regex.Match(level(position), "JPEG ([0-9.]+)%").Groups[1].Value + " (4:2:0)");
                }
            }
        }

        [Fact]
        public void Ict4kPictureIsShownAtTheLevelsAndChromaLayoutsChosenInTheIct4kDialog()
        {
            // Device version "01.32" with the "4k" setting makes the console use the dialog for
            // this mode, and it starts with the encoding logged below.
            using (ConsoleWindow w = new ConsoleWindow(new DeviceSettings { RfbVersion = "01.32", Ict = "4k" }, portId: "Server One"))
            {
                w.Ready();
                w.Expect("ICT encoding 131");
                w.Click("Properties...");
                ConnectionPropertiesDialogICT4K dlg = w.Dialog<ConnectionPropertiesDialogICT4K>();
                w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<CheckBox>().First(c => c.Text == "Automatic").Checked = false);
                // For each choice, the first two strings are the texts of the boxes to click and
                // the third is the line the device must log afterwards.
                foreach (string[] choice in new[] { new[] { "JPEG 75", "4:2:2", "encoding 132 quality 75 (4:2:2)" }, new[] { "JPEG 65", "4:4:4 if available", "encoding 133 quality 65 (4:4:4)" } })
                {
                    foreach (string button in choice.Take(2))
                    {
                        // Only visible boxes are considered, because the dialog may also hold
                        // hidden boxes with the same text.
                        CheckBox b = w.OnUi(() => ConsoleWindow.Descendants(dlg).OfType<CheckBox>().First(c => c.Visible && c.Text == button));
                        // CheckBox has no PerformClick, so the protected OnClick of Control is
                        // invoked through reflection, and the box handles it as it would a user's
                        // click.
                        w.OnUi(() => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty }));
                    }
                    ApplyAndExpect(w, dlg, choice[2]);
                }
            }
        }
    }
}
