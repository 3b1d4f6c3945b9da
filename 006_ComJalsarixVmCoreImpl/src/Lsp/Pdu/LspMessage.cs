using System;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Lsp.Pdu {
    /// <summary>
    /// Base class for request/response pairs. A subclass that has no response, or is never
    /// answered, throws here.
    /// </summary>
    class LspMessage : ProtocolMessage {
        public virtual void WriteResponse(MonitoringDataOutputStream sOut) {
            throw new NotSupportedException();
        }

        public virtual void ReadResponse(MonitoringDataInputStream sIn) {
            throw new NotSupportedException();
        }
    }
}
