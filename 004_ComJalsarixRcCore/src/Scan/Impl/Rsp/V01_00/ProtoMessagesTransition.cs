/*
 * Static lookup telling the state machine, for each protocol message, whether it changes the main
 * protocol state and to which state. Only AUTH_RESPONSE, SCAN_RESPONSE, QUIT_REQ and QUIT_RESP
 * have the flag set. The other messages carry UNKNOWN as a target, which ProtoStateMachine reads
 * only when the flag is true.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00
{
    using System.Collections.Generic;

    internal static class ProtoMessagesTransition {
    
    /// <summary>
    /// Filled once by the static constructor and only read afterwards.
    /// </summary>
    private static Dictionary<ProtoMessages, TransitionHolder> transitionMap;

    /// <summary>
    /// Pairs the transition flag with its target state.
    /// </summary>
    private class TransitionHolder {

        private readonly bool transition;
        private readonly ProtoStates toState;
        
        public TransitionHolder (bool transition, ProtoStates toState) {
            this.transition = transition;
            this.toState = toState;
        }
        
        public ProtoStates ToState {
            get {
                return toState;
            }
        }
        
        public bool Transition {
            get {
                return transition;
            }
        }
    }

    static ProtoMessagesTransition() {
      transitionMap = new Dictionary<ProtoMessages, TransitionHolder> ();
      transitionMap.Add(ProtoMessages.AUTH_REQUEST, new TransitionHolder (false, ProtoStates.UNKNOWN));
      // Example: an accepted AUTH_RESPONSE with changeState true moves UNKNOWN to AUTHENTICATED.
      transitionMap.Add(ProtoMessages.AUTH_RESPONSE, new TransitionHolder (true, ProtoStates.AUTHENTICATED));
      transitionMap.Add(ProtoMessages.SCAN_REQUEST, new TransitionHolder (false, ProtoStates.UNKNOWN));
      transitionMap.Add(ProtoMessages.SCAN_RESPONSE, new TransitionHolder (true, ProtoStates.SCAN_SESSION_CREATED));
      transitionMap.Add(ProtoMessages.PING, new TransitionHolder (false, ProtoStates.UNKNOWN));
      transitionMap.Add(ProtoMessages.PONG, new TransitionHolder (false, ProtoStates.UNKNOWN));
      // Both quit directions lead to TERMINATED, which the state machine treats as final.
      transitionMap.Add(ProtoMessages.QUIT_REQ, new TransitionHolder (true, ProtoStates.TERMINATED));
      transitionMap.Add(ProtoMessages.QUIT_RESP, new TransitionHolder (true, ProtoStates.TERMINATED));
    }
    
    /// <summary>
    /// A message not added in the static constructor makes the indexer throw KeyNotFoundException;
    /// the same holds for GetToState.
    /// </summary>
    internal static bool IsTransition(ProtoMessages message) {
        return transitionMap[message].Transition;
    }
    
    internal static ProtoStates GetToState(ProtoMessages message) {
        return transitionMap[message].ToState;
    }
}
}
