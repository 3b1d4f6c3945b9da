/*
 * Provides the one enumerator the process uses, created on first use as the DirectSound
 * implementation, plus a shared set of audio formats that subclasses can use to describe devices.
 * Subclasses return playback and capture devices as lists of AudioDevice.
 */
using System.Collections.Generic;

namespace Com.Jalsarix.AudioCore.Impl.Audio
{
    internal abstract class DeviceEnumerator
    {
        /// <summary>
        /// Sixteen formats: four rates, each with 16 and 8 bits and two and one channels; each
        /// field name repeats its three constructor arguments in order.
        /// </summary>
        protected static AudioFormat AF_44100_16_2 = new AudioFormat(44100, 16, 2);
        protected static AudioFormat AF_44100_16_1 = new AudioFormat(44100, 16, 1);
        protected static AudioFormat AF_44100_8_2 = new AudioFormat(44100, 8, 2);
        protected static AudioFormat AF_44100_8_1 = new AudioFormat(44100, 8, 1);

        protected static AudioFormat AF_22050_16_2 = new AudioFormat(22050, 16, 2);
        protected static AudioFormat AF_22050_16_1 = new AudioFormat(22050, 16, 1);
        protected static AudioFormat AF_22050_8_2 = new AudioFormat(22050, 8, 2);
        protected static AudioFormat AF_22050_8_1 = new AudioFormat(22050, 8, 1);

        protected static AudioFormat AF_11025_16_2 = new AudioFormat(11025, 16, 2);
        protected static AudioFormat AF_11025_16_1 = new AudioFormat(11025, 16, 1);
        protected static AudioFormat AF_11025_8_2 = new AudioFormat(11025, 8, 2);
        protected static AudioFormat AF_11025_8_1 = new AudioFormat(11025, 8, 1);

        protected static AudioFormat AF_8000_16_2 = new AudioFormat(8000, 16, 2);
        protected static AudioFormat AF_8000_16_1 = new AudioFormat(8000, 16, 1);
        protected static AudioFormat AF_8000_8_2 = new AudioFormat(8000, 8, 2);
        protected static AudioFormat AF_8000_8_1 = new AudioFormat(8000, 8, 1);

        private static DeviceEnumerator enumerator = null;

        protected DeviceEnumerator()
        {
        }

        /// <summary>
        /// The first read creates the DirectSound enumerator and caches it in enumerator; later
        /// reads return that same instance.
        /// </summary>
        public static DeviceEnumerator Enumerator
        {
            get
            {
                return enumerator ??
                       (enumerator = new Impl.Audio.DirectSound.DeviceEnumeratorDirectSound());
            }
        }

        protected internal abstract List<AudioDevice> EnumeratePlaybackDevices();

        protected internal abstract List<AudioDevice> EnumerateCaptureDevices();
    }
}
