using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP connection response message for version 01.04.xx
	/// </summary>
	internal class MspResponseConnectionMsgV01_04 : MspResponseConnectionMsg
	{
		/// <summary>
		/// Reads the message from the given stream.
		/// </summary>
		public override void Read(MonitoringDataInputStream sIn, bool skipType)
		{
			// When skipType is set, the caller has already consumed the message code byte.
			if (!skipType)
			{
				sIn.ReadByte(); // message code
			}
			bool acceptedTest = sIn.ReadBoolean();
			sIn.ReadShort();
			Reason = sIn.ReadInt();
			// Success needs both the accepted flag and the reason code 0x32020000. A true flag
			// with any other reason counts as a failure.
			Success = acceptedTest && (Reason == 0x32020000);
		}	
	}
}
