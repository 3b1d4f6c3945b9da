using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Com.Jalsarix.Core;
using Com.Jalsarix.RcCore.Impl.Keyboard;

namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// The speaker or microphone of the port as the device reports it.
    /// </summary>
    public class AudioStatus
    {
        public bool Connected { get; private set; }
        public string Format { get; private set; }

        public AudioStatus(bool connected, string format)
        {
            Connected = connected;
            Format = format;
        }
    }

    /// <summary>
    /// One step of a key sequence: a key pressed or released, by device key code or by Windows key,
    /// or a delay in milliseconds (then Code holds the delay).
    /// </summary>
    public class KeyEvent
    {
        public int Code { get; protected set; }
        public Keys? Key { get; protected set; }
        public bool IsDelay { get; protected set; }
        public bool Press { get; protected set; }

        public KeyEvent(KeyEvent other)
        {
            Code = other.Code;
            Key = other.Key;
            IsDelay = other.IsDelay;
            Press = other.Press;
        }

        public KeyEvent(int code, bool press) : this(false, code, press) { }

        public KeyEvent(Keys key, bool press)
        {
            Code = -1;
            Key = key;
            Press = press;
        }

        public KeyEvent(bool isDelay, int delayMs) : this(isDelay, delayMs, false) { }

        public KeyEvent(bool isDelay, int code, bool press)
        {
            IsDelay = isDelay;
            Code = code;
            Press = press;
        }

        /// <summary>The device's key code of this step, or KeyUndefined.</summary>
        internal int DeviceCode
        {
            get { return Key.HasValue ? KeyboardTranslator.TranslateKey(Key.Value) : Code; }
        }

        public override string ToString()
        {
            if (IsDelay) return "delay " + Code + " ms";
            return (Press ? "press " : "release ") + (Key.HasValue ? Key.Value.ToString() : Code.ToString());
        }
    }

    /// <summary>
    /// The key events of a macro, in order.
    /// </summary>
    public class KeySequence : List<KeyEvent>
    {
        public KeySequence() { }

        /// <summary>The keys that type the character.</summary>
        public KeySequence(char c)
        {
            Add(KeyboardTranslator.TranslateChar(c));
        }

        /// <summary>The keys that type the text.</summary>
        public KeySequence(string text)
        {
            Add(KeyboardTranslator.TranslateString(text));
        }

        public void Add(IEnumerable<KeyEvent> keys)
        {
            if (keys != null) AddRange(keys);
        }

        public void Add(int code, bool press)
        {
            Add(new KeyEvent(code, press));
        }

        public void Add(Keys key, bool press)
        {
            Add(new KeyEvent(key, press));
        }

        public void AddDelay(int ms)
        {
            Add(new KeyEvent(true, ms));
        }
    }

    /// <summary>
    /// Local key combinations that the console catches and reports by their id.
    /// </summary>
    public class HotkeyList : List<HotkeyList.Hotkey>
    {
        public class Hotkey
        {
            public int Id { get; private set; }
            public Keys Keys { get; private set; }
            /// <summary>Any key with these modifiers matches (the key part is Keys.KeyCode).</summary>
            public bool AnyKey { get; private set; }
            /// <summary>The keys are kept from the device.</summary>
            public bool Consume { get; private set; }

            internal Hotkey(int id, Keys keys, bool anyKey, bool consume)
            {
                Id = id;
                Keys = keys;
                AnyKey = anyKey;
                Consume = consume;
            }

            public bool Matches(Keys keyData)
            {
                if ((keyData & Keys.Modifiers) != (Keys & Keys.Modifiers)) return false;
                Keys code = keyData & Keys.KeyCode;
                return AnyKey ? code != Keys.ControlKey && code != Keys.Menu && code != Keys.ShiftKey
                              : code == (Keys & Keys.KeyCode);
            }
        }

        public void Add(int id, KeyEventArgs keys)
        {
            Add(id, keys, false, true);
        }

        public void Add(int id, KeyEventArgs keys, bool anyKey, bool consume)
        {
            Add(new Hotkey(id, keys.KeyData, anyKey, consume));
        }
    }

    /// <summary>
    /// Where a session's monitor sits in the target's desktop.
    /// </summary>
    public class Association
    {
        public int MonitorPositionX { get; set; }
        public int MonitorPositionY { get; set; }

        public Association(int x, int y)
        {
            MonitorPositionX = x;
            MonitorPositionY = y;
        }
    }

    /// <summary>
    /// Another session of the same target and the position of its monitor.
    /// </summary>
    public class AssociatedRcCore
    {
        public RcCore RcCore { get; private set; }
        public Association Association { get; private set; }

        public AssociatedRcCore(RcCore rcCore, Association association)
        {
            RcCore = rcCore;
            Association = association;
        }
    }

    public class RcException : ProtocolException
    {
        public RcException(string message) : base(message) { }
        public RcException(int errorCode, string message) : base(errorCode, message) { }
    }
}

namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// Values of SetContrastEnhance.
    /// </summary>
    public static class ContrastEnhancement
    {
        public const int OFF = 0;
    }
}
