using System;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP request data message
	/// </summary>
	internal abstract class MspRequestDataMsg : MspMessage
	{
		/// <summary>
		/// Returns/Sets the sector count
		/// </summary>
		public Int32 SectorCount 
		{
			// The SectorCount and StartSector are set only by the version readers. In 01.04 the
			// start sector comes from a 32-bit field, and in 01.06 from a 64-bit field.
			get {return sectorCount;}
			protected set {sectorCount = value;}
		}

		/// <summary>
		/// Returns/Sets the start sector
		/// </summary>
		public Int64 StartSector
		{
			get {return startSector;}
			protected set {startSector = value;}
		}

		private Int32 sectorCount;
		private Int64 startSector;
	}
}
