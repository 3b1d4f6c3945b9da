/*
 * Builds a read-only list of all keyboard languages, sorted by localized name, on the first call
 * and returns that same list to every later caller.
 */
using System.Collections.Generic;
using Com.Jalsarix.KxGui;

namespace Com.Jalsarix.KxGui
{
    internal class KeyboardLanguages
    {
        private static IList<KeyboardLanguage> _keyboardLanguages;
        /**
         * Return a list containing all keyboard languages in alphabetical order
         */
        public static IList<KeyboardLanguage> GetKeyboardLanguages()
        {
            if (_keyboardLanguages == null)
            {
                var list = new List<KeyboardLanguage>
                {
                    new KeyboardLanguage(KeyboardLanguage.KeyboardLanguageId.TRANSLATE_FRENCH_ENGLISH, KxGuiResources.ResourceManager.GetString("KeyboardLang_" + KeyboardLanguage.KeyboardLanguageId.TRANSLATE_FRENCH_ENGLISH, KxGuiResources.Culture)),
                    new KeyboardLanguage(KeyboardLanguage.KeyboardLanguageId.TRANSLATE_FRENCH_ENGLISH_INTL, KxGuiResources.ResourceManager.GetString("KeyboardLang_" + KeyboardLanguage.KeyboardLanguageId.TRANSLATE_FRENCH_ENGLISH_INTL, KxGuiResources.Culture))
                };
                // Covers the 16 consecutive ids from 0 to 15; with the two translate ids listed
                // above, the list holds 18 entries.
                for (int i = 0; i < 16; i++)
                {
                    var id = (KeyboardLanguage.KeyboardLanguageId)i;
                    // The resource key is the prefix plus the enum member name, for example
                    // KeyboardLang_GERMAN.
                    list.Add(new KeyboardLanguage(id, KxGuiResources.ResourceManager.GetString("KeyboardLang_" + id, KxGuiResources.Culture)));
                }
                list.Sort();
                // Names are resolved once, using the culture current at the first call, so later
                // culture changes do not affect the cached list.
                _keyboardLanguages = list.AsReadOnly();
            }

            return _keyboardLanguages;
        }
    }
}
