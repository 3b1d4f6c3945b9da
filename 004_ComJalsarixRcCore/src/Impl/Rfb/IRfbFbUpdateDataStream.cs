using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Impl.Rfb
{
    /*
     * A data stream that has been opened in order to receive the payload of an FB update message.
     */
    interface IRfbFbUpdateDataStream
    {
        MonitoringDataInputStream Stream { get; }

        int GetAvailableBytes();

        bool IsFinished();

        void Stall(byte[] b, int off, int bytes);

        /// <summary>
        /// The Read overloads return a count that can be lower than the length asked for. ReadFully
        /// is for cases where the whole range must be filled.
        /// </summary>
        int Read(byte[] b);

        int Read(byte[] b, int off, int len);

        int Read();

        void ReadFully(byte[] b);

        void ReadFully(byte[] b, int off, int len);

        byte ReadByte();

        /// <summary>
        /// Signed and unsigned readers are provided for the same widths.
        /// </summary>
        short ReadShort();

        ushort ReadUnsignedShort();

        int ReadInt();

        long ReadLong();

        uint ReadUnsignedInt();

        void Close();
    }
} // namespace Com.Jalsarix.RcCore.Impl.Rfb
