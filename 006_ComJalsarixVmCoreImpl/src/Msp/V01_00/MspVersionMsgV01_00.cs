using System;
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_00
{
	/// <summary>
	/// This class handles the MSP version message for version 01.00.xx
	/// </summary>
	internal class MspVersionMsgV01_00 : MspVersionMsg
	{
		/// <summary>
		/// Only the first 10 characters are compared. The "xx.xx" part is a placeholder for
		/// two-digit major and minor numbers, and the trailing newline ends the 16-byte message.
		/// </summary>
		private const string VersionTemplate = "e-RIC MSP xx.xx\n";

		/// <summary>
		/// Reads the message from the given stream.
		/// </summary>
		public override void Read(MonitoringDataInputStream sIn)
		{
			string version = sIn.ReadString(16);
			string prefix = VersionTemplate.Substring(0, 10);
			// Exactly 16 characters are expected, in the form prefix, DD.DD and a newline.
			// Anything else is treated as a protocol error.
			bool valid = version.Substring(0, 10).Equals(prefix)
				&& IsDigit(version[10]) && IsDigit(version[11])
				&& version[12] == '.'
				&& IsDigit(version[13]) && IsDigit(version[14])
				&& version[15] == '\n';
			if (!valid)
				throw new VmException(T._("Device hasn't a valid server version (protocol error)"));

			// Converts the two ASCII digits to a number. For example, "01.06" gives major 1 and
			// minor 6.
			VersionMajor = (version[10] - '0') * 10 + (version[11] - '0');
			VersionMinor = (version[13] - '0') * 10 + (version[14] - '0');
		}

		/// <summary>
		/// Write the message to the given stream.
		/// </summary>
		public override void Write(MonitoringDataOutputStream sOut)
		{
			// VersionString is always two digits, a dot and two digits, so the output has the same
			// 16 characters the reader expects.
			string version = VersionTemplate.Substring(0, 10) + VersionString + "\n";
			Write(StringEncoding.StringToAnsi(version));
			sOut.Write(this);
		}

		/// <summary>
		/// Only ASCII 0 to 9 are accepted. char.IsDigit would also let through other Unicode
		/// digits.
		/// </summary>
		private static bool IsDigit(char c)
		{
			return c >= '0' && c <= '9';
		}
	}
}
