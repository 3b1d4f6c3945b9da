using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP authentication response message
	/// </summary>
	internal abstract class MspAuthResponseMsg : MspMessage
	{
		/// <summary>
		/// Returns/Sets the response
		/// </summary>
		public string Response
		{
			// The Response is sent after the "MSP RESP=" prefix inside a fixed 64-byte area.
			get {return response;}
			set {response = value;}
		}

		private string response;
	}
}
