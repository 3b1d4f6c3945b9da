/*
 * Writes a high-resolution pointer event: the type byte, the button mask, z as a signed 16-bit
 * value, and the x and y coordinates.
 */
using System.Runtime.CompilerServices;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_33
{
	internal class RfbHiResPointerEventMsgV01_33 : RfbHiResPointerEventMsg
	{
		public RfbHiResPointerEventMsgV01_33()
		{
		}

		public override void Write(MonitoringDataOutputStream sOut)
		{
			// Negative coordinates are clamped to 0 on the message's own fields, so the stored
			// values change too.
			if (x < 0d)
			{
				x = 0d;
			}
			if (y < 0d)
			{
				y = 0d;
			}
			WriteByte((byte)9);
			WriteByte((byte)mask);
			WriteShort((short)z);
			// The cast to short drops the fraction before encoding, e.g. 12.7 is sent as 12.0;
			// coordinates above 32767 do not survive the cast.
			WriteUnsignedFixedPointAsInt((double)(short)x);
			WriteUnsignedFixedPointAsInt((double)(short)y);
			sOut.Write(this);
		}
	}
}
