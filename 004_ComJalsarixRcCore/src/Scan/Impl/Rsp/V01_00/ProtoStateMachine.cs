/*
 * Tracks the protocol state under the instance's own monitor. A message is accepted only if the
 * main-state table allows it. For ping/pong and auth messages, the matching sub-state table must
 * allow it as well. TransitionOnMessage updates the sub-state, moves the main state through
 * ProtoMessagesTransition, and wakes every thread blocked in WaitOnState. The handler locks the
 * same object, so several calls can share one critical section through reentrant locking.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    
    internal class ProtoStateMachine {

    private enum AuthState {
        AUTH_NOT_SENT,
        AUTH_REQ,
        AUTH_RESP
	}

	private enum PingPongState {
        PING_RECEIVED,
        PONG_SENT
    }

    /// <summary>
    /// Main-state table. TERMINATED maps to an empty set, so once terminated every message, even
    /// another quit, is rejected.
    /// </summary>
    private static Dictionary<ProtoStates, HashSet<ProtoMessages>> table;

    /// <summary>
    /// PING is accepted in either sub-state, while PONG is accepted only after a PING. A PONG
    /// returns to PONG_SENT, so a second PONG without a new PING fails.
    /// </summary>
    private static Dictionary<PingPongState, HashSet<ProtoMessages>> pingPongTable;

    /// <summary>
    /// Auth sub-states: the first auth message must be AUTH_REQUEST, and repeat requests pass until
    /// a response. After AUTH_RESPONSE the empty set rejects both auth messages.
    /// </summary>
    private static Dictionary<AuthState, HashSet<ProtoMessages>> authTable;

    static ProtoStateMachine() {
        table = new Dictionary<ProtoStates, HashSet<ProtoMessages>>() 
            {{ProtoStates.UNKNOWN, 
                new HashSet<ProtoMessages>() 
                   {ProtoMessages.AUTH_REQUEST, ProtoMessages.AUTH_RESPONSE, ProtoMessages.QUIT_RESP}}, 
            {ProtoStates.AUTHENTICATED, 
                new HashSet<ProtoMessages>() 
                   {ProtoMessages.SCAN_REQUEST, ProtoMessages.SCAN_RESPONSE, ProtoMessages.PING, 
                    ProtoMessages.PONG, ProtoMessages.QUIT_REQ, ProtoMessages.QUIT_RESP}}, 
            {ProtoStates.SCAN_SESSION_CREATED, 
                new HashSet<ProtoMessages>() 
                   {ProtoMessages.PING, ProtoMessages.PONG, ProtoMessages.QUIT_REQ, ProtoMessages.QUIT_RESP}}, 
            {ProtoStates.TERMINATED, new HashSet<ProtoMessages>()}};

        pingPongTable = new Dictionary<PingPongState, HashSet<ProtoMessages>>() 
            {{PingPongState.PING_RECEIVED, 
                new HashSet<ProtoMessages>() 
                   {ProtoMessages.PING, ProtoMessages.PONG}}, 
            {PingPongState.PONG_SENT, 
                new HashSet<ProtoMessages>() 
                   {ProtoMessages.PING}}};

        authTable = new Dictionary<AuthState, HashSet<ProtoMessages>>() 
            {{AuthState.AUTH_NOT_SENT, 
                new HashSet<ProtoMessages>() 
                   {ProtoMessages.AUTH_REQUEST}}, 
            {AuthState.AUTH_REQ, 
                new HashSet<ProtoMessages>() 
                   {ProtoMessages.AUTH_REQUEST, ProtoMessages.AUTH_RESPONSE}}, 
            {AuthState.AUTH_RESP, 
                new HashSet<ProtoMessages>()}};
    }

    private ProtoStates state;

    /// <summary>
    /// Starting at PONG_SENT means a PONG is refused until a PING has arrived.
    /// </summary>
    private PingPongState pingPongState = PingPongState.PONG_SENT;

    /// <summary>
    /// With no initializer, this starts at AUTH_NOT_SENT, the enum's first member.
    /// </summary>
    private AuthState authState;

    public void TransitionOnMessage(ProtoMessages message) {
        lock (this) {
            // A message that fails validation is ignored: no sub-state change, no main-state
            // change and no pulse.
            if (IsValidMessage(message)) {
                switch (message) {
                    case ProtoMessages.PING:
                        pingPongState = PingPongState.PING_RECEIVED;
                        break;
                    case ProtoMessages.PONG:
                        pingPongState = PingPongState.PONG_SENT;
                        break;
                    case ProtoMessages.AUTH_REQUEST:
                        authState = AuthState.AUTH_REQ;
                        break;
                    case ProtoMessages.AUTH_RESPONSE:
                        authState = AuthState.AUTH_RESP;
                        break;

                    default:
                        break;
                }

                // Sub-state updates come first. The main state changes only for flagged messages,
                // for example QUIT_RESP moving any non-terminated state to TERMINATED.
                if (ProtoMessagesTransition.IsTransition(message)) {
                    state = ProtoMessagesTransition.GetToState(message);
                }

                // Wakes all waiters, so each re-checks its own target state.
                Monitor.PulseAll(this);
            }
        }
    }

    /// <summary>
    /// Blocks until the state equals toState or becomes TERMINATED. The loop absorbs wake-ups from
    /// unrelated transitions. The caller cannot tell which condition ended the wait.
    /// </summary>
    public void WaitOnState(ProtoStates toState) {
        lock (this) {
            while (state != toState && state != ProtoStates.TERMINATED) {
                Monitor.Wait(this);
            }
        }
    }

    public bool IsValidMessage(ProtoMessages message) {
        lock (this) {
            if (table[state].Contains(message)) {
                // Example: PONG in AUTHENTICATED with pingPongState PONG_SENT passes the main
                // table but fails the sub-table, so the result is false.
                switch (message) {
                    case ProtoMessages.PING:
                    case ProtoMessages.PONG:
                        return pingPongTable[pingPongState].Contains(message);
                    case ProtoMessages.AUTH_REQUEST:
                    case ProtoMessages.AUTH_RESPONSE:
                        return authTable[authState].Contains(message);
                    // Other messages need only the main table.
                    default:
                        break;
                }

                return true;
            }

            return false;
        }
    }

    public ProtoStates State {
        get {
            lock (this) {
                return state;
            }
        }
    }
}
}
