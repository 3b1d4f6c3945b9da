/*
 * Wraps a core keyboard macro with a hotkey slot and a text form of its key sequence, so the
 * preferences layer can validate, store and compare macros by name. The Name and MacroSequence
 * setters check their input and then write through to the held core instance. MacroSequence
 * converts between text and key events with GetSequence and SequenceString. Equality, hashing and
 * sorting all go through Name alone.
 */
using System;
using Com.Jalsarix.RcCore;
using System.Windows.Forms;

namespace Com.Jalsarix.KxGui.Preferences
{
    /// <summary>
    /// Encapsulates a KeyboardMacro 
    /// </summary>
    public class KeyboardMacro : IComparable<KeyboardMacro>
    {
        /// <summary>
        /// The setter accepts -1 through 9, and constructors without a hotkey argument pass -1. The
        /// parameterless constructor leaves this at the int default of 0.
        /// </summary>
        private int _hotKey;
        private global::Com.Jalsarix.RcCore.KeyboardMacro _macro;

        public const int NameMaxLength = 80;
        public const int ValueMaxLength = 8192;

        public string Name 
        { 
            get { return _macro.Name; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("Name", "Name Cannot be null"); 
                if (value.Length > KeyboardMacro.NameMaxLength || value.Length == 0)
                    throw new ArgumentOutOfRangeException("Name", "Name cannot be empty or more than " + KeyboardMacro.NameMaxLength + " characters");
                if (value.Contains("/"))
                    throw new ArgumentException("Name cannot contain / char");
                _macro.Name = value;
            }
        }

        public int HotKey 
        {
            get
            {
                return _hotKey;
            }
            set
            {
                if (value < -1 || value > 9)
                    throw new ArgumentOutOfRangeException("HotKey", "HotKey can be only from 0 to 9");
                _hotKey = value;
            }
        }

        public string MacroSequence
        {
            get
            {
                return KeyboardMacro.SequenceString(_macro.Keycodes);
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("MacroSequence", "MacroSequence Cannot be null");
                if (value.Length > KeyboardMacro.ValueMaxLength || value.Length == 0)
                    throw new ArgumentOutOfRangeException("MacroSequence", "MacroSequence cannot be empty or more than " + KeyboardMacro.ValueMaxLength + " characters");
                // Replaces the existing keycodes with the parsed keys.
                KeySequence sequence = KeyboardMacro.GetSequence(value);
                // Parsing happens before Clear, so a number that Convert.ToInt32 rejects throws
                // while the old key codes are still intact.
                _macro.Clear();
                _macro.Add(sequence);
            }
        }

        /// <summary>
        /// Retrives the RcCore.KeyboardMacro instance for the instance
        /// Modifying the instance retrived from this method persisting chages may not persist changes in the 
        /// KeyboardMacro since the instances maybe different, so future manipulations need to be either from RcCore.KeyboardMacro instance
        /// </summary>
        /// <returns></returns>
        public global::Com.Jalsarix.RcCore.KeyboardMacro GetMacro()
        {
            // Returns the held core instance itself, so changing it also changes what Name and
            // MacroSequence report for this wrapper.
            return _macro;
        }

        /// <summary>
        /// Empty Contructor for Xml Serializer
        /// </summary>
        public KeyboardMacro()
        {
            // The core name starts as an empty string, which the Name setter itself would reject,
            // and HotKey stays 0 until set.
            _macro = new global::Com.Jalsarix.RcCore.KeyboardMacro("");
        }

        public KeyboardMacro(global::Com.Jalsarix.RcCore.KeyboardMacro macro) : 
            this(-1, macro)
        {
        }

        public KeyboardMacro(int hotKey, global::Com.Jalsarix.RcCore.KeyboardMacro macro)
        {
            _macro = new global::Com.Jalsarix.RcCore.KeyboardMacro(macro);
            this.HotKey = hotKey;
        }

        public KeyboardMacro(string name, int hotKey, int code)
        {
            // The name goes straight to the core constructor, so the Name setter's length and
            // slash checks do not run here; the same holds for the string-sequence constructor.
            _macro = new global::Com.Jalsarix.RcCore.KeyboardMacro(name);
            this.HotKey = hotKey;
            _macro.Add(code);
        }

        public KeyboardMacro(string name, int code) :
            this(name, -1, code)
        {
        }

        public KeyboardMacro(string name, string macroSequence) :
            this(name, -1, macroSequence)
        {
        }

        public KeyboardMacro(string name, int hotKey, string macroSequence)
        {
            _macro = new global::Com.Jalsarix.RcCore.KeyboardMacro(name);
            this.HotKey = hotKey;
            this.MacroSequence = macroSequence;
        }

        public KeyboardMacro(KeyboardMacro macro) : 
            this(macro._hotKey, macro._macro)
        {
        }

        public KeyboardMacro(ConnectionScript cs) :
            this(cs.Name, cs.GetMacroSequence())
        {
        }

        public override int GetHashCode()
        {
            // Hash and equality use only Name, so two macros with the same name but different keys
            // or hotkeys count as equal, matching the name-keyed tables that hold them.
            return this.Name.GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            return (obj != null) && obj.GetType() == this.GetType() && Object.Equals(this.Name, ((KeyboardMacro)obj).Name);
        }

        public override string ToString()
        {
            return "KeyboardMacro : " + this.Name + " : " + this.HotKey + " : " + this.MacroSequence;
        }

        private static KeySequence GetSequence(string macroSequence)
        {
            // Steps are split on "&&", and each is a one-letter action, one space, and a value.
            // For example, "p v65&&s 100&&r v65" gives a press of key 65, a delay of 100, then a
            // release of key 65.
            KeySequence k = new KeySequence();

            foreach (string s in macroSequence.Trim().Split(new string[] { "&&" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] keys = s.Trim().Split(' ');
                // A step that does not split into exactly two tokens on a single space, such as "p
                // v65" with two spaces, or whose action is longer than one character, is skipped
                // without error.
                if (keys.Length != 2 || keys[0].Length != 1)
                    continue;
                char action = keys[0][0];
                string value = keys[1];
                switch (action)
                {
                    case 's':
                        k.AddDelay(System.Convert.ToInt32(value));
                        break;
                    case 'p':
                    case 'r':
                        // 'p' means press and 'r' means release. The value's prefix picks a raw
                        // integer code ("p") or a Windows Forms Keys value ("v"); any other
                        // prefix, or any other action letter, adds nothing.
                        bool press = (action == 'p');
                        if (value[0] == 'p') //px
                            k.Add(System.Convert.ToInt32(value.Substring(1)), press);
                        else if (value[0] == 'v') //vx
                            k.Add((Keys)System.Convert.ToInt32(value.Substring(1)), press);
                        break;
                }
            }
            return k;
        }

        public static string SequenceString(KeySequence sequence)
        {
            // Works as the inverse of GetSequence, joining steps with "&&". Delays are written as
            // "s n", Keys-based events as "p vN" or "r vN", and other events as "p pN" or "r pN";
            // an empty sequence gives "".
            bool first = true;
            string kbds = "";
            foreach (KeyEvent ki in sequence)
            {
                if (!first)
                    kbds += "&&";
                first = false; 
                if (ki.IsDelay)
                    kbds += "s " + ki.Code;
                else if (ki.Key != null)
                    kbds += (ki.Press?"p":"r") + " v" + ((int)(ki.Key)).ToString();
                else
                    kbds += (ki.Press?"p":"r") + " p" + ki.Code;
            }
            return kbds;
        }

        public int CompareTo(KeyboardMacro other)
        {
            return this.Name.CompareTo(other.Name);
        }
    }
}
