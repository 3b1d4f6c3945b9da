/*
 * Adds factory methods to AudioDevice: each concrete device builds its own capture or playback
 * object for a logger, a format and the core, and LoadCapture also takes the consumer that
 * receives captured data.
 */
using System.Collections.Generic;
using Com.Jalsarix.Core;
using log4net;

namespace Com.Jalsarix.AudioCore.Impl.Audio
{
    /// <summary>
    /// Represents an audio device (both playback and capture).
    /// </summary>
    internal abstract class AudioDeviceImpl : AudioDevice
    {
        public AudioDeviceImpl(List<AudioFormat> formats)
            : base(formats)
        {
        }

        internal abstract AudioCapture LoadCapture(ILog logger,
                                                   AudioFormat format, 
                                                   AudioCoreImpl coreImpl,
                                                   AudioConsumer consumer);

        internal abstract AudioPlayback LoadPlayback(ILog logger, AudioFormat format, AudioCoreImpl coreImpl);
    }
}
