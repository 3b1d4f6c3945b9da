/*
 * Parses the header of a chunk-wise framebuffer update rectangle. Read calls ReadHDimension and
 * then ReadHOffset on the update stream, so that order must match the header's byte layout.
 */
using log4net;
using Ionic.Zlib;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;
using Com.Jalsarix.RcCore.Impl.Rect;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_28;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_30
{
    internal class RfbFramebufferUpdateChunkRectHeaderMsgV01_30 : RfbFramebufferUpdateChunkRectHeaderMsg
    {
        /// <summary>
        /// Required to parse a readable message.
        /// </summary>
        /// <param name="sIn"></param>
        public override void Read(IRfbFbUpdateDataStream sIn)
        {
            ReadHDimension(sIn);
            ReadHOffset(sIn);
        }
    }
}
