using System;

namespace Com.Jalsarix.AudioCore.Impl.Audio
{
    /// <summary>
    /// Plays the device's sound on a local device.
    /// </summary>
    internal interface AudioPlayback : AudioConsumer, IDisposable
    {
        void Test();
        void Activate();
        void Close();
        void Pause();
        void Resume();
        bool Reconfigure(AudioFormat format);
        void SetBlockDuration(int durationMs);
        void CheckDevice();
        void FlushBuffers();
    }
}
