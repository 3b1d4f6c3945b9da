/*
 * Turns video-settings actions into video-settings events sent through the shared rfbHandler, each
 * event being a numeric code plus a value. The simple actions send a fixed code with value 0.
 * SetVideoSettings and SetNoiseFilter use lastVideoSettings, the last known settings, to avoid
 * resending unchanged values and update that cached copy after each send so the next comparison
 * sees what was sent.
 */
using System.Runtime.CompilerServices;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
	internal class RfbVideoSettingsHandlerV01_28 : RfbVideoSettingsHandler
	{
		public RfbVideoSettingsHandlerV01_28(RfbHandler rfbHandler) : base(rfbHandler)
		{
		}

		public override void RequestVideoAutoSense()
		{
			rfbHandler.WriteVideoSettingsEvent(18u, 0);
		}

		public override void RequestVideoColorCalibration()
		{
			rfbHandler.WriteVideoSettingsEvent(19u, 0);
		}

		public override void SaveVideoSettings()
		{
			rfbHandler.WriteVideoSettingsEvent(16u, 0);
		}

		public override void CancelVideoSettings()
		{
			rfbHandler.WriteVideoSettingsEvent(17u, 0);
		}

		public override void ResetVideoSettingsAllModes()
		{
			rfbHandler.WriteVideoSettingsEvent(13u, 0);
		}

		public override void ResetVideoSettingsThisMode()
		{
			rfbHandler.WriteVideoSettingsEvent(14u, 0);
		}

		public override void ResetVideoSettingsThisPort()
		{
			rfbHandler.WriteVideoSettingsEvent(15u, 0);
		}

		public override void RequestVideoSettingsClearCache()
		{
			rfbHandler.WriteVideoSettingsEvent(22u, 0);
		}

		/// <summary>
		/// The event is sent even when the value is unchanged; the cached noise filter is updated
		/// only if settings are already known.
		/// </summary>
		public override void SetNoiseFilter(int nf)
		{
			rfbHandler.WriteVideoSettingsEvent(12u, nf);
			if (lastVideoSettings != null)
			{
				lastVideoSettings.NoiseFilter.Value = nf;
			}
		}

		/// <summary>
		/// With no cached settings, all 13 events are sent and nothing is cached; otherwise only
		/// the differing fields are sent. For example, if only ContrastGreen changes from 50 to 60,
		/// a single event (4, 60) goes out and the cache now holds 60.
		/// </summary>
		public override void SetVideoSettings(VideoSettings settings)
		{
			VideoSettings last = lastVideoSettings;
			bool known = last != null;

			if (!known || last.BrightnessRed.Value != settings.BrightnessRed.Value)
			{
				rfbHandler.WriteVideoSettingsEvent(0u, settings.BrightnessRed.Value);
				if (known) last.BrightnessRed.Value = settings.BrightnessRed.Value;
			}
			if (!known || last.BrightnessGreen.Value != settings.BrightnessGreen.Value)
			{
				rfbHandler.WriteVideoSettingsEvent(1u, settings.BrightnessGreen.Value);
				if (known) last.BrightnessGreen.Value = settings.BrightnessGreen.Value;
			}
			if (!known || last.BrightnessBlue.Value != settings.BrightnessBlue.Value)
			{
				rfbHandler.WriteVideoSettingsEvent(2u, settings.BrightnessBlue.Value);
				if (known) last.BrightnessBlue.Value = settings.BrightnessBlue.Value;
			}
			// Boolean settings are sent as 1 for enabled and 0 for disabled.
			if (!known || last.AutoColorCalibration.Enabled != settings.AutoColorCalibration.Enabled)
			{
				rfbHandler.WriteVideoSettingsEvent(10u, settings.AutoColorCalibration.Enabled ? 1 : 0);
				if (known) last.AutoColorCalibration.Enabled = settings.AutoColorCalibration.Enabled;
			}
			if (!known || last.AutoAutoAdjust.Enabled != settings.AutoAutoAdjust.Enabled)
			{
				rfbHandler.WriteVideoSettingsEvent(11u, settings.AutoAutoAdjust.Enabled ? 1 : 0);
				if (known) last.AutoAutoAdjust.Enabled = settings.AutoAutoAdjust.Enabled;
			}
			if (!known || last.ContrastRed.Value != settings.ContrastRed.Value)
			{
				rfbHandler.WriteVideoSettingsEvent(3u, settings.ContrastRed.Value);
				if (known) last.ContrastRed.Value = settings.ContrastRed.Value;
			}
			if (!known || last.ContrastGreen.Value != settings.ContrastGreen.Value)
			{
				rfbHandler.WriteVideoSettingsEvent(4u, settings.ContrastGreen.Value);
				if (known) last.ContrastGreen.Value = settings.ContrastGreen.Value;
			}
			if (!known || last.ContrastBlue.Value != settings.ContrastBlue.Value)
			{
				rfbHandler.WriteVideoSettingsEvent(5u, settings.ContrastBlue.Value);
				if (known) last.ContrastBlue.Value = settings.ContrastBlue.Value;
			}
			// Phase (code 7) is sent before Clock (code 6), so events are not in code order; keep
			// this sequence when adding or reordering fields.
			if (!known || last.Phase.Value != settings.Phase.Value)
			{
				rfbHandler.WriteVideoSettingsEvent(7u, settings.Phase.Value);
				if (known) last.Phase.Value = settings.Phase.Value;
			}
			if (!known || last.Clock.Value != settings.Clock.Value)
			{
				rfbHandler.WriteVideoSettingsEvent(6u, settings.Clock.Value);
				if (known) last.Clock.Value = settings.Clock.Value;
			}
			if (!known || last.OffsetX.Value != settings.OffsetX.Value)
			{
				rfbHandler.WriteVideoSettingsEvent(8u, settings.OffsetX.Value);
				if (known) last.OffsetX.Value = settings.OffsetX.Value;
			}
			if (!known || last.OffsetY.Value != settings.OffsetY.Value)
			{
				rfbHandler.WriteVideoSettingsEvent(9u, settings.OffsetY.Value);
				if (known) last.OffsetY.Value = settings.OffsetY.Value;
			}
			if (!known || last.NoiseFilter.Value != settings.NoiseFilter.Value)
			{
				rfbHandler.WriteVideoSettingsEvent(12u, settings.NoiseFilter.Value);
				if (known) last.NoiseFilter.Value = settings.NoiseFilter.Value;
			}
		}
	}
}
