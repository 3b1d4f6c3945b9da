/*
 * Uses the base on-screen display class unchanged, binding it to a graphical renderer.
 */
using System.Drawing.Imaging;
using Com.Jalsarix.Core;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.RcCore.Impl.Render {
internal class RemoteConsoleOsdGdi : RemoteConsoleOsd {
    public RemoteConsoleOsdGdi(RemoteConsoleRendererGraphical renderer) : base(renderer) {
    }

}

}
