/*
 * Builds a CultureInfo from a locale string by splitting on '-' or '_' and rejoining up to three
 * parts (language, country, variant) with '-', so "de_DE" becomes "de-DE".
 */
using System.Globalization;

namespace Com.Jalsarix.RcCore.Impl {
    class StringLocale {
        static CultureInfo localeFromString(string s)
        {
            char[] chars = { '-', '_' };
            string[] items = s.Split(chars);
            string language = null, country = null, variant = null;
            // Parts beyond the third are ignored; "en_US_x_y" keeps only en, US and x.
            for (int i = 0; i < items.Length; ++i)
            {
                switch (i)
                {
                    case 0:
                        language = items[i];
                        break;
                    case 1:
                        country = items[i];
                        break;
                    case 2:
                        variant = items[i];
                        break;
                };
            }

            if (language == null)
            {
                return CultureInfo.InvariantCulture;
            }

            s = language;
            if (country != null) {
                s += "-" + country;
                if (variant != null) {
                    s += "-" + variant;
                }
            }
            // The CultureInfo constructor throws CultureNotFoundException if the rebuilt name is
            // not a known culture.
            return new CultureInfo(s);

        }

        public static CultureInfo LoadLocale(string locale)
        {
            return localeFromString(locale);
        }

        public static CultureInfo LoadLocale(CultureInfo locale)
        {
            // Round-trips through the culture's name so both overloads share the same parsing.
            return localeFromString(locale.ToString());
        }
    }
}
