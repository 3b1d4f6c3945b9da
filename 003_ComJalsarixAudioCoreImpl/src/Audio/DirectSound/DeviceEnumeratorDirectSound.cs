/*
 * Builds the playback and capture device lists from the names that DirectSound reports. Names
 * collects the descriptions through a callback, and each enumerate method pairs every kept name
 * with its position in the list, used as the device number. Every device is offered the same
 * sixteen formats.
 */
using System;
using System.Collections.Generic;
using Com.Jalsarix.AudioCore.Impl.Audio.PInvoke;
using Com.Jalsarix.AudioCore.Impl.Audio.WaveIn;
using Com.Jalsarix.AudioCore.Impl.Audio.WaveOut;

namespace Com.Jalsarix.AudioCore.Impl.Audio.DirectSound
{
    /// <summary>
    /// Lists the devices by their DirectSound names. The entry without a GUID (the primary driver)
    /// is left out; the others are, in order, the waveOut and waveIn devices 0, 1, ...
    /// </summary>
    internal class DeviceEnumeratorDirectSound : DeviceEnumerator
    {
        /// <summary>
        /// The same list object is handed to every device created below.
        /// </summary>
        private static readonly List<AudioFormat> Formats = new List<AudioFormat> {
            AF_44100_16_2, AF_44100_16_1, AF_44100_8_2, AF_44100_8_1,
            AF_22050_16_2, AF_22050_16_1, AF_22050_8_2, AF_22050_8_1,
            AF_11025_16_2, AF_11025_16_1, AF_11025_8_2, AF_11025_8_1,
            AF_8000_16_2, AF_8000_16_1, AF_8000_8_2, AF_8000_8_1
        };

        private static List<string> Names(bool capture)
        {
            List<string> names = new List<string>();
            // A null GUID pointer marks the entry to skip. Returning true lets the enumeration go
            // on to the next device.
            DSound.DSEnumCallback cb = (guid, description, module, context) =>
            {
                if (guid != IntPtr.Zero)
                {
                    names.Add(description);
                }
                return true;
            };
            try
            {
                if (capture)
                    DSound.DirectSoundCaptureEnumerate(cb, IntPtr.Zero);
                else
                    DSound.DirectSoundEnumerate(cb, IntPtr.Zero);
            }
            catch (DllNotFoundException)
            {
                // No sound system: no devices.
            }
            // Keeps the delegate from being collected while native code can still call it through
            // the marshalled function pointer.
            GC.KeepAlive(cb);
            return names;
        }

        protected internal override List<AudioDevice> EnumeratePlaybackDevices()
        {
            List<AudioDevice> devices = new List<AudioDevice>();
            List<string> names = Names(false);
            for (int i = 0; i < names.Count; i++)
            {
                // The index among the kept names, not among all DirectSound entries, becomes the
                // device number.
                devices.Add(new AudioDeviceWaveOut((uint)i, names[i], Formats));
            }
            return devices;
        }

        protected internal override List<AudioDevice> EnumerateCaptureDevices()
        {
            List<AudioDevice> devices = new List<AudioDevice>();
            List<string> names = Names(true);
            for (int i = 0; i < names.Count; i++)
            {
                devices.Add(new AudioDeviceWaveIn((uint)i, names[i], Formats));
            }
            return devices;
        }
    }
}
