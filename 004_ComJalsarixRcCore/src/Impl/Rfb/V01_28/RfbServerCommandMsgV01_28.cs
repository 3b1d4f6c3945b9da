/*
 * Reads a name and value pair sent by the server. After the optional type byte and a pad byte come
 * the name length and the value length as 16-bit values, then the name string followed by the
 * value string.
 */
using System;

using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbServerCommandMsgV01_28 : RfbServerCommandMsg
    {
        public override void Read( MonitoringDataInputStream sIn, bool skipType )
        {
            if( !skipType )
            {
                sIn.ReadByte(); //  type
            }

            sIn.ReadByte(); //  pad

            int nameLength = sIn.ReadUnsignedShort();
            UInt16 valueLength = sIn.ReadUnsignedShort();
            Name = sIn.ReadString( nameLength );
            Value = sIn.ReadString( valueLength );
        }
    }
}
