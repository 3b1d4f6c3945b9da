/*
 * Abstract port-list message that adds nothing to the inherited PortList.
 */
namespace Com.Jalsarix.RcCore.Impl.Rfb.Pdu
{
    internal abstract class RfbPortListExtMsg : RfbPortListMsg
    {
    }
}
