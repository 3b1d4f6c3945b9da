/*
 * GET_GEOMETRY message format. The request is the type byte and the drive pointer as an unsigned
 * long. The response is the return code, the sector size and the last sector number, in that
 * order, and WriteResponse and ReadResponse must keep the same order. All three fields are sent
 * even on failure, so the response always has the same length.
 */
using System;

using log4net;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Lsp.Pdu
{
	internal class LspGetDriveGeometryMsg : LspMessage
	{
		public LspGetDriveGeometryMsg ()
		{
		}

		public IntPtr RedirectedNative {
			get;
			set;
		}

		public int RetCode {
			get;
			set;
		}

		public int SectorSize {
			get;
			set;
		}

		public long LastSectorNo {
			get;
			set;
		}

		public override void Write (MonitoringDataOutputStream sOut)
		{
			sOut.WriteByte ((byte) LspMessage.Type.GET_GEOMETRY);
			sOut.WriteUnsignedLong ((ulong) RedirectedNative);
		}

		public override void Read (MonitoringDataInputStream sIn, bool skipType)
		{
			if (skipType == false)
			{
				sIn.ReadByte();
			}
			RedirectedNative = (IntPtr) sIn.ReadUnsignedLong();
		}

		public override void WriteResponse (MonitoringDataOutputStream sOut)
		{
			sOut.WriteInt (this.RetCode);
			sOut.WriteInt (this.SectorSize);
			sOut.WriteLong (this.LastSectorNo);
		}

		public override void ReadResponse (MonitoringDataInputStream sIn)
		{
			RetCode = sIn.ReadInt ();
			SectorSize = sIn.ReadInt ();
			LastSectorNo = sIn.ReadLong ();
		}
	}
}
