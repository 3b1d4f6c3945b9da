/*
 * Asks the other side for the medium-change state of a redirected object, identified by its native
 * pointer. The request is the type byte plus a 64-bit pointer. The response is an int return code
 * followed by the state as a single byte. WriteResponse and ReadResponse must keep this field
 * order.
 */
using System;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Media;

namespace Com.Jalsarix.VmCore.Impl.Lsp.Pdu
{
    class LspGetMediumStateMsg : LspMessage {
        public IntPtr RedirectedNative {
            get; set;
        }

        public int RetCode {
            get; set;
        }

        public RedirectedObject.MediumChangeState State {
            get; set;
        }

        public override void Write(MonitoringDataOutputStream sOut) {
            sOut.WriteByte(LspConstants.lspGetMediumStateChange);
            sOut.WriteUnsignedLong((UInt64)RedirectedNative); /* size_t */
        }

        public override void Read(MonitoringDataInputStream sIn, bool skipType) {
            if(!skipType)
                sIn.ReadByte(); // discard type
            RedirectedNative = (IntPtr)sIn.ReadUnsignedLong(); /* size_t */
        }

        public override void WriteResponse(MonitoringDataOutputStream sOut) {
            sOut.WriteInt(RetCode);
            // The state travels as one byte, so MediumChangeState values must lie in 0 to 255 to
            // survive the round trip.
            sOut.WriteByte((byte)State);
        }

        public override void ReadResponse(MonitoringDataInputStream sIn) {
            RetCode = sIn.ReadInt();
            State = (RedirectedObject.MediumChangeState)sIn.ReadByte();
        }
    }
}
