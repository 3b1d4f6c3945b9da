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

        /// <summary>
        /// The device's error codes that RfbNotificationEvent explains to the user, by their
        /// ErrorCodes constants; the four with no constant take free numbers of their subgroup.
        /// </summary>
        public enum ErrorCodes
        {
            INVALID_PRIVILEGE = Core.ErrorCodes.PP_ERR_RFB_NO_PERM,
            INVALID_USER = 0x10000004,
            INVALID_LOGIN = Core.ErrorCodes.PP_ERR_RFB_AUTH_FAILED,
            VM_SHARE_MODE_OFF = Core.ErrorCodes.PP_ERR_RFB_VM_SHARE_DENIED,
            VM_FS_CONNECT_DENIED = Core.ErrorCodes.PP_ERR_RFB_VM_MFS_CONN_DENIED,
            VM_FS_ACCESS_DENIED = Core.ErrorCodes.PP_ERR_RFB_VM_MFS_CONN_FAILED,
            VM_LIMIT_EXCEEDED = Core.ErrorCodes.PP_ERR_RFB_TOO_MANY_VM_CLIENTS,
            VM_COMM_ERROR = Core.ErrorCodes.PP_ERR_RFB_VM_MFS_BAD_PARAMETER,
            VM_ALTERNATE_INTERFACE_OPEN = Core.ErrorCodes.PP_ERR_RFB_VM_ALREADY_OTHER_SESSION,
            NO_VM_PERMISSION = Core.ErrorCodes.PP_ERR_RFB_VM_PERMISSION_DENIED,
            DEVICE_IN_USE = Core.ErrorCodes.PP_ERR_RFB_VM_DRIVE_BUSY,
            EXCLUSIVE_ACCESS_ACTIVE = Core.ErrorCodes.PP_ERR_RFB_EXCL_ACCESS,
            NO_PORT_ACCESS = Core.ErrorCodes.PP_ERR_RFB_KVM_PORT_DENIED,
            MAX_PORT_CONN_REACHED = Core.ErrorCodes.PP_ERR_RFB_TOO_MANY_CLIENTS,
            OPEN_CONNECTION_FAILED = Core.ErrorCodes.PP_ERR_RFB_PORT_CONNECT_FAILED,
            MAX_KVM_CONN_REACHED = Core.ErrorCodes.PP_ERR_RFB_ALL_LINKS_BUSY,
            VM_SHARE_DISCONNECTED = Core.ErrorCodes.PP_ERR_RFB_SWITCHING_VM_SHARE_DENIED,
            AUDIO_SHARE_DISCONNECTED = Core.ErrorCodes.PP_ERR_RFB_SWITCH_AUDIO_SHARE_DENIED,
            REMOTE_ACCESS_NOT_ALLOWED = Core.ErrorCodes.PP_ERR_RFB_REMOTE_ACCESS_DENIED,
            LOCAL_DEV_FIRMWARE_VERSION_OLD = Core.ErrorCodes.PP_WARN_RFB_CIM_FW_UPGRADE_AVAILABLE,
            USB_CONNECTION_PROFILE_CHANGE_NOT_ALLOWED = Core.ErrorCodes.PP_ERR_RFB_USB_PROFILE_SWITCH_DENIED,
            LOCAL_DEV_NOT_SUPPORTED = Core.ErrorCodes.PP_WARN_RFB_USB_PROFILE_NOT_PREFERRED,
            USB_CONNECTION_PROFILE_INVALID = Core.ErrorCodes.PP_ERR_RFB_USB_PROFILE_NOT_APPLICABLE,
            INVALID_MESSAGE = Core.ErrorCodes.PP_ERR_RFB_PROTO_ERROR,
            UNKNOWN_OPCODE = Core.ErrorCodes.PP_ERR_RFB_UNEXPECTED,
            UNKNOWN_ENCODING_TYPE = 0x10040006,
            ENCODING_ERROR = 0x10040007,
            SSL_NON_SECURE_CONNECTION = Core.ErrorCodes.PP_ERR_RFB_NO_SSL_CONN,
            CONNECT_TO_TARGET_FAILED = Core.ErrorCodes.PP_ERR_RFB_MM_SSH_CONN_FAILED,
            PORT_GROUP_CONNECTION_CLOSED = Core.ErrorCodes.PP_INFO_RFB_DISCONNECT_FORCE_CONN,
            INTERNAL_ERROR = Core.ErrorCodes.PP_ERR_RFB_INTERNAL_ERROR,
        }

        /// <summary>
        /// Codes the GUI compares: the device's "switched to port" info ends a connect.
        /// </summary>
        public enum GuiEvent
        {
            ConnectCompleted = Core.ErrorCodes.PP_INFO_RFB_SWITCH_COMPLETED,
        }

        /// <summary>
        /// Codes of the frame grabber's status reports (RFB subgroup 09, info).
        /// </summary>
        public enum FrameGrabberEvent
        {
            ConDevStatus = 0x12090001,
            UsbProfileUpdated = 0x12090002,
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
