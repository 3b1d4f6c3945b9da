/*
 * Describes a playback-only device known by a numeric id: LoadPlayback builds an
 * AudioPlaybackWaveOut for its DeviceId, LoadCapture gives null, and ToString returns the name
 * passed in.
 */
using System;
using System.Collections.Generic;
using Com.Jalsarix.Core;
using log4net;
using Com.Jalsarix.AudioCore.Impl.Audio.PInvoke;

namespace Com.Jalsarix.AudioCore.Impl.Audio.WaveOut
{
    internal class AudioDeviceWaveOut : AudioDeviceImpl
    {
        /// <summary>
        /// Id handed to every playback object this device creates.
        /// </summary>
        internal UInt32 DeviceId { get; private set; }
        private readonly string _name;
        public AudioDeviceWaveOut(UInt32 deviceId,
                                  string name,
                                  List<AudioFormat> formats)
            : base(formats)
        {
            DeviceId = deviceId;
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }

        internal override AudioCapture LoadCapture(ILog logger, 
                                                   AudioFormat format, 
                                                   AudioCoreImpl coreImpl,
                                                   AudioConsumer consumer)
        {
            // This device type offers no capture object, so callers get null.
            return null;
        }

        internal override AudioPlayback LoadPlayback(ILog logger, AudioFormat format, AudioCoreImpl coreImpl)
        {
            return new AudioPlaybackWaveOut(DeviceId, logger, format, coreImpl);
        }
    }
}
