/*
 * CLOSE message format. The request is the type byte followed by the drive pointer as an unsigned
 * 64-bit value, and the response is a single int return code. Read skips the type byte when the
 * caller has already consumed it for dispatch.
 */
using System;

using log4net;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Lsp.Pdu
{
	internal class LspCloseDriveMsg : LspMessage
	{
		public LspCloseDriveMsg ()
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

		public override void Write (MonitoringDataOutputStream sOut)
		{
			sOut.WriteByte ((byte) LspMessage.Type.CLOSE);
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
		}

		public override void ReadResponse (MonitoringDataInputStream sIn)
		{
			RetCode = sIn.ReadInt ();
		}
	}
}
