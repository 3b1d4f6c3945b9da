using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP authentication container for Rdm Session Id
	/// for version 01.04.xx
	/// </summary>
	internal class MspAuthRdmSessionIdMsgV01_04 : MspAuthRdmSessionIdMsg
	{
		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// The ID is sent null-terminated, and its encoded length, including the terminator,
			// goes in a single length byte.
			byte[] rdmSessionIdAnsi = StringEncoding.StringToAnsi(RdmSessionId + "\0");
			WriteByte((byte)7); // session type
			WriteByte((byte)rdmSessionIdAnsi.Length);
			Write(rdmSessionIdAnsi);
			sOut.Write(this);
		}	
	}
}
