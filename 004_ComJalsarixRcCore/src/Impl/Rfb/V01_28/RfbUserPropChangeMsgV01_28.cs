/*
 * Sends a user property change as a key and value pair: a type byte, a key length byte and a value
 * length byte, then the ANSI key and value bytes. A null Key or Value becomes an empty string sent
 * with length 0.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbUserPropChangeMsgV01_28 : RfbUserPropChangeMsg
    {
        public override void Write( MonitoringDataOutputStream sOut )
        {
            byte[] keyBytes  = StringEncoding.StringToAnsi( this.Key == null ? "" : this.Key );
            byte[] valueBytes = StringEncoding.StringToAnsi( this.Value == null ? "" : this.Value );
            WriteByte( (byte)RfbMessageType.rfbMsgUserPropChange ); // type
            WriteByte( (byte)keyBytes.Length );
            WriteByte( (byte)valueBytes.Length );
            Write( keyBytes );
            Write( valueBytes );
            sOut.Write( this );
        }
    }
}
