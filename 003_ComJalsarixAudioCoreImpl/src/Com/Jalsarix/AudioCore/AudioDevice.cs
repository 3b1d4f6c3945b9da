using System.Collections.Generic;
using Com.Jalsarix.AudioCore.Impl.Audio;

namespace Com.Jalsarix.AudioCore
{
    /// <summary>
    /// A local playback or capture device with the formats it supports; ToString is its name.
    /// </summary>
    public abstract class AudioDevice
    {
        public List<AudioFormat> SupportedFormats { get; private set; }

        internal AudioDevice(List<AudioFormat> formats)
        {
            SupportedFormats = formats;
        }

        public static List<AudioDevice> PlaybackDevices
        {
            get { return DeviceEnumerator.Enumerator.EnumeratePlaybackDevices(); }
        }

        public static List<AudioDevice> CaptureDevices
        {
            get { return DeviceEnumerator.Enumerator.EnumerateCaptureDevices(); }
        }

        /// <summary>True when the machine has a playback or a capture device.</summary>
        public static bool AudioDevicesAvailable
        {
            get { return PlaybackDevices.Count > 0 || CaptureDevices.Count > 0; }
        }
    }
}
