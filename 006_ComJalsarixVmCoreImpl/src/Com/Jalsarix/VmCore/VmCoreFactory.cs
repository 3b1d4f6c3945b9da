using System.Windows.Forms;

using Com.Jalsarix.VmCore.Impl;

namespace Com.Jalsarix.VmCore
{
    /// <summary>
    /// Factory to create VmCore instances
    /// </summary>
    public static class VmCoreFactory
    {
        /// <summary>
        /// Returns a new VmCore object that can be used to configure the layers
        /// and start a new redirection. Layers have to be configured in lowest to
        /// highest sequence.
        /// 
        /// <para>The VmCore object will be automatically disposed, once the
        /// top layer is disconnected (so no disposing is required).</para>
        /// </summary>
        public static VmCore LoadVmCore(log4net.ILog logger, Control parentControl, int massStorageIndex)
        {
            // The massStorageIndex and parent control are handed through unchanged; the returned
            // object disposes itself when its top layer disconnects.
            return VmCoreImpl.LoadVmCore(logger, parentControl, massStorageIndex);
        }
    }
}
