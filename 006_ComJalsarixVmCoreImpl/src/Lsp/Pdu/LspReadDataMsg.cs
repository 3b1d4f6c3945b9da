/*
 * Requests a run of sectors from a redirected object. The request names the object, the sector
 * count, the sector size and the start sector. The response is an int return code and, only when
 * that code is 0, exactly SectorSize times SectorCount bytes of data. DataBuffer can be reused
 * across reads because it only grows.
 */
using System;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Media;

namespace Com.Jalsarix.VmCore.Impl.Lsp.Pdu
{
    class LspReadDataMsg : LspMessage {
        public IntPtr RedirectedNative {
            get; set;
        }

        public int RetCode {
            get; set;
        }

        public int SectorCount {
            get; set;
        }

        public int SectorSize {
            get; set;
        }

        public long StartSector {
            get; set;
        }

        public byte[] DataBuffer {
            get; set;
        }

        /// <summary>
        /// The buffer is replaced only when it is null or too small. For example, after an 8 × 512
        /// = 4096-byte read, a 1-sector read keeps the 4096-byte array and fills only its first 512
        /// bytes, so later bytes hold earlier data.
        /// </summary>
        private void CheckBufSize(int newSize) {
            if(DataBuffer == null || DataBuffer.Length < newSize)
                DataBuffer = new byte[newSize];
        }

        public override void Write(MonitoringDataOutputStream sOut) {
            sOut.WriteByte(LspConstants.lspReadSectors);
            sOut.WriteUnsignedLong((UInt64)RedirectedNative); /* size_t */
            sOut.WriteInt(SectorCount);
            sOut.WriteInt(SectorSize);
            sOut.WriteLong(StartSector);
        }

        public override void Read(MonitoringDataInputStream sIn, bool skipType) {
            if(!skipType)
                sIn.ReadByte(); // discard type
            RedirectedNative = (IntPtr)sIn.ReadUnsignedLong(); /* size_t */
            SectorCount = sIn.ReadInt();
            SectorSize = sIn.ReadInt();
            StartSector = sIn.ReadLong();
        }

        public override void WriteResponse(MonitoringDataOutputStream sOut) {
            sOut.WriteInt(RetCode);
            // A nonzero code sends no payload. The reader applies the same test, so both sides
            // stay in step on the stream.
            if(RetCode == 0) { /* only send buffer content if reading succeeded*/
                sOut.Write(DataBuffer, 0, SectorSize*SectorCount);
            }
        }

        public override void ReadResponse(MonitoringDataInputStream sIn) {
            RetCode = sIn.ReadInt();
            if(RetCode == 0) { /* only read buffer content if reading succeeded*/
                // The size is computed in int. For example, 16 sectors of 2048 bytes gives 32768.
                int bufSize = SectorSize*SectorCount;
                CheckBufSize(bufSize);
                sIn.ReadFully(DataBuffer, 0, bufSize);
            }
        }
    }
}
