using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP quit message for version 01.04.xx
	/// </summary>
	internal class MspQuitMsgV01_04 : MspQuitMsg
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
			// Skips one byte and one 16-bit field, so only the 32-bit reason is kept.
			sIn.ReadByte();
			sIn.ReadUnsignedShort();
			Reason = sIn.ReadInt();
		}

		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// Uses the same 8-byte layout as Read: the code, zero padding and the reason.
			WriteByte((byte)3); // message code
			WriteByte((byte)0);
			WriteUnsignedShort((ushort)0);
			WriteInt(Reason);
			sOut.Write(this);
		}
	}
}
