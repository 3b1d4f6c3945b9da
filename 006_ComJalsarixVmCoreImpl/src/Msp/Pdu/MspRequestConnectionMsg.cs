using System;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP Connection message
	/// </summary>
	internal abstract class MspRequestConnectionMsg : MspMessage
	{
		/// <summary>
		/// Sets the medium type (disk/cdrom)
		/// </summary>
		public int MediumType
		{
			// The MediumType is written as a single byte.
			get {return mediumType;}
			set {mediumType = value;}
		}

		/// <summary>
		/// Returns/Sets the Storage instance
		/// </summary>
		public int MsIndex
		{
			// The MsIndex is written as a single byte, so only values from 0 to 255 survive.
			get {return msIndex; }
			set {msIndex = value; }
		}

		/// <summary>
		/// Returns/Sets the RFB Session Id
		/// </summary>
		public UInt32 RfbSessionId
		{
			get {return rfbSessionId; }
			set {rfbSessionId = value; }
		}

		/// <summary>
		/// Returns/Sets the access mode
		/// </summary>
		public bool ReadOnly
		{
			get {return readOnly; }
			set {readOnly = value; }
		}

		/// <summary>
		/// Returns/Sets the sector size
		/// </summary>
		public Int32 SectorSize
		{
			// The SectorSize is sent as 16 bits.
			get {return sectorSize; }
			set {sectorSize = value; }
		}

		/// <summary>
		/// Returns/Sets the last sector number
		/// </summary>
		public Int64 LastSectorNo
		{
			// The LastSectorNo is sent with 64 bits in 01.06 but only 32 bits in 01.04.
			get {return lastSectorNo; }
			set {lastSectorNo = value; }
		}

		/// <summary>
		/// The defaults are all zero and not read-only until a caller sets them.
		/// </summary>
		private int mediumType = 0;
		private int msIndex = 0;
		private UInt32 rfbSessionId = 0;
		private bool readOnly = false;
		private int sectorSize = 0;
		private Int64 lastSectorNo = 0;
	}
}
