/*
 * Encodes a virtual-media mount request as an 8-byte header followed by four variable-length ANSI
 * strings, and writes it to the output stream.
 */
using System;
using System.Runtime.CompilerServices;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
	internal class RfbVMMountsRequestMsgV01_28 : RfbVMMountsRequestMsg
	{
		public RfbVMMountsRequestMsgV01_28()
		{
		}

		public override void Write(MonitoringDataOutputStream sOut)
		{
			// Null fields become empty strings, so their length byte is 0 and they add no bytes to
			// the body.
			byte[] user = StringEncoding.StringToAnsi(Request.User ?? "");
			byte[] password = StringEncoding.StringToAnsi(Request.Password ?? "");
			byte[] host = StringEncoding.StringToAnsi(Request.Host ?? "");
			byte[] image = StringEncoding.StringToAnsi(Request.Image ?? "");

			// The header holds the message type, then option, index, four length bytes and one
			// zero byte, in that order.
			WriteByte((byte)166);
			WriteByte((byte)(int)Request.Option);
			WriteByte((byte)Request.Index);
			// Each length fits in one byte, so each string should stay within 255 bytes because
			// the cast keeps only the low 8 bits.
			WriteByte((byte)user.Length);
			WriteByte((byte)password.Length);
			WriteByte((byte)host.Length);
			WriteByte((byte)image.Length);
			WriteByte((byte)0);
			// The strings follow in the same order as their length bytes, with no separators, so
			// the reader relies on those lengths.
			Write(user);
			Write(password);
			Write(host);
			Write(image);
			sOut.Write(this);
		}
	}
}
