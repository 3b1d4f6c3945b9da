/*
 * Shared constants of the CRP protocol: the character set, fixed text strings and message type
 * codes. Codes 0x01 to 0x09 are listed as commands to the service processor and 0x80 to 0x82 as
 * commands from it. Among the listed codes, only those from the service processor have the high
 * bit set.
 */
using System;

namespace Com.Jalsarix.SmartCard.Impl.Crp {
    internal static class CRPConstants {
        /// <summary>
        /// ISO-8859-1 maps each character it covers to a single byte, so these strings encode with
        /// one byte per character.
        /// </summary>
        public const String CrpProtocolCharset = "ISO-8859-1";

        public const String CrpProtocolInitString = "e-RIC CRP P";

        public const String CrpProtocolVersionFormat = "e-RIC CRP xx.xx\n";

        public const String CrpAuthChallengePrefix = "CRP CHAL=";

        public const String CrpAuthResponsePrefix = "CRP RESP=";

        // COMMAND TO SERVICE PROCESSOR
        public const int CrpTypeMountCardReader = 0x01;

        public const int CrpTypeCardInserted = 0x02;

        public const int CrpTypeQuitConnection = 0x03;

        public const int CrpTypePing = 0x04;

        public const int CrpTypePong = 0x05;

        public const int CrpTypeAuthHttpSessionId = 0x06;

        public const int CrpTypeAuthRdmSessionId = 0x07;

        public const int CrpTypeRapdu = 0x08;

        public const int CrpTypeCardRemoved = 0x09;

        // COMMAND FROM SERVICE PROCESSOR
        public const int CrpTypeAuthResponse = 0x80;

        public const int CrpTypeMountCardReaderResponse = 0x81;

        public const int CrpTypeCapdu = 0x82;
    }

}
