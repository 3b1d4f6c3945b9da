/*
 * Session variant that skips renderer selection and always creates a RemoteConsoleRendererSimple
 * bound to the logger and this session.
 */
using Com.Jalsarix.RcCore.Impl.Render;
using System.Windows.Forms;

namespace Com.Jalsarix.RcCore.Impl {
    internal class RcCoreImplSimple : RcCoreImpl {
        public RcCoreImplSimple(log4net.ILog logger, Control parentControl) : base(logger, parentControl) {
        }

        protected override RemoteConsoleRenderer LoadRenderer(Control parent) {
            return new RemoteConsoleRendererSimple(logger, this);
        }
    }
}
