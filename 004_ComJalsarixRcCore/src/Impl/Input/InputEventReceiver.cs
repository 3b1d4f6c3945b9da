namespace Com.Jalsarix.RcCore.Impl.Input
{
    /// <summary>
    /// Takes the console's input: relative mouse moves, wheel turns and key codes.
    /// </summary>
    interface InputEventReceiver
    {
        void RelativeMouseEventReceived(int dx, int dy, uint buttonMask);
        void MouseWheelEventReceived(int rotation, uint buttonMask);
        void KeyboardEventReceived(uint rcKeyCode, bool released);
    }
}
