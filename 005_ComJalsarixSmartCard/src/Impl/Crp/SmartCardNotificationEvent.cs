using Com.Jalsarix.Core;
using System.Windows.Forms;

namespace Com.Jalsarix.SmartCard.Impl.Crp
{
    /// <summary>
    /// Smart Card  notification Event 
    /// </summary>
    /// <remarks>
    /// Note that flags must be set such that it is never equal to Jalsarix.Core.NotificationEvent.BEGIN_BATCH.
    /// Otherwise we can't distinguish between an empty notification event and a notification message that
    /// starts a batch of events.
    /// </remarks>
    sealed class SmartCardNotificationEvent : NotificationEvent
    {
        /// <summary>
        /// Flags of an event: ERROR carries the quit flag, so the session ends.
        /// </summary>
        public static class Source
        {
            public const int ERROR = UserNotfFlagQuit;
        }

        /// <summary>
        /// Codes of the events the client raises itself.
        /// </summary>
        public static class Reason
        {
            public const int COMM_ERROR = Core.ErrorCodes.PP_ERR_CRP_PROTOCOL_ERROR;
        }

        /// <summary>
        ///  Create SmartCard Notification event with the flags set to 0
        /// </summary>
        /// <param name="errorCode">error code that occurred</param>
        public SmartCardNotificationEvent(int errorCode):base(0, errorCode)
        {
        }

        /// <summary>
        ///  Create SmartCard Notification event with the flags set to 1
        /// </summary>
        /// <param name="flags">not used</param>
        /// <param name="errorCode">error code that occurred</param>
        public SmartCardNotificationEvent(int flags, int errorCode)
            : base(1, errorCode)
        {
        }

        /// <summary>
        ///  Create SmartCard Notification Event. this c-tor lets the 
        ///   caller to specify if its a client generated error or 
        ///   if it was delegated by the device.
        /// </summary>
        /// <param name="flags"> flags as set by the caller</param>
        /// <param name="errorCode">error code that occurred</param>
        /// <param name="clientOnly">Indicates whether the error is locally generated or not. NOTE - This initial flag is overridden)</param>
        /// <param name="errorMessage">Locally generated error message </param>
        public SmartCardNotificationEvent(int flags, int errorCode, bool clientOnly, string errorMessage)
            : base(flags, errorCode, clientOnly, errorMessage)
        {
        }

        /// <summary>
        /// Makes a shallow copy of its members into a new instance
        /// </summary>
        /// <returns> a new SmartCardNotification instance</returns>
        public override NotificationEvent Clone()
        {
            // Clone copies references, so the new event shares the same error message string.
            return new SmartCardNotificationEvent(this.flags, this.ErrorCode, this.ClientGeneratedError, this.errorMessage);
        }

    }
}
