/*
 * Drives the client side of version 01.00 of the smart-card reader protocol. Messages decoded from
 * the server arrive at the handlers for incoming types, and client commands arrive through the
 * CommandVisitorV01_00 methods, which serialise them through one shared
 * CommandToMessageWriterVisitor onto os. Every path first consults the shared ProtoStateMachine
 * under a lock on it. A message is accepted or sent only when the machine reports it valid in the
 * current state, and the state then advances. An invalid message forces the quit state and raises
 * a COMM_ERROR notification to ReceivedNotificationHandler listeners. The executor, listener
 * manager and streams must be injected through the Set methods before messages flow, since the
 * handlers dereference them directly.
 */
using System;
using static Com.Jalsarix.Core.NotificationHandler;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.SmartCard.Impl.Commands;

namespace Com.Jalsarix.SmartCard.Impl.Crp.V01_00
{
	class CRPMessageHandlerV01_00Impl : CRPMessageHandlerV01_00 ,CommandVisitorV01_00
	{
		// set via SetClientCommandsExecutor ()
		private volatile ClientCommandsExecutor _clientCommandsExecutor;
		// set via SetEventsListenerManager
		private volatile EventsListenerManager _eventsListenerManager;
		// set via SetOs
		private volatile MonitoringDataOutputStream os;
		/// <summary>
		/// Input stream used in this class only by HandleHttpIDGetChallenge, to read the server's
		/// challenge right after requesting it; set via SetIs.
		/// </summary>
		private volatile MonitoringDataInputStream mis;

		/// <summary>
		/// One writer is reused for every outgoing message; its stream is re-pointed to os just
		/// before each write, inside the state-machine lock.
		/// </summary>
		private readonly CommandToMessageWriterVisitor _messageWriter = new CommandToMessageWriterVisitor();
		/// <summary>
		/// Shared by reading and writing threads; every access in this class happens under lock
		/// (_stateMachine), directly or through a caller that holds it.
		/// </summary>
		private readonly ProtoStateMachine _stateMachine = new ProtoStateMachine();
		
		/// <summary>
		/// Sequence number of the most recent command APDU, echoed back in the next RAPDU; guarded
		/// by lock (this), not by the state-machine lock.
		/// </summary>
		private int _capduSeqNum;

		public void HandleAuthResponse(AuthResponse authResponse)
		{
			// Passing Ack != 0 as changeState means a zero Ack does not advance to AUTHENTICATED;
			// the block below moves straight to the quit state instead.
			if (this.HandleMessageReading(ProtoMessages.AUTH_RESPONSE, authResponse.Ack != 0))
			{
				if (authResponse.Ack == 0)
				{
					this.SetQuitState();
					foreach (ReceivedNotificationHandler listener in _eventsListenerManager.GetListeners(typeof(ReceivedNotificationHandler)))
					{
						listener.Invoke(this, new SmartCardNotificationEvent(authResponse.Reason));
					}
				}
			}
		}

		public void HandleMountCardReaderResponse(MountCardReaderResponse mountResponse)
		{
			if (this.HandleMessageReading(ProtoMessages.MOUNT_CARD_READER_RESPONSE, mountResponse.Ack != 0))
				{
					// A zero Ack ends the session and forwards the server's reason to listeners;
					// any other Ack has already advanced the state on MOUNT_CARD_READER_RESPONSE,
					// which the transition table maps to CARD_READER_MOUNTED.
					if (mountResponse.Ack == 0)
				{
					this.SetQuitState();
					foreach (ReceivedNotificationHandler listener in _eventsListenerManager.GetListeners(typeof(ReceivedNotificationHandler)))
					{
						listener.Invoke(this, new SmartCardNotificationEvent(mountResponse.Reason));
					}
				}
				else
				{
					foreach (ISmartCardSessionEventsListener listener in this._eventsListenerManager.GetListeners(typeof(ISmartCardSessionEventsListener)))
					{
						// The argument passed to every session listener here is the empty string.
						listener.CardReaderMounted(String.Empty);
					}
				}
			}
		}

