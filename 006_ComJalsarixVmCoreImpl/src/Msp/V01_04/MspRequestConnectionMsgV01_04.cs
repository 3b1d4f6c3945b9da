using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP request connection message for version 01.04.xx
	/// </summary>

	internal class MspRequestConnectionMsgV01_04 : MspRequestConnectionMsg
	{
		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// In 01.04 the last sector is written as a 32-bit value before the session ID, so only
			// the low 32 bits of LastSectorNo reach the device.
			WriteByte((byte)1); // message code
			WriteByte((byte)MsIndex);
			WriteByte((byte)0); // dummy value
			WriteBoolean(ReadOnly);
			WriteByte((byte)MediumType);
			WriteByte((byte)0);
			WriteUnsignedShort((ushort)SectorSize);
			WriteUnsignedInt((uint)LastSectorNo);
			WriteUnsignedInt(RfbSessionId);
			sOut.Write(this);
		}	
	}
}
