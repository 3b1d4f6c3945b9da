/*
 * Gives callers an AudioCore by passing the logger and parent control to
 * AudioCoreImpl.LoadAudioCore.
 */
using System.Windows.Forms;
using log4net;

namespace Com.Jalsarix.AudioCore
{
    public static class AudioCoreFactory
    {
        public static AudioCore LoadAudioCore(ILog logger, Control parentControl)
        {
            return Impl.AudioCoreImpl.LoadAudioCore(logger, parentControl);
        }
    }
}
