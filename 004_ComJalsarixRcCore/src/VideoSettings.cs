using System;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// Holds the video settings of a KVM port.
    /// </summary>
    public class VideoSettings
    {
	    /// <summary>
	    /// Common base for all settings. Supported starts false and can only be changed inside this
	    /// assembly.
	    /// </summary>
	    public abstract class VideoSetting
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            internal VideoSetting()
            {
                Supported = false;
            }

            /// <summary>
            /// Copy constructor.
            /// </summary>
            /// <param name="setting">Object to copy settings.</param>
            internal VideoSetting(VideoSetting setting)
            {
                Supported = setting.Supported;
            }
            /// <summary>
            /// Property indicates if the setting is supported.
            /// </summary>
            public bool Supported { internal set; get; }
        }

        /// <summary>
        /// Carries no value. Only Supported means anything for this kind of setting.
        /// </summary>
        public class VideoSettingAction : VideoSetting
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            internal VideoSettingAction()
            {
            }

            /// <summary>
            /// Copy constructor.
            /// </summary>
            /// <param name="setting">Object to copy settings.</param>
            internal VideoSettingAction(VideoSettingAction setting)
                : base(setting)
            {
            }

            /// <summary>
            /// Returns a string representation of the object.
            /// </summary>
            /// <returns>A string representation of the object.</returns>
            /// <remarks>Overrides ToString() of <see cref="T:System.Object"/></remarks>
            public override string ToString()
            {
                return string.Format(T._("[Action - supported: {0}]"), Supported ? T._("yes") : T._("no"));
            }
        }

        public class VideoSettingBoolean : VideoSetting
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            internal VideoSettingBoolean()
            {
                Enabled = false;
            }

            /// <summary>
            /// Copy constructor.
            /// </summary>
            /// <param name="setting">Object to copy settings.</param>
            internal VideoSettingBoolean(VideoSettingBoolean setting) : base(setting)
            {
                Enabled = setting.Enabled;
            }

            /// <summary>
            /// Returns a string representation of the object.
            /// </summary>
            /// <returns>A string representation of the object.</returns>
            /// <remarks>Overrides ToString() of <see cref="T:System.Object"/></remarks>
            public override string ToString()
            {
                return string.Format(T._("[Boolean - supported: {0}, value: {1}]"), Supported ? T._("yes") : T._("no"), Enabled ? T._("true") : T._("false"));
            }

            /// <summary>
            /// Property holds setting value.
            /// </summary>
            public bool Enabled { set; get;}
        }

        /// <summary>
        /// Keeps the raw value in intValue, so the read-only and clamped subclasses share one
        /// storage field and one ToString.
        /// </summary>
        public abstract class VideoSettingIntegerBase : VideoSetting
        {
            /// <summary>Setting value accessed by subclasses.</summary>
            protected int intValue;

            /// <summary>
            /// Constructor.
            /// </summary>
            internal VideoSettingIntegerBase()
            {
                intValue = 0;
            }

            /// <summary>
            /// Copy constructor.
            /// </summary>
            /// <param name="setting">Object to copy settings.</param>
            internal VideoSettingIntegerBase(VideoSettingIntegerBase setting)
                : base(setting)
            {
                intValue = setting.intValue;
            }

            /// <summary>
            /// Returns a string representation of the object.
            /// </summary>
            /// <returns>A string representation of the object.</returns>
            /// <remarks>Overrides ToString() of <see cref="T:System.Object"/></remarks>
            public override string ToString()
            {
                return string.Format(T._("[Integer - supported: {0}, value: {1}]"), Supported ? T._("yes") : T._("no"), intValue);
            }
        }

        /// <summary>
        /// Value can be written only inside this assembly and is never range-checked.
        /// </summary>
        public class VideoSettingIntegerReadOnly : VideoSettingIntegerBase
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            internal VideoSettingIntegerReadOnly()
            {
            }

            /// <summary>
            /// Copy constructor.
            /// </summary>
            /// <param name="setting">Object to copy settings.</param>
            internal VideoSettingIntegerReadOnly(VideoSettingIntegerReadOnly setting)
                : base(setting)
            {
            }

            /// <summary>
            /// Property holds setting value.
            /// </summary>
            public int Value { internal set { this.intValue = value; }  get { return intValue; } }
        }

        /// <summary>
        /// Every write to Value is clamped into MinValue..MaxValue.
        /// </summary>
        public class VideoSettingInteger : VideoSettingIntegerBase
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="minValue">Minimum value that this object may hold.</param>
            /// <param name="maxValue">Maximum value that this object may hold.</param>
            internal VideoSettingInteger(int minValue, int maxValue)
            {
                // Only the bounds are set here. The value starts at 0 from the base constructor.
                MinValue = minValue;
                MaxValue = maxValue;
            }

            /// <summary>
            /// Copy constructor.
            /// </summary>
            /// <param name="setting">Object to copy settings.</param>
            internal VideoSettingInteger(VideoSettingInteger setting) : base(setting)
            {
                // Copies the bounds as they are now, including any changes AdjustClock has made.
                MinValue = setting.MinValue;
                MaxValue = setting.MaxValue;
            }

            /// <summary>
            /// Property holds the setting value.
            /// </summary>
            public virtual int Value
            {
                // The lower bound is checked first. With 0..255, writing 300 stores 255 and
                // writing -5 stores 0. If MinValue exceeds MaxValue, every write ends at one of
                // the two bounds.
                set {if (value < MinValue) intValue = MinValue; else if (value > MaxValue) intValue = MaxValue; else intValue = value;}
                get {return intValue; }
            }

            /// <summary>
            /// Property holds the lower bound for a supported value.
            /// </summary>
            public int MinValue { internal set; get; }

            /// <summary>
            /// Property holds the upper bound for a supported value.
            /// </summary>
            public int MaxValue {internal set; get; }
        }

        /// <summary>Callback for the value setter of a VideoSettingIntegerCb object.</summary>
        /// <param name="newSetting">The new setting value.</param>
        internal delegate void SettingCallback (int newSetting);

        /// <summary>A video setting that calls a callback after it has been set.</summary>
        internal class VideoSettingIntegerCb : VideoSettingInteger
        {
            /// <summary>The callback to be called after the configured value has been set.</summary>
            private readonly SettingCallback settingCb;

            /// <summary>Sets the value. After that the callback is called if one is configured.</summary>
            /// <param name="value">The new value of the setting.</param>
            public override int Value
            {
                set
                {
                    // The base setter clamps first, so the callback receives the stored value, not
                    // the raw argument. For example, with 0..4096, writing 5000 passes 4096.
                    base.Value = value;
                    if (settingCb != null)
                        settingCb.Invoke (intValue);
                }
            }

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="minValue">Minimum value that this object may hold.</param>
            /// <param name="maxValue">Maximum value that this object may hold.</param>
            /// <param name="settingCb">The callback to be called after the configured value has been set.</param>
            internal VideoSettingIntegerCb (int minValue, int maxValue, SettingCallback settingCb)
                : base (minValue, maxValue)
            {
                // A null callback is allowed. This setting then behaves like a plain
                // VideoSettingInteger.
                this.settingCb = settingCb;
            }

            /// <summary>
            /// Copy constructor.
            /// </summary>
            /// <param name="setting">Object to copy settings.</param>
            /// <param name="settingCb">The callback to be called after the configured value has been set.</param>
            internal VideoSettingIntegerCb (VideoSettingInteger setting, SettingCallback settingCb)
                : base (setting)
            {
                // The source's callback is not carried over. The copy invokes only the callback
                // passed here.
                this.settingCb = settingCb;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        internal VideoSettings()
        {
            // Starting bounds for each setting. Only Clock and OffsetX have their bounds moved
            // later, by AdjustClock.
            Brightness = new VideoSettingInteger(0, 127);
            BrightnessRed = new VideoSettingInteger(0, 127);
            BrightnessGreen = new VideoSettingInteger(0, 127);
            BrightnessBlue = new VideoSettingInteger(0, 127);
            ContrastRed = new VideoSettingInteger(0, 255);
            ContrastGreen = new VideoSettingInteger(0, 255);
            ContrastBlue = new VideoSettingInteger(0, 255);
            // AdjustClock returns early while OffsetX or ResolutionX is still null. Both are
            // assigned after Clock.
            Clock     = new VideoSettingIntegerCb(0, clockMax, AdjustClock);
            Phase     = new VideoSettingInteger(0, 31);
            OffsetX   = new VideoSettingInteger(0, 512);
            OffsetY   = new VideoSettingInteger(0, 128);
            NoiseFilter = new VideoSettingInteger(0, 7);
            AutoColorCalibration = new VideoSettingBoolean();
            AutoAutoAdjust = new VideoSettingBoolean();
            ResetAllModes = new VideoSettingAction();
            ResetThisMode = new VideoSettingAction();
            ResetThisPort = new VideoSettingAction();
            SaveSettings = new VideoSettingAction();
            CancelSettings = new VideoSettingAction();
            ResolutionX  = new VideoSettingIntegerReadOnly();
            ResolutionY  = new VideoSettingIntegerReadOnly();
            // The read-only values stay at 0 until code inside this assembly sets them.
            RefreshRate  = new VideoSettingIntegerReadOnly();
        }

        /// <summary>
        /// Copy Constructs a video setting.
        /// </summary>
        internal VideoSettings(VideoSettings settings)
        {
            Brightness = new VideoSettingInteger(settings.Brightness);
            BrightnessRed     = new VideoSettingInteger(settings.BrightnessRed);
            BrightnessGreen   = new VideoSettingInteger(settings.BrightnessGreen);
            BrightnessBlue    = new VideoSettingInteger(settings.BrightnessBlue);
            ContrastRed       = new VideoSettingInteger(settings.ContrastRed);
            ContrastGreen     = new VideoSettingInteger(settings.ContrastGreen);
            ContrastBlue      = new VideoSettingInteger(settings.ContrastBlue);
            // Clock is rebuilt with this instance's AdjustClock. Changing the copy's clock
            // therefore adjusts the copy's OffsetX, not the source's.
            Clock = new VideoSettingIntegerCb(settings.Clock, AdjustClock);
            Phase             = new VideoSettingInteger(settings.Phase);
            OffsetX           = new VideoSettingInteger(settings.OffsetX);
            OffsetY           = new VideoSettingInteger(settings.OffsetY);
            NoiseFilter       = new VideoSettingInteger(settings.NoiseFilter);
            AutoColorCalibration = new VideoSettingBoolean(settings.AutoColorCalibration);
            AutoAutoAdjust       = new VideoSettingBoolean(settings.AutoAutoAdjust);
            ResetAllModes     = new VideoSettingAction(settings.ResetAllModes);
            ResetThisMode     = new VideoSettingAction(settings.ResetThisMode);
            ResetThisPort     = new VideoSettingAction(settings.ResetThisPort);
            SaveSettings      = new VideoSettingAction(settings.SaveSettings);
            CancelSettings    = new VideoSettingAction(settings.CancelSettings);
            ResolutionX       = new VideoSettingIntegerReadOnly(settings.ResolutionX);
            ResolutionY       = new VideoSettingIntegerReadOnly(settings.ResolutionY);
            RefreshRate       = new VideoSettingIntegerReadOnly(settings.RefreshRate);
        }

        /// <summary>
        /// Adjusts the accepted values of the clock and offset_x settings after the clock has been changed.
        /// </summary>
        /// <param name="clock">The new clock setting.</param>
        void AdjustClock (int clock)
        {
            // Without both settings, the new clock cannot be related to the offset, so nothing is
            // adjusted.
            if (OffsetX == null || ResolutionX == null)
                return;
            // offsetMin is used as OffsetX's upper bound. For example, clock 1344 with ResolutionX
            // 1024 gives 1344 - 1024 - 2 = 318.
            int offsetMin = clock - ResolutionX.Value - 2;
            OffsetX.MaxValue = offsetMin;
            // Changing MaxValue does not touch the stored value. A current offset above the new
            // bound has to be lowered explicitly here.
            if (OffsetX.Value > offsetMin)
                OffsetX.Value = offsetMin;
            // Clock's lower bound follows the resolution: ResolutionX 1024 gives 1026. The current
            // clock value is not re-clamped here.
            Clock.MinValue = ResolutionX.Value + 2;

            // The next clock may be at most clockRange above the value just set. For example, 1344
            // allows up to 1844, while 3800 gives 4300, which is capped to 4096.
            int clockMaxNew = clock + clockRange;
            if (clockMaxNew > clockMax)
                clockMaxNew = clockMax;
            Clock.MaxValue = clockMaxNew;
        }

        /// <summary>
        /// Gets a string representation of this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> containing data held by this object.
        /// </returns>
        /// <remarks>Overrides ToString() of <see cref="System.Object"/></remarks>
        public override string ToString()
        {
            return
                "brightness: " + Brightness.ToString() +
                "brightnessRed: " + BrightnessRed.ToString()  +
                "brightnessGreen: " + BrightnessGreen.ToString()  +
                "brightnessBlue: " + BrightnessBlue.ToString()  +
                "contrastRed: " + ContrastRed.ToString()  +
                "contrastGreen: " + ContrastGreen.ToString()  +
                "contrastBlue: " + ContrastBlue.ToString()  +
                "clock: " + Clock.ToString()  +
                "phase: " + Phase.ToString()  +
                "offsetX: " + OffsetX.ToString()  +
                "offsetY: " + OffsetY.ToString()  +
                "noiseFilter: " + NoiseFilter.ToString()  +
                "autoColorCalibration: " + AutoColorCalibration.ToString()  +
                "autoAutoAdjust: " + AutoAutoAdjust.ToString()  +
                "resetAllModes: " + ResetAllModes.ToString()  +
                "resetThisMode: " + ResetThisMode.ToString()  +
                "resetThisPort: " + ResetThisPort.ToString()  +
                "saveSettings: " + SaveSettings.ToString()  +
                "cancelSettings: " + CancelSettings.ToString()  +
                "resolutionX: " + ResolutionX.ToString()  +
                "resolutionY: " + ResolutionY.ToString()  +
                "refreshRate: " + RefreshRate.ToString();
        }

        /// <summary>
        /// Holds the video setting for brightness.
        /// </summary>
        public VideoSettingInteger Brightness { get; private set; }
        
        /// <summary>
        /// Holds the video setting for brightnessRed.
        /// </summary>
        public VideoSettingInteger BrightnessRed { get; private set; }

        /// <summary>
        /// Holds the video setting for brightnessGreen.
        /// </summary>
        public VideoSettingInteger BrightnessGreen { get; private set; }

        /// <summary>
        /// Holds the video setting for brightnessBlue.
        /// </summary>
        public VideoSettingInteger BrightnessBlue { get; private set; }

        /// <summary>
        /// Holds the video setting for contrastRed.
        /// </summary>
        public VideoSettingInteger ContrastRed { get; private set; }

        /// <summary>
        /// Holds the video setting for constrastGreen.
        /// </summary>
        public VideoSettingInteger ContrastGreen { get; private set; }

        /// <summary>
        /// Holds the video setting for contrastBlue.
        /// </summary>
        public VideoSettingInteger ContrastBlue { get; private set; }

        /// <summary>
        /// Holds the video setting for clock.
        /// </summary>
        public VideoSettingInteger Clock { get; private set; }

        /// <summary>
        /// Holds the video setting for phase.
        /// </summary>
        public VideoSettingInteger Phase { get; private set; }

        /// <summary>
        /// Holds the video setting for offsetX.
        /// </summary>
        public VideoSettingInteger OffsetX { get; private set; }

        /// <summary>
        /// Holds the video setting for offsetY.
        /// </summary>
        public VideoSettingInteger OffsetY { get; private set; }

        /// <summary>
        /// Holds the video setting for noiseFilter.
        /// </summary>
        public VideoSettingInteger NoiseFilter { get; private set; }

        /// <summary>
        /// Holds the video setting for autoColorCallibration.
        /// </summary>
        public VideoSettingBoolean AutoColorCalibration { get; private set; }

        /// <summary>
        /// Holds the video setting for autoAutoAdjust.
        /// </summary>
        public VideoSettingBoolean AutoAutoAdjust { get; private set; }

        /// <summary>
        /// Holds the video setting for resetAllModes.
        /// </summary>
        public VideoSettingAction ResetAllModes { get; private set; }

        /// <summary>
        /// Holds the video setting for resetThisMode.
        /// </summary>
        public VideoSettingAction ResetThisMode { get; private set; }

        /// <summary>
        /// Holds the video setting for resetThisPort.
        /// </summary>
        public VideoSettingAction ResetThisPort { get; private set; }

        /// <summary>
        /// Holds the video setting for saveSettings.
        /// </summary>
        public VideoSettingAction SaveSettings { get; private set; }

        /// <summary>
        /// Holds the video setting for cancelSettings.
        /// </summary>
        public VideoSettingAction CancelSettings { get; private set; }

        /// <summary>
        /// Holds the video resolution of the host system in X direction.
        /// </summary>
        public VideoSettingIntegerReadOnly ResolutionX { get; private set; }

        /// <summary>
        /// Holds the video resolution of the host system in Y direction.
        /// </summary>
        public VideoSettingIntegerReadOnly ResolutionY { get; private set; }

        /// <summary>
        /// Holds the screen refresh rate of the host system.
        /// </summary>
        public VideoSettingIntegerReadOnly RefreshRate { get; private set; }

        /// <summary>
        /// Absolute ceiling for Clock. It is also Clock's initial MaxValue.
        /// </summary>
        private const int clockMax = 4096;
        /// <summary>
        /// How far above the current clock the next Clock value may go.
        /// </summary>
        private const int clockRange = 500;
    }
}
