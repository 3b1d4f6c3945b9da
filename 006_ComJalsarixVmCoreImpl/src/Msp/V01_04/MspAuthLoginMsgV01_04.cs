using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;

namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP authentication login credentials message
	/// for version 01.04.xx
	/// </summary>
	internal class MspAuthLoginMsgV01_04 : MspAuthLoginMsg
	{
		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// The lengths are written as 16-bit counts of the encoded bytes, not of the string
			// characters, followed by the raw username and password bytes.
			byte[] usernameAnsi = StringEncoding.StringToAnsi(Username);
			byte[] passwordAnsi = StringEncoding.StringToAnsi(Password);
			// A session type of 0 marks a username and password login.
			WriteByte(0); // session type
			WriteByte(0);
			WriteUnsignedShort((ushort)usernameAnsi.Length);
			WriteUnsignedShort((ushort)passwordAnsi.Length);
			Write(usernameAnsi);
			Write(passwordAnsi);
			sOut.Write(this);
		}	
	}
}
