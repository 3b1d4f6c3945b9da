using System;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_00
{
	/// <summary>
	/// This class handles the MSP hello message for version 01.00.xx
	/// </summary>
	internal class MspHelloMsgV01_00 : MspHelloMsg
	{
		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// The hello is a fixed 19-byte block. The text is copied to the front and the
			// remaining bytes stay zero as padding.
			byte[] hello = new byte[19];
			byte[] helloAnsi = StringEncoding.StringToAnsi("e-RIC MSP P");
			Array.Copy(helloAnsi, hello, helloAnsi.Length);
			Write(hello);
			sOut.Write(this);
		}
	}
}
