/*
 * Reads a server text message whose length is a 32-bit value. It collects the bytes in bounded
 * chunks and decodes them with the shared Charset.
 */
using System;
using System.IO;

using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbServerRCMessageMsgV01_28 : RfbServerRCMessageMsg
    {
        public override void Read( MonitoringDataInputStream sIn, bool skipType )
        {
            if( !skipType )
            {
                sIn.ReadByte(); //  type
            }

            sIn.ReadByte(); //  pad
            sIn.ReadByte(); //  pad
            sIn.ReadByte(); //  pad
            long length = sIn.ReadUnsignedInt();
            byte[] data = ReadBytes( sIn, length );
            Message =  Com.Jalsarix.Core.Impl.StringEncoding.StringFromEncoding( data, Com.Jalsarix.Core.T.Charset );
        }

        /// <summary>
        /// Reads at most 4096 bytes at a time into one reused chunk and appends each chunk to a
        /// MemoryStream, so memory grows with the bytes actually read rather than with the
        /// announced length. A length of 10000 reads 4096, 4096 and 1808 bytes. A length of 0 makes
        /// an empty chunk, skips the loop and returns an empty array.
        /// </summary>
        private static byte[] ReadBytes( MonitoringDataInputStream sIn, long length )
        {
            using( MemoryStream buffer = new MemoryStream() )
            {
                byte[] chunk = new byte[(int)Math.Min( length, 4096L )];
                long remaining = length;
                while( remaining > 0 )
                {
                    int count = (int)Math.Min( remaining, (long)chunk.Length );
                    sIn.ReadFully( chunk, 0, count );
                    buffer.Write( chunk, 0, count );
                    remaining -= count;
                }
                return buffer.ToArray();
            }
        }
    }
}
