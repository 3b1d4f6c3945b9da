/*
 * Asks the other side to lock or unlock a redirected drive; Unlock set to true means unlock. The
 * request is the type byte, the boolean flag, then the 64-bit pointer, in that order. The response
 * is only an int return code.
 */
using System;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Media;

namespace Com.Jalsarix.VmCore.Impl.Lsp.Pdu {
    class LspLockDriveMsg : LspMessage {
        public IntPtr RedirectedNative {
            get; set;
        }

        public bool Unlock {
            get; set;
        }

        // results
        public int RetCode {
            get; set;
        }

        public override void Write(MonitoringDataOutputStream sOut) {
            sOut.WriteByte(LspConstants.lspLockDrive);
            sOut.WriteBoolean(Unlock);
            sOut.WriteUnsignedLong((UInt64)RedirectedNative); /* size_t */
        }

        public override void Read(MonitoringDataInputStream sIn, bool skipType) {
            // skipType is true when a dispatcher has already consumed the type byte to choose this
            // class. Otherwise the byte is read here and discarded.
            if(!skipType)
                sIn.ReadByte();

            Unlock = sIn.ReadBoolean();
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
