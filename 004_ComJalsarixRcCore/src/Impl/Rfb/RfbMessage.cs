/*
 * Abstract base for RFB protocol messages, adding nothing to ProtocolMessage beyond a protected
 * parameterless constructor.
 */
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;


namespace Com.Jalsarix.RcCore.Impl.Rfb
{
    /// <summary>
    /// Generic protocol message.
    /// </summary>
    internal abstract class RfbMessage : ProtocolMessage
    {
        protected RfbMessage()
            : base()
        {
        }
    }
}
