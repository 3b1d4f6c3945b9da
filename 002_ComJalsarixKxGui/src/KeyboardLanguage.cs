/*
 * Pairs a keyboard layout id with its localized display name and orders instances by that name, so
 * lists of layouts can be sorted alphabetically.
 */
using System;

namespace Com.Jalsarix.KxGui
{
    internal class KeyboardLanguage: IComparable<KeyboardLanguage>
    {
        internal enum KeyboardLanguageId
        {
            /// <summary>
            /// Ids 0 through 15 are consecutive, and KeyboardLanguages relies on that by casting
            /// each loop index from 0 to 15 to this enum.
            /// </summary>
            US = 0,
            JAPANESE = 1,
            UK = 2,
            GERMAN = 3,
            FRENCH = 4,
            KOREAN = 5,
            BELGIAN_FRENCH = 6,
            NORWEGIAN = 7,
            DANISH = 8,
            SWEDISH = 9,
            SWISS_GERMAN = 10,
            HUNGARIAN = 11,
            SPANISH = 12,
            ITALIAN = 13,
            SLOVENIAN = 14,
            PORTUGUESE = 15,
            TRANSLATE_FRENCH_ENGLISH = 1278, // translate french characters to english characters (for pce keyboard)
            TRANSLATE_FRENCH_ENGLISH_INTL = 1279, // translate french characters to us characters (for pce keyboard)
        }

        private KeyboardLanguageId _languageId;
        private String _name;

        internal KeyboardLanguage(KeyboardLanguageId languageId, String name)
        {
            _languageId = languageId;
            _name = name;
        }

        public int CompareTo(KeyboardLanguage other)
        {
            // Uses string.CompareTo, which is culture-sensitive, so the sort order follows the
            // current culture's rules.
            return _name.CompareTo(other._name);
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
