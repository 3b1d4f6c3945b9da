/*
 * Parses and produces the 16-character protocol version line, a 10-character fixed prefix followed
 * by "xx.xx" and a newline. Read checks every position before deriving the numbers, and Write
 * rebuilds the line from the same template.
 */
using System;
using System.Runtime.CompilerServices;
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_00
{
	internal class RfbVersionMsgV01_00 : RfbVersionMsg
	{
		private const string VersionTemplate = "e-RIC RFB xx.xx\n";

		public RfbVersionMsgV01_00()
		{
		}

		public override void Read(MonitoringDataInputStream sIn)
		{
			string version = sIn.ReadString(16);
			// Positions 0–9 must equal the template prefix, 10–11 and 13–14 must be ASCII digits,
			// 12 must be '.' and 15 must be a newline; any mismatch ends the handshake with an
			// RcException.
			if (!version.Substring(0, 10).Equals(VersionTemplate.Substring(0, 10))
				|| !IsDigit(version[10]) || !IsDigit(version[11])
				|| version[12] != '.'
				|| !IsDigit(version[13]) || !IsDigit(version[14])
				|| version[15] != '\n')
			{
				throw new RcException(T._("Device hasn't a valid server version (protocol error)"));
			}
			// Each pair of digit characters becomes a two-digit number, e.g. "…01.28\n" gives
			// major (0*10)+1 = 1 and minor (2*10)+8 = 28.
			VersionMajor = (version[10] - '0') * 10 + (version[11] - '0');
			VersionMinor = (version[13] - '0') * 10 + (version[14] - '0');
		}

		public override void Write(MonitoringDataOutputStream sOut)
		{
			// The result fits the 16-character layout that Read checks only if VersionString is
			// exactly in "xx.xx" form.
			string version = string.Concat(VersionTemplate.Substring(0, 10), VersionString, "\n");
			Write(StringEncoding.StringToAnsi(version));
			sOut.Write(this);
		}

		private static bool IsDigit(char c)
		{
			return c >= '0' && c <= '9';
		}
	}
}
