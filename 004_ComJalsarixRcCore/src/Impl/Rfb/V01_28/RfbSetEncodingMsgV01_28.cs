/*
 * Sends the list of encodings the client accepts: a type byte, a pad byte and a 16-bit count, then
 * each encoding as a 32-bit value.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbSetEncodingMsgV01_28 :  RfbSetEncodingMsg
    {
        public override void Write( MonitoringDataOutputStream sOut )
        {

            // A null list is replaced by an empty one, so the message then carries count 0 and no
            // entries. For example, three encodings make 4 + 12 = 16 bytes.
            if( this.Encodings == null)
            {
                this.Encodings = new uint[0];
            }
            WriteByte( (byte)RfbMessageType.rfbMsgSetEncoding );
            WriteByte( (byte)0 );
            WriteUnsignedShort( (ushort ) this.Encodings.Length );

            for( int i = 0; i < this.Encodings.Length; ++i )
            {
                WriteUnsignedInt( this.Encodings[i] );
            }

            sOut.Write( this );
        }
    }
}
