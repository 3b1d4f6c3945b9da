using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.AudioCore.Impl.Rap
{
    /// <summary>
    /// Common base for RAP messages; it adds nothing to ProtocolMessage.
    /// </summary>
    internal abstract class RapMessage : ProtocolMessage
    {
        /// <summary>
        /// The type of the device's answer to the login and to the connection request.
        /// </summary>
        public const byte RAP_REQUEST_CONNECTION = 128;
    }
}
