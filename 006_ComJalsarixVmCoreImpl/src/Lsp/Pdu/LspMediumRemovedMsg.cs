/*
 * Reports that a medium was removed for a change, for the redirected object at RedirectedNative.
 * The request is the type byte plus a 64-bit pointer, and the response is a single int return
 * code.
 */
using System;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Media;

namespace Com.Jalsarix.VmCore.Impl.Lsp.Pdu
{
    class LspMediumRemovedMsg : LspMessage {
        public IntPtr RedirectedNative {
            get; set;
        }

        public int RetCode {
            get; set;
        }

        public override void Write(MonitoringDataOutputStream sOut) {
            sOut.WriteByte(LspConstants.lspMediumRemovedForChange);
            sOut.WriteUnsignedLong((UInt64)RedirectedNative); /* size_t */
        }

        public override void Read(MonitoringDataInputStream sIn, bool skipType) {
            if(!skipType)
                sIn.ReadByte(); // discard type
            // The pointer is read as an unsigned 64-bit value and cast back to IntPtr, mirroring
            // the widening done in Write.
            RedirectedNative = (IntPtr)sIn.ReadUnsignedLong(); /* size_t */
        }

        public override void WriteResponse(MonitoringDataOutputStream sOut) {
            sOut.WriteInt(RetCode);
        }

        public override void ReadResponse(MonitoringDataInputStream sIn) {
            RetCode = sIn.ReadInt();
        }
    }
}
