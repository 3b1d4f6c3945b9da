/*
 * Declares the handler contracts for audio and smart card errors and notifications, each of which
 * receives the parent Form. Also declares the error codes that are passed to the smart card
 * handler.
 */
using System.Windows.Forms;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.KxGui.Helpers
{
    internal interface AudioErrorsAndMessageHandler
    {
        void ErrorMessage(Form parent, string msg);
        void NotificationReceived(Form parent, NotificationEvent evt);
    }
    internal interface ISmartCardErrorsAndMessagesHandler
    {
        void ErrorOrMessage(SmartCardUIErrorCodes errorCode, object obj, Form parent, string title);
        void NotificationReceived(NotificationEvent evt, Form parent, string title);
    }
    /// <summary>
    /// Values start at 0 and increase by one in declaration order.
    /// </summary>
    internal enum SmartCardUIErrorCodes
    {
        INCOMPATIBLE_VERSION_OF_DEVICE_PROTOCOL=0,
        COMMUNICATION_ERROR_OCCURED,
        UNKNOWN_ERROR,
        CARD_READER_DOES_NOT_EXIST,
        NO_SUPPORTED_PROTOCOL
    }
}
