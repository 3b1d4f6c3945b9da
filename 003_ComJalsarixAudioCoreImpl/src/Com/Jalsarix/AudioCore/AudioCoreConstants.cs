namespace Com.Jalsarix.AudioCore
{
    public static class AudioCoreConstants
    {
        /// <summary>
        /// The state of the playback (speaker) or capture (microphone) side of a session.
        /// </summary>
        public enum DeviceState
        {
            DISCONNECTED,
            DISABLED,
            MUTED,
            PLAYING
        }
    }
}