		public void HandlePingRequest(PingRequest pingRequest)
		{
			// A ping never changes state; the pong is handed to the client commands executor
			// rather than written here.
			if (this.HandleMessageReading(ProtoMessages.PING, true))
			{
				_clientCommandsExecutor.ExecuteClientCommands(new PongResponse());
			}
		}

		public void HandleQuitRequestFromServer(QuitRequestFromServer quitRequest)
		{
			// The server's quit is checked as QUIT_RESP, whose transition leads to TERMINATED, so
			// later messages hit the TERMINATED checks; listeners get the server's reason as an
			// ERROR notification.
			if (this.HandleMessageReading(ProtoMessages.QUIT_RESP, true))
			{				
				foreach (ReceivedNotificationHandler listener in _eventsListenerManager.GetListeners(typeof(ReceivedNotificationHandler)))
				{
					listener.Invoke(this, new SmartCardNotificationEvent(SmartCardNotificationEvent.Source.ERROR, quitRequest.Reason));
				}
			}
		}

		public void HandleCommandAPDU(CommandAPDURequest capduRequest)
		{
			if (this.HandleMessageReading(ProtoMessages.CAPDU, true))
			{
				// The sequence number is stored before listeners run, so a RAPDU produced during
				// Transmit is stamped with this request's number.
				this.SetCapduSeqNum(capduRequest.SequenceNum);
				foreach (ICardTransmitHandler listener in _eventsListenerManager.GetListeners(typeof(ICardTransmitHandler)))
				{
					listener.Transmit(capduRequest.Capdu);
				}
			}
		}

		internal void SetClientCommandsExecutor(ClientCommandsExecutor clientCommandsExe)
		{
			_clientCommandsExecutor = clientCommandsExe;
		}

		internal void SetOs(MonitoringDataOutputStream os)
		{
			this.os = os;
		}

		internal void SetIs(MonitoringDataInputStream mis)
		{
			this.mis = mis;
		}

		public void HandleAuthRDMRequest(AuthRDMRequest authRDMRequest)
		{
			this.HandleMessageWriting(authRDMRequest, ProtoMessages.AUTH_REQUEST);
		}

		public void HandleCardInsertedMessage(CardInsertedMessage cardInsertedMessage)
		{
			// A card inserted while the state is still AUTHENTICATED, before the mount response
			// has arrived, waits for CARD_READER_MOUNTED instead of failing.
			HandleWritingWithWait(cardInsertedMessage, ProtoMessages.CARD_INSERTED, ProtoStates.AUTHENTICATED,
				ProtoStates.CARD_READER_MOUNTED);
		}

		public void HandleCardRemovedMessage(CardRemovedMessage cardRemovedMessage)
		{
			HandleMessageWriting(cardRemovedMessage, ProtoMessages.CARD_REMOVED);
		}

		public void HandleHttpIDChallengeResponse(AuthHttpIDChallResponse authHttpIDChallResponse)
		{
			HandleMessageWriting(authHttpIDChallResponse, ProtoMessages.AUTH_REQUEST);
		}

		public void HandleHttpIDGetChallenge(AuthHttpIDGetChallenge authHttpIDGetChallenge)
		{
			if (this.HandleMessageWriting(authHttpIDGetChallenge, ProtoMessages.AUTH_REQUEST))
			{
				// Reads the challenge within this same call, so mis must already be set, which
				// ExecuteClientCommands does before accepting the command.
				AuthHttpIDChallenge uiIDChallenge = (AuthHttpIDChallenge) (new AuthHttpIDChallenge().ReadMessage(mis));
				byte[] challenge = uiIDChallenge.Challenge;
                _clientCommandsExecutor.ExecuteClientCommands(new AuthHttpIDChallResponse(challenge, authHttpIDGetChallenge.HttpSessionId));
			}
		}

		public void HandleMountCardReaderRequest(MountCardReaderRequest mountCardReaderRequest)
		{
			// A mount request issued while the state is still UNKNOWN and the message is not yet
			// valid blocks until AUTHENTICATED is reached.
			HandleWritingWithWait(mountCardReaderRequest, ProtoMessages.MOUNT_CARD_READER_REQUEST, ProtoStates.UNKNOWN,
				ProtoStates.AUTHENTICATED);
		}

