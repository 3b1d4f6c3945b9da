/*
 * Turns RFB connection error codes into user-facing text. The event hands its flags and error code
 * to the NotificationEvent base at construction. GetMessage ignores any stored error message and
 * looks up fixed text by ErrorCode through the static GetMessageString. That lookup needs no event
 * instance, and each text passes through T._ before being returned. Any code without a case falls
 * to a generic unknown-error text rather than leaving the result null.
 */
using System.Linq;

using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;


namespace Com.Jalsarix.RcCore.Impl.Rfb
{
    /// <summary>
    /// Encapsulates notification events happening in RFB connections
    /// </summary>
    internal class RfbNotificationEvent : NotificationEvent
    {
        /// <summary>
        /// Short form for events that carry only flags and a code; client-only status and error
        /// message are left to the two-argument base constructor.
        /// </summary>
        public RfbNotificationEvent(int flags, int errorCode)
            : base(flags, errorCode) { }

        /// <summary>
        /// Full form used by Clone so that a copy keeps the client-only marker and the stored error
        /// message alongside flags and code.
        /// </summary>
        public RfbNotificationEvent(int flags, int errorCode, bool clientOnly, string errorMessage)
            : base(flags, errorCode, clientOnly, errorMessage) { }

        /// <summary>
        /// Builds a new RfbNotificationEvent rather than a base instance, so the copy still
        /// resolves its text through this class's GetMessage.
        /// </summary>
        public override NotificationEvent Clone()
        {
            // ClientGeneratedError is fed back as clientOnly, so the clone reports the same origin
            // as the source event.
            return new RfbNotificationEvent(flags, ErrorCode, ClientGeneratedError, errorMessage);
        }

        /// <summary>
        /// Text depends on ErrorCode alone: two events with the same code but different stored
        /// error messages return the same string here.
        /// </summary>
        public override string GetMessage()
        {
            return GetMessageString(ErrorCode);
        }

