/*
 * Represents the server's ping, a message with no body, and hands it to the version 1.0 handler.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00
{
    class PingRequest : MessageToCommandProducer<RspMessageHandlerV01_00>
    {
        public MessageToCommandProducer<RspMessageHandlerV01_00> ReadMessage(MonitoringDataInputStream sIn)
        {
            // There is no body to read, so the template itself is returned.
            return this;
        }

        public void Visit(RspMessageHandlerV01_00 v)
        {
            v.HandlePingRequest(this);
        }
    }
}
