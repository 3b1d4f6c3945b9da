using System;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP authentication response message
	/// for version 01.04.xx
	/// </summary>
	internal class MspAuthResponseMsgV01_04 : MspAuthResponseMsg
	{
		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// The response is a fixed 73-byte block: the "MSP RESP=" prefix followed by up to 64
			// bytes of response, zero-padded.
			int prefixLength = "MSP RESP=".Length;
			byte[] responseAnsi = StringEncoding.StringToAnsi("MSP RESP=" + Response);
			byte[] badResponse = new byte[prefixLength + 64];
			Array.Clear(badResponse, 0, badResponse.Length);
			// Copies the whole encoded response into the block. The block length is fixed.
			Array.Copy(responseAnsi, badResponse, responseAnsi.Length);
			Write(badResponse);
			sOut.Write(this);
		}
	}
}
