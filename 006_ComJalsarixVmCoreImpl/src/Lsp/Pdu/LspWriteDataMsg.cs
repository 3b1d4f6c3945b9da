/*
 * Sends a run of sectors to a redirected object for writing. The request holds the type byte, the
 * pointer, the sector count, the sector size and the start sector, followed by SectorSize times
 * SectorCount payload bytes. The response is only an int return code.
 */
using System;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Media;

namespace Com.Jalsarix.VmCore.Impl.Lsp.Pdu {
    class LspWriteDataMsg : LspMessage {
        public IntPtr RedirectedNative {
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

        public int RetCode {
            get; set;
        }

        /// <summary>
        /// This only grows the buffer. A larger array left from an earlier message is kept, and
        /// only its first bufSize bytes are filled.
        /// </summary>
        private void CheckBufSize(int newSize) {
            if(DataBuffer == null || DataBuffer.Length < newSize)
                DataBuffer = new byte[newSize];
        }

        public override void Write(MonitoringDataOutputStream sOut) {
            sOut.WriteByte(LspConstants.lspWriteSectors);
            sOut.WriteUnsignedLong((UInt64)RedirectedNative); /* size_t */
            sOut.WriteInt(SectorCount);
            sOut.WriteInt(SectorSize);
            sOut.WriteLong(StartSector);
            // DataBuffer must hold at least SectorSize × SectorCount bytes. For example, 4 sectors
            // of 2048 bytes sends 8192 bytes from offset 0.
            sOut.Write(DataBuffer, 0, SectorSize * SectorCount); /* payload */
        }

        public override void Read(MonitoringDataInputStream sIn, bool skipType) {
            if(!skipType)
                sIn.ReadByte();
            RedirectedNative = (IntPtr)sIn.ReadUnsignedLong(); /* size_t */
            SectorCount = sIn.ReadInt();
            SectorSize = sIn.ReadInt();
            StartSector = sIn.ReadLong();

            // The payload size is taken from the header fields just read, so those fields must be
            // parsed before the buffer is sized and filled.
            int bufSize = SectorSize * SectorCount;
            CheckBufSize(bufSize);
            sIn.ReadFully(DataBuffer, 0, bufSize);
        }

        public override void WriteResponse(MonitoringDataOutputStream sOut) {
            sOut.WriteInt(RetCode);
        }

        public override void ReadResponse(MonitoringDataInputStream sIn) {
            RetCode = sIn.ReadInt();
        }
    }
}
