using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;

namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP authentication message containing
	/// Http session ID for version 01.04.xx
	/// </summary>
	internal class MspAuthHttpSessionIdMsgV01_04 : MspAuthHttpSessionIdMsg
	{
		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// This message carries only the session type byte and no session ID data.
			WriteByte((byte)6); // session type
			sOut.Write(this);
		}	
	}
}
