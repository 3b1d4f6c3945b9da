/*
 * Reads the device's authentication reply, an acknowledgement and a reason code, and passes the
 * result to HandleAuthResponse of the version 01.00 handler when visited.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.SmartCard.Impl.Crp.V01_00
{
    internal class AuthResponse : IMessageToCommandProducer<CRPMessageHandlerV01_00>
    {
        private readonly int _ack;
        private readonly int _reason;
        public int Reason
        {
            get
            {
                return _reason;
            }
        }
        public int Ack
        {
            get
            {
                return _ack;
            }
        }

        /// <summary>
        /// Empty template with -1 in both fields; ReadMessage leaves it unchanged and returns a
        /// new, filled instance.
        /// </summary>
        public AuthResponse() : this(-1, -1)
        {
        }

        private AuthResponse(int ack, int reason)
        {
            this._ack = ack;
            this._reason = reason;
        }

        public IMessageToCommandProducer<CRPMessageHandlerV01_00> ReadMessage(MonitoringDataInputStream mis)
        {
            int ack, reason;
            // The mask keeps the ack in 0..255; the ReadShort result is discarded, but reading it
            // moves the stream past those bytes before the reason is read.
            ack = mis.Read() & 0xff;
            mis.ReadShort();
            reason = mis.ReadInt();
            return new AuthResponse(ack, reason);
        }
        public void Visit(CRPMessageHandlerV01_00 v)
        {
            v.HandleAuthResponse(this);
        }

    }
}
