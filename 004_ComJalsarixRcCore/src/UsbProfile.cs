namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// Describes a single USB profile.
    /// </summary>
    public class UsbProfile
    {
        /// <summary>Id of the profile.</summary>
        public int Id { private set; get; }

        /// <summary>Name of the profile.</summary>
        public string Name { private set; get; }

        /// <summary>Description of the profile.</summary>
        public string Description { private set; get; }

        /// <summary>Profile is selected.</summary>
        public bool Selected { private set; get; }

        /// <summary>
        /// Only this assembly can create profiles. All setters are private, so a profile never
        /// changes after construction.
        /// </summary>
        internal UsbProfile(int id, string name, string description, bool selected)
        {
            this.Id          = id;
            this.Name        = name;
            this.Description = description;
            this.Selected    = selected;
        }

        /// <summary>
        /// Compares id, name, description and selection state with another profile.
        /// </summary>
        /// <param name="obj">The object to compare with.</param>
        /// <returns>True, if both profiles are equal.</returns>
        public override bool Equals(object obj)
        {
            // Null and objects of other types always compare unequal.
            if (obj is UsbProfile) {
                UsbProfile other = (UsbProfile)obj;
                return other.Id == this.Id
                    && StrEquals( other.Name, this.Name )
                    && StrEquals( other.Description, this.Description )
                    && other.Selected == this.Selected;
            }
            return false;
        }

        /// <summary>
        /// Compares two strings, treating null as empty string.
        /// </summary>
        private static bool StrEquals(string s1, string s2)
        {
            // Null is treated as an empty string, so a profile whose Name is null equals one whose
            // Name is "".
            s1 = s1 ?? "";
            s2 = s2 ?? "";
            // string.Equals(string) compares ordinally and is case-sensitive.
            return s1.Equals( s2 );
        }

        /// <summary>
        /// Returns the hash code of the string representation.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            // ToString omits Description, so profiles that differ only there share a hash code.
            // This is allowed, because Equals is the stricter test. A null Name prints the same as
            // an empty one, which keeps the hash in line with StrEquals.
            return ToString().GetHashCode();
        }

        /// <summary>
        /// Returns id, name and selection state as string.
        /// </summary>
        /// <returns>The string representing this instance.</returns>
        public override string ToString()
        {
            return string.Copy( Id.ToString() + ": " + Name + ": " + (Selected ? "(selected)" : "(not selected)") );
        }
    }
}
