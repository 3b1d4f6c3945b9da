/*
 * Serves an image file as a sector-addressed drive. Open opens a FileStream. DetermineGeometry
 * then inspects the file length and content to pick a drive type and sector size and to compute
 * the last sector. ReadSectors and WriteSectors seek to startSector * sectorSize. Open and
 * DetermineGeometry must run before sector access, since that access uses the stream and the
 * sector size they set. Open, Close, DetermineGeometry and ReadSectors hold mtx, as does the
 * seek-and-write part of WriteSectors, so a seek and its transfer are never interleaved with
 * another call.
 */
using System;
using System.IO;

using log4net;

namespace Com.Jalsarix.VmCore.Impl.Media
{
	internal class RedirectedImage : RedirectedObject
	{
		public RedirectedImage (String file, bool readOnly, ILog logger) : base (readOnly, logger)
		{
			this.imageFile = file;
		}

		public override void Open (VmCoreConstants.FailBehavior failBehaviour, VmCoreImpl vmCoreImpl)
		{
			lock (mtx)
			{
				// Read-only opens let other readers share the file. A writable open sets
				// FileShare.None, so no other handle can open it.
				if (this.readOnly)
				{
					this.file = new System.IO.FileStream(this.imageFile, FileMode.Open, FileAccess.Read, FileShare.Read);
				}
				else
				{
					this.file = new System.IO.FileStream(this.imageFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
				}
			}
		}

		public override void Close ()
		{
			lock (mtx)
			{
				if (this.file != null)
				{
					// Only writable streams are flushed. A failing flush is ignored so that the
					// stream is still closed and cleared.
					if (!this.readOnly)
					{
						try
						{
							this.file.Flush();
						}
						catch (Exception)
						{
						}
					}
					this.file.Close();
					this.file = null;
				}
			}
		}

		/// <summary>
		/// Images have nothing to lock, so both locking and unlocking always succeed.
		/// </summary>
		public override void LockAccess (bool unlock)
		{
		}

		public override int GetSectorSize ()
		{
			return this.sectorSize;
		}

		public override long GetLastSectorNo ()
		{
			return this.lastSectorNo;
		}

		public override void DetermineGeometry ()
		{
			lock (mtx)
			{
				// The order of the tests matters. A 1474560-byte file without the ISO tag is
				// classed as floppy, while a 10485760-byte one exceeds the floppy range and falls
				// through to removable, which has no upper bound.
				if (IsIso())
				{
					this.DriveType = VmCoreConstants.DriveType.CDROM;
					this.sectorSize = ISO_SECTOR_SIZE;
				}
				else if (IsFloppy())
				{
					this.DriveType = VmCoreConstants.DriveType.FLOPPY;
					this.sectorSize = FLOPPY_SECTOR_SIZE;
				}
				else if (IsRemovable())
				{
					this.DriveType = VmCoreConstants.DriveType.REMOVABLE;
					this.sectorSize = REMOVABLE_SECTOR_SIZE;
				}
				else if (IsFixed())
				{
					this.DriveType = VmCoreConstants.DriveType.HARD_DISK_FULL;
					this.sectorSize = FIXED_SECTOR_SIZE;
				}
				else
				{
					throw new System.IO.IOException(Core.T._("Invalid image file"));
				}

				// Integer division drops a trailing partial sector. For example, 2048 * 1000 + 512
				// bytes with 2048-byte sectors gives 1000 sectors, so lastSectorNo is 999.
				this.lastSectorNo = (this.file.Length / this.sectorSize) - 1;
			}
		}

		public override void ReadSectors (long startSector, int noSectors, byte[] dataBuf)
		{
			lock (mtx)
			{
				this.file.Seek(startSector * this.sectorSize, System.IO.SeekOrigin.Begin);
				this.ReadFully(dataBuf, 0, noSectors * this.sectorSize);
			}
		}

		public override void WriteSectors (long startSector, int noSectors, byte[] dataBuf)
		{
			// The read-only check comes before the lock, and a VmException is thrown without
			// touching the stream.
			if (this.readOnly)
			{
				throw new VmException(Core.T._("Writing not supported"));
			}

			lock (mtx)
			{
				this.file.Seek(startSector * this.sectorSize, System.IO.SeekOrigin.Begin);
				this.file.Write (dataBuf, 0, noSectors * sectorSize);
			}
		}

		/// <summary>
		/// FileStream.Read may return fewer bytes than asked, so the read loops until len bytes
		/// have arrived. It throws EndOfStreamException if the file ends first.
		/// </summary>
		private void ReadFully(byte[] b, int off, int len)
		{
			if (len < 0)
				throw new ArgumentException();
			int n=0;
			while (n < len) {
				int count = this.file.Read(b, off + n, len - n);
				if (count <= 0)
					throw new EndOfStreamException();
				n += count;
			}
		}

		private bool IsIso()
		{
			long fileLen = this.file.Length;
			// The file must reach past the 5-byte tag and be a multiple of 512 bytes, otherwise no
			// read is attempted.
			if ((fileLen < (ISO9660_MAGIC_POS + TAGLEN)) || ((fileLen % 512) != 0))
			{
				logger.Debug ("Image file is not a ISO image, size doesn't match!");
				return false;
			}

			byte[] buf = new Byte[TAGLEN];
			string str;

			try
			{
				// save current file pointer
				long oldFilePointer = this.file.Position;

				// read the ISO tag
				this.file.Seek(ISO9660_MAGIC_POS, SeekOrigin.Begin);
				this.ReadFully(buf, 0, TAGLEN);
				// The previous position is restored so that the detection does not move the stream
				// for later reads.
				this.file.Seek(oldFilePointer, SeekOrigin.Begin);
			}
			catch (IOException)
			{
				return false;
			}

			str = Core.Impl.StringEncoding.StringFromAnsi(buf);

			foreach (string candidate in ISOTAGS)
			{
				if (candidate.Equals(str))
				{
					logger.Debug ("Image file is ISO image, tag is " + str);
					return true;
				}
			}

			logger.Debug ("Image file is not a ISO image, tag doesn't match (" + str + ")");
			return false;
		}

		private bool IsFloppy()
		{
			long fileLen = this.file.Length;

			// fileLen should be multiple of 512
			if ((fileLen > 2949120) || (fileLen < 163840) || ((fileLen % FLOPPY_SECTOR_SIZE) != 0))
			{
				logger.Debug ("Image file is not a floppy image!");
				return false;
			}

			logger.Debug ("Image file is floppy image");
			return true;
		}

		private bool IsRemovable()
		{
			long fileLen = this.file.Length;

			// fileLen should be multiple of 512
			if ((fileLen < 163840) || ((fileLen % REMOVABLE_SECTOR_SIZE) != 0))
			{
				logger.Debug ("Image file is not a removable image!");
				return false;
			}

			logger.Debug ("Image file is removable image");
			return true;

		}

		private bool IsFixed()
		{
			/*this function always returning false because no file can meet the condition,
			 * And that is required to redirect a removable drive having nonremovable flag. 
			 * There for alway return false
			 * 
			 * If nonremovable flag check will be implemented then return condition can be modified * 
			*/
			return false;
		}

		private string imageFile;
		private System.IO.FileStream file;
		/// <summary>
		/// Both geometry fields stay zero until DetermineGeometry sets them.
		/// </summary>
		private int sectorSize;
		private long lastSectorNo;

		private const int TAGLEN = 5;
		private const int ISO9660_MAGIC_POS = 32769;

		// these tags can appear in ISO images format
		private readonly String[] ISOTAGS = {"CD001"};

	}
}
