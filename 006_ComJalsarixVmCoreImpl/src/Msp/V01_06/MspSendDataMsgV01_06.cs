using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_06
{
	/// <summary>
	/// This class handles the MSP send data message for version 01.06.xx
	/// </summary>

	internal class MspSendDataMsgV01_06 : MspSendDataMsg
	{
		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// The payload is only sent when the buffer holds at least SectorCount*SectorSize
			// bytes. For example, 4 sectors of 512 bytes need 2048 bytes. Otherwise the count and
			// size go out as zero and no data follows.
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
			// Padding and a 64-bit start sector field, always written as zero on send.
			WriteShort((short)0);
			WriteLong((long)0);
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
			sIn.ReadByte(); 
			SectorCount = sIn.ReadUnsignedShort();
			SectorSize = sIn.ReadUnsignedShort();
			sIn.ReadShort();
			StartSector = sIn.ReadLong();
			// The buffer is grown only when it is too small, so later reads reuse it. Only the
			// first SectorCount*SectorSize bytes hold this message's data.
			CheckBufSize(SectorCount * SectorSize);
			sIn.ReadFully(DataBuffer, 0, SectorCount * SectorSize);
		}	
	}
}
