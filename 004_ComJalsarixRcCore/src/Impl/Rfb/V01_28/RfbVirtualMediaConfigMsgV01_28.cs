/*
 * Reads the list of virtual-media configurations offered by the device. A count byte gives the
 * number of entries, and each following byte is decoded into a VMConfigInfo.Config value and added
 * to VmConfig.
 */
using System.Runtime.CompilerServices;
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
	internal class RfbVirtualMediaConfigMsgV01_28 : RfbVirtualMediaConfigMsg
	{
		public RfbVirtualMediaConfigMsgV01_28()
		{
		}

		public override void Read(MonitoringDataInputStream sIn, bool skipType)
		{
			if (!skipType)
			{
				sIn.ReadByte();
			}
			// The count is one byte, so the loop runs 0–255 times; 0 gives an empty VMConfigInfo.
			int count = sIn.ReadByte();
			VmConfig = new VMConfigInfo();
			for (int i = 0; i < count; i++)
			{
				int value = sIn.ReadByte();
				VmConfig.AddConfig(Decode(value));
			}
		}

		/// <summary>
		/// Codes are bit flags that add up: CD 1, Floppy 2, Removable 4, SmartCard 8, Audio 16. For
		/// example, 13 = 1 + 4 + 8 gives CdAndRemovableAndSmartcard, and 29 sets all bits except
		/// Floppy. Floppy appears only on its own. Any other sum, such as 3, falls through to the
		/// exception, which aborts the whole Read.
		/// </summary>
		protected override VMConfigInfo.Config Decode(int value)
		{
			switch (value)
			{
				case 0:
					return VMConfigInfo.Config.Disabled;
				case 2:
					return VMConfigInfo.Config.Floppy;
				case 1:
					return VMConfigInfo.Config.CD;
				case 4:
					return VMConfigInfo.Config.Removable;
				case 8:
					return VMConfigInfo.Config.SmartCard;
				case 16:
					return VMConfigInfo.Config.Audio;
				case 5:
					return VMConfigInfo.Config.CdAndRemovable;
				case 9:
					return VMConfigInfo.Config.CdAndSmartcard;
				case 12:
					return VMConfigInfo.Config.RemovableAndSmartcard;
				case 13:
					return VMConfigInfo.Config.CdAndRemovableAndSmartcard;
				case 17:
					return VMConfigInfo.Config.CdAndAudio;
				case 20:
					return VMConfigInfo.Config.RemovableAndAudio;
				case 21:
					return VMConfigInfo.Config.CdAndRemovableAndAudio;
				case 24:
					return VMConfigInfo.Config.SmartCardAndAudio;
				case 25:
					return VMConfigInfo.Config.SmartCardAndCdAndAudio;
				case 28:
					return VMConfigInfo.Config.SmartCardAndRemovableAndAudio;
				case 29:
					return VMConfigInfo.Config.SmartCardAndCdAndRemovableAndAudio;
				default:
					throw new RcException(string.Format(T._("Received VM Config {0}"), value));
			}
		}
	}
}
