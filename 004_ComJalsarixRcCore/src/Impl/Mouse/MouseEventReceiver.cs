/*
 * Declares callbacks for mouse input, each with a button mask: absolute positions as ints or
 * doubles, relative moves and wheel rotation, plus a request to resynchronise the pointer.
 */
namespace Com.Jalsarix.RcCore.Impl.Mouse
{
    interface MouseEventReceiver
    {
        void AbsoluteMouseEventReceived(int x, int y, uint buttons);
        void AbsoluteMouseEventReceived(double x, double y, uint buttons);
        void RelativeMouseEventReceived(int x, int y, uint buttons);
        void MouseWheelEventReceived(int rotation, uint buttons);
        void HandleMouseSync(RcCoreConstants.MouseSyncType type);

    } // interface MouseEventReceiver
} // namespace Com.Jalsarix.RcCore.Impl.Mouse
