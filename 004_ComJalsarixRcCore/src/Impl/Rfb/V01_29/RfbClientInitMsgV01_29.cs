using System;
using System.Linq;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_29
{
    /// <summary>
    /// A standard handshake message
    /// </summary>
    internal class RfbClientInitMsgV01_29 : RfbClientInitMsg
    {
        /// <summary>
        /// Writes the message to the stream
        /// 
        /// Adds a tag identifying the client session
        /// </summary>
        /// <param name="sOut">the stream</param>
        public override void Write(MonitoringDataOutputStream sOut)
        {
            // One bit is set for every client init message from this version.
            // One bit is set for every client init message that supports ChunkWise FBUpdate.
            Int16 initMsgBits = 0;
            // With no property dictionary only the ChunkWise bit is sent, giving 0x0008.
            if (ClientSessionInitProps != null)
            {

                if (ClientSessionInitProps.ContainsKey(RcCoreConstants.ClientSessionInitProperties.SCAN_REFEENCE_ID))
                {
                    initMsgBits |= (0x0002);
                }
                if (ClientSessionInitProps.ContainsKey(RcCoreConstants.ClientSessionInitProperties.MULTI_MONITOR_ASSOCIATION_ID))
                {
                    initMsgBits |= (0x0004);
                }
                if (ClientSessionInitProps.ContainsKey(RcCoreConstants.ClientSessionInitProperties.MULTI_MONITOR_NOT_TOP_LEFT))
                {
                    initMsgBits |= (0x0010);
                }
            }
            // Set the ChunkWise bit
            initMsgBits |= (0x0008);
            // Type byte 7, a zero pad byte, then the 16-bit flag word; for example scan id plus
            // association gives 0x0002|0x0004|0x0008 = 0x000E.
            WriteByte((byte)7);
            WriteByte((byte)0);
            WriteShort(initMsgBits);
            sOut.Write(this);
        }
    }
}
