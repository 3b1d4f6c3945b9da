/*
 * Graphical core variant whose only change is renderer loading. It forwards to the base
 * two-argument LoadRenderer with true as the flag.
 */
namespace Com.Jalsarix.RcCore.Impl
{
    using Com.Jalsarix.RcCore.Impl.Render;
    using log4net;
    using System.Drawing;
    using System.Windows.Forms;

    internal class RcCoreImplAccelerated : RcCoreImplGraphical
    {
        public RcCoreImplAccelerated(ILog logger, Control parentControl, 
                                     Size? initialResolution) : 
            base(logger, parentControl, initialResolution)
        {
        }

        protected override RemoteConsoleRenderer LoadRenderer(Control parent)
        {
            // This flag value is the only behaviour that differs from the base class.
            return LoadRenderer(parent, true);
        }
    }
}
