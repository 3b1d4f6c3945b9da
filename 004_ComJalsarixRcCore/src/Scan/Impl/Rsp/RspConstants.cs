using System;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp
{
    static class RspConstants
    {
        // Version and protocol
        public const String RspProtocolCharset = "ISO-8859-1";
        /// <summary>
        /// The init string is the hello the client sends (RspHelloMessage); it is not part of the
        /// version line. The xx.xx in the format holds the version digits, and the line ends with a
        /// newline.
        /// </summary>
        public const String RspProtocolInitString = "e-RIC RSP P";
        public const String RspProtocolVersionFormat = "e-RIC RSP xx.xx\n";

        // Challenge prefixes if an authentication request contains a challenge.
        public const String RspAuthChallengePrefix = "RSP CHAL=";
        /// <summary>
        /// Prefixes that mark the challenge and response texts during authentication.
        /// </summary>
        public const String RspAuthResponsePrefix = "RSP RESP=";

        // Message types
        public const int RspTypeAuthNamePass = 0x00;    // Client->Server Authentication by Username-Password
        /// <summary>
        /// These are fixed wire codes. 0x02 is unassigned, and Pong is server-to-client despite
        /// being below 0x80.
        /// </summary>
        public const int RspTypeScanReq = 0x01;    // Client->Server Scan for servers
        public const int RspTypeQuitConnection = 0x03;  // Client->Server Terminate connection with reason
        public const int RspTypePing = 0x04;            // Client->Server Ping the rsp Server
        public const int RspTypePong = 0x05;            // Server->Client Pong, reply to ping
        public const int RspTypeAuthHttpSessionId = 0x06;   // Client->Server
        public const int RspTypeAuthRdmSessionId = 0x07;   // Client->Server
        public const int RspTypeAuthResponse = 0x80;    // Server->Client
        public const int RspTypeScanResponse = 0x81;    // Server->Client
    }
}
