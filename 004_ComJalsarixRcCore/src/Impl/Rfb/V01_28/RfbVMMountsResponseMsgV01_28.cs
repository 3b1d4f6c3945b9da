/*
 * Decodes the device's reply to a mount request into a VMMountRequestResponse built from an
 * option, an index and a status.
 */
using System.Runtime.CompilerServices;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
	internal class RfbVMMountsResponseMsgV01_28 : RfbVMMountsResponseMsg
	{
		public RfbVMMountsResponseMsgV01_28()
		{
		}

		public override void Read(MonitoringDataInputStream sIn, bool skipType)
		{
			// Callers that have already consumed the message type byte pass skipType = true so it
			// is not read twice.
			if (!skipType)
			{
				sIn.ReadByte();
			}
			int option = sIn.ReadByte();
			int index = sIn.ReadByte();
			// One byte between the index and the 4-byte status is read and discarded.
			sIn.ReadByte();
			int status = sIn.ReadInt();
			Response = new VMMountRequestResponse((VMMountRequestResponse.Options)option, index, status);
		}
	}
}
