/*
 * Static front end that forwards scancode, Keys and single-character translation to separate
 * translators, and turns a whole string into one flat list of key events by translating it one
 * character at a time.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Com.Jalsarix.RcCore.Impl.Keyboard
{
    static class KeyboardTranslator
    {
        public const int KeyUndefined = -1;

        public static int TranslateScancode( int scancode, bool extended )
        {
            return ScancodeTranslator.TranslateScancode(scancode, extended);
        }

        public static int TranslateKey( Keys key )
        {
            return KeyTranslator.TranslateKey(key);
        }

        public static List<KeyEvent> TranslateChar( char character )
        {
            return CharTranslator.TranslateChar(character);
        }
        /// <summary>
        /// Given "a\r\nb", the CRLF pair first becomes one '\n', so the line break is translated
        /// once rather than as two characters.
        /// </summary>
        public static List<KeyEvent> TranslateString(string text)
        {
            List<KeyEvent> keys = new List<KeyEvent>();

            // replace windows newline with unix style
            char[] chars = text.Replace("\r\n", "\n").ToCharArray();
            foreach (char character in chars)
            {
                List<KeyEvent> charKeys = TranslateChar(character);
                // A null result means the character has no translation; it is skipped, so the rest
                // of the string is still translated.
                if (charKeys != null)
                {
                    keys.AddRange(charKeys);
                }
            }
            return keys;
        }
    }
}
