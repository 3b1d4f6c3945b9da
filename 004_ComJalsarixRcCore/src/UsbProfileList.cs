using System.Collections.Generic;
using System.Text;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// A list of all USB profiles together with the active and the preferred profile.
    /// </summary>
    public abstract class UsbProfileList : System.ICloneable
    {
        /// <summary>Currently active USB profile.</summary>
        public UsbProfile Active { protected set; get; }

        /// <summary>Preferred USB profile.</summary>
        public UsbProfile Preferred { protected set; get; }

        /// <summary>A list holding all profiles.</summary>
        public List<UsbProfile> Profiles { protected set; get; }

        /// <summary>
        /// Only this assembly can derive from this class. Profiles starts as an empty list, never
        /// null.
        /// </summary>
        internal UsbProfileList()
        {
            this.Profiles = new List<UsbProfile>();
        }

        /// <summary>
        /// Creates a copy of the profile list.
        /// </summary>
        /// <returns>The copy.</returns>
        public abstract object Clone();

        /// <summary>
        /// Clears all profile and sets active and preferred profiles to null.
        /// </summary>
        public void Clear()
        {
            // Active and Preferred are reset together with the list, so neither keeps pointing at
            // a removed profile.
            this.Profiles.Clear();
            this.Active    = null;
            this.Preferred = null;
        }

        /// <summary>
        /// Overrides ToString() of Object and writes a string with all available data.
        /// </summary>
        /// <returns>The string representing this instance.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Active and Preferred print as their Id, or as "null" when unset. The bracket opened
            // here is closed only after all entries have been appended.
            sb.AppendFormat( T._("UsbProfileList [Active: {0}, Preferred: {1}"),
                Active    == null ? "null" : Active.Id.ToString(),
                Preferred == null ? "null" : Preferred.Id.ToString() );

            foreach (UsbProfile p in Profiles) {
                sb.AppendFormat( T._(", Entry: {0}"), p.ToString() );
            }

            sb.Append( "]" );
            return sb.ToString();
        }
	}
}
