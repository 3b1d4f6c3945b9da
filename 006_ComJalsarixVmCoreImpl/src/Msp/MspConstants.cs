/*
 * Gathers the fixed values of the MSP protocol in one place: the hello and version text, the
 * challenge and response prefixes and sizes, message type codes, and the codes for data status,
 * quit reasons, connection responses and disc types.
 */
namespace Com.Jalsarix.VmCore.Impl.Msp
{
    internal class MspConstants
    {
        /// <summary>
        /// The init string is the hello the client sends, not part of the version line; the xx.xx
        /// in the format string holds major and minor.
        /// </summary>
        public const string mspProtocolInitString     = "e-RIC MSP P"; // the hello the client sends
        public const string mspProtocolVersionFormat  = "e-RIC MSP xx.xx\n";

        /// <summary>
        /// Both prefixes end with '=' and differ only in CHAL versus RESP.
        /// </summary>
        public const string mspAuthChallengePrefix    = "MSP CHAL=";
        public const string mspAuthResponsePrefix     = "MSP RESP=";

        /// <summary>
        /// Challenge and response sizes are both 64.
        /// </summary>
        public const int mspChallengeSize = 64;
        public const int mspResponseSize = 64;

        // protocol message types
        public const int mspTypeAuthLogin             = 0;
        public const int mspTypeRequestConnection     = 1;
        public const int mspTypeSendData              = 2;
        public const int mspTypeQuitConnection        = 3;
        public const int mspTypePing                  = 4;
        public const int mspTypePong                  = 5;
        public const int mspTypeAuthHttpSessionId     = 6;
        public const int mspTypeAuthRdmSessionId      = 7;
        public const int mspTypeDataAck               = 130;
        public const int mspTypeResponseConnection    = 128;
        public const int mspTypeRequestData           = 129;

        /// <summary>
        /// Data status codes run from 0 to 3.
        /// </summary>
        public const int mspDataOkay = 0;
        public const int mspDataError = 1;
        public const int mspDataNoMedium = 2;
        public const int mspDataNotComplete = 3;

        public const int mspQuitUserCancelled         = 0;
        public const int mspQuitDeviceCancelled       = 1;

        // constants for ResponseConnection queries
        public const int mspConnectionRespOkay           = 0;
        public const int mspConnectionRespNotAvailable   = 1;
        public const int mspConnectionRespAlreadyConnected = 2;
        public const int mspConnectionRespAlreadyImage   = 3;
        public const int mspConnectionRespProtocolError  = 4;
        public const int mspConnectionRespAuthFailed     = 5;
        public const int mspConnectionRespNoPermission   = 6;
        public const int mspConnectionRespInternalError  = 7;
        public const int mspConnectionRespNoSuchMsIndex  = 8;
        /// <summary>
        /// Disc type codes 0 to 3 reuse values from the response codes above, so a value needs its
        /// context to be read. mspDiscNone is 255, outside every run here and the largest value an
        /// unsigned byte holds.
        /// </summary>
        public const int mspDiscTypeCdRom                = 0;
        public const int mspDiscTypeFloppy               = 1;
        public const int mspDiscTypeRemovable            = 2;
        public const int mspDiscTypeSolid                = 3;
        public const int mspDiscNone                     = 255;

    }
}
