using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP connection response message
	/// </summary>
	internal abstract class MspResponseConnectionMsg : MspMessage
	{
		/// <summary>
		/// Returns/Sets the return value
		/// </summary>
		public bool Success
		{
			// The Success flag is true only when the device accepted the request and reported the
			// success reason code.
			get {return success;}
			protected set {success = value;}
		}

		/// <summary>
		/// Returns/Sets the reason
		/// </summary>
		public int Reason
		{
			// The Reason code is kept even when Success is false, so callers can map it to a
			// message.
			get {return reason;}
			protected set {reason = value;}
		}

		private bool success;
		private int reason;
	}
}
