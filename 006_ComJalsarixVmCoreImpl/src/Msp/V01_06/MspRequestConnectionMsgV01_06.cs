using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_06
{
	/// <summary>
	/// This class handles the MSP request connection message for version 01.06.xx
	/// </summary>

	internal class MspRequestConnectionMsgV01_06 : MspRequestConnectionMsg
	{
		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// The field order and widths are fixed by the wire format. Unlike 01.04, the last
			// sector is written as a 64-bit value after a zero int, so large media fit.
			WriteByte((byte)1); // message code
			WriteByte((byte)MsIndex);
			WriteByte((byte)0); 
			WriteBoolean(ReadOnly);
			WriteByte((byte)MediumType);
			WriteByte((byte)0);
			// The sector size is cut to 16 bits on the wire.
			WriteUnsignedShort((ushort)SectorSize);
			WriteUnsignedInt(RfbSessionId);
			WriteInt(0);
			WriteLong(LastSectorNo);
			sOut.Write(this);
		}	
	}
}
