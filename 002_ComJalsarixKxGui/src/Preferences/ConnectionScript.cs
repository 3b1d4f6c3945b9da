/*
 * Represents a named key-macro script and turns its stored key events into macro text. The name
 * and key sequence are validated whenever they are assigned. Identity, hashing and ordering all
 * use Name only, so two scripts with the same name but different keys are equal and sort together.
 */
using System;

namespace Com.Jalsarix.KxGui.Preferences
{
    public class ConnectionScript : IComparable<ConnectionScript>
    {
        /// <summary>
        /// These are the length limits enforced by the Name and VirtKeySequence setters.
        /// </summary>
        public const int NameMaxLength = 80;
        public const int ValueMaxLength = 8192;
        private string _name;
        private string _virtseq;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Checks run in the order null, then length, then '/'. An empty name therefore
                // fails with ArgumentOutOfRangeException, and a rejected value leaves the previous
                // name in place.
                if (value == null)
                {
                    throw new ArgumentNullException("Name", "Name Cannot be null");
                }
                else if (value.Length > NameMaxLength || value.Length == 0)
                {
                    throw new ArgumentOutOfRangeException("Name", "Name cannot be empty or more than " + NameMaxLength + " characters");
                }
                else if (value.Contains("/"))
                {
                    throw new ArgumentException("Name cannot contain / char");
                }
                _name = value;
            }
        }

        public string Type
        {
            get;
            set;
        }

        public string KeyboardType
        {
            get;
            set;
        }

        public string EditSequence
        {
            get;
            set;
        }

        public string VirtKeySequence
        {
            get
            {
                return _virtseq;
            }
            set
            {
                // The null and length checks run in the same order as for Name, but there is no
                // character rule here. A failed set keeps the old sequence.
                if (value == null)
                {
                    throw new ArgumentNullException("VirtKeySequence", "VirtKeySequence Cannot be null");
                }
                else if (value.Length > ValueMaxLength || value.Length == 0)
                {
                    throw new ArgumentOutOfRangeException("VirtKeySequence", "VirtKeySequence cannot be empty or more than " + ValueMaxLength + " characters");
                }
                _virtseq = value;
            }
        }

        /// <summary>
        /// Splits the sequence on ';' and rewrites each event as its first character, then " " if
        /// that character is 's' or " p" otherwise, then the rest of the event; the results are
        /// joined by "&amp;&amp;". Example: "sA;rB" gives "s A" and "r pB", so the result is "s
        /// A&amp;&amp;r pB". An empty event, such as one from a trailing ';', throws
        /// IndexOutOfRangeException at [0], and an unset sequence throws NullReferenceException.
        /// </summary>
        public string GetMacroSequence()
        {
            string[] keyEvents = VirtKeySequence.Split(';');
            string sequence = "";
            for (int i = 0; i < keyEvents.Length; i++)
            {
                char fst = keyEvents[i][0];
                sequence += fst + (fst == 's' ? " " : " p") + keyEvents[i].Substring(1);
                if (i < keyEvents.Length - 1)
                {
                    sequence += "&&";
                }
            }
            return sequence;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            return obj != null && obj.GetType() == this.GetType() && object.Equals(Name, ((ConnectionScript)obj).Name);
        }

        public override string ToString()
        {
            return "ConnectionScript : " + Name + " : " + VirtKeySequence;
        }

        #region IComparable<ConnectionScript>
        /// <summary>
        /// Sorts by Name using string.CompareTo, which follows the current culture. A null other
        /// throws NullReferenceException.
        /// </summary>
        public int CompareTo(ConnectionScript other)
        {
            return Name.CompareTo(other.Name);
        }
        #endregion
    }
}
