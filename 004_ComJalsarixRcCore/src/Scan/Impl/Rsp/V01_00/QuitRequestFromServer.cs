/*
 * Parses a server quit message into a new instance and hands it to the handler's
 * HandleQuitRequestFromServer.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00 {
 internal class QuitRequestFromServer : MessageToCommandProducer<RspMessageHandlerV01_00> {
        public int Reason { get; private set; }

        /// <summary>
        /// The parameterless instance, with reason -1, only serves to call ReadMessage.
        /// </summary>
        public QuitRequestFromServer()
            : this(-1) {
        }

        private QuitRequestFromServer(int reason) {
            Reason = reason;
        }

        public MessageToCommandProducer<RspMessageHandlerV01_00> ReadMessage(MonitoringDataInputStream sIn) {
            // A short and a byte are consumed and discarded before the int reason.
            sIn.ReadShort();
            sIn.Read();
            int reason = sIn.ReadInt();

            return new QuitRequestFromServer(reason);
        }

        public void Visit(RspMessageHandlerV01_00 v) {
            v.HandleQuitRequestFromServer(this);
        }
	}
}
