/*
 * Splits the CRP protocol handler into two parts. The non-generic base can be held without knowing
 * the handler type and works through IMessageToCommandProducerBase, chosen by an int command. The
 * generic CRPProtoHandler<T> returns and runs producers typed to handler T.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.SmartCard.Impl.Commands;
using Com.Jalsarix.SmartCard.Impl;

namespace Com.Jalsarix.SmartCard.Impl.Crp {
    internal interface CRPProtoHandlerBase {
        void ExecuteClientCommands<Ts>(MonitoringDataOutputStream os, MonitoringDataInputStream mis, SupportsVisitor<Ts> command);

        void SetClientCommandsExecutor(ClientCommandsExecutor clientCommandsExecutor);

        void SetEventsListenerManager(EventsListenerManager eventsListenerManager);

        void HandleDisconnection();

        IMessageToCommandProducerBase GetMessageToCommandProducerAsIMessageToCommandProducerBase(int command);

        void ExecuteCommand(IMessageToCommandProducerBase command);
    }

    internal interface CRPProtoHandler<T> : CRPProtoHandlerBase {
        IMessageToCommandProducer<T> GetMessageToCommandProducer(int command);

        void ExecuteCommand(IMessageToCommandProducer<T> command);
    }
}
