/*
 * Abstract message with no fields of its own beyond RfbMessage.
 */
namespace Com.Jalsarix.RcCore.Impl.Rfb.Pdu
{
    internal abstract class RfbPortListRequestMsg : RfbMessage
    {
    }
}
