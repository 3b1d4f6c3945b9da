/*
 * Declares one callback that takes a key code and whether the key was released.
 */
namespace Com.Jalsarix.RcCore.Impl.Keyboard
{
    interface KeyboardEventReceiver
    {
        void KeyboardEventReceived(uint rcKeyCode, bool released);
    } // interface KeyboardEventReceiver
} // namespace Com.Jalsarix.RcCore.Impl.Keyboard
