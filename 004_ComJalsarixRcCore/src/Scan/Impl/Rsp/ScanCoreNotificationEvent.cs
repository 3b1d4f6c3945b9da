/*
 * Defines the scan core's notification event by forwarding to the base NotificationEvent
 * constructors, and adds a Clone that keeps the derived type.
 */
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp
{
    class ScanCoreNotificationEvent : NotificationEvent
    {
        /// <summary>
        /// The short form uses 0 for flags.
        /// </summary>
        public ScanCoreNotificationEvent(int errorCode)
            : this(0, errorCode)
        { }

        public ScanCoreNotificationEvent(int flags, int errorCode)
            : base(flags, errorCode)
        { }

        public ScanCoreNotificationEvent(int flags, int errorCode, bool clientOnly, string errorMessage)
            :base(flags, errorCode, clientOnly, errorMessage)
        {}

        /// <summary>
        /// The copy carries flags, error code, client-only flag and message into a new
        /// ScanCoreNotificationEvent, so clones keep the scan type.
        /// </summary>
        public override Core.NotificationEvent Clone()
        {
            return new ScanCoreNotificationEvent(this.flags, this.ErrorCode, this.ClientGeneratedError, this.errorMessage);
        }
    }
}
