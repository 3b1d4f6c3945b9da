/*
 * Extends the V01_33 handler so that terminal input settings are read with the V01_34 message
 * format.
 */
using System.Runtime.CompilerServices;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_33;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_34
{
	internal class RfbHandlerV01_34 : RfbHandlerV01_33
	{
		protected override void LoadPdus()
		{
			base.LoadPdus();
			terminalInputSettingsMsg = new RfbTerminalInputSettingsMsgV01_34();
		}
	}
}
