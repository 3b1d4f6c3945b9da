/*
 * Version 01_00 protocol front end. It maps incoming command codes to message readers and
 * dispatches both read messages and client commands to one shared RspMessageHandlerV01_00Impl. It
 * also adapts both paths to the untyped base interfaces through
 * MessageToCommandProducerToBaseAdapter.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00
{
    using Com.Jalsarix.Core.Impl;
    using log4net;
    using System;

    internal class RspProtoHandlerV01_00 : RspProtoHandler<RspMessageHandlerV01_00>, RspProtoHandlerBase
    {
        private readonly RspMessageHandlerV01_00Impl messageHandler;

        public RspProtoHandlerV01_00(ILog logger)
        {
            messageHandler = new RspMessageHandlerV01_00Impl(logger);
        }

        /// <summary>
        /// Throws for any command whose SupportsVisitor&lt;&gt; type argument is not
        /// CommandVisitorV01_00 or one of its base types. It then casts through object, because a
        /// generic T cannot be cast directly.
        /// </summary>
        public void ExecuteClientCommands<T>(MonitoringDataOutputStream sOut, MonitoringDataInputStream sIn, SupportsVisitor<T> command)
        {
            foreach (Type t in command.GetType().GetInterfaces())
            {
                if ((t.IsGenericType) && (t.GetGenericTypeDefinition().Equals(typeof(SupportsVisitor<>))) &&
                    (!t.GetGenericArguments()[0].IsAssignableFrom(typeof(Commands.CommandVisitorV01_00))))
                {
                    throw new ScanCoreException("Unsupported Client command...");
                }
            }

            SupportsVisitor<Commands.CommandVisitorV01_00> supportsVisitor = (SupportsVisitor<Commands.CommandVisitorV01_00>)(object)command;
            // Streams are assigned before each dispatch, so writes and the challenge read use the
            // streams passed in.
            messageHandler.StreamOut = sOut;
            messageHandler.StreamIn = sIn;
            supportsVisitor.Accept(messageHandler);
        }

        public void ExecuteCommand(MessageToCommandProducer<RspMessageHandlerV01_00> command)
        {
            command.Visit(messageHandler);
        }

        public MessageToCommandProducer<RspMessageHandlerV01_00> GetMessageToCommandProducer(int command)
        {
            // Each case returns an empty prototype whose ReadMessage parses the real message.
            // Codes not listed return null.
            switch (command)
            {
                case 128:
                    return new AuthResponse();

                case 129:
                    return new ScanSessionResponse();

                case 4:
                    return new PingRequest();

                case 3:
                    return new QuitRequestFromServer();

                default:
                    return null;
            }
        }

        public void HandleDisconnection() {
            messageHandler.HandleDisconnection();
        }

        public void SetClientCommandsExecutor(ClientCommandsExecutor clientCommandsExecutor)
        {
            messageHandler.SetClientCommandsExecutor(clientCommandsExecutor);
        }

        public void SetEventsListenerManager(EventsListenerManager eventsListenerManager)
        {
            messageHandler.SetEventsListenerManager(eventsListenerManager);
        }

        public void ExecuteCommand(MessageToCommandProducerBase command)
        {
            // Assumes the command came from
            // GetMessageToCommandProducerAsMessageToCommandProducerBase. Any other
            // MessageToCommandProducerBase type throws InvalidCastException.
            ExecuteCommand(((MessageToCommandProducerToBaseAdapter<RspMessageHandlerV01_00>)command).MessageToCommandProducer);
        }

        public MessageToCommandProducerBase GetMessageToCommandProducerAsMessageToCommandProducerBase(int command)
        {
            // A null producer for an unknown code is still wrapped, not rejected.
            return new MessageToCommandProducerToBaseAdapter<RspMessageHandlerV01_00>(GetMessageToCommandProducer(command));
        }
    }
}
