/*
 * Decodes the terminal's input-block settings, which consist of an enabled flag, a state byte and
 * two access bytes, into a TerminalBlockInputSettings instance.
 */
using System.Runtime.CompilerServices;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_34
{
	internal class RfbTerminalInputSettingsMsgV01_34 : RfbTerminalInputSettingsMsg
	{
		public RfbTerminalInputSettingsMsgV01_34()
		{
		}

		public override void Read(MonitoringDataInputStream sIn, bool skipType)
		{
			if (!skipType)
			{
				sIn.ReadByte();
			}
			bool enabled = sIn.ReadBoolean();

			TerminalBlockInputSettings.States state;
			// Only 1 means CLOSED; 0 and every other value are treated as OPEN.
			switch (sIn.ReadByte())
			{
				case 1:
					state = TerminalBlockInputSettings.States.CLOSED;
					break;
				default:
					state = TerminalBlockInputSettings.States.OPEN;
					break;
			}

			// The two access bytes are decoded the same way, and their order on the wire is the
			// order of the constructor arguments.
			TerminalBlockInputSettings.UserAccess firstAccess = DecodeAccess(sIn.ReadByte());
			TerminalBlockInputSettings.UserAccess secondAccess = DecodeAccess(sIn.ReadByte());

			this.TerminalBlockInputSettings = new TerminalBlockInputSettings(enabled, state, firstAccess, secondAccess);
		}

		/// <summary>
		/// 0 maps to FULL and 1 to VIDEO_ONLY, and any other value falls back to NONE instead of
		/// throwing.
		/// </summary>
		private static TerminalBlockInputSettings.UserAccess DecodeAccess(int value)
		{
			switch (value)
			{
				case 0:
					return TerminalBlockInputSettings.UserAccess.FULL;
				case 1:
					return TerminalBlockInputSettings.UserAccess.VIDEO_ONLY;
				default:
					return TerminalBlockInputSettings.UserAccess.NONE;
			}
		}
	}
}
