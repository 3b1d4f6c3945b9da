using Com.Jalsarix.Core.Impl.Proxy;
using System.Linq;
using System.Diagnostics.Contracts;

namespace Com.Jalsarix.Core
{
    /// <summary>
    /// Decodes a 32-bit server code laid out as group nibble, severity nibble, message group byte,
    /// then a 16-bit group error code.
    /// </summary>
    public abstract class NotificationEvent
    {
        public enum EventGroups
        {
            Rfb      = 1,
            Rdm1     = 2,
            Msp      = 3,
            Sxp      = 4,
            Local    = 5,
            Drvredir = 6,
            Crp      = 7,
            Akc      = 8,
            Rap      = 9,
            Rsp      = 10,
        }

        public enum EventSeverity
        {
            SeverityError   = 0,
            SeverityWarning = 1,
            SeverityInfo    = 2,
            SeverityDebug   = 3
        }

        private const byte upperNibbleMask = 0xf0;
        private const byte lowerNibbleMask = 0x0f;

        //user notification flags
        public const byte UserNotfFlagQuit = 1;

        protected int flags = 0;
        protected string errorMessage = null;

        public int ErrorCode { get; protected set; }
        public EventSeverity Severity { get; protected set; }
        public EventGroups GroupId { get; protected set; }
        public int MessageGroupId { get; protected set; }
        public int MessageGroupErrorCode { get; protected set; }
        public bool ClientGeneratedError { get; protected set; }

        /// <summary>
        /// Constructor for events received from the server
        /// </summary>
        protected NotificationEvent(int flags, int errorCode)
        {
            this.flags = flags;
            this.ErrorCode = errorCode;

            //high nibble of the 4th byte indicates the event group
            this.GroupId = (EventGroups)(((errorCode >> 24) & upperNibbleMask) >> 4);

            //low nibble of the 4th byte indicates the severity
            this.Severity = (EventSeverity)((errorCode >> 24) & lowerNibbleMask);

            //3rd byte of the error code is the message group id
            this.MessageGroupId = (errorCode << 8) >> 24;

            //lower 2 bytes of the error code is the message group error code
            this.MessageGroupErrorCode = (errorCode << 16) >> 16;
        }

        /// <summary>
        /// For client-generated errors the code is not decoded, so GroupId and Severity keep their
        /// defaults (0 and SeverityError), making IsError true.
        /// </summary>
        protected NotificationEvent(int flags, int errorCode, bool clientOnly, string errorMessage)
        {
            this.ClientGeneratedError = clientOnly;
            this.flags = flags;
            this.ErrorCode = errorCode;
            this.errorMessage = errorMessage;

            if (!this.ClientGeneratedError)
            {
                //high nibble of the 4th byte indicates the event group
                this.GroupId = (EventGroups)(((errorCode >> 24) & upperNibbleMask) >> 4);

                //low nibble of the 4th byte indicates the severity
                this.Severity = (EventSeverity)((errorCode >> 24) & lowerNibbleMask);

                //3rd byte of the error code is the message group id
                this.MessageGroupId = (errorCode << 8) >> 24;

                //lower 2 bytes of the error code is the message group error code
                this.MessageGroupErrorCode = (errorCode << 16) >> 16;
            }
        }

        abstract public NotificationEvent Clone();

        /// <summary>
        /// If this event is a debug event
        /// </summary>
        public bool IsDebug()
        {
            return this.Severity == EventSeverity.SeverityDebug;
        }

        /// <summary>
        /// If this event is an error event
        /// </summary>
        public bool IsError()
        {
            return this.Severity == EventSeverity.SeverityError;
        }

        /// <summary>
        /// If this event is a warning event
        /// </summary>
        public bool IsWarning()
        {
            return this.Severity == EventSeverity.SeverityWarning;
        }

        public bool IsInfo()
        {
            return this.Severity == EventSeverity.SeverityInfo;
        }

        /// <summary>
        ///  Determine if application should quit for this event
        /// </summary>
        public bool IsQuit()
        {
            // Only bit 0 of the flags is tested; other bits are ignored here.
            bool retval = (flags & UserNotfFlagQuit) != 0;
            return retval;
        }

        /// <summary>
        ///  If it is an MSP Event
        /// </summary>
        public bool IsMSP()
        {
            return this.GroupId == EventGroups.Msp;
        }

        /// <summary>
        /// Check if this is a RFB event.
        /// </summary>
        /// <returns>true indicates RFB event, false otherwise</returns>
        public bool IsRFB()
        {
            return this.GroupId == EventGroups.Rfb;
        }

        /// <summary>
        /// Returns the error message of this event, or an empty string.
        /// </summary>
        /// <returns>The message.</returns>
        public virtual string GetMessage()
        {
            return (errorMessage != null ? errorMessage : string.Empty);
        }

        public override string ToString()
        {
            return "[flags=" + flags + " errorCode=" + ErrorCode + " groupId=" + GroupId + " severity=" + Severity + " messageGroupId=" + MessageGroupId + " messageGroupErrorCode=" + MessageGroupErrorCode + "]";
        }

    }
}
