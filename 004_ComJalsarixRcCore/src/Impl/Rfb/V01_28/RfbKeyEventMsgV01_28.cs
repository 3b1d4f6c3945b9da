/*
 * Sends a 4-byte key event: a type byte, a pad byte, then one 16-bit word that packs the key code
 * together with the press state.
 */
using System;

using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbKeyEventMsgV01_28 : RfbKeyEventMsg
    {
        public override void Write( MonitoringDataOutputStream sOut )
        {
            const byte pad = 0;
            WriteByte( (byte)RfbMessageType.rfbMsgKeyEvent ); // type
            WriteByte( pad ); // pad

            // For example, key code 0x1E gives 0x801E when pressed and 0x001E when released. Any
            // code bit above bit 14 is dropped by the mask.
            UInt16 keyCode = (UInt16)( (UInt16)KeyCode & 0x7FFF |      // LSB 15 bits hold the key code
                                       (UInt16)( Released ? 0 : 0x8000 ) ); // MSB holds the released/depressed information

            WriteUnsignedShort( keyCode );

            sOut.Write( this );
        }
    }
}
