/*
 * Parses the server's authentication result and dispatches it to the version 1.0 message handler.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00
{
    class AuthResponse : MessageToCommandProducer<RspMessageHandlerV01_00>
    {
        public bool Ack { get; private set; }
        public int Reason { get; private set; }
        /// <summary>
        /// The template instance starts as not acknowledged, with reason -1, until ReadMessage
        /// returns a populated one.
        /// </summary>
        public AuthResponse()
            : this(false, -1)
        { }

        public AuthResponse(bool ack, int reason)
        {
            Ack = ack;
            Reason = reason;
        }

        public MessageToCommandProducer<RspMessageHandlerV01_00> ReadMessage(MonitoringDataInputStream sIn)
        {
            // Layout: one flag byte, where any nonzero value means accepted, then two bytes that
            // are skipped, then a 32-bit reason code.
            int ru8Auth = sIn.Read() & 0xff;
            sIn.ReadShort();
            int r32Reason = sIn.ReadInt();
            return new AuthResponse(0 != ru8Auth, r32Reason);
        }

        /// <summary>
        /// The handler's HandleAuthResponse receives this parsed instance.
        /// </summary>
        public void Visit(RspMessageHandlerV01_00 v)
        {
            v.HandleAuthResponse(this);
        }
    }
}
