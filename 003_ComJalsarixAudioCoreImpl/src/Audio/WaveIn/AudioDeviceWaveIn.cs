/*
 * Describes a waveIn device by its index and name and creates capture objects for it. It has no
 * playback side.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace Com.Jalsarix.AudioCore.Impl.Audio.WaveIn
{
    /// <summary>
    /// A capture device, recorded through waveIn.
    /// </summary>
    internal class AudioDeviceWaveIn : AudioDeviceImpl
    {
        /// <summary>
        /// The index passed to waveInOpen, which the capture also compares with the device count.
        /// </summary>
        internal UInt32 DeviceId { get; private set; }
        private readonly string _name;

        public AudioDeviceWaveIn(UInt32 deviceId, string name, List<AudioFormat> formats)
            : base(formats)
        {
            DeviceId = deviceId;
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }

        internal override AudioCapture LoadCapture(ILog logger, AudioFormat format, AudioCoreImpl coreImpl, AudioConsumer consumer)
        {
            // Each call creates a new capture bound to this device index.
            return new AudioCaptureWaveIn(DeviceId, logger, format, coreImpl, consumer);
        }

        /// <summary>
        /// This device records only; playback always returns null.
        /// </summary>
        internal override AudioPlayback LoadPlayback(ILog logger, AudioFormat format, AudioCoreImpl coreImpl)
        {
            return null;
        }
    }
}
