using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP authentication challenge message
	/// </summary>
	internal abstract class MspAuthChallengeMsg : MspMessage
	{
		/// <value>
		/// Returns/Sets the device challenge
		/// </value>
		public byte[] Challenge
		{
			// Holds the 64 challenge bytes. Only the subclass reader sets it.
			get {return challenge;}
			protected set { challenge = value;}
		}

		byte[] challenge;
	}
}
