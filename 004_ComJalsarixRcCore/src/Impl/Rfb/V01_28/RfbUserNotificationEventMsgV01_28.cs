/*
 * Reads a user notification. After the optional type byte come the event type byte, two pad bytes
 * read as one 16-bit value, and a signed 32-bit data word; the type and data word are combined
 * into Event.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbUserNotificationEventMsgV01_28 : RfbUserNotificationEventMsg
    {
        public override void Read( MonitoringDataInputStream sIn, bool skipType )
        {
            if( !skipType )
            {
                sIn.ReadByte();	//	type
            }

            int type = sIn.ReadByte();  //  rfbNotificationEventType
            sIn.ReadUnsignedShort();        //  pad
            int data = sIn.ReadInt();
            Event = new RfbNotificationEvent( type, data );
        }
    }
}
