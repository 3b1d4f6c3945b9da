/*
 * Handler that takes no local mouse input: every button, move and enter/leave handler is empty,
 * and the mask is always 0. Wheel events still pass through the base class. Only DoMouseSync acts;
 * it asks the receiver to sync and then sends an absolute event at (0,0) with no buttons.
 */
using System;
using System.Windows.Forms;

using log4net;

using Com.Jalsarix.RcCore.Impl.Render;

namespace Com.Jalsarix.RcCore.Impl.Mouse
{
    class MouseHandlerSimple : MouseHandler
    {
        public MouseHandlerSimple(RemoteConsoleRenderer renderer, ILog logger) : base(renderer, logger)
        {
        }

        override public void DoMouseSync(RcCoreConstants.MouseSyncType syncType)
        {
            MouseEventReceiver receiver = ar.GetMouseEventReceiver();
            if (receiver != null)
            {
                receiver.HandleMouseSync(syncType);

                // move mouse to 0/0 to make hidden mouse cursors on target disappear
                receiver.AbsoluteMouseEventReceived(0, 0, 0);
            }
        }

        override public void HandleMouseSyncHotkey()
        {
        }

        override protected int GetPointerMask()
        {
            // No buttons are tracked here, so the mask is always empty.
            return 0;
        }

        override public void MouseDown(object sender, MouseEventArgs e)
        {
        }

        override public void MouseEnter(object sender, EventArgs e)
        {
        }

        override public void MouseLeave(object sender, EventArgs e)
        {
        }

        override public void MouseMove(object sender, MouseEventArgs e)
        {
        }

        override public void MouseUp(object sender, MouseEventArgs e)
        {
        }
    }
}
