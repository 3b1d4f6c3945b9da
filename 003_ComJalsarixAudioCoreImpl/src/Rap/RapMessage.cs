using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.AudioCore.Impl.Rap
{
    /// <summary>
    /// Common base for RAP messages; it adds nothing to ProtocolMessage.
    /// </summary>
    internal abstract class RapMessage : ProtocolMessage
    {
    }
}
