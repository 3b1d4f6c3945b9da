/*
 * Sends a 4-byte video settings change: a type byte, the setting Type as one byte, and its Value
 * as a signed 16-bit number.
 */
using System;

using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbVideoSettingsC2SMsgV01_28 : RfbVideoSettingsC2SMsg
    {
        public override void Write( MonitoringDataOutputStream sOut )
        {
            WriteByte( (byte)RfbMessageType.rfbMsgChangeVideoMode );
            WriteByte( (byte)Type );
            WriteShort( (short)Value );

            sOut.Write( this );
        }
    }
}
