/*
 * Delegate types for the AudioCore events that report a side's new state or format.
 */
namespace Com.Jalsarix.AudioCore
{
    public static class AudioEventHandler
    {
        public delegate void DeviceStateChangedHandler(object sender, AudioCoreConstants.DeviceState state);
        public delegate void DeviceAudioFormatChangedHandler(object sender, AudioFormat format);
    }
}
