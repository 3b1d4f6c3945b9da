using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Com.Jalsarix.RcCore.Impl.Render;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Keyboard
{
    /// <summary>
    /// The console's keyboard: the renderer's key presses go to the device as its key codes while
    /// the input is active, hotkeys are caught and reported, and macros are played.
    /// </summary>
    class KeyboardHandler
    {
        private readonly RemoteConsoleRendererGraphical renderer;
        private readonly RcCoreImpl rcCoreImpl;
        private readonly ILog logger;
        private volatile bool active = true;
        private HotkeyList hotkeys = new HotkeyList();
        private Keys singleMouseModeHotkey = Keys.None;
        /// <summary>Keys pressed at the device, by their device codes.</summary>
        private readonly List<int> pressed = new List<int>();
        /// <summary>Keys whose press was kept from the device, so their release is kept too.</summary>
        private readonly List<Keys> swallowed = new List<Keys>();
        private readonly object macroMtx = new object();

        public KeyboardHandler(RemoteConsoleRendererGraphical renderer, RcCoreImpl rcCoreImpl, ILog logger)
        {
            this.renderer = renderer;
            this.rcCoreImpl = rcCoreImpl;
            this.logger = logger;
            renderer.PreviewKeyDown += (s, e) => e.IsInputKey = true;
            renderer.KeyDown += (s, e) => { HandleKey(e, false); e.Handled = true; };
            renderer.KeyUp += (s, e) => { HandleKey(e, true); e.Handled = true; };
            renderer.LostFocus += (s, e) => ReleaseAll();
        }

        public void Activate()
        {
            active = true;
        }

        /// <summary>Stops the input; keys still down at the device are released.</summary>
        public void Deactivate()
        {
            active = false;
            ReleaseAll();
        }

        public void SetHotkeys(HotkeyList hotkeys)
        {
            this.hotkeys = hotkeys ?? new HotkeyList();
        }

        /// <summary>The key combination that leaves the single mouse mode.</summary>
        public void SetSingleMouseModeHotkey(string name, KeyEventArgs key)
        {
            singleMouseModeHotkey = key == null ? Keys.None : key.KeyData;
            logger.InfoFormat("Single mouse mode hotkey: {0}", name);
        }

        private void HandleKey(KeyEventArgs e, bool released)
        {
            if (!released)
            {
                if (singleMouseModeHotkey != Keys.None && e.KeyData == singleMouseModeHotkey)
                {
                    Mouse.MouseHandler mh = renderer.GetMouseHandler();
                    if (mh != null) mh.HandleMouseSyncHotkey();
                    swallowed.Add(e.KeyCode);
                    return;
                }
                foreach (HotkeyList.Hotkey h in hotkeys)
                {
                    if (h.Matches(e.KeyData))
                    {
                        rcCoreImpl.HandleHotkeyDetected(h.Id);
                        if (h.Consume)
                        {
                            swallowed.Add(e.KeyCode);
                            return;
                        }
                        break;
                    }
                }
            }
            else if (swallowed.Remove(e.KeyCode))
            {
                return;
            }
            if (active)
            {
                Send(KeyboardTranslator.TranslateKey(e.KeyCode), released);
            }
        }

        private void Send(int code, bool released)
        {
            if (code == KeyboardTranslator.KeyUndefined)
            {
                return;
            }
            lock (pressed)
            {
                if (released) pressed.Remove(code);
                else if (!pressed.Contains(code)) pressed.Add(code);
            }
            KeyboardEventReceiver receiver = renderer.GetKeyboardEventReceiver();
            if (receiver != null)
            {
                receiver.KeyboardEventReceived((uint)code, released);
            }
            rcCoreImpl.HandleKeyCodeEvent(code, released);
        }

        private void ReleaseAll()
        {
            int[] down;
            lock (pressed)
            {
                down = pressed.ToArray();
            }
            foreach (int code in down)
            {
                Send(code, true);
            }
        }

        /// <summary>
        /// Plays the macro's key events in order, on a thread of its own as it may wait. With
        /// prependModifiers the keys still held down (the hotkey's modifiers) are released at the
        /// device first.
        /// </summary>
        public void SendKeyboardMacro(KeyboardMacro macro, bool prependModifiers)
        {
            Thread t = new Thread(() =>
            {
                lock (macroMtx)
                {
                    if (prependModifiers)
                    {
                        ReleaseAll();
                    }
                    foreach (KeyEvent k in macro.Keycodes)
                    {
                        if (k.IsDelay)
                        {
                            Thread.Sleep(k.Code);
                        }
                        else
                        {
                            Send(k.DeviceCode, !k.Press);
                        }
                    }
                    rcCoreImpl.HandleKeyboardMacroSent(macro);
                }
            });
            t.IsBackground = true;
            t.Name = "Keyboard macro";
            t.Start();
        }
    }
}
