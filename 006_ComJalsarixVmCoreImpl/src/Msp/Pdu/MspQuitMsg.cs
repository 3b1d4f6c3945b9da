using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP quit message
	/// </summary>
	internal abstract class MspQuitMsg : MspMessage
	{
		/// <summary>
		/// Returns/Sets the reason for quit
		/// </summary>
		public int Reason
		{
			// The Reason is carried as a 32-bit value in both directions.
			get {return reason;}
			set {reason = value;}
		}

		private int reason;
	}
}
