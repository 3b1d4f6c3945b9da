using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP pong message for version 01.04.xx
	/// </summary>
	internal class MspPongMsgV01_04 : MspPongMsg
	{
		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// A pong is only its 1-byte message code, 5.
			WriteByte((byte)5); // message code
			sOut.Write(this);
		}

		/// <summary>
		/// Reads the message from the given stream.
		/// </summary>
		public override void Read(MonitoringDataInputStream sIn, bool skipType)
		{
			// A pong has no body. When skipType is set, the caller has already consumed the code.
			if (!skipType)
			{
				sIn.ReadByte();
			}
		}	
	}

}
