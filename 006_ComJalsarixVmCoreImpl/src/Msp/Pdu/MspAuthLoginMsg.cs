using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP authentication message containing
	/// Username/Password
	/// </summary>
	internal abstract class MspAuthLoginMsg : MspMessage
	{
		/// <summary>
		/// Returns/Sets the username
		/// </summary>
		public string Username
		{
			// The username and password are encoded to ANSI on write. Their byte lengths must fit
			// in 16 bits.
			get { return username; }
			set { username = value; }
		}

		/// <summary>
		/// Returns/Sets the password
		/// </summary>
		public string Password
		{
			get {return password; }
			set {password = value; }
		}

		private string username;
		private string password;
	}
}
