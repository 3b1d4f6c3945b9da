using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP ping message for version 01.04.xx
	/// </summary>
	internal class MspPingMsgV01_04 : MspPingMsg
	{
		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// A ping is only its 1-byte message code, 4.
			WriteByte((byte)4); // message code
			sOut.Write(this);
		}

		/// <summary>
		/// Reads the message from the given stream.
		/// </summary>
		public override void Read(MonitoringDataInputStream sIn, bool skipType)
		{
			// A ping has no body, so there is nothing to read after the code.
			if (!skipType)
			{
				sIn.ReadByte(); // message code
			}
		}	
	}
}
