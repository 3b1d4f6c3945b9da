/*
 * Reads and writes V02_00 audio data messages. Each has a 4-byte header (type 3, a zero byte, a
 * reserved zero short), the 8-byte format block, a 32-bit data size, then the samples. Read skips
 * the type byte when asked and ignores the byte after it. Write sends DataSize bytes from
 * DataBuffer starting at Offset, so 960 bytes of audio go out as 976 bytes.
 */
using Com.Jalsarix.AudioCore;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.AudioCore.Impl.Rap.Pdu;

namespace Com.Jalsarix.AudioCore.Impl.Rap.V02_00
{
    class RapDataMsgV02_00 : RapDataMsg
    {
        public override void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            if (!skipType)
            {
                sIn.ReadByte(); // type = 0x03
            }
            sIn.ReadByte();
            sIn.ReadShort(); // reserved = 0x0000

            // read the audio format
            formatMessage.Read(sIn);
            Format = formatMessage.Format;
            DeviceType = formatMessage.DeviceType;

            DataSize = sIn.ReadInt();
            // The announced size is checked against DataBuffer before ReadFully fills it with that
            // many bytes.
            CheckDataBufSize(DataSize);
            sIn.ReadFully(DataBuffer, 0, DataSize);
        }

        public override void Write(MonitoringDataOutputStream sOut)
        {
            formatMessage.DeviceType = DeviceType;
            formatMessage.Format = Format;

            base.WriteByte(3);
            base.WriteByte(0);
            base.WriteShort(0);

            // write the audio format message
            formatMessage.Write(this);

            base.WriteInt(DataSize);
            base.Write(DataBuffer, Offset, DataSize);

            sOut.Write(this);
        }

        private RapAudioFormatV02_00 formatMessage = new RapAudioFormatV02_00();
    }
}
