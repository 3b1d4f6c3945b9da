using System.Collections.Generic;
using System.Windows.Forms;

namespace Com.Jalsarix.RcCore.Impl.Keyboard
{
    /// <summary>
    /// Windows key codes to the device's key codes. The device's codes are the PC keyboard's
    /// scan codes (set 1 make codes), with 0x100 added for the keys that send an E0 prefix.
    /// </summary>
    static class KeyTranslator
    {
        internal const int Extended = 0x100;

        private static readonly Dictionary<Keys, int> Codes = new Dictionary<Keys, int>();

        static KeyTranslator()
        {
            Keys[] row1 = { Keys.Escape, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9, Keys.D0,
                            Keys.OemMinus, Keys.Oemplus, Keys.Back, Keys.Tab, Keys.Q, Keys.W, Keys.E, Keys.R, Keys.T, Keys.Y, Keys.U,
                            Keys.I, Keys.O, Keys.P, Keys.OemOpenBrackets, Keys.OemCloseBrackets, Keys.Return, Keys.LControlKey, Keys.A,
                            Keys.S, Keys.D, Keys.F, Keys.G, Keys.H, Keys.J, Keys.K, Keys.L, Keys.OemSemicolon, Keys.OemQuotes,
                            Keys.Oemtilde, Keys.LShiftKey, Keys.OemPipe, Keys.Z, Keys.X, Keys.C, Keys.V, Keys.B, Keys.N, Keys.M,
                            Keys.Oemcomma, Keys.OemPeriod, Keys.OemQuestion, Keys.RShiftKey, Keys.Multiply, Keys.LMenu, Keys.Space,
                            Keys.Capital, Keys.F1, Keys.F2, Keys.F3, Keys.F4, Keys.F5, Keys.F6, Keys.F7, Keys.F8, Keys.F9, Keys.F10,
                            Keys.NumLock, Keys.Scroll, Keys.NumPad7, Keys.NumPad8, Keys.NumPad9, Keys.Subtract, Keys.NumPad4,
                            Keys.NumPad5, Keys.NumPad6, Keys.Add, Keys.NumPad1, Keys.NumPad2, Keys.NumPad3, Keys.NumPad0, Keys.Decimal };
            for (int i = 0; i < row1.Length; i++)
            {
                Codes[row1[i]] = 0x01 + i;
            }
            Codes[Keys.OemBackslash] = 0x56;
            Codes[Keys.F11] = 0x57;
            Codes[Keys.F12] = 0x58;
            Codes[Keys.ControlKey] = Codes[Keys.LControlKey];
            Codes[Keys.ShiftKey] = Codes[Keys.LShiftKey];
            Codes[Keys.Menu] = Codes[Keys.LMenu];
            Codes[Keys.RControlKey] = Extended | 0x1D;
            Codes[Keys.RMenu] = Extended | 0x38;
            Codes[Keys.Divide] = Extended | 0x35;
            Codes[Keys.PrintScreen] = Extended | 0x37;
            Codes[Keys.Home] = Extended | 0x47;
            Codes[Keys.Up] = Extended | 0x48;
            Codes[Keys.PageUp] = Extended | 0x49;
            Codes[Keys.Left] = Extended | 0x4B;
            Codes[Keys.Right] = Extended | 0x4D;
            Codes[Keys.End] = Extended | 0x4F;
            Codes[Keys.Down] = Extended | 0x50;
            Codes[Keys.PageDown] = Extended | 0x51;
            Codes[Keys.Insert] = Extended | 0x52;
            Codes[Keys.Delete] = Extended | 0x53;
            Codes[Keys.LWin] = Extended | 0x5B;
            Codes[Keys.RWin] = Extended | 0x5C;
            Codes[Keys.Apps] = Extended | 0x5D;
            Codes[Keys.Pause] = Extended | 0x45;
        }

        /// <summary>The device's code of the key (modifier flags are ignored), or KeyUndefined.</summary>
        public static int TranslateKey(Keys key)
        {
            int code;
            return Codes.TryGetValue(key & Keys.KeyCode, out code) ? code : KeyboardTranslator.KeyUndefined;
        }
    }

    /// <summary>
    /// PC scan codes to the device's key codes, which are the scan codes themselves.
    /// </summary>
    static class ScancodeTranslator
    {
        public static int TranslateScancode(int scancode, bool extended)
        {
            if (scancode <= 0 || scancode > 0x7F)
            {
                return KeyboardTranslator.KeyUndefined;
            }
            return extended ? KeyTranslator.Extended | scancode : scancode;
        }
    }

    /// <summary>
    /// Characters to the keys that type them on a US keyboard: the key pressed and released, with
    /// the left shift held around it where the character needs it.
    /// </summary>
    static class CharTranslator
    {
        private const string Plain = "1234567890-=qwertyuiop[]asdfghjkl;'`\\zxcvbnm,./ \t\n";
        private const string Shifted = "!@#$%^&*()_+QWERTYUIOP{}ASDFGHJKL:\"~|ZXCVBNM<>?";
        private static readonly Keys[] KeysOf = {
            Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9, Keys.D0, Keys.OemMinus, Keys.Oemplus,
            Keys.Q, Keys.W, Keys.E, Keys.R, Keys.T, Keys.Y, Keys.U, Keys.I, Keys.O, Keys.P, Keys.OemOpenBrackets, Keys.OemCloseBrackets,
            Keys.A, Keys.S, Keys.D, Keys.F, Keys.G, Keys.H, Keys.J, Keys.K, Keys.L, Keys.OemSemicolon, Keys.OemQuotes, Keys.Oemtilde,
            Keys.OemPipe, Keys.Z, Keys.X, Keys.C, Keys.V, Keys.B, Keys.N, Keys.M, Keys.Oemcomma, Keys.OemPeriod, Keys.OemQuestion,
            Keys.Space, Keys.Tab, Keys.Return };

        /// <summary>The key events that type the character, or null when no key types it.</summary>
        public static List<KeyEvent> TranslateChar(char character)
        {
            int i = Plain.IndexOf(character);
            bool shift = false;
            if (i < 0)
            {
                i = Shifted.IndexOf(character);
                shift = true;
            }
            if (i < 0)
            {
                return null;
            }
            int code = KeyTranslator.TranslateKey(KeysOf[i]);
            int shiftCode = KeyTranslator.TranslateKey(Keys.LShiftKey);
            List<KeyEvent> keys = new List<KeyEvent>();
            if (shift) keys.Add(new KeyEvent(shiftCode, true));
            keys.Add(new KeyEvent(code, true));
            keys.Add(new KeyEvent(code, false));
            if (shift) keys.Add(new KeyEvent(shiftCode, false));
            return keys;
        }
    }
}
