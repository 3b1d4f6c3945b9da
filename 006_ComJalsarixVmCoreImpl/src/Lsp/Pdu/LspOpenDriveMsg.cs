/*
 * Asks the other side to open a redirectable drive. The request carries the ReadOnly flag, then
 * the redirectable's 64-bit native pointer. The response returns the native pointer of the opened
 * object and an int return code.
 */
using System;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Media;

namespace Com.Jalsarix.VmCore.Impl.Lsp.Pdu
{
    class LspOpenDriveMsg : LspMessage {
        public IntPtr RedirectableNative {
            get; set;
        }
        public bool ReadOnly {
            get; set;
        }

        // results
        public IntPtr RedirectedNative {
            get; set;
        }

        public int RetCode {
            get; set;
        }

        public override void Write(MonitoringDataOutputStream sOut) {
            sOut.WriteByte(LspConstants.lspOpen);
            // The flag is written before the pointer, and Read consumes them in the same order.
            sOut.WriteBoolean(ReadOnly);
            sOut.WriteUnsignedLong((UInt64)RedirectableNative); /* size_t */
        }

        public override void Read(MonitoringDataInputStream sIn, bool skipType) {
            if(!skipType)
                sIn.ReadByte();

            ReadOnly = sIn.ReadBoolean();
            RedirectableNative = (IntPtr)sIn.ReadUnsignedLong(); /* size_t */
        }

        /// <summary>
        /// Here the pointer comes before RetCode, the reverse of the field order in other responses
        /// that carry more than a code. ReadResponse follows the same order.
        /// </summary>
        public override void WriteResponse(MonitoringDataOutputStream sOut) {
            sOut.WriteUnsignedLong((UInt64)RedirectedNative); /* size_t */
            sOut.WriteInt(RetCode);
        }

        public override void ReadResponse(MonitoringDataInputStream sIn) {
            RedirectedNative = (IntPtr)sIn.ReadUnsignedLong(); /* size_t */
            RetCode = sIn.ReadInt();
        }
    }
}
