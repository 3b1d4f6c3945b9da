/*
 * Declares delegate signatures for handlers receiving a sender plus either text or a
 * NotificationEvent.
 */
namespace Com.Jalsarix.Core
{
    public static class NotificationHandler
    {
        public delegate void TextNotificationHandler(object sender, string text);
        public delegate void ReceivedNotificationHandler(object sender, NotificationEvent evt);
    }
}
