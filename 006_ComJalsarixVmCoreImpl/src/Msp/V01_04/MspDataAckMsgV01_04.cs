using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP data acknowledge message for version 01.04.xx
	/// </summary>
	internal class MspDataAckMsgV01_04 : MspDataAckMsg
	{
		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// 130 is this client's data acknowledge code. The next byte is the Ack flag.
			WriteByte((byte)130); // message code
			WriteBoolean(Ack);
			sOut.Write(this);
		}	
	}
}
