/*
 * Version 01.00 entry point that turns incoming command codes into message readers and routes both
 * directions to one shared CRPMessageHandlerV01_00Impl. Incoming: GetMessageToCommandProducer
 * picks a reader by code, and ExecuteCommand lets the decoded message visit the handler. Outgoing:
 * ExecuteClientCommands checks the command's visitor type, installs the streams on the handler and
 * lets the command visit it.
 */
using System;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.SmartCard.Impl.Commands;

namespace Com.Jalsarix.SmartCard.Impl.Crp.V01_00
{
	class CRPProtoHandlerV01_00 : CRPProtoHandler<CRPMessageHandlerV01_00>, CRPProtoHandlerBase
	{
		private readonly CRPMessageHandlerV01_00Impl _messageHandler = new CRPMessageHandlerV01_00Impl();

		public void ExecuteCommand(IMessageToCommandProducer<CRPMessageHandlerV01_00> command)
		{
			command.Visit(_messageHandler);
		}

		public IMessageToCommandProducer<CRPMessageHandlerV01_00> GetMessageToCommandProducer(int command)
		{
			// Codes not listed yield null; the base-typed variant wraps that null in an adapter
			// too.
			switch (command)
			{
				case 0x80:
					return new AuthResponse();
				case 0x04:
					return new PingRequest();
				case 0x03:
					return new QuitRequestFromServer();
				case 0x81:
					return new MountCardReaderResponse();
				case 0x82:
					return new CommandAPDURequest();
				default:return null;
			}
		}

		public void SetClientCommandsExecutor(ClientCommandsExecutor clientCommandsExecutor)
		{
			_messageHandler.SetClientCommandsExecutor(clientCommandsExecutor);
		}

		public void ExecuteClientCommands<T>(MonitoringDataOutputStream os,MonitoringDataInputStream mis, SupportsVisitor<T> command)
		{
			// Rejects the command if any SupportsVisitor<X> interface it implements has an X to
			// which CommandVisitorV01_00 is not assignable.
			Type[] interfaces = command.GetType().GetInterfaces();
			foreach (Type @in in interfaces)
			{
				if (@in.IsGenericType)
				{
					if (@in.GetGenericTypeDefinition().Equals(typeof(SupportsVisitor<>)))
					{
						Type[] genericArguments = @in.GetGenericArguments();
						if (!(genericArguments[0].IsAssignableFrom(typeof(CommandVisitorV01_00))))
						{
							throw new SmartCardException("Unsupported Client command...");
						}
					}
				}
			}
            var v = (SupportsVisitor<CommandVisitorV01_00>)((object)command);
			// Both streams are set on every call before Accept, because outgoing paths write
			// through os and HandleHttpIDGetChallenge reads its reply from mis.
			_messageHandler.SetOs(os);
			_messageHandler.SetIs(mis);
			v.Accept(_messageHandler);
		}

		public void SetEventsListenerManager(EventsListenerManager eventsListenerManager)
		{
			_messageHandler.SetEventsListenerManager(eventsListenerManager);
		}

		public void HandleDisconnection()
		{
			_messageHandler.HandleDisconnection();
		}

		public IMessageToCommandProducerBase GetMessageToCommandProducerAsIMessageToCommandProducerBase(int command)
		{
			return new MessageToCommandProducerToBaseAdapter<CRPMessageHandlerV01_00>(GetMessageToCommandProducer(command));
		}

		public void ExecuteCommand(IMessageToCommandProducerBase command)
		{
			this.ExecuteCommand(((MessageToCommandProducerToBaseAdapter<CRPMessageHandlerV01_00>)command).MessageToCommandProducer);
		}
	}
}
