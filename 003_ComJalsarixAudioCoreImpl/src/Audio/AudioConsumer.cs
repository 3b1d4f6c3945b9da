namespace Com.Jalsarix.AudioCore.Impl.Audio
{
    /// <summary>
    /// Takes audio data: the playback device the device's sound, the protocol the captured sound.
    /// </summary>
    internal interface AudioConsumer
    {
        void ConsumeAudioData(AudioFormat format, byte[] buffer, int offset, int size);
    }
}
