/*
 * ReadMessage returns a new producer holding the parsed message, as QuitRequestFromServer does.
 * The generic form's Visit then hands it to a handler.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.SmartCard.Impl.Crp {
    internal interface IMessageToCommandProducerBase {

        IMessageToCommandProducerBase ReadMessage(MonitoringDataInputStream mis);

    }

    internal interface IMessageToCommandProducer<T> {

        IMessageToCommandProducer<T> ReadMessage(MonitoringDataInputStream mis);

        void Visit(T v);
    }
}
