using Com.Jalsarix.VmCore.Impl.Msp;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP data acknowledge message
	/// </summary>
	internal abstract class MspDataAckMsg : MspMessage
	{
		/// <summary>
		/// Returns/Sets the acknowledge status
		/// </summary>
		public bool Ack
		{
			// The Ack flag is sent as a single boolean byte after the message code.
			get { return ack; }
			set { ack = value; }
		}

		private bool ack;
	}
}
