/*
 * Declares the winscard.dll calls, PC/SC constants and state flags, and maps PC/SC error codes to
 * exception types. Calls that take or return reader names bind to the ANSI entry points, so names
 * are single-byte text, which SmartCardClientModule decodes with Encoding.Default. RaiseException
 * only builds the exception; throwing or logging it is left to the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace Com.Jalsarix.SmartCard.Impl
{
    /// <summary>
    /// The PC/SC calls of winscard.dll, with its DWORD parameters as 32-bit values.
    /// </summary>
    internal static class WinSCard
    {
        private const string Lib = "winscard.dll";

        public const uint SCARD_S_SUCCESS = 0;
        public const uint SCARD_SCOPE_USER = 0;
        public const uint SCARD_SHARE_SHARED = 2;
        public const uint SCARD_PROTOCOL_T0 = 1;
        public const uint SCARD_PROTOCOL_T1 = 2;
        /// <summary>
        /// 1 | 2 = 3: SCardConnect may settle on either T=0 or T=1 and reports the one chosen as
        /// its active protocol.
        /// </summary>
        public const uint SCARD_PROTOCOL_Tx = SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1;
        /// <summary>
        /// Dispositions for SCardEndTransaction and SCardDisconnect: leave the card as it is, or
        /// reset it.
        /// </summary>
        public const uint SCARD_LEAVE_CARD = 0;
        public const uint SCARD_RESET_CARD = 1;

        /// <summary>
        /// Bit flags for the dwCurrentState and dwEventState fields of SCARD_READERSTATE; several
        /// can be set at once, so test them with &amp;.
        /// </summary>
        [Flags]
        public enum SCStates : uint
        {
            Unaware = 0,
            Ignore = 1,
            Changed = 2,
            Unknown = 4,
            Unavailable = 8,
            Empty = 0x10,
            Present = 0x20,
            AtrMatch = 0x40,
            Exclusive = 0x80,
            InUse = 0x100,
            Mute = 0x200,
            Unpowered = 0x400
        }

        /// <summary>
        /// Only these codes are named; any other code still casts, and it prints as its decimal
        /// value in RaiseException's message.
        /// </summary>
        public enum SmartCardReturnValues : uint
        {
            SCARD_S_SUCCESS = 0,
            SCARD_E_CANCELLED = 0x80100002,
            SCARD_E_INSUFFICIENT_BUFFER = 0x80100008,
            SCARD_E_UNKNOWN_READER = 0x80100009,
            SCARD_E_TIMEOUT = 0x8010000A,
            SCARD_E_NO_SMARTCARD = 0x8010000C,
            SCARD_E_READER_UNAVAILABLE = 0x80100017,
            SCARD_E_NO_SERVICE = 0x8010001D,
            SCARD_E_NO_READERS_AVAILABLE = 0x8010002E,
            SCARD_W_RESET_CARD = 0x80100068,
            SCARD_W_REMOVED_CARD = 0x80100069
        }

        /// <summary>
        /// A class, not a struct, so it is passed as a pointer to its fields, as SCardTransmit's
        /// PCI parameters expect, and null passes a null pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SCARD_IO_REQUEST
        {
            public uint dwProtocol;
            public uint cbPciLength;
        }

        /// <summary>
        /// Ansi marshals szReader as a single-byte string for SCardGetStatusChangeA, and rgbAtr is
        /// laid inline as 36 bytes rather than as a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SCARD_READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        [DllImport(Lib)]
        public static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport(Lib)]
        public static extern uint SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// mszReaders is a byte array so that the zeros inside the multi-string survive; a null
        /// buffer asks only for the length, returned in pcchReaders.
        /// </summary>
        [DllImport(Lib, EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        public static extern uint SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref uint pcchReaders);

        [DllImport(Lib)]
        public static extern uint SCardCancel(IntPtr hContext);

        /// <summary>
        /// [In, Out] copies the dwEventState and ATR that the call writes back into the managed
        /// array; cReaders tells how many entries it reads.
        /// </summary>
        [DllImport(Lib, EntryPoint = "SCardGetStatusChangeA", CharSet = CharSet.Ansi)]
        public static extern uint SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        /// <summary>
        /// phCard is the card handle that the other card calls take and that SCardDisconnect ends.
        /// </summary>
        [DllImport(Lib, EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
        public static extern uint SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        [DllImport(Lib, EntryPoint = "SCardStatusA")]
        public static extern uint SCardStatus(IntPtr hCard, byte[] szReaderName, ref uint pcchReaderLen, out uint pdwState, out uint pdwProtocol, byte[] pbAtr, ref uint pcbAtrLen);

        /// <summary>
        /// pcbRecvLength goes in as the size of pbRecvBuffer and comes back as the count of bytes
        /// received.
        /// </summary>
        [DllImport(Lib)]
        public static extern uint SCardTransmit(IntPtr hCard, SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, uint cbSendLength, SCARD_IO_REQUEST pioRecvPci, byte[] pbRecvBuffer, ref uint pcbRecvLength);

        [DllImport(Lib)]
        public static extern uint SCardBeginTransaction(IntPtr hCard);

        [DllImport(Lib)]
        public static extern uint SCardEndTransaction(IntPtr hCard, uint dwDisposition);

        [DllImport(Lib)]
        public static extern uint SCardDisconnect(IntPtr hCard, uint dwDisposition);

        /// <summary>
        /// The exception that stands for a PC/SC error code; the caller throws or logs it.
        /// </summary>
        public static Exception RaiseException(uint rc)
        {
            // For example, 0x8010000C gives "PC/SC error SCARD_E_NO_SMARTCARD (0x8010000C)".
            string message = "PC/SC error " + (SmartCardReturnValues)rc + " (0x" + rc.ToString("X8") + ")";
            // Card gone, reader gone (having no readers at all counts here) and card reset each
            // get their own type; every other code, timeouts and cancels among them, becomes a
            // plain SmartCardException.
            switch ((SmartCardReturnValues)rc)
            {
                case SmartCardReturnValues.SCARD_E_NO_SMARTCARD:
                case SmartCardReturnValues.SCARD_W_REMOVED_CARD:
                    return new CardNotPresentException(message);
                case SmartCardReturnValues.SCARD_E_READER_UNAVAILABLE:
                case SmartCardReturnValues.SCARD_E_UNKNOWN_READER:
                case SmartCardReturnValues.SCARD_E_NO_READERS_AVAILABLE:
                    return new CardReaderRemovedException(message);
                case SmartCardReturnValues.SCARD_W_RESET_CARD:
                    return new CardResetException(message);
                default:
                    return new SmartCardException(message);
            }
        }
    }

    /// <summary>No card is in the reader, or it was taken out.</summary>
    internal class CardNotPresentException : SmartCardException
    {
        public CardNotPresentException(string message) : base(message) { }
    }

    /// <summary>The reader is gone.</summary>
    internal class CardReaderRemovedException : SmartCardException
    {
        public CardReaderRemovedException(string message) : base(message) { }
    }

    /// <summary>The card was reset by another application; the handle must be connected again.</summary>
    internal class CardResetException : SmartCardException
    {
        public CardResetException(string message) : base(message) { }
    }
}
