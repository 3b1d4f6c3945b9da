/*
 * Common base for all MSP messages; adds nothing to ProtocolMessage.
 */
namespace Com.Jalsarix.VmCore.Impl.Msp
{
    using Com.Jalsarix.Core.Impl;

    internal abstract class MspMessage : ProtocolMessage
    {
    }
}
