/*
 * Notification event for RAP that carries a flags value and an error code. Clone copies the flags,
 * code, client-only flag and message into a new instance. Message text comes from
 * GetMessageString, which returns the same translated "Unknown error" text for every code.
 */
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.AudioCore.Impl.Rap
{
    class RapNotificationEvent : NotificationEvent
    {
        public RapNotificationEvent(int flags, int errorCode) : base(flags, errorCode)
        {
        }

        public RapNotificationEvent(int flags, int errorCode, bool clientOnly, string errorMessage) : base(flags, errorCode, clientOnly, errorMessage)
        {
        }

        public override NotificationEvent Clone()
        {
            return new RapNotificationEvent(flags, ErrorCode, ClientGeneratedError, errorMessage);
        }

        public override string GetMessage()
        {
            return GetMessageString(ErrorCode);
        }

        public static string GetMessageString(int errorCode)
        {
            return T.@_("Unknown error");
        }
    }
}
