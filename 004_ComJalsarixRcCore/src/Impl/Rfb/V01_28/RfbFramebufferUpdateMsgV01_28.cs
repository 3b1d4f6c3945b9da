/*
 * Parses the header of an incoming framebuffer update. It reads an optional type byte, then a
 * flags byte, the rectangle count and a 32-bit size. When bit 0 of the flags is set, two more
 * 32-bit words follow; they are read and discarded so the stream stays aligned.
 */
using System;

using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbFramebufferUpdateMsgV01_28 : RfbFramebufferUpdateMsg
    {
        public override void Read( MonitoringDataInputStream sIn, bool skipType )
        {
            if( !skipType )
            {
                sIn.ReadByte(); //  type
            }
            Flags = sIn.ReadByte(); //  flags
            NoUpdateRects = sIn.ReadUnsignedShort();
            Size = (int)sIn.ReadUnsignedInt();
            if( (Flags & 1) != 0)
            {
                sIn.ReadUnsignedInt();
                sIn.ReadUnsignedInt();
            }
        }
    }
}
