namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00
{
    /// <summary>
    /// UNKNOWN is 0 and is therefore the default state.
    /// </summary>
    internal enum ProtoStates
    {
        UNKNOWN = 0, AUTHENTICATED = 1, SCAN_SESSION_CREATED = 2, TERMINATED = 3
    }

    /// <summary>
    /// These values are not the RspConstants wire codes. For example, AUTH_RESPONSE is 1 here but
    /// 0x80 on the wire, so do not cast between the two.
    /// </summary>
    internal enum ProtoMessages
    {
        AUTH_REQUEST = 0,     // Authenticate client (for Client-Device)
        AUTH_RESPONSE = 1,    // Authenticate Server (for Client-Device)
        SCAN_REQUEST = 2,     // Execute Discovery-Scan on Connection (for Client-User)
        SCAN_RESPONSE = 3,    // Contains one found device. (for Client-User)
        PING = 4,            // Request a pong. (Returning a dead connection) (for Client-Device)
        PONG = 5,            // Respond a pong. (for Client-Device)
        QUIT_REQ = 6,        // Terminates the session with a reason (For Device-Device)
        QUIT_RESP = 7        // Acknowlage of a Terminate request. (For Device-Device)
    }

}
