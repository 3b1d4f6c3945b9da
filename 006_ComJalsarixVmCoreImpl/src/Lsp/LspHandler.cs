/*
 * Server side of the LSP request/response protocol over the pipe streams inherited from
 * PipeProtocolServer. ProcessProtocol reads one message-type byte at a time and dispatches to a
 * handler. Each handler reads the request body into a reusable PDU, presets a failure reply, finds
 * the drive by the native pointer the client sent, runs the operation, and always writes a
 * response. The available-drive list filled by GET_DRIVES and the opened-drive list filled by OPEN
 * are the shared state. An OPEN only succeeds for a pointer from a GET_DRIVES reply, and later
 * requests only succeed for a pointer returned by OPEN.
 */
using System;
using System.Collections.Generic;
using log4net;

using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Lsp.Pdu;
using Com.Jalsarix.VmCore.Impl.Media;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.VmCore.Impl.Lsp
{
	/// <summary>
	/// Implementation of LSP (Linux/SUSE Virtual Medium Helper) protocol server
	/// </summary>
	public class LspHandler : PipeProtocolServer
	{
		#region Public Members
		/// <summary>
		/// Both lists start empty, so an OPEN or any drive request sent before GET_DRIVES finds
		/// nothing and gets a -1 reply.
		/// </summary>
		public LspHandler ()
		{
			this.availableDrives = new List<RedirectableObject> ();
			this.openedDrives = new List<RedirectedDriveNative> ();
		}

		/// <summary>
		/// Closes every drive still tracked as opened. Exceptions are ignored so that one failing
		/// Close does not stop the remaining drives from being closed.
		/// </summary>
		~LspHandler ()
		{
			foreach (RedirectedDriveNative openedDrive in openedDrives)
			{
				try
				{
					openedDrive.Close ();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Raised from Disconnected only while shouldRun is still true.
		/// </summary>
		public event ConnectionEventHandler.DisconnectedHandler DisconnectedHandler;
		#endregion Public Members

		#region Protected Members
		protected override string GetProtocolName()
		{
			return "LSP";
		}

		/// <summary>
		/// One PDU instance per message type. Each request of that type reuses the same object, and
		/// its fields are overwritten before every response.
		/// </summary>
		protected override void LoadPdus ()
		{
			this.getDrivesMsg = new LspGetDrivesMsg();
			this.openDriveMsg = new LspOpenDriveMsg();
			this.closeDriveMsg = new LspCloseDriveMsg();
			this.lockDriveMsg = new LspLockDriveMsg();
			this.getDriveGeometryMsg = new LspGetDriveGeometryMsg();
			this.readDataMsg = new LspReadDataMsg();
			this.writeDataMsg = new LspWriteDataMsg();
			this.mediumStateMsg = new LspGetMediumStateMsg();
			this.mediumRemovedMsg = new LspMediumRemovedMsg();
			this.mediumInsertedMsg = new LspMediumInsertedMsg();
		}

		/// <summary>
		/// No bytes are exchanged here. The first message type only clears inInitialHandshake.
		/// </summary>
		protected override void ProcessInitialHandshake (byte msgType)
		{
			inInitialHandshake = false;
			// No initial handshake with this protocol yet
		}

		/// <summary>
		/// Each iteration handles one complete request and response before the next type byte is
		/// read. An unknown type is logged and ends the loop with a VmException.
		/// </summary>
		protected override void ProcessProtocol ()
		{
			while (shouldRun)
			{
				byte msgType = ReadServerMessageType();

				switch (msgType)
				{
					case (byte) LspMessage.Type.GET_DRIVES:
						HandleGetDrives ();
						break;

					case (byte) LspMessage.Type.OPEN:
						HandleOpen ();
						break;

					case (byte) LspMessage.Type.CLOSE:
						HandleClose ();
						break;

					case (byte) LspMessage.Type.LOCK:
						HandleLock ();
						break;

					case (byte) LspMessage.Type.GET_GEOMETRY:
						HandleGetGeometry ();
						break;

					case (byte) LspMessage.Type.READ:
						HandleRead ();
						break;

					case (byte) LspMessage.Type.WRITE:
						HandleWrite ();
						break;

					case (byte) LspMessage.Type.GET_MEDIUM_STATE:
						HandleGetMediumState ();
						break;

					case (byte) LspMessage.Type.MEDIUM_REMOVED:
						HandleMediumRemoved ();
						break;

					case (byte) LspMessage.Type.MEDIUM_INSERTED:
						HandleMediumInserted ();
						break;

					default:
						logger.FatalFormat(Core.T._("Unknown Protocol message received: {0}"), msgType);
						throw new VmException (Core.T._("Protocol Error: Unknown Protocol message received"));
				}
			}
		}

		/// <summary>
		/// Drives the client left open are closed and the list is cleared, so their pointers no
		/// longer resolve in GetRedirected.
		/// </summary>
		protected override void Disconnected (Boolean disconnectedLocally, Exception e)
		{
			// Drives the peer left open are closed once the connection is gone.
			foreach (RedirectedDriveNative openedDrive in this.openedDrives)
			{
				try
				{
					openedDrive.Close ();
				}
				catch
				{
				}
			}
			this.openedDrives.Clear ();

			if (shouldRun == true)
			{
				// Copying the delegate to a local first means a subscriber removed on another
				// thread cannot turn it null between the check and Invoke.
				ConnectionEventHandler.DisconnectedHandler disconnectedHandler = DisconnectedHandler;
				if (disconnectedHandler != null)
				{
					disconnectedHandler.Invoke(this, disconnectedLocally, e);
				}
			}
		}
		#endregion Protected Members

		#region Private Members
		/// <summary>
		/// Handles a GET_DRIVES message
		/// Replies the list of available (removable) drives
		/// </summary>
		private void HandleGetDrives ()
		{
			// all these LSP methods are blocking so it doesn't make sense to enclose everything
			// in lock(this) to make sure the protocol is consistent.
			// Also, each handler is executed in its own thread
			
			this.getDrivesMsg.Read(this.sIn, true);
			// Every GET_DRIVES replaces the list with a fresh enumeration. A pointer that is
			// missing from the newest reply is no longer accepted by OPEN.
			this.availableDrives = new DriveEnumerator(this.logger).GetAvailableDrives(true);
			this.getDrivesMsg.Drives = this.availableDrives;
			this.getDrivesMsg.WriteResponse(this.sOut);
		}

		/// <summary>
		/// Handles an OPEN message
		/// Opens the desired drive.
		/// Replies with status and native ptr which must be send in subsequent calls to RedirectedObject
		/// </summary>
		private void HandleOpen ()
		{
			// skipType is true because ProcessProtocol has already consumed the type byte to
			// choose this handler.
			this.openDriveMsg.Read(this.sIn, true);
			// Defaults to a zero handle and -1, so every path that does not reach the success
			// branch replies with failure.
			this.openDriveMsg.RedirectedNative = IntPtr.Zero;
			this.openDriveMsg.RetCode = -1;

			// Looks the pointer up in the list from the latest GET_DRIVES. An unknown pointer
			// skips straight to the -1 reply.
			RedirectableObject redirectable = GetRedirectable (this.openDriveMsg.RedirectableNative);
			if (redirectable != null)
			{
				// we do only open native drives
				RedirectedObject redirected = RedirectedObject.LoadRedirectedObject(redirectable, this.openDriveMsg.ReadOnly, this.logger);
				// Only native drives are served. Any other kind of object built by the factory
				// gets the -1 reply.
				if (redirected is RedirectedDriveNative)
				{
					RedirectedDriveNative native = (RedirectedDriveNative) redirected;
					try
					{
						// The drive is added to openedDrives only after Open returns, so a failed
						// open is never tracked and never closed later.
						native.Open(VmCoreConstants.FailBehavior.FAIL, null);
                        this.openedDrives.Add(native);
						// The drive's NativePtr becomes the handle the client sends in CLOSE,
						// LOCK, READ and the other requests, where GetRedirected matches it.
						this.openDriveMsg.RedirectedNative = native.NativePtr;
						this.openDriveMsg.RetCode = 0;
					}
					catch (VmException e)
					{
						// A VmException's error code is sent to the client. Any other exception
						// leaves the reply at -1.
						this.openDriveMsg.RetCode = e.ErrorCode;
					}
					catch
					{
						// all other exceptions are remote procedure call errors to native drive
					}
				}
			}
			this.openDriveMsg.WriteResponse (this.sOut);
		}

		/// <summary>
		/// Closes the drive and drops it from openedDrives, so its handle resolves to nothing
		/// afterwards. An unknown handle gets a -1 reply.
		/// </summary>
		private void HandleClose ()
		{
			this.closeDriveMsg.Read (this.sIn, true);
			this.closeDriveMsg.RetCode = -1;

			RedirectedDriveNative native = GetRedirected (this.closeDriveMsg.RedirectedNative);
			if (native != null)
			{
				native.Close ();
				this.openedDrives.Remove(native);
				this.closeDriveMsg.RetCode = 0;
			}
			this.closeDriveMsg.WriteResponse (this.sOut);
		}

		private void HandleLock ()
		{
			this.lockDriveMsg.Read (this.sIn, true);
			this.lockDriveMsg.RetCode = -1;

			RedirectedDriveNative native = GetRedirected (this.lockDriveMsg.RedirectedNative);
			if (native != null)
			{
				try
				{
					// The Unlock flag is passed through unchanged: true unlocks the drive, false
					// locks it.
					native.LockAccess (this.lockDriveMsg.Unlock);
					this.lockDriveMsg.RetCode = 0;
				}
				catch (VmException e)
				{
					this.lockDriveMsg.RetCode = e.ErrorCode;
				}
				catch
				{
				}
			}
			this.lockDriveMsg.WriteResponse (this.sOut);
		}

		private void HandleGetGeometry ()
		{
			this.getDriveGeometryMsg.Read (this.sIn, true);
			this.getDriveGeometryMsg.RetCode = -1;

			RedirectedDriveNative native = GetRedirected (this.getDriveGeometryMsg.RedirectedNative);
			if (native != null)
			{
				try
				{
					// DetermineGeometry runs first so that the sector size and last sector number
					// read next are current. The client must use this sector size in READ and
					// WRITE, because GetTransferSize rejects any other value.
					native.DetermineGeometry ();
					this.getDriveGeometryMsg.RetCode = 0;
					this.getDriveGeometryMsg.SectorSize = native.GetSectorSize ();
					this.getDriveGeometryMsg.LastSectorNo = native.GetLastSectorNo ();
				}
				catch (VmException e)
				{
					this.getDriveGeometryMsg.RetCode = e.ErrorCode;
				}
				catch
				{
				}
			}
			this.getDriveGeometryMsg.WriteResponse (this.sOut);
		}

		private void HandleRead ()
		{
			this.readDataMsg.Read (this.sIn, true);
			this.readDataMsg.RetCode = -1;

			RedirectedDriveNative native = GetRedirected (this.readDataMsg.RedirectedNative);
			if (native != null)
			{
				try
				{
					// The range is checked before the buffer grows. For example, 8 sectors of 512
					// bytes give 4096, so readBuffer is enlarged to at least 4096 bytes. An
					// out-of-range request throws and is answered with -1.
					CheckReadBufSize (GetTransferSize (native, this.readDataMsg.StartSector, this.readDataMsg.SectorCount, this.readDataMsg.SectorSize));
					native.ReadSectors (this.readDataMsg.StartSector, this.readDataMsg.SectorCount, this.readBuffer);
					// The shared readBuffer can be larger than this transfer, because it keeps the
					// largest size requested so far.
					this.readDataMsg.DataBuffer = this.readBuffer;
					this.readDataMsg.RetCode = 0;
				}
				catch (VmException e)
				{
					this.readDataMsg.RetCode = e.ErrorCode;
				}
				catch
				{
				}
			}
			this.readDataMsg.WriteResponse (this.sOut);
		}

		private void HandleWrite ()
		{
			this.writeDataMsg.Read (this.sIn, true);
			this.writeDataMsg.RetCode = -1;

			RedirectedDriveNative native = GetRedirected (this.writeDataMsg.RedirectedNative);
			if (native != null)
			{
				try
				{
					int transferSize = GetTransferSize (native, this.writeDataMsg.StartSector, this.writeDataMsg.SectorCount, this.writeDataMsg.SectorSize);
					// The data received with the request must cover the whole range. If it is
					// shorter or missing, the exception falls into the bare catch and the reply is
					// -1.
					if (this.writeDataMsg.DataBuffer == null || this.writeDataMsg.DataBuffer.Length < transferSize)
						throw new ArgumentOutOfRangeException ("DataBuffer");
					native.WriteSectors (this.writeDataMsg.StartSector, this.writeDataMsg.SectorCount, this.writeDataMsg.DataBuffer);
					this.writeDataMsg.RetCode = 0;
				}
				catch (VmException e)
				{
					this.writeDataMsg.RetCode = e.ErrorCode;
				}
				catch
				{
				}
			}
			this.writeDataMsg.WriteResponse (this.sOut);
		}

		private void HandleGetMediumState ()
		{
			this.mediumStateMsg.Read (this.sIn, true);
			this.mediumStateMsg.RetCode = -1;

			RedirectedDriveNative native = GetRedirected (this.mediumStateMsg.RedirectedNative);
			if (native != null)
			{
				try
				{
					// The drive reports whether its medium was removed or changed since the last
					// query. The value is sent back together with the return code.
					this.mediumStateMsg.State = native.GetMediumChangeState ();
					this.mediumStateMsg.RetCode = 0;
				}
				catch (VmException e)
				{
					this.mediumStateMsg.RetCode = e.ErrorCode;
				}
				catch
				{
				}
			}
			this.mediumStateMsg.WriteResponse (this.sOut);
		}

		private void HandleMediumRemoved ()
		{
			this.mediumRemovedMsg.Read (this.sIn, true);
			this.mediumRemovedMsg.RetCode = -1;

			RedirectedDriveNative native = GetRedirected (this.mediumRemovedMsg.RedirectedNative);
			if (native != null)
			{
				try
				{
					// Forwards the client's removal notice to the opened drive. Only a VmException
					// yields a specific error code.
					native.MediumRemovedForChange ();
					this.mediumRemovedMsg.RetCode = 0;
				}
				catch (VmException e)
				{
					this.mediumRemovedMsg.RetCode = e.ErrorCode;
				}
				catch
				{
				}
			}
			this.mediumRemovedMsg.WriteResponse (this.sOut);
		}

		private void HandleMediumInserted ()
		{
			this.mediumInsertedMsg.Read (this.sIn, true);
			this.mediumInsertedMsg.RetCode = -1;

			RedirectedDriveNative native = GetRedirected (this.mediumInsertedMsg.RedirectedNative);
			if (native != null)
			{
				try
				{
					// Forwards the client's insertion notice to the opened drive, using the same
					// error mapping as the other handlers.
					native.MediumInsertedAfterChange ();
					this.mediumInsertedMsg.RetCode = 0;
				}
				catch (VmException e)
				{
					this.mediumInsertedMsg.RetCode = e.ErrorCode;
				}
				catch
				{
				}
			}
			this.mediumInsertedMsg.WriteResponse (this.sOut);
		}

		/// <summary>
		/// Lookup the corresponding RedirectableObject of the passed native ptr
		/// </summary>
		/// <param name="native">native ptr of the RedirectableObject</param>
		/// <returns>RedirectableObject, null if not found</returns>
		private RedirectableObject GetRedirectable (IntPtr native)
		{
			// Linear search in which the first match wins. Only DriveNative entries can match, so
			// other kinds of redirectable objects are never returned.
			foreach (RedirectableObject redirectable in this.availableDrives)
			{
				// we might need more redirectable objects in the future
				if (redirectable is DriveNative)
				{
					if (((DriveNative) redirectable).NativePtr == native)
					{
						return redirectable;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Lookup the corresponding RedirectedObject of the passed native ptr
		/// </summary>
		/// <param name="native">native ptr of the RedirectedObject</param>
		/// <returns>RedirectedObject, null if not found</returns>
		private RedirectedDriveNative GetRedirected (IntPtr native)
		{
			// Linear search over drives opened on this connection, compared by their native
			// pointer.
			foreach (RedirectedDriveNative redirected in this.openedDrives)
			{
				if (redirected.NativePtr == native)
				{
					return redirected;
				}
			}
			return null;
		}

		/// <summary>
		/// Checks if the internal buffer is long enough. When not reallocates it.
		/// </summary>
		/// <param name="newSize">minimum size of the buffer after the call</param>
		private void CheckReadBufSize (int newSize)
		{
			// The buffer only grows and is reused for every later read, so repeated reads of the
			// same size allocate nothing.
			if (this.readBuffer == null || this.readBuffer.Length < newSize)
				this.readBuffer = new byte[newSize];
		}

		/// <summary>
		/// Checks a requested sector range against the geometry of the drive.
		/// </summary>
		/// <returns>number of bytes covered by the requested sectors</returns>
		private int GetTransferSize (RedirectedDriveNative native, long startSector, int sectorCount, int sectorSize)
		{
			// The range has to fit inside the drive. For example, with last sector 99 and 10
			// sectors requested, the start may be at most 99 + 1 - 10 = 90, so sectors 90 to 99 is
			// the last accepted range. A sector size that differs from the drive's is also
			// rejected.
			if (sectorSize != native.GetSectorSize () || sectorCount < 0 || startSector < 0 ||
			    startSector > native.GetLastSectorNo () + 1 - sectorCount)
				throw new ArgumentOutOfRangeException ("sectorCount");
			// checked makes an int overflow throw OverflowException, for example 2048 * 1048576 =
			// 2^31. The handlers' bare catch turns that into a -1 reply.
			return checked (sectorCount * sectorSize);
		}
		#endregion Private Members

		#region Private Member Variables
		/// <summary>
		/// Replaced on each GET_DRIVES and searched by GetRedirectable.
		/// </summary>
		private List<RedirectableObject> availableDrives;
		/// <summary>
		/// Drives opened on this connection. They are added by OPEN and removed by CLOSE, and all
		/// of them are closed by Disconnected and by the finalizer.
		/// </summary>
		private List<RedirectedDriveNative> openedDrives;

		private byte []readBuffer;

		private LspGetDrivesMsg getDrivesMsg;
		private LspOpenDriveMsg openDriveMsg;
		private LspCloseDriveMsg closeDriveMsg;
		private LspLockDriveMsg lockDriveMsg;
		private LspGetDriveGeometryMsg getDriveGeometryMsg;
		private LspReadDataMsg readDataMsg;
		private LspWriteDataMsg writeDataMsg;
		private LspGetMediumStateMsg mediumStateMsg;
		private LspMediumRemovedMsg mediumRemovedMsg;
		private LspMediumInsertedMsg mediumInsertedMsg;
		#endregion Private Member Variables
	}
}
