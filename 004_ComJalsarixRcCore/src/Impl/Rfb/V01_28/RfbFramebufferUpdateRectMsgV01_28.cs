/*
 * Reads one rectangle header from the update data stream, which carries no type byte. It reads x,
 * y, width and height as 16-bit values, then the whole 32-bit encoding word and the 32-bit size of
 * the rectangle's data.
 */
using System.Text;

using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbFramebufferUpdateRectMsgV01_28 : RfbFramebufferUpdateRectMsg
    {
        public override void Read(IRfbFbUpdateDataStream sIn)
        {
            int x = sIn.ReadUnsignedShort();
            int y = sIn.ReadUnsignedShort();
            int width = sIn.ReadUnsignedShort();
            int height = sIn.ReadUnsignedShort();
            SetRect(x, y, width, height);

            Encoding = sIn.ReadUnsignedInt();
            Size = (int) sIn.ReadUnsignedInt();
        }
    }
}
