/*
 * Decodes the device's current video settings into a new VideoSettings object, then marks which
 * settings the user may change according to the inherited permStandard, permFull and offsetOnly
 * flags.
 */
using System.Runtime.CompilerServices;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
	internal class RfbVideoSettingsS2CMsgV01_28 : RfbVideoSettingsS2CMsg
	{
		public RfbVideoSettingsS2CMsgV01_28()
		{
		}

		public override void Read(MonitoringDataInputStream sIn, bool skipType)
		{
			if (!skipType)
			{
				sIn.ReadByte();
			}
			Settings = new VideoSettings();
			// One byte after the type is read and skipped before the settings values.
			sIn.ReadByte();

			Settings.BrightnessRed.Value = sIn.ReadByte();
			Settings.BrightnessGreen.Value = sIn.ReadByte();
			Settings.BrightnessBlue.Value = sIn.ReadByte();
			Settings.ContrastRed.Value = sIn.ReadByte();
			Settings.ContrastGreen.Value = sIn.ReadByte();
			Settings.ContrastBlue.Value = sIn.ReadByte();
			// The contrast maximums come from the inherited maxContrast field, not from the
			// message.
			Settings.ContrastRed.MaxValue = maxContrast;
			Settings.ContrastGreen.MaxValue = maxContrast;
			Settings.ContrastBlue.MaxValue = maxContrast;
			Settings.AutoColorCalibration.Enabled = sIn.ReadByte() != 0;
			Settings.AutoAutoAdjust.Enabled = sIn.ReadByte() != 0;

			// The rest of the values are unsigned 16-bit, in the wire order clock, phase, offsetX,
			// offsetY, resolution X, resolution Y, refresh rate, noise filter and the maximum for
			// offsetY.
			int clock = sIn.ReadUnsignedShort();
			Settings.Phase.Value = sIn.ReadUnsignedShort();
			int offsetX = sIn.ReadUnsignedShort();
			int offsetY = sIn.ReadUnsignedShort();
			Settings.ResolutionX.Value = sIn.ReadUnsignedShort();
			Settings.ResolutionY.Value = sIn.ReadUnsignedShort();
			Settings.RefreshRate.Value = sIn.ReadUnsignedShort();
			Settings.NoiseFilter.Value = sIn.ReadUnsignedShort();
			Settings.NoiseFilter.MaxValue = maxNoiseFilter;
			// OffsetY's value, along with clock and offsetX, is assigned only after this maximum
			// is read; keep that order when editing.
			Settings.OffsetY.MaxValue = sIn.ReadUnsignedShort();
			Settings.OffsetY.Value = offsetY;
			Settings.Clock.Value = clock;
			Settings.OffsetX.Value = offsetX;

			// Resolution, refresh rate, save and cancel are supported for every user, with or
			// without permissions.
			Settings.ResolutionX.Supported = true;
			Settings.ResolutionY.Supported = true;
			Settings.RefreshRate.Supported = true;
			Settings.SaveSettings.Supported = true;
			Settings.CancelSettings.Supported = true;

			// The tiers build on each other: permStandard or permFull adds brightness and
			// contrast, and only permFull adds clock, phase, the two auto modes, noise filter,
			// offsets and reset. offsetOnly suppresses every tier entry except offsets and reset.
			// For example, permFull with offsetOnly leaves only resolution, refresh, save, cancel,
			// offsets and reset enabled.
			if (!permStandard && !permFull)
			{
				return;
			}
			if (!offsetOnly)
			{
				Settings.BrightnessRed.Supported = true;
				Settings.BrightnessGreen.Supported = true;
				Settings.BrightnessBlue.Supported = true;
				Settings.ContrastRed.Supported = true;
				Settings.ContrastGreen.Supported = true;
				Settings.ContrastBlue.Supported = true;
			}
			if (!permFull)
			{
				return;
			}
			if (!offsetOnly)
			{
				Settings.Clock.Supported = true;
				Settings.Phase.Supported = true;
				Settings.AutoColorCalibration.Supported = true;
				Settings.AutoAutoAdjust.Supported = true;
				Settings.NoiseFilter.Supported = true;
			}
			Settings.OffsetX.Supported = true;
			Settings.OffsetY.Supported = true;
			Settings.ResetAllModes.Supported = true;
			Settings.ResetThisMode.Supported = true;
		}
	}
}
