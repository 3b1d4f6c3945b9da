/*
 * Raises delegates on the thread of a Windows Forms control, so subclasses can fire events from
 * worker threads. Every Handle, HandleResult and HandleWait overload packs its arguments into an
 * array and passes it to HandleEvent. HandleEvent puts the dispatcher itself in front of those
 * arguments as the sender. When the control's thread must run the call, Handle queues it without
 * waiting. HandleResult and HandleWait block until that thread has run it, and only HandleResult
 * returns the value.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics.Contracts;

namespace Com.Jalsarix.Core
{
    public class EventDispatcher
    {
        protected readonly Control parentControl;

        public EventDispatcher(Control parentControl)
        {
            this.parentControl = parentControl;
        }

        /// <summary>
        /// Returns null when there is no delegate, when the call is queued with BeginInvoke, or
        /// when the delegate returns void; otherwise it returns the delegate's result.
        /// </summary>
        protected object HandleEvent(Delegate d, bool waitForResult,
                                     object[] inargs)
        {
            // We have nothing to trigger if there are no listeners.
            if (d == null || (d.GetInvocationList().Length == 0))
            {
                return null;
            }

            object[] args;

            if (inargs == null)
            {
                args = new object[] { this };
            }
            else
            {
                // For example, inargs {a, b} becomes {this, a, b}, so every delegate passed here
                // must take the sender as its first parameter.
                args = new object[inargs.Length + 1];
                args[0] = this;

                // renumbering
                for (int i = 0; i < inargs.Length; i++)
                {
                    args[i + 1] = inargs[i];
                }
            }

            object result = null;

            // With no parent control, or when already on its thread, the delegate runs
            // synchronously here even if waitForResult is false.
            if (parentControl != null && parentControl.InvokeRequired)
            {
                if (waitForResult)
                {
                    result = parentControl.Invoke(d, args);
                }
                else
                {
                    // Returns before the delegate runs, so result stays null and the caller does
                    // not see the handler's outcome.
                    parentControl.BeginInvoke(d, args);
                }
            }
            else
            {
                // DynamicInvoke wraps any exception thrown by a handler in a
                // TargetInvocationException.
                result = d.DynamicInvoke(args);
            }

            return result;
        }

        protected void Handle(Delegate d)
        {
            HandleEvent(d, false, null);
        }

        protected void Handle(Delegate d, object[] args)
        {
            HandleEvent(d, false, args);
        }

        protected void Handle(Delegate d, object arg1)
        {
            HandleEvent(d, false, new object[] { arg1 });
        }

        protected void Handle(Delegate d, object arg1, object arg2)
        {
            HandleEvent(d, false, new object[] { arg1, arg2 });
        }

        protected void Handle(Delegate d, object arg1, object arg2, object arg3)
        {
            HandleEvent(d, false, new object[] { arg1, arg2, arg3 });
        }

        protected object HandleResult(Delegate d)
        {
            return HandleEvent(d, true, null);
        }

        protected object HandleResult(Delegate d, object[] args)
        {
            return HandleEvent(d, true, args);
        }

        protected object HandleResult(Delegate d, object arg1)
        {
            return HandleEvent(d, true, new object[] { arg1 });
        }

        protected object HandleResult(Delegate d, object arg1, object arg2)
        {
            return HandleEvent(d, true, new object[] { arg1, arg2 });
        }

        protected object HandleResult(Delegate d, object arg1, object arg2, object arg3)
        {
            return HandleEvent(d, true, new object[] { arg1, arg2, arg3 });
        }

        protected void HandleWait(Delegate d)
        {
            HandleEvent(d, true, null);
        }

        protected void HandleWait(Delegate d, object[] args)
        {
            HandleEvent(d, true, args);
        }

        protected void HandleWait(Delegate d, object arg1)
        {
            HandleEvent(d, true, new object[] { arg1 });
        }

        protected void HandleWait(Delegate d, object arg1, object arg2)
        {
            HandleEvent(d, true, new object[] { arg1, arg2 });
        }

        protected void HandleWait(Delegate d, object arg1, object arg2, object arg3)
        {
            HandleEvent(d, true, new object[] { arg1, arg2, arg3 });
        }
    }

}
