/*
 * Decides whether an audio device matches a stored name: the strings are equal, or both are longer
 * than 30 characters and share their first 30.
 */
using Com.Jalsarix.AudioCore;

namespace Com.Jalsarix.KxGui.Helpers
{
    static class AudioHelper
    {
        private const int matchLen = 30;

        public static bool DeviceMatches(AudioDevice audioDevice, string device)
        {
            // A null or empty stored name matches no device.
            if (string.IsNullOrEmpty(device))
            {
                return false;
            }

            var other = audioDevice.ToString();
            return other.Equals(device) || (other.Length > matchLen && device.Length > matchLen && other.Substring(0, matchLen).Equals((device.Substring(0, matchLen))));
        }
    }
}