		public void HandlePongResponse(PongResponse pongResponse)
		{
			HandleMessageWriting(pongResponse, ProtoMessages.PONG);
		}

		public void HandleQuitMessageFromClient(QuitMessageFromClient quitMessageFromClient)
		{
			if (this.HandleMessageWriting(quitMessageFromClient, ProtoMessages.QUIT_REQ))
			{
				// Session listeners are told of the disconnect only when the quit message was
				// actually written.
				foreach (ISmartCardSessionEventsListener listener in this._eventsListenerManager.GetListeners(typeof(ISmartCardSessionEventsListener)))
				{
					listener.Disconnected(true, null);
				}
			}
		}

		public void HandleRAPDU(ResponseAPDU responseAPDU)
		{
			// Pairs the response with the most recent CAPDU; if two CAPDUs arrive before a
			// response, the later number is used.
			responseAPDU.SequenceNum = GetCapduSeqNum();
			HandleMessageWriting(responseAPDU, ProtoMessages.RAPDU);
		}

		/// <summary>
		/// Guarded by lock (this) so the reader thread's store is seen by the thread sending the
		/// RAPDU.
		/// </summary>
		private int GetCapduSeqNum()
		{
			lock (this)
			{
				return this._capduSeqNum;
			}
		}

		private void SetCapduSeqNum(int capduSeqNu)
		{
			lock (this)
			{
				this._capduSeqNum = capduSeqNu;
			}
		}

		internal void SetEventsListenerManager(EventsListenerManager eventsListenerManag)
		{
			_eventsListenerManager = eventsListenerManag;
		}
		
		/// <summary>
		/// Pushes QUIT_RESP into the machine, which the table sends to TERMINATED; Monitor locks
		/// are re-entrant, so callers already holding lock (_stateMachine) can call it.
		/// </summary>
		private void SetQuitState()
		{
			lock (_stateMachine)
			{
				_stateMachine.TransitionOnMessage(ProtoMessages.QUIT_RESP);
			}
		}

		/// <summary>
		/// Returns true when an incoming message may be processed. TERMINATED drops the message
		/// silently, and a valid message optionally advances the state. A CAPDU arriving in
		/// CARD_REMOVED is also dropped silently. Anything else terminates the session and reports
		/// COMM_ERROR.
		/// </summary>
		private bool HandleMessageReading(ProtoMessages message, bool changeState)
		{
			bool addError = false;
			ProtoStates currentState;
			lock (_stateMachine)
			{
				// Captured before any transition so the error text names the state in which the
				// message was rejected.
				currentState = _stateMachine.GetState();
				if (_stateMachine.GetState() == ProtoStates.TERMINATED)
				{
					return false;
				}
				if (_stateMachine.IsValidMessage(message))
				{
					if (changeState)
					{
						_stateMachine.TransitionOnMessage(message);
					}
					return true;
				}
				if ((message == ProtoMessages.CAPDU) && (currentState == ProtoStates.CARD_REMOVED))
				{
					return false;
				}
				this.SetQuitState();
				addError = true;
			}
			//lock ends;
			if (addError)
			{
				// Listeners run after the lock is released, so they do not hold up other threads
				// waiting on the state machine.
				foreach (ReceivedNotificationHandler listener in _eventsListenerManager.GetListeners(typeof(ReceivedNotificationHandler)))
				{
					listener.Invoke(this, new SmartCardNotificationEvent(SmartCardNotificationEvent.Source.ERROR, SmartCardNotificationEvent.Reason.COMM_ERROR, true, "Current State was " + currentState));
				}
			}
			return false;
		}

