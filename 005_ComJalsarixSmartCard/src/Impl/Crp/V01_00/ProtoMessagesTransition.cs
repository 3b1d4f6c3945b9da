/*
 * Fixed table that records, for each protocol message, whether it changes the protocol state and,
 * if so, to which state. The static constructor fills it once before first use. IsTransition and
 * GetToState are plain lookups by message.
 */
using System.Collections.Generic;

namespace Com.Jalsarix.SmartCard.Impl.Crp.V01_00
{
	static class ProtoMessagesTransition
	{
		private class TransitionHolder
		{
			private readonly bool _transition;
			private readonly ProtoStates _toState;

			public TransitionHolder(bool transition, ProtoStates toState)
			{
				_transition = transition;
				_toState = toState;
			}

			public ProtoStates ToState
			{
				get { return _toState; }
			}

			public bool Transition
			{
				get { return _transition; }
			}
		}
		
		private static Dictionary<ProtoMessages, TransitionHolder> _transitionMap;
		
		
		static ProtoMessagesTransition()
		{
			_transitionMap = new Dictionary<ProtoMessages, TransitionHolder>();
			_transitionMap.Add(ProtoMessages.AUTH_REQUEST, new TransitionHolder(false, ProtoStates.UNKNOWN));
			// Six messages move the state: AUTH_RESPONSE, MOUNT_CARD_READER_RESPONSE,
			// CARD_INSERTED, CARD_REMOVED, QUIT_REQ and QUIT_RESP. The rest keep it, and their
			// UNKNOWN target is paired with a false flag.
			_transitionMap.Add(ProtoMessages.AUTH_RESPONSE, new TransitionHolder(true, ProtoStates.AUTHENTICATED));
			_transitionMap.Add(ProtoMessages.MOUNT_CARD_READER_REQUEST, new TransitionHolder(false, ProtoStates.UNKNOWN));
			_transitionMap.Add(ProtoMessages.MOUNT_CARD_READER_RESPONSE, new TransitionHolder(true,ProtoStates.CARD_READER_MOUNTED));
			_transitionMap.Add(ProtoMessages.CARD_INSERTED, new TransitionHolder(true, ProtoStates.CARD_INSERTED));
			_transitionMap.Add(ProtoMessages.CARD_REMOVED, new TransitionHolder(true, ProtoStates.CARD_REMOVED));
			_transitionMap.Add(ProtoMessages.CAPDU, new TransitionHolder(false, ProtoStates.UNKNOWN));
			_transitionMap.Add(ProtoMessages.RAPDU, new TransitionHolder(false, ProtoStates.UNKNOWN));
			_transitionMap.Add(ProtoMessages.PING, new TransitionHolder(false, ProtoStates.UNKNOWN));
			_transitionMap.Add(ProtoMessages.PONG, new TransitionHolder(false, ProtoStates.UNKNOWN));
			_transitionMap.Add(ProtoMessages.QUIT_REQ, new TransitionHolder(true, ProtoStates.TERMINATED));
			_transitionMap.Add(ProtoMessages.QUIT_RESP, new TransitionHolder(true, ProtoStates.TERMINATED));
		}

		public static bool IsTransition(ProtoMessages message)
		{
			// The dictionary indexer throws KeyNotFoundException for a message not in the table.
			return _transitionMap[message].Transition;
		}

		public static ProtoStates GetToState(ProtoMessages message)
		{
			return _transitionMap[message].ToState;
		}

	}
}
