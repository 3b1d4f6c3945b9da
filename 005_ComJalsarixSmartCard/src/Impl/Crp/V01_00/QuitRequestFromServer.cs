/*
 * Reads a quit request from the server and delivers it through Visit to
 * HandleQuitRequestFromServer. The public constructor builds a prototype with Reason -1.
 * ReadMessage leaves that prototype untouched and returns a new instance holding the parsed
 * reason.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.SmartCard.Impl.Crp;
using Com.Jalsarix.SmartCard.Impl.Crp.V01_00;

namespace Com.Jalsarix.SmartCard.Impl.Crp.V01_00 {

    internal class QuitRequestFromServer : IMessageToCommandProducer<CRPMessageHandlerV01_00> {

        private readonly int _reason;

        public QuitRequestFromServer()
            : this(-1) {
        }

        private QuitRequestFromServer(int reason) {
            this._reason = reason;
        }

        public int Reason {
            get {
                return _reason;
            }
        }

        public IMessageToCommandProducer<CRPMessageHandlerV01_00> ReadMessage(MonitoringDataInputStream mis) {
            // skip length
            mis.ReadShort();
            // skip type
            mis.Read();
            // The reason is the int that follows the skipped length and type, so the stream must
            // be positioned at the start of the message.
            return new QuitRequestFromServer(mis.ReadInt());
        }

        public void Visit(CRPMessageHandlerV01_00 v) {
            v.HandleQuitRequestFromServer(this);
        }

    }
}
