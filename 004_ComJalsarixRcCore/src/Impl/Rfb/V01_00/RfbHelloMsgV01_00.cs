/*
 * Builds the client hello message by placing the fixed 11-byte ANSI marker on the message and
 * handing the message to the output stream.
 */
using System;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_00
{
	internal class RfbHelloMsgV01_00 : RfbHelloMsg
	{
		public RfbHelloMsgV01_00()
		{
		}

		public override void Write(MonitoringDataOutputStream sOut)
		{
			byte[] hello = new byte[11];
			// Both the buffer and the copy length are 11, so the converted string must give at
			// least 11 bytes or Array.Copy throws.
			Array.Copy(StringEncoding.StringToAnsi("e-RIC AUTH="), hello, hello.Length);
			Write(hello);
			sOut.Write(this);
		}
	}
}
