using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP authentication container for Rdm Session Id
	/// </summary>
	internal abstract class MspAuthRdmSessionIdMsg : MspMessage
	{
		/// <summary>
		/// Returns/Sets the Rdm Session Id.
		/// </summary>
		public string RdmSessionId
		{
			// The RdmSessionId is sent null-terminated. Its encoded length, including the
			// terminator, must fit in one byte.
			get { return rdmSessionId; }
			set { rdmSessionId = value; }
		}

		private string rdmSessionId;
	}
}
