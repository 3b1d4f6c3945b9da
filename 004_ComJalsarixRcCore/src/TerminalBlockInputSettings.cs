namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// Input settings for terminal block inputs.
    /// </summary>
    public class TerminalBlockInputSettings
    {
        /// <summary>The state of the contacts.</summary>
        public enum States
        {
            /// <summary>Open contact.</summary>
            OPEN = 0,
            /// <summary>Closed contact.</summary>
            CLOSED = 1
        }

        /// <summary>The user access.</summary>
        public enum UserAccess
        {
            /// <summary>No access.</summary>
            NONE = 0,
            /// <summary>Video only access.</summary>
            VIDEO_ONLY = 1,
            /// <summary>Full access.</summary>
            FULL = 2
        }

        /// <summary>The input is enabled.</summary>
        public bool Enabled { get; set; }
        /// <summary>The state of the contact.</summary>
        public States State { get; set; }
        /// <summary>User access for remote users.</summary>
        public UserAccess RemoteUserAccess { get; set; }
        /// <summary>User access for local users.</summary>
        public UserAccess LocalUserAccess { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="enabled">The input is enabled.</param>
        /// <param name="state">The state of the contact.</param>
        /// <param name="remoteUserAccess">User access for remote users.</param>
        /// <param name="localUserAccess">User access for local users.</param>
        public TerminalBlockInputSettings(bool enabled, States state, UserAccess remoteUserAccess, UserAccess localUserAccess)
        {
            // Remote and local access are set independently. Nothing here requires one to be at
            // least as wide as the other.
            this.Enabled = enabled;
            this.State = state;
            this.RemoteUserAccess = remoteUserAccess;
            this.LocalUserAccess = localUserAccess;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="that">TerminalBlockInputSettings instance that will be copied into the new TerminalBlockInputSettings instance.</param>
        public TerminalBlockInputSettings(TerminalBlockInputSettings that)
        {
            // Every member is a bool or an enum, so copying field by field yields a fully
            // independent object. that must not be null.
            this.Enabled = that.Enabled;
            this.State = that.State;
            this.RemoteUserAccess = that.RemoteUserAccess;
            this.LocalUserAccess = that.LocalUserAccess;
        }

        /// <summary>
        /// Returns a string representation of the object.
        /// </summary>
        /// <returns>A string representation of the object.</returns>
        public override string ToString()
        {
            // The enums print by member name, for example "RemoteUserAccess: VIDEO_ONLY", rather
            // than by number.
            return "TerminalBlockInputSettings - Enabled:" + Enabled + ", State: " + State + ", RemoteUserAccess: " + RemoteUserAccess + ", LocalUserAccess: " + LocalUserAccess;
        }
    }
}
