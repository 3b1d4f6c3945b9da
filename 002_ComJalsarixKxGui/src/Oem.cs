using System.Resources;
using System.Globalization;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// Defines the same OEM strings as used in config.server, and provides
    /// methods for getting the OEM string, checking its value and getting
    /// the name of the OEM and a string with OEM replaced with the OEM name.
    /// </summary>
	public class Oem {
		/// <summary>
		/// OEM string for a product manufactured by Jalsarix.
		/// </summary>
		public const string OEM_JALSARIX = "jalsarix";
		
		/// <summary>
		/// OEM string for a product manufactured by BRILENOR.
		/// </summary>
		public const string OEM_BRILENOR = "brilenor";

        /// <summary>
        /// OEM string for a product manufactured by Evritra.
        /// </summary>
        public const string OEM_EVRITRA = "evritra";

		/// <summary>
		/// The OEM string.
		/// </summary>
		private readonly string oem;

		/// <summary>
		/// <code>true</code> if the OEM string contains the OEM string 
		/// for a Jalsarix product, i.e. if <code><i>oemString</i>.equalsIgnoreCase(OEM_JALSARIX)</code> 
		/// is <code>true</code>.
		/// </summary>
		private readonly bool isOemJalsarix;
		
		/// <summary>
		/// Name of the OEM, e.g. 'Jalsarix' or 'BRILENOR'.
		/// </summary>
		private readonly string oemName;
		
		/// <summary>
		/// Singleton instance of this class. Initially, must be constructed using
		/// a constructor that accepts a <code>String</code>. 
		/// </summary>
		private static Oem instance = new Oem(OEM_JALSARIX); 
		
		/// <summary>
		/// Synchronization object for the singleton.
		/// </summary>
		private static readonly object mtx = new object();
		
		/// <summary>
		///  Checks if two strings are equal ignoring case (or both null). 
		/// </summary>
		private static bool StringsEqualsIgnoreCase(string s1, string s2) {
			if (s1 == null && s2 == null)
				return true;

			if (s1 == null || s2 == null)
				return false;

			// An ordinal comparison is used so that the result does not depend on the current
			// culture.
			return string.Equals(s1, s2, System.StringComparison.OrdinalIgnoreCase);
		}
		
		private static Oem GetInstance() {
			// The lock gives a consistent read of an instance that SetOem may replace. Each Oem is
			// immutable once it is built.
			lock (mtx) {
				return Oem.instance;
			}
		}
		
		private Oem(string oem) {
			// Null is rejected here, so SetOem(null) throws ArgumentException and keeps the
			// previous instance.
			if (oem == null)
				throw new System.ArgumentException();
			
			this.oem = oem;
			
			if (StringsEqualsIgnoreCase(OEM_BRILENOR, oem))
				this.oemName = "BRILENOR";
			else if (StringsEqualsIgnoreCase(OEM_EVRITRA, oem))
                this.oemName = "Evritra";
            else
				this.oemName = "Jalsarix";
			
			this.isOemJalsarix = StringsEqualsIgnoreCase(OEM_JALSARIX, oem);
		}
		
		/// <summary>
		/// Set the OEM string.
		/// </summary>
		public static void SetOem(string oem) {
			lock (mtx) {
				Oem.instance = new Oem(oem);
			}
		}
		
		/// <summary>
		/// Get the OEM string.
		/// </summary>
		public static string GetOem() {
			return Oem.GetInstance().oem;
		}
		
		/// <summary>
		/// Check if the OEM string equals the string for a Jalsarix product.
		/// </summary>
		public static bool IsOemJalsarix() {
			return Oem.GetInstance().isOemJalsarix;
		}
		
		/// <summary>
		/// Get the name of the OEM in human-readable format, e.g. 'Jalsarix' or 'BRILENOR'.
		/// </summary>
		public static string GetOemName() {
			return Oem.GetInstance().oemName;
		}
		
		/// <summary>
		/// Check if the OEM name is <code><i>oem</i></code>, ignoring the case.
		/// </summary>
		public static bool IsOem(string oem) {
			// This compares against the display name, such as "BRILENOR", not the raw OEM string.
			// Case is ignored, so "brilenor" also matches.
			return StringsEqualsIgnoreCase(Oem.GetInstance().oemName, oem);
		}
		
		/// <summary>
		/// Return a copy of the string with all occurrences of <code>"##OEM##"</code> replaced
		/// with the name of the OEM.
		/// If the argument is <code>null</code>, it will be returned unchanged.
		/// </summary>
		private static string Oemize(string s) {
		    if (s == null)
		        return s;
            return s.Replace("##OEM##", Oem.GetOemName());
		}
		
		/// <summary>
		/// Get a string from a resource bundle, and call <code>Oemize</code> on it.
		/// </summary>
		/// <param name="resourceManager">The ResourceManager which is to be used.</param>
		/// <param name="name">The name of the string in the resource manager.</param>
		/// <returns>A string retrieved from the resource bundle, with all occurences
		///          of "##OEM##" replaced with the name of the current OEM.</returns>
		public static string GetString(ResourceManager resourceManager, string name) {
			// A missing resource gives null, and Oemize passes that null back unchanged.
			return Oemize(resourceManager.GetString(name));
		}
		
		/// <summary>
        /// Get a string from a resource bundle, and call <code>Oemize</code> on it.
		/// </summary>
        /// <param name="resourceManager">The ResourceManager which is to be used.</param>
        /// <param name="name">The name of the string in the resource manager.</param>
		/// <param name="culture">The culture to use when retrieving the resource.</param>
		/// <returns>A string retrieved from the resource bundle, with all occurences
		///          of "##OEM##" replaced with the name of the current OEM.</returns>
		public static string GetString(ResourceManager resourceManager, string name, CultureInfo culture) {
			return Oemize(resourceManager.GetString(name, culture));
		}
    }
}
