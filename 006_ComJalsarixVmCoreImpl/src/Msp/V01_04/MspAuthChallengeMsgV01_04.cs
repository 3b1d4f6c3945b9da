using System;
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;

namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP authentication challenge message
	/// for version 01.04.xx
	/// </summary>
	internal class MspAuthChallengeMsgV01_04 : MspAuthChallengeMsg
	{
		/// <summary>
		/// Reads the message from the given stream.
		/// </summary>
		public override void Read(MonitoringDataInputStream sIn)
		{
			// The challenge is a fixed 73 bytes: the 9-character "MSP CHAL=" prefix followed by 64
			// challenge bytes.
			int prefixLength = "MSP CHAL=".Length;
			byte[] badChallenge = new byte[64 + prefixLength];
			Challenge = new byte[64];
			
			sIn.ReadFully(badChallenge);
			// A wrong prefix aborts authentication with a VmException.
			if (!StringEncoding.StringFromAnsi(badChallenge).Substring(0, prefixLength).Equals("MSP CHAL="))
				throw new VmException(T._("Device doesn't have valid authentication challenge format"));
			
			// Only the 64 bytes after the prefix are kept.
			Array.Copy(badChallenge, prefixLength, Challenge, 0, Challenge.Length);
		}	
	}
}
