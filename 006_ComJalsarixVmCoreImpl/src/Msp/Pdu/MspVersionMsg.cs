using System;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP version message.
	/// </summary>
	internal abstract class MspVersionMsg : MspMessage
	{
		/// <summary>
		/// Returns/sets the major version number
		/// </summary>
		public int VersionMajor
		{
			get {return versionMajor;}
			set {versionMajor = value;}
		}

		/// <summary>
		/// Returns/sets the minor version number
		/// </summary>
		public int VersionMinor
		{
			get {return versionMinor;}
			set {versionMinor = value;}
		}

		/// <summary>
		/// Version string "MM.mm"
		/// M : major
		/// m : minor
		/// </summary>
		public string VersionString 
		{
			// Both parts are zero-padded to two digits. For example, major 1 and minor 6 give
			// "01.06". Values above 99 would give more digits and break the fixed 16-character
			// version message.
			get {return versionMajor.ToString("D2") + "." + versionMinor.ToString("D2"); }
		}

		private int versionMajor = 0;
		private int versionMinor = 0;
	}
}
