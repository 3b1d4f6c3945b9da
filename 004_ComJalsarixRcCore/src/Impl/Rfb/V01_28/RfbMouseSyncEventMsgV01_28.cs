/*
 * Sends a two-byte mouse synchronisation message: the type byte, then the sync Type value cast to
 * one byte.
 */
using System;

using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbMouseSyncEventMsgV01_28 : RfbMouseSyncEventMsg
    {
        public override void Write( MonitoringDataOutputStream sOut )
        {
            WriteByte( (byte)RfbMessageType.rfbMsgMouseSync );
            WriteByte( (byte)Type );
            sOut.Write( this );
        }
    }
}
