using System;

namespace Com.Jalsarix.Core
{
    public static class ConnectionEventHandler
    {
        /// <summary>
        /// Nested like the delegates of NotificationHandler; the sender is the session.
        /// </summary>
        public delegate void ConnectedHandler(object sender);
        public delegate void DisconnectedHandler(object sender, bool disconnectedLocally, Exception e);
    }
}