		/// <summary>
		/// Sends a command only if its message is valid now. The write and the transition share one
		/// lock, so no other message can interleave between them. An IOException or
		/// SmartCardException from the write terminates the session and is rethrown, and the
		/// transition for this message is skipped.
		/// </summary>
		private bool HandleMessageWriting(SupportsVisitor<CommandVisitorV01_00> command, ProtoMessages message)
		{
			bool addError = false;
			ProtoStates currentState;
			lock (_stateMachine)
			{
				currentState = _stateMachine.GetState();
				if (_stateMachine.GetState() == ProtoStates.TERMINATED)
				{
					return false;
				}
				if (_stateMachine.IsValidMessage(message))
				{
					// Refreshing the writer from os on each send makes a stream replaced through
					// SetOs take effect for the next message.
					_messageWriter.SetOs(this.os);
					try
					{
						command.Accept(_messageWriter);
					}
					catch (System.IO.IOException e )
					{
						this.SetQuitState();
						throw e;
					}
					catch (SmartCardException sce)
					{
						this.SetQuitState();
						throw sce;
					}
					_stateMachine.TransitionOnMessage(message);
					return true;
				}
				this.SetQuitState();
				addError = true;
			}
			//lock ends
			if (addError)
			{
				foreach (ReceivedNotificationHandler listener in _eventsListenerManager.GetListeners(typeof(ReceivedNotificationHandler)))
				{
					listener.Invoke(this, new SmartCardNotificationEvent(SmartCardNotificationEvent.Source.ERROR, SmartCardNotificationEvent.Reason.COMM_ERROR, true, "Current State was " + currentState));
				}
			}
			return false;
		}

		/// <summary>
		/// Like HandleMessageWriting, but when the message is not yet valid and the machine is in
		/// priorState, it blocks until expectedState before writing. Nothing is returned; failures
		/// surface only as notifications, the quit state or a rethrown exception.
		/// </summary>
		private void HandleWritingWithWait(SupportsVisitor<CommandVisitorV01_00> command, ProtoMessages message,
			ProtoStates priorState, ProtoStates expectedState)
		{
			bool addError = false;
			ProtoStates currentState;
			lock (_stateMachine)
			{
				currentState = _stateMachine.GetState();
				if (_stateMachine.GetState() == ProtoStates.TERMINATED)
				{
					return;
				}
				bool valid;
				while (true)
				{
					try
					{
						valid = WaitForRequiredState(message, priorState, expectedState);
						break;
					}
					catch (System.Threading.ThreadInterruptedException)
					{
						// simply continue and wait for the state to become valid or for our thread to
						// be canceled explicitly
					}
				}
				if (valid)
				{
					// The wait may have let the state move on, so TERMINATED is checked again
					// before writing.
					if (_stateMachine.GetState() == ProtoStates.TERMINATED)
					{
						return;
					}
					_messageWriter.SetOs(os);
					try
					{
						command.Accept(_messageWriter);
					}
					catch (System.IO.IOException e)
					{
						this.SetQuitState();
						throw e;
					}
					catch (SmartCardException sce)
					{
						this.SetQuitState();
						throw sce;
					}
					_stateMachine.TransitionOnMessage(message);
				}
				else
				{
					this.SetQuitState();
					addError = true;
				}
			}
			//lock ends;
			if (addError)
			{
				foreach (ReceivedNotificationHandler listener in _eventsListenerManager.GetListeners(typeof(ReceivedNotificationHandler)))
				{
					listener.Invoke(this, new SmartCardNotificationEvent(SmartCardNotificationEvent.Source.ERROR, SmartCardNotificationEvent.Reason.COMM_ERROR, true, "Current State was " + currentState));
				}
			}
		}

		/// <summary>
		/// Returns true if the message is already valid, or if the machine was in priorState and
		/// WaitOnState has returned; validity is not re-tested after the wait. For example, a
		/// MOUNT_CARD_READER_REQUEST that is invalid in CARD_INSERTED returns false at once,
		/// because that state is not UNKNOWN.
		/// </summary>
		private bool WaitForRequiredState(ProtoMessages message, ProtoStates priorState, ProtoStates expectedState)
		{
			if (!_stateMachine.IsValidMessage(message))
			{
				if (_stateMachine.GetState() == priorState)
				{
					_stateMachine.WaitOnState(expectedState);
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Marks the session terminated when the connection drops, without notifying anyone; later
		/// handler calls then stop at their TERMINATED checks.
		/// </summary>
		public void HandleDisconnection()
		{
			lock (_stateMachine)
			{
				_stateMachine.TransitionOnMessage(ProtoMessages.QUIT_RESP);
			}
		}

	}
}
