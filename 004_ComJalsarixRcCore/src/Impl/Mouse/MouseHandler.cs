/*
 * Base for mouse input handlers that feed a renderer's mouse event receiver. It keeps a button
 * bitmask that is updated from Windows button events, plus the last sent position and mask, for
 * subclasses to use. Wheel forwarding is shared by all handlers; button, move, enter/leave and
 * sync handling are left to subclasses. The lifecycle methods are empty hooks that subclasses
 * override as needed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using log4net;

using Com.Jalsarix.RcCore.Impl.Render;

namespace Com.Jalsarix.RcCore.Impl.Mouse
{
    abstract class MouseHandler : IDisposable
    {
        /// <summary>
        /// Bits that are OR-ed into the pointer mask: left, middle, right, then the two extra
        /// buttons.
        /// </summary>
        public const int BUTTON_1 = 0x1;
        public const int BUTTON_2 = 0x2;
        public const int BUTTON_3 = 0x4;
        public const int BUTTON_4 = 0x8;
        public const int BUTTON_5 = 0x10;
        /// <summary>
        /// Current pressed-button mask, kept across events by GetPointerMask(e, down).
        /// </summary>
        protected int pointerMask;

        protected Point oldPos = new Point(0, 0);
        protected RemoteConsoleRenderer ar;
        protected ILog logger;
        protected int oldPointerMask = 0;

        public MouseHandler(RemoteConsoleRenderer renderer, ILog logger)
        {
            ar = renderer;
            this.logger = logger;
        }
        virtual public void Close()
        {
        }
        virtual public void Activate()
        {
        }
        virtual public void Deactivate()
        {
        }
        virtual public void Dispose()
        {
        }
        /// <summary>
        /// Sets (down) or clears (up) the bit for the event's button in currBtns. A button with no
        /// mapping leaves mouseBtn at 0, so the mask comes back unchanged. Example: currBtns 0x1
        /// plus a right-button down gives 0x5, and a later left-button up gives 0x4.
        /// </summary>
        private int ProcessMouseButtonEvent(MouseEventArgs e, int currBtns, bool down)
        {
            MouseButtons winMouseBtn = e.Button;
            int mouseBtn = 0;
            int newBtns = 0;

            if (winMouseBtn == MouseButtons.Left)
            {
                mouseBtn = BUTTON_1;
            }
            else if (winMouseBtn == MouseButtons.Middle)
            {
                mouseBtn = BUTTON_2;
            }
            else if (winMouseBtn == MouseButtons.Right)
            {
                mouseBtn = BUTTON_3;
            }
            else if (winMouseBtn == MouseButtons.XButton1)
            {
                mouseBtn = BUTTON_4;
            }
            else if (winMouseBtn == MouseButtons.XButton2)
            {
                mouseBtn = BUTTON_5;
            }

            if (down)
            {
                newBtns = currBtns | mouseBtn;
            }
            else
            {
                newBtns = currBtns & ~mouseBtn;
            }
            return newBtns;
        }
        /// <summary>
        /// Stores the result back into pointerMask before returning it, so successive press and
        /// release events build on each other.
        /// </summary>
        protected int GetPointerMask(MouseEventArgs e, bool down)
        {
            pointerMask = ProcessMouseButtonEvent(e, pointerMask, down);
            return pointerMask;
        }
        protected void ClearPointerMask()
        {
            pointerMask = 0;
        }
        abstract protected int GetPointerMask();

        abstract public void MouseDown(object sender, MouseEventArgs e);
        abstract public void MouseUp(object sender, MouseEventArgs e);
        abstract public void MouseMove(object sender, MouseEventArgs e);
        abstract public void MouseEnter(object sender, EventArgs e);
        abstract public void MouseLeave(object sender, EventArgs e);
        abstract public void DoMouseSync(RcCoreConstants.MouseSyncType syncType);
        abstract public void HandleMouseSyncHotkey();

        public void MouseWheel(object sender, MouseEventArgs e)
        {
            MouseEventReceiver receiver = ar.GetMouseEventReceiver();
            logger.DebugFormat("Wheel - Delta: {0}", e.Delta);

            if (receiver != null)
            {
                // Only the direction of the wheel is forwarded, not its size: a delta of 120 sends
                // -1, while -240 or 0 sends 1.
                receiver.MouseWheelEventReceived( e.Delta > 0 ? -1 : 1, 0 );
            }
        }
    }
}
