/*
 * Turns local mouse events into absolute target coordinates. Down and up events first update the
 * button mask, then every event goes through HandleMouse. When the point lies inside the control
 * it is descaled and sent; when it lies outside, the screen cursor is matched against the
 * associated graphical renderers, and the handler whose area contains it sends the event instead.
 * Events are sent only when the position or mask differs from the last one sent. Enter, leave,
 * activate and close reset that state, and DoMouseSync resends the last position after the
 * receiver syncs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using log4net;

using Com.Jalsarix.RcCore.Impl.Render;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Impl.Mouse
{
    class MouseHandlerAbsolute : MouseHandler
    {
        RemoteConsoleRendererGraphical renderer;

        public MouseHandlerAbsolute(RemoteConsoleRendererGraphical renderer, ILog logger) : base(renderer, logger)
        {
            this.renderer = renderer;
        }
        /// <summary>
        /// When true, events are forwarded even while the renderer does not have focus.
        /// </summary>
        public bool CaptureWithoutFocus { get; set; }

        override public void Close()
        {
            Clear();
        }
        override public void Activate()
        {
            Clear();
        }
        /// <summary>
        /// Resets the mask and the last sent position and mask. Afterwards, any event away from
        /// (0,0) or with a button held is sent, but an event at (0,0) with no buttons is still
        /// treated as a repeat and dropped.
        /// </summary>
        private void Clear()
        {
            ClearPointerMask();
            oldPos.X = oldPos.Y = 0;
            oldPointerMask = 0;
        }
        override protected int GetPointerMask()
        {
            return pointerMask;
        }
        override public void MouseEnter(object sender, EventArgs e)
        {
            logger.Debug("MouseEnter");
            Clear();
        }
        override public void MouseLeave(object sender, EventArgs e)
        {
            logger.Debug("MouseLeave");
            Clear();
        }
        override public void MouseDown(object sender, MouseEventArgs e)
        {
            pointerMask = GetPointerMask(e, true);
            logger.DebugFormat("MouseDown - ({0}:{1}) - {2}", e.X, e.Y, e.Button);
            HandleMouse(e);
        }
        override public void MouseUp(object sender, MouseEventArgs e)
        {
            pointerMask = GetPointerMask(e, false);
            logger.DebugFormat("MouseUp - ({0}:{1}) - {2}", e.X, e.Y, e.Button);
            HandleMouse(e);
        }
        override public void MouseMove(object sender, MouseEventArgs e)
        {
            HandleMouse(e);
        }
        override public void DoMouseSync(RcCoreConstants.MouseSyncType syncType)
        {
            MouseEventReceiver receiver = renderer.GetMouseEventReceiver();
            if (receiver != null)
            {
                receiver.HandleMouseSync(syncType);
                // Resends the last sent position together with the current mask, so the target has
                // this state again after the sync.
                receiver.AbsoluteMouseEventReceived(oldPos.X, oldPos.Y, (uint)pointerMask);
            }
        }
        override public void HandleMouseSyncHotkey()
        {
            DoMouseSync(RcCoreConstants.MouseSyncType.FAST);
        }
        private void HandleMouse(MouseEventArgs e)
        {
            int mouseX = e.X;
            int mouseY = e.Y;
            MouseEventReceiver receiver = renderer.GetMouseEventReceiver();

            if (receiver != null)
            {
                if (CaptureWithoutFocus || renderer.Focused)
                {
                    // Points beyond the client size are resolved through the screen cursor
                    // position. A point exactly at Width or Height still counts as inside.
                    if (mouseX < 0 || mouseY < 0 || mouseX > renderer.Size.Width || mouseY > renderer.Size.Height)
                    {
                        Point p = Cursor.Position;
                        // The first associated renderer whose on-screen client rectangle contains
                        // the cursor takes the event, using this handler's mask. For example, a
                        // cursor at (500,300) with the rectangle at left 400, top 200 gives
                        // (100,100) before descaling. If no rectangle matches, nothing is sent.
                        foreach (MouseHandlerAbsolute handler in AssociatedMouseHandlers)
                        {
                            Rectangle r = handler.renderer.RectangleToScreen(handler.renderer.ClientRectangle);
                            if (r.Contains(p))
                            {
                                mouseX = p.X - r.Left;
                                mouseY = p.Y - r.Top;
                                handler.renderer.DescalePoint(ref mouseX, ref mouseY);
                                handler.HandleMouse(mouseX, mouseY, pointerMask);
                                return;
                            }
                        }
                    }
                    else
                    {
                        renderer.DescalePoint(ref mouseX, ref mouseY);
                        HandleMouse(mouseX, mouseY, pointerMask);
                    }
                }
            }
        }
        /// <summary>
        /// Runs on whichever handler was picked, so duplicates are checked against that handler's
        /// own oldPos and oldPointerMask; a change in position or mask updates them and sends.
        /// </summary>
        private void HandleMouse(int x, int y, int pointerMask)
        {
            MouseEventReceiver receiver = renderer.GetMouseEventReceiver();
            if (receiver != null)
            {
                if (oldPos.X != x || oldPos.Y != y || oldPointerMask != pointerMask)
                {
                    oldPos.X = x;
                    oldPos.Y = y;
                    oldPointerMask = pointerMask;
                    receiver.AbsoluteMouseEventReceived(x, y, (uint)pointerMask);
                }
            }
        }
        /// <summary>
        /// Builds a new list on each access from the handlers of associated cores whose renderer is
        /// graphical and whose handler is absolute; all other cores are skipped.
        /// </summary>
        private List<MouseHandlerAbsolute> AssociatedMouseHandlers
        {
            get
            {
                List<MouseHandlerAbsolute> handlers = new List<MouseHandlerAbsolute>();

                foreach (AssociatedRcCore client in renderer.AssociatedRcCores)
                {
                    RemoteConsoleRenderer r = ((RcCoreImpl)client.RcCore).Renderer;
                    if ((r is RemoteConsoleRendererGraphical) == false)
                    {
                        continue;
                    }
                    MouseHandler mh = ((RemoteConsoleRendererGraphical)r).GetMouseHandler();
                    if ((mh is MouseHandlerAbsolute) == false)
                    {
                        continue;
                    }
                    handlers.Add((MouseHandlerAbsolute)mh);
                }
                return handlers;
            }
        }
    }
}
