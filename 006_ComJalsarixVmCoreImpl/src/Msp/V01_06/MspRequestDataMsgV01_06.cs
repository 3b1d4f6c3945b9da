using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_06
{
	/// <summary>
	/// This class handles the MSP request data message for version 01.06.xx
	/// </summary>

	internal class MspRequestDataMsgV01_06 : MspRequestDataMsg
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
			// Skips one byte, then reads the count, a skipped 4-byte field and the 64-bit start
			// sector, in the same layout as the 01.06 send data message.
			sIn.ReadByte(); 
			SectorCount = sIn.ReadUnsignedShort();
			sIn.ReadInt();
			StartSector = sIn.ReadLong();
		}	
	}
}
