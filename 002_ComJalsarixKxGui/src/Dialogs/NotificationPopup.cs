/*
 * Turns a core notification event into a localized message box and logs it at a level that matches
 * its severity. The text is looked up by the event's hexadecimal error code, formatted with any
 * caller arguments, and prefixed with that code. A fixed set of codes is dropped without being
 * shown or logged.
 */
using System;
using System.Windows.Forms;
using log4net;
using Com.Jalsarix.KxGui.Helpers;

namespace Com.Jalsarix.KxGui.Dialogs
{
    /// <summary>
    /// Handles display of notification events.
    /// </summary>
    class NotificationPopup
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(NotificationPopup)); 

        internal static void ShowNotificationEvent(IWin32Window parent, Com.Jalsarix.Core.NotificationEvent e, params Object[] param)
        {
            MessageBoxIcon icon;
            string title;
            
			int code =  e.ErrorCode;
            // "X" gives uppercase hex without padding, so 0x1201000A yields 1201000A and the
            // resource key PP_NOTIFICATION_1201000A.
            string errorCode = code.ToString("X");
            string s = Oem.GetString(KxGuiResources.ResourceManager, "PP_NOTIFICATION_" + errorCode);
            if (s != null)
            {
                // params gives an empty array when a caller passes no arguments, so null arrives
                // only if a caller passes it explicitly. String.Format throws if the text refers
                // to more arguments than were given.
                if (param != null)
                {
                    s = String.Format(s, param);
                }
                s = "[0x" + errorCode + "] : " + s;
            }
            else
            {
                // Codes with no resource text still show their hex code, so the message can be
                // traced.
                s = "[0x" + errorCode + "] : " + KxGuiResources.PP_NOTIFICATION_UNKNOWN_ERROR;
            }

            // The text is built before this check, so suppressed codes still cost a resource
            // lookup but are neither logged nor shown.
            switch (e.ErrorCode)
            {
                case 0x10030001:
                case 0x10030002:
                case 0x12010009:
                case 0x1201000A:
                case 0x1201000B:
                case 0x1201000C:
                case 0x12080001:
                    /* we do not create notification of token unacquire, because it just follows user's action */
                    return;
                default:
                    break;
            }

            switch (e.Severity)
            {
                case Core.NotificationEvent.EventSeverity.SeverityDebug:
                    title = KxGuiResources.NOTIFICATION_TITLE_DEBUG;
                    icon = MessageBoxIcon.Information;
                    NotificationPopup.Logger.DebugFormat("Notification: {0}", s);
                    break;
                case Core.NotificationEvent.EventSeverity.SeverityInfo:
                    title = KxGuiResources.NOTIFICATION_TITLE_INFO;
                    icon = MessageBoxIcon.Information;
                    NotificationPopup.Logger.InfoFormat("Notification: {0}", s);
                    break;
                case Core.NotificationEvent.EventSeverity.SeverityWarning:
                    title = KxGuiResources.NOTIFICATION_TITLE_WARNING;
                    icon = MessageBoxIcon.Warning;
                    NotificationPopup.Logger.WarnFormat("Notification: {0}", s);
                    break;
                case Core.NotificationEvent.EventSeverity.SeverityError:
                // Any severity not listed above is treated as an error.
                default:
                    title = KxGuiResources.NOTIFICATION_TITLE_ERROR;
                    icon = MessageBoxIcon.Error;
                    NotificationPopup.Logger.ErrorFormat("Notification: {0}", s);
                    break;
            }
            MsgBox.Show(parent, s, title, MessageBoxButtons.OK, icon);
        }
    }
}
