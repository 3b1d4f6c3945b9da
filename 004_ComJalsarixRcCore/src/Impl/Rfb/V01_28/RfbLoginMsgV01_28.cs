/*
 * Sends the login request. It holds the type, the auth method, the name length, a pad byte and the
 * 32-bit flags, then the ANSI user name followed by a zero byte.
 */
using System;

using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbLoginMsgV01_28 : RfbLoginMsg
    {
        public override void Write( MonitoringDataOutputStream sOut )
        {
            byte[] byteData = StringEncoding.StringToAnsi( this.UserName == null ? "" : this.UserName );
            WriteByte( ( byte)RfbMessageType.rfbMsgLogin ); //    type
            WriteByte( (byte) this.AuthMethod );          //    authMethod
            // The length counts the terminator, so a 5-byte name such as "admin" is sent with
            // length 6. A null name becomes an empty string with length 1.
            WriteByte ( (byte) (byteData.Length + 1 ));      //    length
            WriteByte( 0 );                    //    pad00
            WriteUnsignedInt( Flags );
            Write( byteData );                    //  userName
            WriteByte( 0 );                       //  NULL Terminator

            sOut.Write( this );
        }
    }
}
