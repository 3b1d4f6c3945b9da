using System.IO;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// Reads values of 0 to 16 bits, most significant bit first, from a byte stream; bc above 16
    /// overruns the mask table.
    /// </summary>
    public class BitwiseInputStream
    {
        /// <summary>
        /// mask[n] keeps the low n bits, e.g. mask[3] is 7 (binary 111).
        /// </summary>
        static private readonly int[] mask = { 0, 1, 3, 7, 15, 31, 63, 127, 255, 511, 1023, 2047, 4095, 8191, 16383, 32767, 65535 };
        static private readonly int BYTESIZE = 8;

        private readonly Stream _stream;

        //bits read from the stream but not yet appended to the buffer
        private int _bitsLeft;

        //number of bits left
        private int _bitsStored = 0;

        //the bit buffer
        private int _bitsIn; 

        //number of bits in the buffer
        private int
        _bitcount;

        /*
        * Appends Bits from stream to the bit buffer
        */
        private int AppendBits(int bits, int bitcount)
        {
            // Nothing is requested, so the buffer is returned unchanged and no byte is read.
            if (bitcount == 0)
                return bits;
            while (_bitsStored < bitcount)
            {
                // End of stream (-1) becomes 0xFF after the cast, so reading past the end yields
                // one bits rather than an error.
                byte nextBits = (byte)_stream.ReadByte();
                // Shifts the new byte in below the bits already stored.
                _bitsLeft = (int)(((_bitsLeft) << BYTESIZE) | ((long)((nextBits & 0xFF)) & 0xFFFFFFFFL));
                _bitsStored += BYTESIZE;
            }
            _bitsStored -= bitcount;
            // Shifts the caller's bits left and fills the gap with the top bitcount stored bits,
            // e.g. bits=1, bitcount=3, stored 8 bits 10110000 gives 1101 with 5 bits left.
            long appended = ((
                unchecked((uint)(bits << bitcount)) | ((_bitsLeft & 0xFFFFFFFFL) >> _bitsStored)));
            // Drops the bits just handed out, keeping only the _bitsStored low bits for the next
            // call.
            _bitsLeft &= mask[_bitsStored];
            return (int)(appended & 0xFFFFFFFFL);
        }

        /*
        * Reads bitcount Bits from the bitbuffer
        */
        public int ReadBits(int bc)
        {
            // Tops up the buffer only by the shortfall, so bits already buffered are used first.
            if (_bitcount < bc)
            {
                _bitsIn = AppendBits(_bitsIn, bc - _bitcount);
                _bitcount = bc;
            }
            // Takes the top bc bits of the buffer, e.g. buffer 1101 with count 4 and bc 3 gives
            // 110.
            int restBits = ((_bitsIn) >> (_bitcount - bc)) & (mask[bc]);
            // Keeps only the bits not yet returned.
            _bitsIn &= (mask[_bitcount - bc]);
            _bitcount -= bc;

            return restBits;
        }

        public BitwiseInputStream(Stream stream)
        {
            _stream = stream;
        }

        public int ReadByte()
        {
            // Returns the next 8 bits, which need not be aligned to a stream byte.
            return ReadBits(BYTESIZE);
        }

        public void ReadPadding()
        {
            // Discards buffered bits until the position is back on a byte boundary; reads nothing
            // when already aligned.
            ReadBits((_bitcount + this._bitsStored) % BYTESIZE);

        }

    }

}