        /// <summary>
        /// Compares the plain int against the integer values of NotificationEvent.ErrorCodes, so
        /// any value is accepted, including one with no matching enum member.
        /// </summary>
        public static string GetMessageString(int errorCode)
        {
            // Every branch of the switch, default included, assigns msg, so this null start never
            // reaches the return.
            string msg = null;
            switch (errorCode)
            {
                // Account and permission refusals come first; their texts send the user to an
                // administrator instead of suggesting a retry.
                case (int)NotificationEvent.ErrorCodes.INVALID_PRIVILEGE:
                    msg = T._("Permission denied to perform this operation.\nContact your system administrator.");
                    break;
                case (int)NotificationEvent.ErrorCodes.INVALID_USER:
                    msg = T._("Access denied. Your account is currently disabled.\nContact your system administrator.");
                    break;
                case (int)NotificationEvent.ErrorCodes.INVALID_LOGIN:
                    msg = T._("Authentication failed.\nPlease check your user name and password; then try again.");
                    break;
                // Virtual media mount failures share an opening sentence, which sets them apart
                // from the port connection refusals further down.
                case (int)NotificationEvent.ErrorCodes.VM_SHARE_MODE_OFF:
                    msg = T._("Virtual Media mounting on the Port denied.\nVM Share Mode is set to OFF.\nContact your system administrator.");
                    break;
                case (int)NotificationEvent.ErrorCodes.VM_COMM_ERROR:
                    msg = T._("Virtual Media mounting on the Port failed.\nThere is an unexpected communication error.\nPlease try again later.");
                    break;
                case (int)NotificationEvent.ErrorCodes.DEVICE_IN_USE:
                    msg = T._("Virtual Media mounting on the Port failed.\nThe selected mass storage device is already in use.");
                    break;
                case (int)NotificationEvent.ErrorCodes.NO_VM_PERMISSION:
                    msg = T._("Virtual Media mounting on the Port failed.\nPermission to mount the image onto the target is denied.\nContact your system administrator.");
                    break;
                case (int)NotificationEvent.ErrorCodes.VM_ALTERNATE_INTERFACE_OPEN:
                    msg = T._("A VM connection is currently in use. Please try again later.");
                    break;
                case (int)NotificationEvent.ErrorCodes.VM_LIMIT_EXCEEDED:
                    msg = T._("Maximum number of virtual media connections reached on the Port.\nPlease try again later.");
                    break;
                case (int)NotificationEvent.ErrorCodes.VM_FS_ACCESS_DENIED:
                    msg = T._("Virtual Media mounting on the Port failed.\nUnable to connect to the File Server \nor incorrect File Server user name and password.\nContact your system administrator.");
                    break;
                case (int)NotificationEvent.ErrorCodes.VM_FS_CONNECT_DENIED:
                    msg = T._("Virtual Media mounting on the Port failed.\nConnection denied by File Server.\nContact your system administrator.");
                    break;
                case (int)NotificationEvent.ErrorCodes.EXCLUSIVE_ACCESS_ACTIVE:
                    msg = T._("Exclusive access is active.\nContact your system administrator.");
                    break;
                // Port connection refusals: limit cases ask the user to try again later, while
                // policy cases send them to an administrator.
                case (int)NotificationEvent.ErrorCodes.NO_PORT_ACCESS:
                    msg = T._("Connection to the Port denied.\nContact your system administrator.");
                    break;
                case (int)NotificationEvent.ErrorCodes.MAX_PORT_CONN_REACHED:
                    msg = T._("Maximum number of users are already connected to this port.\nPlease try again later.");
                    break;
                case (int)NotificationEvent.ErrorCodes.OPEN_CONNECTION_FAILED:
                    msg = T._("Connecting to the Port failed. This may be due to switching failure or could not detect video.\nPlease try again later.");
                    break;
                case (int)NotificationEvent.ErrorCodes.MAX_KVM_CONN_REACHED:
                    msg = T._("Maximum number of KVM connections has exceeded.\nPlease try again later.");
                    break;
                case (int)NotificationEvent.ErrorCodes.VM_SHARE_DISCONNECTED:
                    msg = T._("Connection to the port denied.\nVirtual Media connection is active and VM Share Mode is set to OFF.\nPlease try again later.");
                    break;
                case (int)NotificationEvent.ErrorCodes.AUDIO_SHARE_DISCONNECTED:
                    msg = T._("Connection to the port denied.\nAn Audio connection is active and VM Share Mode is set to OFF.\nPlease try again later.");
                    break;
                case (int)NotificationEvent.ErrorCodes.REMOTE_ACCESS_NOT_ALLOWED:
                    msg = T._("Connection to the port denied.\nRemote Access is not allowed.\nPlease try again later.");
                    break;
                // This code yields a warning about outdated device firmware rather than a refusal,
                // even though it goes through the same lookup as the errors.
                case (int)NotificationEvent.ErrorCodes.LOCAL_DEV_FIRMWARE_VERSION_OLD:
                    msg = T._("WARNING: Your CIM has older firmware.\nSome of the newer features may not work.\nPlease upgrade your CIM to a newer firmware to take advantage\nof new features. Please refer to user manual for more details\non how to upgrade your CIM or contact your system administrator.");
                    break;
                case (int)NotificationEvent.ErrorCodes.USB_CONNECTION_PROFILE_CHANGE_NOT_ALLOWED:
                    msg = T._("Cannot switch to a different USB profile.\nVirtual Media connections are currently active.\nPlease close all the Virtual Media connections and try again.");
                    break;
                case (int)NotificationEvent.ErrorCodes.LOCAL_DEV_NOT_SUPPORTED:
                    msg = T._("The currently active profile is different\nthan the designated preferred profile\n for this target.");
                    break;
                case (int)NotificationEvent.ErrorCodes.USB_CONNECTION_PROFILE_INVALID:
                    msg = T._("Cannot switch to the specified USB Profile. This profile is not applicable for the connected CIM.");
                    break;
                // INVALID_MESSAGE and ENCODING_ERROR return identical text, as do UNKNOWN_OPCODE
                // and UNKNOWN_ENCODING_TYPE, so the shown message alone cannot tell those codes
                // apart.
                case (int)NotificationEvent.ErrorCodes.INVALID_MESSAGE:
                    msg = T._("There was a problem in the communication. Please try again.\nIf you receive this error repeatedly. Contact Jalsarix technical support for assistance.");
                    break;
                case (int)NotificationEvent.ErrorCodes.UNKNOWN_OPCODE:
                    msg = T._("There was a problem communicating with this device. Please update your client application.\nIf you receive this error repeatedly, contact Jalsarix techincal support for assistance.");
                    break;
                case (int)NotificationEvent.ErrorCodes.UNKNOWN_ENCODING_TYPE:
                    msg = T._("There was a problem communicating with this device. Please update your client application.\nIf you receive this error repeatedly, contact Jalsarix techincal support for assistance.");
                    break;
                case (int)NotificationEvent.ErrorCodes.ENCODING_ERROR:
                    msg = T._("There was a problem in the communication. Please try again.\nIf you receive this error repeatedly. Contact Jalsarix technical support for assistance.");
                    break;
                // Raised when the device demands SSL but the connection is unencrypted; the text
                // asks for a reconnect rather than a retry or an administrator.
                case (int)NotificationEvent.ErrorCodes.SSL_NON_SECURE_CONNECTION:
                    msg = T._("SSL connection enforced by the device, but unencrypted connection detected.\nPlease reconnect using SSL.");
                    break;
                case (int)NotificationEvent.ErrorCodes.CONNECT_TO_TARGET_FAILED:
                    msg = T._("Communication Error. Failed to connect to target.");
                    break;
                case (int)NotificationEvent.ErrorCodes.PORT_GROUP_CONNECTION_CLOSED:
                    msg = T._("Client has been disconnected from target.");
                    break;
                case (int)NotificationEvent.ErrorCodes.INTERNAL_ERROR:
                    msg = T._("Invalid message from server. Please see logs (if enabled) for details");
                    break;
                // Unlisted codes, whether new server codes or arbitrary ints, get this generic
                // text, so no input leaves msg unset.
                default:
                    msg = T._("Unknown error.\nContact your system administrator.");
                    break;
            }
            return msg;
        }
    }
}
