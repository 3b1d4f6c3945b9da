/*
 * Declares three scan callbacks: a session created with a referral id, a notification received,
 * and a disconnect with its side and exception.
 */
using System;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Scan.Impl
{
    interface EventsListenerManager
    {
        void HandleInvokeScanSessionCreated(int referralId);
        void HandleReceivedNotification(NotificationEvent evt);
        void HandleDisconnected(bool disconnectedLocally, Exception e);
    } // interface EventsListenerManager
} // namespace Com.Jalsarix.RcCore.Scan.Impl
