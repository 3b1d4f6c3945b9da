using System;
using System.Collections.Generic;

using log4net;

using Com.Jalsarix.VmCore.Impl.Lsp.Pdu;

using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Media;

namespace Com.Jalsarix.VmCore.Impl.Lsp
{
	/// <summary>
	/// Implementation of LSP (Linux/SUSE Virtual Medium Helper) protocol client
	/// Implemented synchronous requests. All Methods in here need to be syncrohnized.
	/// </summary>
	internal class LspClient
	{
		public LspClient (Connector connector, ILog logger)
		{
			this.logger = logger;
			this.connector = connector;
			this.sIn = connector.InputStream;
			this.sOut = connector.OutputStream;

			// Use one instance for each message type so that is doesn't allocate any memory
			// in processing each message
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
		/// Get list of RedirectableObjects that are available
		/// </summary>
		/// <returns>list of redirectable drives (only native drives as of now)</returns>
		public List<RedirectableObject> GetDrives ()
		{
			lock (this)
			{
				// Setting Client and Logger lets the response parser build drive objects tied to
				// this client.
				this.getDrivesMsg.Client = this;
				this.getDrivesMsg.Logger = this.logger;
				this.getDrivesMsg.Write(this.sOut);
				this.getDrivesMsg.ReadResponse(this.sIn);
				// The list is returned from the cached message, so a later GetDrives call can
				// replace it.
				return getDrivesMsg.Drives;
			}
		}

		/// <summary>
		/// Open the drive on the client side
		/// </summary>
		/// <param name="redirectableNative">native ptr of the redirectable drive received by GetDrives()</param>
		/// <param name="readOnly">open drive in read-only mode (client can modify the drive)</param>
		/// <param name="redirectedNative">native ptr of the redirected drive</param>
		/// <returns>0 on success, <0 otherwise</returns>
		public int OpenDrive (IntPtr redirectableNative, bool readOnly, out IntPtr redirectedNative)
		{
			lock (this)
			{
				this.openDriveMsg.RedirectableNative = redirectableNative;
				this.openDriveMsg.ReadOnly = readOnly;
				this.openDriveMsg.Write(this.sOut);
				this.openDriveMsg.ReadResponse(this.sIn);
				// redirectedNative is always assigned, even when RetCode reports failure; check
				// RetCode before using it.
				redirectedNative = openDriveMsg.RedirectedNative;
				return openDriveMsg.RetCode;
			}
		}

		/// <summary>
		/// Close a previously opened drive.
		/// </summary>
		/// <param name="redirectedNative">native ptr of a previously opened drive</param>
		/// <returns>0 on success, <0 otherwise</returns>
		public int CloseDrive (IntPtr redirectedNative)
		{
			lock (this)
			{
				this.closeDriveMsg.RedirectedNative = redirectedNative;
				this.closeDriveMsg.Write(this.sOut);
				this.closeDriveMsg.ReadResponse(this.sIn);
				return closeDriveMsg.RetCode;
			}
		}

		/// <summary>
		/// Lock access to a drive
		/// </summary>
		/// <param name="redirectedNative">native ptr of a previously opened drive</param>
		/// <param name="unlock">unlocks the drive if true, locks the drive otherwise</param>
		/// <returns>0 on success, <0 otherwise</returns>
		public int LockDrive (IntPtr redirectedNative, bool unlock)
		{
			lock (this)
			{
				this.lockDriveMsg.RedirectedNative = redirectedNative;
				this.lockDriveMsg.Unlock = unlock;
				this.lockDriveMsg.Write(this.sOut);
				this.lockDriveMsg.ReadResponse(this.sIn);
				return lockDriveMsg.RetCode;
			}
		}

		/// <summary>
		/// Determine the geometry of a previously opened drive.
		/// The geometry needs to be determined before I/O access to the drive.
		/// </summary>
		/// <param name="redirectedNative">native ptr of a previously opened drive</param>
		/// <param name="sectorSize">size of a sector</param>
		/// <param name="lastSectorNo">last sector number, total sectors = last + 1</param>
		/// <returns>0 on success, <0 otherwise</returns>
		public int DetermineDriveGeometry (IntPtr redirectedNative, out int sectorSize, out long lastSectorNo)
		{
			lock (this)
			{
				this.getDriveGeometryMsg.RedirectedNative = redirectedNative;
				this.getDriveGeometryMsg.Write(this.sOut);
				this.getDriveGeometryMsg.ReadResponse(this.sIn);
				sectorSize = getDriveGeometryMsg.SectorSize;
				lastSectorNo = getDriveGeometryMsg.LastSectorNo;
				return getDriveGeometryMsg.RetCode;
			}
		}

		/// <summary>
		/// Read data from a drive
		/// </summary>
		/// <param name="redirectedNative">native ptr of a previously opened drive</param>
		/// <param name="startSector">first sector to read from</param>
		/// <param name="noSectors">number of sectors to read</param>
		/// <param name="sectorSize">size of a sector</param>
		/// <param name="dataBuf">buffer for the data, must be at least sectorSize*noSectors</param>
		/// <returns>0 on success, <0 otherwise</returns>
		public int ReadData (IntPtr redirectedNative, long startSector, int noSectors, int sectorSize, byte[] dataBuf)
		{
			lock (this)
			{
				this.readDataMsg.RedirectedNative = redirectedNative;
				this.readDataMsg.SectorSize = sectorSize;
				this.readDataMsg.SectorCount = noSectors;
				this.readDataMsg.StartSector = startSector;
				this.readDataMsg.Write(this.sOut);
				this.readDataMsg.ReadResponse(this.sIn);

				// Data is copied only on success. On failure dataBuf is left untouched.
				if (this.readDataMsg.RetCode == 0)
				{
					Array.Copy(this.readDataMsg.DataBuffer, dataBuf, noSectors*sectorSize);
				}
				return readDataMsg.RetCode;
			}
		}

		/// <summary>
		/// Write data to a drive
		/// </summary>
		/// <param name="redirectedNative">native ptr of a previously opened drive</param>
		/// <param name="startSector">first sector to write to</param>
		/// <param name="noSectors">number of sectors to write</param>
		/// <param name="sectorSize">size of a sector</param>
		/// <param name="dataBuf">buffer for the data, must be at least sectorSize*noSectors</param>
		/// <returns>0 on success, <0 otherwise</returns>
		public int WriteData (IntPtr redirectedNative, long startSector, int noSectors, int sectorSize, byte[] dataBuf)
		{
			lock (this)
			{
				this.writeDataMsg.RedirectedNative = redirectedNative;
				this.writeDataMsg.SectorCount = noSectors;
				this.writeDataMsg.SectorSize = sectorSize;
				this.writeDataMsg.StartSector = startSector;
				// The caller's buffer is held by reference until Write has sent it.
				this.writeDataMsg.DataBuffer = dataBuf;
				this.writeDataMsg.Write(this.sOut);
				this.writeDataMsg.ReadResponse(this.sIn);
				return writeDataMsg.RetCode;
			}
		}

		/// <summary>
		/// Call GetMediumChangeState method of the client side object
		/// </summary>
		/// <param name="redirectedNative">native ptr of a previously opened drive</param>
		/// <param name="state">state</param>
		/// <returns>0 on success, <0 otherwise</returns>
		public int GetMediumStateChange (IntPtr redirectedNative, out RedirectedObject.MediumChangeState state)
		{
			lock (this)
			{
				this.mediumStateMsg.RedirectedNative = redirectedNative;
				this.mediumStateMsg.Write(this.sOut);
				this.mediumStateMsg.ReadResponse(this.sIn);
				state = mediumStateMsg.State;
				return mediumStateMsg.RetCode;
			}
		}

		/// <summary>
		/// Call MediumRemovedForChange method of the client side object
		/// </summary>
		/// <param name="redirectedNative">native ptr of a previously opened drive</param>
		/// <returns>0 on success, <0 otherwise</returns>
		public int MediumRemovedForChange (IntPtr redirectedNative)
		{
			lock (this)
			{
				this.mediumRemovedMsg.RedirectedNative = redirectedNative;
				this.mediumRemovedMsg.Write(this.sOut);
				this.mediumRemovedMsg.ReadResponse(this.sIn);
				return mediumRemovedMsg.RetCode;
			}
		}

		/// <summary>
		/// Call MediumInsertedAfterChange method of the client side object
		/// </summary>
		/// <param name="redirectedNative">native ptr of a previously opened drive</param>
		/// <returns>0 on success, <0 otherwise</returns>
		public int MediumInsertedAfterChange (IntPtr redirectedNative)
		{
			lock (this)
			{
				this.mediumInsertedMsg.RedirectedNative = redirectedNative;
				this.mediumInsertedMsg.Write(this.sOut);
				this.mediumInsertedMsg.ReadResponse(this.sIn);
				return mediumInsertedMsg.RetCode;
			}
		}

		#region Private Content

		#region Private Member Variables
		private ILog logger;

		private Connector connector;
		private MonitoringDataInputStream sIn;
		private MonitoringDataOutputStream sOut;

		// Cache PDUs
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

		#endregion Private Content
	}
}
