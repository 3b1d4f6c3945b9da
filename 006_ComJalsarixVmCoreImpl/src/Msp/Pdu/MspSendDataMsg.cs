using System;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP Send Data message
	/// </summary>
	internal abstract class MspSendDataMsg : MspMessage
	{
		/// <summary>
		/// Returns/Sets the data buffer
		/// </summary>
		public byte[] DataBuffer
		{
			// The DataBuffer may be larger than the payload. Only the first SectorCount*SectorSize
			// bytes count.
			get {return dataBuffer; }
			set {dataBuffer = value; }
		}

		/// <summary>
		/// Returns/Sets the return code
		/// </summary>
		public Int32 RetCode
		{
			get {return retCode; }
			set {retCode = value; }
		}

		/// <summary>
		/// Returns/Sets the sector count
		/// </summary>
		public Int32 SectorCount
		{
			get {return sectorCount; }
			set {sectorCount = value; }
		}

		/// <summary>
		/// Returns/Sets the sector size
		/// </summary>
		public Int32 SectorSize
		{
			get {return sectorSize; }
			set {sectorSize = value; }
		}

		/// <summary>
		/// Returns/Sets the start sector
		/// </summary>
		public Int64 StartSector
		{
			// The StartSector is set only by the readers. Writers always send zero.
			get {return startSector; }
			protected set {startSector = value; }
		}

		/// <summary>
		/// Checks, whether the current data buffer is large enough.
		/// If it's not, a new data buffer of given size is initialized.
		/// Note: contents of the old data buffer are lost
		/// </summary>
		protected void CheckBufSize(int newSize)
		{
			// The buffer is replaced only when it is missing or too short, and never shrunk. The
			// new array starts zeroed, and earlier contents are not copied.
			if ((null == DataBuffer) || (DataBuffer.Length < newSize))
			{
				DataBuffer = new byte[newSize];
			}
		}

		private byte[] dataBuffer;
		private Int32 retCode;
		private Int32 sectorCount;
		private Int32 sectorSize;
		private Int64 startSector;
	}
}
