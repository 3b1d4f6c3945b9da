using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP send data message for version 01.04.xx
	/// </summary>

	internal class MspSendDataMsgV01_04 : MspSendDataMsg
	{
		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// The payload is only sent when the buffer holds at least SectorCount*SectorSize
			// bytes. Otherwise the count and size are sent as zero with no data.
			bool validDataBuffer = ((null != DataBuffer)&&(0 != SectorCount)&&(0 != SectorSize)&&(DataBuffer.Length >= SectorCount*SectorSize));
			WriteByte((byte)2); // message code
			WriteByte((byte)RetCode);
			if (validDataBuffer) 
			{
				WriteUnsignedShort((ushort)SectorCount);
				WriteUnsignedShort((ushort)SectorSize);
			} 
			else 
			{
				WriteUnsignedShort((ushort)0);
				WriteUnsignedShort((ushort)0);
			}
			// Padding and a 32-bit start sector, written as zero when sending.
			WriteShort((short)0);
			WriteInt((int)0);
			if (validDataBuffer) 
			{
				Write(DataBuffer, 0, SectorCount*SectorSize);
			}
			sOut.Write(this);
		}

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
			SectorSize = sIn.ReadUnsignedShort();
			sIn.ReadShort();
			StartSector = sIn.ReadInt();
			// The buffer is reused when it is large enough. Only the first SectorCount*SectorSize
			// bytes are valid.
			CheckBufSize(SectorCount * SectorSize);
			sIn.ReadFully(DataBuffer, 0, SectorCount * SectorSize);
		}	
	}
}
