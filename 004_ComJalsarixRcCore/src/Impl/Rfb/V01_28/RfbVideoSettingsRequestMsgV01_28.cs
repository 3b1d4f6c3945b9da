/*
 * Encodes a video-settings request as two bytes, the message type followed by the request code
 * truncated to one byte.
 */
using System.Runtime.CompilerServices;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
	internal class RfbVideoSettingsRequestMsgV01_28 : RfbVideoSettingsRequestMsg
	{
		public RfbVideoSettingsRequestMsgV01_28()
		{
		}

		public override void Write(MonitoringDataOutputStream sOut)
		{
			WriteByte((byte)145);
			WriteByte((byte)Request);
			sOut.Write(this);
		}
	}
}
