/*
 * Reads and writes the 8-byte audio format block used in V02_00 messages. The block holds the
 * device type, flags, channel count and bits per sample, then the sample rate as an unsigned
 * 32-bit integer.
 */
using System;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.AudioCore;
using Com.Jalsarix.AudioCore.Impl.Rap.Pdu;

namespace Com.Jalsarix.AudioCore.Impl.Rap.V02_00
{
    internal class RapAudioFormatV02_00
    {
        public int DeviceType {get; set;}
        public AudioFormat Format {get; set;}

        public void Read(MonitoringDataInputStream sIn)
        {
            // Device Type
            DeviceType = sIn.ReadByte();
            // Flags
            sIn.ReadByte();

            // Sample Format
            byte channels = sIn.ReadByte();
            byte bits = sIn.ReadByte();
            uint sampleRate = sIn.ReadUnsignedInt();

            // On the wire the channel count comes before the bits, while AudioFormat takes rate,
            // bits, then channels; the flags byte is read and ignored.
            Format = new AudioFormat((int)sampleRate, bits, channels);
        }

        /// <summary>
        /// Flag bit 0 marks 16-bit samples. For example, 16-bit stereo playback at 44100 Hz writes
        /// 1, 1, 2, 16, 44100.
        /// </summary>
        public void Write(MonitoringDataOutputStream sOut)
        {
            // 16 bit samples set flag bit 0
            int flags = (Format.BitsPerSample == 16) ? 1 : 0;

            sOut.WriteByte((byte)DeviceType);
            sOut.WriteByte((byte)flags);
            sOut.WriteByte((byte)Format.Channels);
            sOut.WriteByte((byte)Format.BitsPerSample);
            sOut.WriteUnsignedInt((uint)Format.SampleRate);
        }
    }
}
