/*
 * Sends one connection parameter as a key and value. It holds a type byte, a key length byte and a
 * value length byte, then the ANSI key and value bytes with no padding. A null Key or Value is
 * sent as an empty string with length 0.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbSetConnectionParameterMsgV01_28 : RfbSetConnectionParameterMsg
    {
        public override void Write( MonitoringDataOutputStream sOut )
        {
            byte[] bytes = StringEncoding.StringToAnsi( this.Key == null ? "" : this.Key );
            byte[] vBytes = StringEncoding.StringToAnsi( this.Value == null ? "" : this.Value );
            WriteByte( (byte)RfbMessageType.rfbMsgConnectionParameters );   // type
            // Lengths are single bytes, so each encoded string is expected to fit in 255 bytes.
            WriteByte( (byte)bytes.Length );                            // keyLen
            WriteByte( (byte)vBytes.Length );                           // valueLen
            Write( bytes );
            Write( vBytes );

            sOut.Write( this );
        }
    }
}
