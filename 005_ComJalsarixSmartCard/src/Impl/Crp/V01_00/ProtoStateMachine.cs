/*
 * Tracks which CRP 01.00 messages are allowed at each point of a session, and lets threads block
 * until a given state is reached. A main state picks the allowed message set from table, and
 * sub-states for ping/pong, mount and authentication narrow it further. TransitionOnMessage checks
 * a message with IsValidMessage, updates the sub-states and then the main state, and wakes every
 * thread waiting in WaitOnState. All public methods lock on the instance, so one thread can record
 * messages while others wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.Jalsarix.SmartCard.Impl.Crp.V01_00 {
    internal class ProtoStateMachine {

        /// <summary>
        /// Starts at UNKNOWN, where only authentication and quit-response messages are allowed.
        /// TERMINATED allows nothing, so once reached the machine never changes again.
        /// </summary>
        private ProtoStates state = ProtoStates.UNKNOWN;

        private PingPongState pingPongState = PingPongState.PONG_SENT;

        private TransmitState transmitState = TransmitState.RAPDU_SENT;

        private MountRequestState mountRequestState = MountRequestState.MOUNT_CARD_NOT_REQUESTED;

        private AuthState authState = AuthState.AUTH_NOT_SENT;

        /// <summary>
        /// Messages allowed in each main state. IsValidMessage rejects anything absent here before
        /// looking at any sub-table. Every ProtoStates value has an entry, so the lookup cannot
        /// miss.
        /// </summary>
        private readonly static Dictionary<ProtoStates, HashSet<ProtoMessages>> table = new Dictionary<ProtoStates, HashSet<ProtoMessages>> {
            {
                    ProtoStates.UNKNOWN, 
                    new HashSet<ProtoMessages> { ProtoMessages.AUTH_REQUEST, ProtoMessages.AUTH_RESPONSE, ProtoMessages.QUIT_RESP }
                }, {
                    ProtoStates.AUTHENTICATED, 
                    new HashSet<ProtoMessages> { ProtoMessages.MOUNT_CARD_READER_REQUEST, ProtoMessages.MOUNT_CARD_READER_RESPONSE, 
                    ProtoMessages.PING, ProtoMessages.PONG, ProtoMessages.QUIT_REQ, ProtoMessages.QUIT_RESP }
                }, {
                    ProtoStates.CARD_READER_MOUNTED, 
                    new HashSet<ProtoMessages> { ProtoMessages.CARD_INSERTED, ProtoMessages.PING, ProtoMessages.PONG, 
                    ProtoMessages.QUIT_REQ, ProtoMessages.QUIT_RESP }
                }, {
                    ProtoStates.CARD_INSERTED, 
                    new HashSet<ProtoMessages> { ProtoMessages.CARD_REMOVED, ProtoMessages.CAPDU, ProtoMessages.RAPDU, ProtoMessages.PING, ProtoMessages.PONG, 
                    ProtoMessages.QUIT_REQ, ProtoMessages.QUIT_RESP }
                }, {
                    ProtoStates.CARD_REMOVED, 
                    new HashSet<ProtoMessages> { ProtoMessages.CARD_INSERTED, ProtoMessages.PING, ProtoMessages.PONG, 
                    ProtoMessages.QUIT_REQ, ProtoMessages.QUIT_RESP }
                }, {
                    ProtoStates.TERMINATED, 
                    new HashSet<ProtoMessages>() }
            };

        /// <summary>
        /// A PONG is valid only after a PING. From the initial PONG_SENT a PONG is rejected. A PING
        /// moves the state to PING_RECEIVED, where a further PING or a PONG is accepted, and the
        /// PONG returns it to PONG_SENT.
        /// </summary>
        private readonly static Dictionary<PingPongState, HashSet<ProtoMessages>> pingPongTable = new Dictionary<PingPongState, HashSet<ProtoMessages>> {
            {
                    PingPongState.PING_RECEIVED, 
                    new HashSet<ProtoMessages> { ProtoMessages.PING, ProtoMessages.PONG }
                }, {
                    PingPongState.PONG_SENT, 
                    new HashSet<ProtoMessages> { ProtoMessages.PING }
                }
            };

        private readonly static Dictionary<TransmitState, HashSet<ProtoMessages>> transmitTable = new Dictionary<TransmitState, HashSet<ProtoMessages>> {
            {
                TransmitState.CAPDU_RECEIVED, 
                new HashSet<ProtoMessages> { ProtoMessages.RAPDU }
            }, {
                TransmitState.RAPDU_SENT, 
                new HashSet<ProtoMessages> { ProtoMessages.CAPDU }
            }
        };

        /// <summary>
        /// Allows exactly one mount exchange: a request, then a response. MOUNT_CARD_RESP accepts
        /// neither, so a second request is rejected for the life of this object.
        /// </summary>
        private readonly static Dictionary<MountRequestState, HashSet<ProtoMessages>> mountTable = new Dictionary<MountRequestState, HashSet<ProtoMessages>> {
            {
                MountRequestState.MOUNT_CARD_NOT_REQUESTED, 
                new HashSet<ProtoMessages> { ProtoMessages.MOUNT_CARD_READER_REQUEST }
            }, {
                MountRequestState.MOUNT_CARD_REQ, 
                new HashSet<ProtoMessages> { ProtoMessages.MOUNT_CARD_READER_RESPONSE }
            }, {
                MountRequestState.MOUNT_CARD_RESP, 
                new HashSet<ProtoMessages>()
            }
        };

        /// <summary>
        /// Repeated auth requests are accepted before the response, but after AUTH_RESP no further
        /// auth message is valid.
        /// </summary>
        private readonly static Dictionary<AuthState, HashSet<ProtoMessages>> authTable = new Dictionary<AuthState, HashSet<ProtoMessages>> {
            {
                AuthState.AUTH_NOT_SENT, 
                new HashSet<ProtoMessages> { ProtoMessages.AUTH_REQUEST }
            }, {
                AuthState.AUTH_REQ, 
                new HashSet<ProtoMessages> { ProtoMessages.AUTH_REQUEST, ProtoMessages.AUTH_RESPONSE }
            }, {
                AuthState.AUTH_RESP, 
                new HashSet<ProtoMessages>()
            }
        };

        /// <summary>
        /// A message that IsValidMessage rejects is ignored: all state stays unchanged and no one
        /// is woken. For a valid message, the matching sub-state is updated first, then the main
        /// state if ProtoMessagesTransition marks the message as a transition. Calling
        /// IsValidMessage inside the lock works because C# monitors are reentrant.
        /// </summary>
        public void TransitionOnMessage(ProtoMessages message)
        {
            lock (this) {
                if (IsValidMessage(message)) {
                    switch (message) {
                    case ProtoMessages.PING:
                        pingPongState = PingPongState.PING_RECEIVED;
                        break;
                    case ProtoMessages.PONG:
                        pingPongState = PingPongState.PONG_SENT;
                        break;
                    case ProtoMessages.CAPDU:
                    case ProtoMessages.RAPDU:
                        // Each CAPDU or RAPDU flips between RAPDU_SENT and CAPDU_RECEIVED through
                        // ToState.
                        transmitState = ToState(transmitState);
                        break;
                    case ProtoMessages.MOUNT_CARD_READER_REQUEST:
                        mountRequestState = MountRequestState.MOUNT_CARD_REQ;
                        break;
                    case ProtoMessages.MOUNT_CARD_READER_RESPONSE:
                        mountRequestState = MountRequestState.MOUNT_CARD_RESP;
                        break;
                    case ProtoMessages.AUTH_REQUEST:
                        authState = AuthState.AUTH_REQ;
                        break;
                    case ProtoMessages.AUTH_RESPONSE:
                        authState = AuthState.AUTH_RESP;
                        break;
                    // After this reset, the first CAPDU for a new card always flips transmitState
                    // to CAPDU_RECEIVED, whatever exchange was in progress with the previous card.
                    case ProtoMessages.CARD_INSERTED:
                        // Also transit to RAPDU_SENT
                        transmitState = TransmitState.RAPDU_SENT;
                        break;
                    default:
                        break;
                    }
                    if (ProtoMessagesTransition.IsTransition(message)) {
                        state = ProtoMessagesTransition.GetToState(message);
                    }
                    // Wakes all waiters rather than one, because threads may wait for different
                    // target states and each rechecks its own condition. By this point both the
                    // sub-state and main-state updates are done.
                    System.Threading.Monitor.PulseAll(this);
                }
            }
        }

        /// <summary>
        /// Blocks until the main state equals toState or becomes TERMINATED, so the caller must
        /// check GetState to learn which happened. Monitor.Wait releases the lock while waiting,
        /// which lets TransitionOnMessage run. The loop rechecks after each wake because a pulse
        /// may follow a change to some other state. If neither state is ever reached, the call
        /// never returns.
        /// </summary>
        public void WaitOnState(ProtoStates toState)
        {
            lock (this) {
                while (state != toState && state != ProtoStates.TERMINATED) {
                    System.Threading.Monitor.Wait(this);
                }
            }
        }

        /// <summary>
        /// The main-state table gates every message. Ping, pong, mount and auth messages must also
        /// be allowed by their own sub-table, while all others pass on the main table alone.
        /// Example: in AUTHENTICATED with mount state MOUNT_CARD_REQ, MOUNT_CARD_READER_REQUEST is
        /// in the main set but rejected by mountTable, so the result is false.
        /// </summary>
        public bool IsValidMessage(ProtoMessages message)
        {
            lock (this) {
                if (table[state].Contains(message)) {
                    switch (message) {
                    case ProtoMessages.PING:
                    case ProtoMessages.PONG:
                        return pingPongTable[pingPongState].Contains(message);
                    case ProtoMessages.CAPDU:
                    case ProtoMessages.RAPDU:
                        return true;
                    case ProtoMessages.MOUNT_CARD_READER_REQUEST:
                    case ProtoMessages.MOUNT_CARD_READER_RESPONSE:
                        return mountTable[mountRequestState].Contains(message);
                    case ProtoMessages.AUTH_REQUEST:
                    case ProtoMessages.AUTH_RESPONSE:
                        return authTable[authState].Contains(message);
                    default:
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Reads under the lock, so it waits for any transition in progress to finish.
        /// </summary>
        public ProtoStates GetState()
        {
            lock (this) {
                return state;
            }
        }

        /// <summary>
        /// RAPDU_SENT gives CAPDU_RECEIVED, and any other value gives RAPDU_SENT.
        /// </summary>
        private static TransmitState ToState(TransmitState fromState)
        {
            if (fromState == TransmitState.RAPDU_SENT) {
                return TransmitState.CAPDU_RECEIVED;
            } else {
                return TransmitState.RAPDU_SENT;
            }
        }
    }

    internal enum ProtoStates {
        UNKNOWN, AUTHENTICATED, CARD_READER_MOUNTED, CARD_INSERTED, CARD_REMOVED, TERMINATED}

    internal enum PingPongState {
        PING_RECEIVED, PONG_SENT}

    internal enum TransmitState {
        CAPDU_RECEIVED, RAPDU_SENT}

    internal enum MountRequestState {
        MOUNT_CARD_NOT_REQUESTED, MOUNT_CARD_REQ, MOUNT_CARD_RESP}

    internal enum AuthState {
        AUTH_NOT_SENT, AUTH_REQ, AUTH_RESP}

    internal enum ProtoMessages {
        AUTH_REQUEST, AUTH_RESPONSE,
        // _V1.0
        MOUNT_CARD_READER_REQUEST, MOUNT_CARD_READER_RESPONSE, CARD_INSERTED, CARD_REMOVED, CAPDU, RAPDU,
        PING, PONG,
        QUIT_REQ, QUIT_RESP }
}
