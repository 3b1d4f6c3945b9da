using System;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_29
{
    /// <summary>
    /// Sends the MultiMonitorTag property to the server.
    /// </summary>
    internal class RfbAssociatedTagMsgV01_29 : RfbAssociatedTagMsg
    {
        /// <summary>
        /// Writes the message to the stream.
        /// </summary>
        /// <param name="sOut"></param>
        public override void Write(MonitoringDataOutputStream sOut)
        {
            // Message type byte 8 followed by a zero padding byte, then a 16-bit length and the
            // ANSI bytes of the tag.
            WriteByte((byte)8);
            WriteByte((byte)0);
            byte[] bytes = StringEncoding.StringToAnsi(AssociatedTag);
            // The length is cast to UInt16, so a tag longer than 65535 bytes would wrap; a null
            // tag depends on StringToAnsi.
            WriteUnsignedShort((UInt16)bytes.Length);
            Write(bytes);
            // The fields are buffered on this message first and only go to the stream here, so the
            // write order above is the wire order.
            sOut.Write(this);
        }
    }

}
