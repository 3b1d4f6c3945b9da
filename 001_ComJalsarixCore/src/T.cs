/*
 * Provides translation hooks that return their input unchanged, plus static language and charset
 * settings. The language can be frozen by setting Locked.
 */
using System;

namespace Com.Jalsarix.Core
{   
    public static class T
    {
        private static string language = "";
        private static string charset = "UTF-8";
        private static bool locked = false;

        public static string Translate(string s)
        {
            return s;
        }

        public static string _(string s)
        {
            return Translate(s);
        }
        
        public static string N_(string s)
        {
            return s;
        }

        public static String Language {
            get { return language; }
            set {
                // While locked, or when the value equals the current one, the assignment is
                // ignored. Charset has no such check.
                if (!locked && !language.Equals(value)) {
                    language = String.Copy(value);
                }
            }
        }
        
        public static Boolean Locked {
            get { return locked; }
            set { locked = value; }
        }
        
        public static String Charset {
            get { return charset; }
            set { charset = value; }
        }
    }
}
