/*
 * Watches a changing set of PC/SC card readers on one background thread and turns their state
 * changes into inserted, removed and reader-removed calls on a single listener. Monitor, Unmonitor
 * and Dispose update the shared reader map under its lock. When a worker is already running, they
 * set a rebuild mark and cancel its blocking SCardGetStatusChange wait so it rebuilds its reader
 * array. The worker loops until that array is empty, and its completion handler starts a new
 * worker if readers are still mapped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using log4net;

namespace Com.Jalsarix.SmartCard.Impl
{
	internal class SmartCardReaderMonitor
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(SmartCardReaderMonitor));

		/// <summary>
		/// Keeps a reader's name and the last state bits the worker saw, so a rebuilt wait array
		/// starts from those bits and does not report the same change again.
		/// </summary>
		private class ReaderState
		{
			private readonly string _readerName;

			private uint _currentState;

			public string ReaderName
			{
				get
				{
					return _readerName;
				}
			}

			public uint CurrentState
			{
				get
				{
					lock (this)
					{
						return _currentState;
					}
				}
				set
				{
					lock (this)
					{
						_currentState = value;
					}
				}
			}

			public ReaderState(string readerName)
			{
				_readerName = readerName;
			}

			/// <summary>
			/// Used for the objects handed to NotifyListeners, whose single state flag picks which
			/// listener call is made.
			/// </summary>
			public ReaderState(string readerName, WinSCard.SCStates state)
			{
				_readerName = readerName;
				_currentState = (uint)state;
			}
		}

		/// <summary>
		/// Keyed by reader name; its lock also guards _backgroundWorker and _readersChanged.
		/// </summary>
		private readonly Dictionary<string, ReaderState> _monitoredReaders = new Dictionary<string, ReaderState>();

		private readonly IntPtr _hContext;

		private readonly ISmartCardReaderListener _listener;

		private BackgroundWorker _backgroundWorker;

		/// <summary>
		/// Set by Monitor, Unmonitor and Dispose and cleared in GetReaderstates, so the worker
		/// rebuilds even when its wait returned for another reason.
		/// </summary>
		private bool _readersChanged;

		internal SmartCardReaderMonitor(IntPtr hContext, ISmartCardReaderListener listener)
		{
			_hContext = hContext;
			_listener = listener;
		}

		internal void Monitor(string cardReaderName)
		{
			lock (_monitoredReaders)
			{
				if (!_monitoredReaders.ContainsKey(cardReaderName))
				{
					ReaderState value = new ReaderState(cardReaderName);
					_monitoredReaders.Add(cardReaderName, value);
					if (_backgroundWorker == null)
					{
						CreateAndRunWorker();
					}
					else
					{
						// The worker may be blocked in SCardGetStatusChange with the old reader list;
						// cancelling wakes it so it rebuilds the list and includes the new reader,
						// and the mark makes it rebuild when it was busy with events instead.
						_readersChanged = true;
						WinSCard.SCardCancel(_hContext);
					}
				}
			}
		}

		private void CreateAndRunWorker()
		{
			_backgroundWorker = new BackgroundWorker();
			_backgroundWorker.WorkerReportsProgress = true;
			_backgroundWorker.WorkerSupportsCancellation = true;
			_backgroundWorker.RunWorkerCompleted += BackgroundWorkerRunWorkerCompleted;
			_backgroundWorker.DoWork += BackgroundWorkerDoWork;
			_backgroundWorker.RunWorkerAsync();
		}

		private void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
		{
			Console.WriteLine("Thread Name : " + Thread.CurrentThread.ManagedThreadId);
			ReaderState[] readerStates;
			// readerStates holds the shared objects at the same indexes as the native array, so
			// results can be copied back by index.
			WinSCard.SCARD_READERSTATE[] readerstates = GetReaderstates(out readerStates);
			BackgroundWorker backgroundWorker = (BackgroundWorker)sender;
			// An empty array ends the worker, which is how Dispose and the last Unmonitor stop it.
			while (readerstates.Length != 0)
			{
				bool rebuildReaders = false;
				// uint.MaxValue waits with no timeout until some reader differs from its
				// dwCurrentState, or SCardCancel ends the wait. A new reader starts at 0, so its
				// first wait returns at once and a card already inside is reported as inserted.
				WinSCard.SmartCardReturnValues result = (WinSCard.SmartCardReturnValues)WinSCard.SCardGetStatusChange(_hContext, uint.MaxValue, readerstates, (uint)readerstates.Length);
				Logger.Debug("SCardGetStatusChange : " + result);
				Console.WriteLine("SCardGetStatusChange : " + result);
				if (result == WinSCard.SmartCardReturnValues.SCARD_S_SUCCESS)
				{
					for (int i = 0; i < readerstates.Length; i++)
					{
						Logger.Debug("Card Reader " + readerstates[i].szReader + " state :  " + GetSCStates(readerstates[i].dwEventState));
						Console.WriteLine("Card Reader " + readerstates[i].szReader + " state :  " + GetSCStates(readerstates[i].dwEventState));
						if ((readerstates[i].dwEventState & (uint)WinSCard.SCStates.Changed) == 0)
						{
							continue;
						}
						// Only flags newly set against dwCurrentState count: current 0x10 (Empty)
						// with event 0x22 (Changed|Present) gives CardInserted.
						if ((readerstates[i].dwEventState & (uint)WinSCard.SCStates.Present) != 0 && (readerstates[i].dwCurrentState & (uint)WinSCard.SCStates.Present) == 0)
						{
							NotifyListeners(new ReaderState(readerstates[i].szReader, WinSCard.SCStates.Present));
						}
						else if ((readerstates[i].dwEventState & (uint)WinSCard.SCStates.Empty) != 0 && (readerstates[i].dwCurrentState & (uint)WinSCard.SCStates.Empty) == 0)
						{
							NotifyListeners(new ReaderState(readerstates[i].szReader, WinSCard.SCStates.Empty));
						}
						else if (((readerstates[i].dwEventState & (uint)WinSCard.SCStates.Unknown) != 0 && (readerstates[i].dwCurrentState & (uint)WinSCard.SCStates.Unknown) == 0) || ((readerstates[i].dwEventState & (uint)WinSCard.SCStates.Unavailable) != 0 && (readerstates[i].dwCurrentState & (uint)WinSCard.SCStates.Unavailable) == 0))
						{
							// A reader now unknown (4) or unavailable (8) is dropped from the set,
							// and rebuildReaders forces the array to be rebuilt without it.
							lock (_monitoredReaders)
							{
								_monitoredReaders.Remove(readerstates[i].szReader);
							}
							NotifyListeners(new ReaderState(readerstates[i].szReader, WinSCard.SCStates.Unknown));
							rebuildReaders = true;
						}
						// Copying the event state into both places makes the next wait block until
						// a further change, and keeps it across rebuilds.
						readerStates[i].CurrentState = readerstates[i].dwEventState;
						readerstates[i].dwCurrentState = readerstates[i].dwEventState;
					}
				}
				else if (result == WinSCard.SmartCardReturnValues.SCARD_E_CANCELLED)
				{
					rebuildReaders = true;
				}
				else if (result == WinSCard.SmartCardReturnValues.SCARD_E_NO_READERS_AVAILABLE || result == WinSCard.SmartCardReturnValues.SCARD_E_READER_UNAVAILABLE)
				{
					// Each reader is probed alone with zero timeout and current state 0, which
					// returns its state at once and shows which readers are gone.
					for (int j = 0; j < readerstates.Length; j++)
					{
						WinSCard.SCARD_READERSTATE[] probe = new WinSCard.SCARD_READERSTATE[1];
						probe[0] = readerstates[j];
						probe[0].dwCurrentState = 0u;
						if (result == WinSCard.SmartCardReturnValues.SCARD_E_NO_READERS_AVAILABLE || WinSCard.SCardGetStatusChange(_hContext, 0u, probe, 1u) == (uint)WinSCard.SmartCardReturnValues.SCARD_E_READER_UNAVAILABLE || (probe[0].dwEventState & ((uint)WinSCard.SCStates.Unknown | (uint)WinSCard.SCStates.Unavailable)) != 0)
						{
							lock (_monitoredReaders)
							{
								_monitoredReaders.Remove(readerstates[j].szReader);
							}
							NotifyListeners(new ReaderState(readerstates[j].szReader, WinSCard.SCStates.Unknown));
						}
					}
					rebuildReaders = true;
				}
				else
				{
					// Any other failure drops every reader in the array and reports each as
					// removed; the rebuild then holds only readers added meanwhile.
					lock (_monitoredReaders)
					{
						for (int j = 0; j < readerstates.Length; j++)
						{
							_monitoredReaders.Remove(readerstates[j].szReader);
						}
					}
					for (int j = 0; j < readerstates.Length; j++)
					{
						NotifyListeners(new ReaderState(readerstates[j].szReader, WinSCard.SCStates.Unknown));
					}
					rebuildReaders = true;
				}
				lock (_monitoredReaders)
				{
					if (_readersChanged)
					{
						rebuildReaders = true;
					}
				}
				if (rebuildReaders)
				{
					readerstates = GetReaderstates(out readerStates);
				}
			}
		}

		/// <summary>
		/// Snapshots the map into a native wait array, carrying each reader's last seen state into
		/// dwCurrentState.
		/// </summary>
		private WinSCard.SCARD_READERSTATE[] GetReaderstates(out ReaderState[] readerStates)
		{
			lock (_monitoredReaders)
			{
				WinSCard.SCARD_READERSTATE[] array = new WinSCard.SCARD_READERSTATE[_monitoredReaders.Count];
				readerStates = new ReaderState[_monitoredReaders.Count];
				// Cleared inside the same lock as the snapshot, so a change made after it sets the
				// mark again and is not lost.
				_readersChanged = false;
				int index = 0;
				foreach (KeyValuePair<string, ReaderState> monitoredReader in _monitoredReaders)
				{
					array[index] = default(WinSCard.SCARD_READERSTATE);
					array[index].szReader = monitoredReader.Value.ReaderName;
					array[index].pvUserData = IntPtr.Zero;
					array[index].dwCurrentState = monitoredReader.Value.CurrentState;
					array[index].dwEventState = 0u;
					array[index].cbAtr = 0u;
					array[index].rgbAtr = null;
					readerStates[index] = monitoredReader.Value;
					index++;
				}
				return array;
			}
		}

		/// <summary>
		/// Runs on the worker thread; only the Present, Empty and Unknown flags map to a listener
		/// call.
		/// </summary>
		private void NotifyListeners(ReaderState state)
		{
			if (state.CurrentState == (uint)WinSCard.SCStates.Present)
			{
				_listener.CardInserted(state.ReaderName, _hContext);
			}
			else if (state.CurrentState == (uint)WinSCard.SCStates.Empty)
			{
				_listener.CardRemoved(state.ReaderName);
			}
			else if (state.CurrentState == (uint)WinSCard.SCStates.Unknown)
			{
				_listener.CardReaderRemoved(state.ReaderName);
			}
			Console.WriteLine("Thread Name : " + Thread.CurrentThread.ManagedThreadId);
		}

		/// <summary>
		/// Also covers a Monitor call that raced the worker's exit: the reader is still mapped, so
		/// a fresh worker starts.
		/// </summary>
		private void BackgroundWorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				Logger.Error("SmartCardMonitor Thread exited on Exception", e.Error);
			}
			lock (_monitoredReaders)
			{
				_backgroundWorker = null;
				if (_monitoredReaders.Count > 0)
				{
					CreateAndRunWorker();
				}
			}
		}

		/// <summary>
		/// Only an actual removal wakes the worker; an unknown name changes nothing.
		/// </summary>
		internal void Unmonitor(string cardReaderName)
		{
			lock (_monitoredReaders)
			{
				if (_monitoredReaders.Remove(cardReaderName))
				{
					_readersChanged = true;
					WinSCard.SCardCancel(_hContext);
				}
			}
		}

		/// <summary>
		/// Builds a "|"-prefixed list of flag names for logging, e.g. 0x22 gives "|Changed|Present"
		/// and 0 gives "".
		/// </summary>
		private static string GetSCStates(uint val)
		{
			string text = "";
			if ((val & 0) != 0)
			{
				text = text + "|" + WinSCard.SCStates.Unaware;
			}
			if ((val & 1) != 0)
			{
				text = text + "|" + WinSCard.SCStates.Ignore;
			}
			if ((val & 2) != 0)
			{
				text = text + "|" + WinSCard.SCStates.Changed;
			}
			if ((val & 4) != 0)
			{
				text = text + "|" + WinSCard.SCStates.Unknown;
			}
			if ((val & 8) != 0)
			{
				text = text + "|" + WinSCard.SCStates.Unavailable;
			}
			if ((val & 0x10) != 0)
			{
				text = text + "|" + WinSCard.SCStates.Empty;
			}
			if ((val & 0x20) != 0)
			{
				text = text + "|" + WinSCard.SCStates.Present;
			}
			if ((val & 0x40) != 0)
			{
				text = text + "|" + WinSCard.SCStates.AtrMatch;
			}
			if ((val & 0x80) != 0)
			{
				text = text + "|" + WinSCard.SCStates.Exclusive;
			}
			if ((val & 0x100) != 0)
			{
				text = text + "|" + WinSCard.SCStates.InUse;
			}
			if ((val & 0x200) != 0)
			{
				text = text + "|" + WinSCard.SCStates.Mute;
			}
			if ((val & 0x400) != 0)
			{
				text = text + "|" + WinSCard.SCStates.Unpowered;
			}
			return text;
		}

		/// <summary>
		/// Emptying the map makes the rebuilt array empty, so the worker exits and the completion
		/// handler does not restart it.
		/// </summary>
		internal void Dispose()
		{
			lock (_monitoredReaders)
			{
				_monitoredReaders.Clear();
				_readersChanged = true;
				WinSCard.SCardCancel(_hContext);
			}
		}
	}
}
