/*
 * Joins the protocol state machine to both directions of traffic. Messages read from the server
 * arrive through the RspMessageHandlerV01_00 methods, and client commands through the
 * CommandVisitorV01_00 methods. Each read or write is first checked against the state machine
 * under its lock. A disallowed message forces TERMINATED and raises a notification to the listener
 * manager after the lock is released. Allowed writes go through messageWriter onto sOut, and the
 * state advances only after the write returns. StreamIn, StreamOut, the executor and the listener
 * manager must be set before messages flow.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00
{
    using Com.Jalsarix.Core.Impl;
    using Com.Jalsarix.RcCore.Scan.Impl.Commands;
    using log4net;
    using System.IO;

    internal class RspMessageHandlerV01_00Impl : RspMessageHandlerV01_00, CommandVisitorV01_00
    {
        /// <summary>
        /// Also the lock object for this class; its own methods lock the same monitor, so the
        /// nested locking is reentrant.
        /// </summary>
        private readonly ProtoStateMachine stateMachine = new ProtoStateMachine();
        /// <summary>
        /// These are volatile so values assigned by the setters are visible to whichever thread
        /// later runs a handler.
        /// </summary>
        private volatile ClientCommandsExecutor clientCommandsExecutor;
        private volatile EventsListenerManager eventsListenerManager;
        private volatile MonitoringDataOutputStream sOut;
        private volatile MonitoringDataInputStream sIn;
        /// <summary>
        /// Shared writer whose Stream is reassigned to sOut just before each write, inside the
        /// state-machine lock.
        /// </summary>
        private readonly CommandToMessageWriterVisitor messageWriter;

        public MonitoringDataOutputStream StreamOut
        {
            get { return sOut; }
            set { sOut = value; }
        }

        public MonitoringDataInputStream StreamIn
        {
            get { return sIn; }
            set { sIn = value; }
        }

        public RspMessageHandlerV01_00Impl(ILog logger)
        {
            messageWriter = new CommandToMessageWriterVisitor(logger);
        }

        // Message reading handlers

        public void HandleAuthResponse(AuthResponse authResponse)
        {
            // changeState equals Ack, so only a positive response moves to AUTHENTICATED. A
            // negative one still passes validation, then terminates the session and forwards the
            // server's reason.
            if (HandleMessageReading(ProtoMessages.AUTH_RESPONSE, authResponse.Ack))
            {
                if (!authResponse.Ack)
                {
                    SetQuitState();
                    this.eventsListenerManager.HandleReceivedNotification(new ScanCoreNotificationEvent(authResponse.Reason));
                }
            }
        }

        public void HandleScanSessionResponse(ScanSessionResponse scanSessionResponse)
        {
            // A positive Ack moves to SCAN_SESSION_CREATED and reports the referral id. A negative
            // one quits and forwards the reason.
            if (HandleMessageReading(ProtoMessages.SCAN_RESPONSE, scanSessionResponse.Ack))
            {
                if (!scanSessionResponse.Ack)
                {
                    SetQuitState();
                    this.eventsListenerManager.HandleReceivedNotification(new ScanCoreNotificationEvent(scanSessionResponse.Reason));
                }
                else
                {
                    this.eventsListenerManager.HandleInvokeScanSessionCreated(scanSessionResponse.ScanReferralId);
                }
            }
        }

        public void HandlePingRequest(PingRequest pingRequest)
        {
            // A valid PING sets the ping sub-state, which is what later allows the PONG to be
            // written.
            if (HandleMessageReading(ProtoMessages.PING, true))
            {
                // The reply goes through the client command executor rather than being written
                // here.
                clientCommandsExecutor.ExecuteClientCommands(new PongResponse());
            }
        }

        public void HandleQuitRequestFromServer(QuitRequestFromServer quitRequestFromServer)
        {
            // The server quit is checked as QUIT_RESP, which moves to TERMINATED. The notification
            // carries the server's reason code.
            if (HandleMessageReading(ProtoMessages.QUIT_RESP, true))
            {
                this.eventsListenerManager.HandleReceivedNotification(new ScanCoreNotificationEvent(1, quitRequestFromServer.Reason));
            }
        }

        // Message writing handlers

        public void HandleAuthNamePassRequest(AuthNamePassRequest authNamePassRequest)
        {
            HandleMessageWriting(authNamePassRequest, ProtoMessages.AUTH_REQUEST);
        }

        public void HandleAuthRDMRequest(AuthRDMRequest authRDMRequest)
        {
            HandleMessageWriting(authRDMRequest, ProtoMessages.AUTH_REQUEST);
        }

        public void HandleHttpIDChallengeResponse(AuthHttpIDChallResponse authHttpIDChallResponse)
        {
            HandleMessageWriting(authHttpIDChallResponse, ProtoMessages.AUTH_REQUEST);
        }

        public void HandleHttpIDGetChallenge(AuthHttpIDGetChallenge authHttpIDGetChallenge)
        {
            // After the request is written, the challenge is read from sIn on this same thread.
            // The reply is another AUTH_REQUEST, accepted because AUTH_REQ allows repeats.
            if (HandleMessageWriting(authHttpIDGetChallenge, ProtoMessages.AUTH_REQUEST))
            {
                byte[] challenge = ((AuthHttpIdChallenge)new AuthHttpIdChallenge().ReadMessage(sIn)).Challenge;
                clientCommandsExecutor.ExecuteClientCommands(new AuthHttpIDChallResponse(challenge, authHttpIDGetChallenge.HttpSessionId));
            }
        }

        public void HandleScanSessionRequest(ScanSessionRequest scanSessionRequest)
        {
            // Passes UNKNOWN and AUTHENTICATED. A scan request made before authentication finishes
            // blocks until authenticated or terminated, instead of failing.
            HandleWritingWithWait(scanSessionRequest, ProtoMessages.SCAN_REQUEST, ProtoStates.UNKNOWN, ProtoStates.AUTHENTICATED);
        }

        public void HandlePongResponse(PongResponse pongResponse)
        {
            HandleMessageWriting(pongResponse, ProtoMessages.PONG);
        }

        public void HandleQuitMessageFromClient(QuitMessageFromClient quitMessageFromClient)
        {
            if (HandleMessageWriting(quitMessageFromClient, ProtoMessages.QUIT_REQ))
            {
                // Runs only after QUIT_REQ was written, by which point the state is TERMINATED.
                this.eventsListenerManager.HandleDisconnected(false, null);
            }
        }

        public void SetClientCommandsExecutor(ClientCommandsExecutor clientCommandsExecutor)
        {
            this.clientCommandsExecutor = clientCommandsExecutor;
        }

        public void SetEventsListenerManager(EventsListenerManager eventsListenerManager)
        {
            this.eventsListenerManager = eventsListenerManager;
        }

        /// <summary>
        /// Returns true when the message is allowed, so the caller acts on it. Returns false with
        /// no notification if the session is already terminated. Returns false with a notification
        /// if the message is not allowed in the current state.
        /// </summary>
        private bool HandleMessageReading(ProtoMessages message, bool changeState)
        {
            bool sendMessage = false;
            ProtoStates priorState;
            lock (stateMachine)
            {
                priorState = stateMachine.State;
                if (stateMachine.State == ProtoStates.TERMINATED)
                {
                    return false;
                }

                if (stateMachine.IsValidMessage(message))
                {
                    if (changeState)
                    {
                        stateMachine.TransitionOnMessage(message);
                    }

                    return true;
                }
                else
                {
                    // The session is terminated while the lock is still held, so no other thread
                    // can act on the rejected state in between.
                    SetQuitState();
                    sendMessage = true;
                }
            }

            // The notification runs outside the lock, so listener code does not hold the
            // state-machine monitor.
            if (sendMessage)
            {
                this.eventsListenerManager.HandleReceivedNotification(new ScanCoreNotificationEvent(1, 
                                                                                     65537, true, 
                                                                                     "Current State was " + priorState));
            }

            return false;
        }

        /// <summary>
        /// Same checks as reading, but a valid message is written before its transition, so a
        /// failed write never advances the state.
        /// </summary>
        private bool HandleMessageWriting(SupportsVisitor<CommandVisitorV01_00> c, ProtoMessages message)
        {
            bool sendMessage = false;
            ProtoStates priorState;
            lock (stateMachine)
            {
                priorState = stateMachine.State;
                if (stateMachine.State == ProtoStates.TERMINATED)
                {
                    return false;
                }

                if (stateMachine.IsValidMessage(message))
                {
                    messageWriter.Stream = sOut;

                    try
                    {
                        c.Accept(messageWriter);
                    }
                    catch (IOException)
                    {
                        SetQuitState();
                        throw;
                    }
                    catch (ScanCoreException)
                    {
                        SetQuitState();
                        throw;
                    }

                    stateMachine.TransitionOnMessage(message);

                    return true;
                }
                else
                {
                    SetQuitState();
                    sendMessage = true;
                }
            }

            if (sendMessage)
            {
                this.eventsListenerManager.HandleReceivedNotification(new ScanCoreNotificationEvent(1, 
                                                     65537, true, "Current State was " + priorState));
            }

            return false;
        }

        /// <summary>
        /// Like HandleMessageWriting, except a message not yet allowed while the state still equals
        /// priorState waits for expectedState. Monitor.Wait releases the state-machine lock,
        /// including the reentrant hold, so reader threads can advance the state meanwhile.
        /// </summary>
        private void HandleWritingWithWait(SupportsVisitor<CommandVisitorV01_00> c, ProtoMessages message, ProtoStates priorState, ProtoStates expectedState)
        {
            bool sendMessage = false;
            ProtoStates fromState;
            lock (stateMachine)
            {
                fromState = stateMachine.State;
                if (stateMachine.State == ProtoStates.TERMINATED)
                {
                    return;
                }

                bool hasRequiredState;
                // Any exception from the wait, such as a thread interrupt, is swallowed and the
                // wait retried.
                while (true)
                {
                    try
                    {
                        hasRequiredState = WaitForRequiredState(message, priorState, expectedState);
                        break;
                    }
                    catch
                    {
                    }
                }

                if (hasRequiredState)
                {
                    // Re-checked because the wait also ends when the session terminates.
                    if (stateMachine.State == ProtoStates.TERMINATED)
                    {
                        return;
                    }

                    messageWriter.Stream = sOut;

                    try
                    {
                        c.Accept(messageWriter);
                    }
                    catch (IOException)
                    {
                        SetQuitState();
                        throw;
                    }
                    catch (ScanCoreException)
                    {
                        SetQuitState();
                        throw;
                    }

                    stateMachine.TransitionOnMessage(message);

                    return;
                }
                else
                {
                    SetQuitState();
                    sendMessage = true;
                }
            }

            if (sendMessage)
            {
                this.eventsListenerManager.HandleReceivedNotification(new ScanCoreNotificationEvent(1, 
                                                     65537, true, "Current State was " + fromState));
            }
        }

        /// <summary>
        /// Example: SCAN_REQUEST in UNKNOWN is invalid but the state equals priorState, so it waits
        /// and returns true. In SCAN_SESSION_CREATED it is invalid and the state differs, so it
        /// returns false.
        /// </summary>
        private bool WaitForRequiredState(ProtoMessages message, ProtoStates priorState, ProtoStates expectedState)
        {
            if (!stateMachine.IsValidMessage(message))
            {
                if (stateMachine.State == priorState)
                {
                    stateMachine.WaitOnState(expectedState);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Moves to TERMINATED via QUIT_RESP. If already terminated, the message is rejected and
        /// nothing changes.
        /// </summary>
        private void SetQuitState()
        {
            lock (stateMachine) {
                stateMachine.TransitionOnMessage(ProtoMessages.QUIT_RESP);
            }
        }

        /// <summary>
        /// Same effect as SetQuitState, called from the protocol handler's HandleDisconnection.
        /// </summary>
        public void HandleDisconnection() {
            lock (stateMachine) {
                stateMachine.TransitionOnMessage(ProtoMessages.QUIT_RESP);
            }
        }
    }
}
