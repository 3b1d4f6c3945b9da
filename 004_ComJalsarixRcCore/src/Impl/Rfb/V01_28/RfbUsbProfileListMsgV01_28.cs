/*
 * Reads the USB profiles the server offers into a new UsbProfileListImpl. A 16-bit count follows
 * the type directly, with no pad. Each profile has a name length byte, a 16-bit description
 * length, a flags byte and a 16-bit ID, then the name and description strings.
 */
using System;

using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbUsbProfileListMsgV01_28 : RfbUsbProfileListMsg
    {
        public override void Read( MonitoringDataInputStream sIn, bool skipType )
        {
            if( !skipType )
            {
                sIn.ReadByte(); //  type
            }

            int numProfiles = sIn.ReadUnsignedShort();
            ProfileList = new UsbProfileListImpl();

            for( int n = 0; n < numProfiles; ++n )
            {
                int nLen = sIn.ReadByte();
                int dLen = sIn.ReadUnsignedShort();
                byte flags = sIn.ReadByte();
                // Flag bits 0, 1 and 2 mean installed, selected and default. For example, 0x5 is
                // installed and default but not selected.
                bool installed = ( flags & 0x1 ) != 0;
	            bool selected  = ( flags & 0x2 ) != 0;
	            bool def       = ( flags & 0x4 ) != 0;
                UInt16 id = sIn.ReadUnsignedShort();

                string name = sIn.ReadString( nLen );
                string desc = sIn.ReadString( dLen );

                UsbProfile profile = new UsbProfile( id, name, desc, installed );
                ProfileList.AddProfile( profile, def, selected );
            }
        }
    }
}
