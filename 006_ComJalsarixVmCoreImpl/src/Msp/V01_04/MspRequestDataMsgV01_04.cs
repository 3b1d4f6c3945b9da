using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP request data message for version 01.04.xx
	/// </summary>

	internal class MspRequestDataMsgV01_04 : MspRequestDataMsg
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
			sIn.ReadByte(); // Reserved
			SectorCount = sIn.ReadUnsignedShort();
			// In 01.04 the start sector is a 32-bit unsigned field.
			StartSector = sIn.ReadUnsignedInt();
		}	
	}
}
