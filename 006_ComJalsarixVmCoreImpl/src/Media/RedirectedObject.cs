/*
 * Abstract base for a drive or image that is being redirected. Subclasses supply open, close,
 * lock, geometry and sector I/O, and share mtx to serialize work on their backing resource.
 * LoadRedirectedObject picks the subclass that matches a redirectable object's type. The
 * LockAccess overloads add fail-behavior handling around the subclass's lock call. The
 * medium-change members default to no change and no action.
 */
using log4net;

namespace Com.Jalsarix.VmCore.Impl.Media
{
	internal abstract class RedirectedObject
	{
		/// <summary>
		/// Byte-sized values reported to clients, for example in the LSP medium-state response.
		/// </summary>
		public enum MediumChangeState : byte
		{
			NO_CHANGE = 0,
			REMOVED = 1,
			CHANGED = 2,
		}

		public abstract void Open(VmCoreConstants.FailBehavior failBehaviour, VmCoreImpl vmCoreImpl);
		public abstract void Close ();
		public abstract void LockAccess (bool unlock);
		public abstract void DetermineGeometry ();
		public abstract int GetSectorSize();
		public abstract long GetLastSectorNo ();
		public abstract void ReadSectors (long startSector, int noSectors, byte[] dataBuf);
		public abstract void WriteSectors (long startSector, int noSectors, byte[] dataBuf);
		public VmCoreConstants.DriveType DriveType {
			get;
			protected set;
		}

		/// <summary>
		/// Each instance has its own lock object, so different drives never block each other.
		/// </summary>
		protected object mtx = new object ();

		protected const int ISO_SECTOR_SIZE = 2048;
		protected const int FLOPPY_SECTOR_SIZE = 512;
		protected const int REMOVABLE_SECTOR_SIZE = 512;
		protected const int FIXED_SECTOR_SIZE = 512;

		protected bool readOnly;

		protected log4net.ILog logger;

		protected RedirectedObject (bool readOnly, ILog logger)
		{
			this.readOnly = readOnly;
			this.logger = logger;
		}


		public static RedirectedObject LoadRedirectedObject (RedirectableObject redirectable, bool readOnly, log4net.ILog logger)
		{
			// RemoteIsoImageFile derives from ImageFile, so this test must come before the
			// ImageFile branch, which would otherwise catch it.
			if (redirectable is RemoteIsoImageFile)
			{
				// Although RemoteIsoImageFile is derived from ImageFile, we can not handle this
				// since we would no get any changes of the ISO mounted by the CD emulation
				throw new VmException (Core.T._("Cannot redirect a remote ISO image"));
			}
			else if (redirectable is ImageFile)
			{
				return new RedirectedImage(((ImageFile)redirectable).File, readOnly, logger);
			}
			else if (redirectable is DriveNative)
			{
				return new RedirectedDriveNative ((DriveNative) redirectable, readOnly, logger);
			}
			else if (redirectable is DriveLsp)
			{
				return new RedirectedDriveLsp ((DriveLsp) redirectable, readOnly, logger);
			}
			else if (redirectable is DriveNativeForLsp)
			{
				return new RedirectedDriveNativeForLsp ((DriveNativeForLsp) redirectable, readOnly, logger);
			}
			else if (redirectable is Folder)
			{
				return new RedirectedFolder (((Folder) redirectable).Directory, readOnly, logger);
			}

			// Reached for any type not listed above, including null.
			throw new VmException (Core.T._("No implementation found!"));
		}

		/// <summary>
		/// Retries the lock according to the policy. IGNORE gives up quietly. ASK consults
		/// vmCoreImpl after each failure, stopping on either IGNORE answer and retrying on RETRY.
		/// Any other answer, and FAIL, rethrows the VmException. vmCoreImpl is only used with ASK,
		/// and exceptions other than VmException propagate at once.
		/// </summary>
		public void LockAccess (bool unlock, VmCoreConstants.FailBehavior lockFailBehavior, VmCoreImpl vmCoreImpl)
		{
			while (true)
			{
				try
				{
					LockAccess(unlock);
					break;
				}
				catch (VmException)
				{
					if (lockFailBehavior == VmCoreConstants.FailBehavior.IGNORE)
					{
						break;
					}
					else if (lockFailBehavior == VmCoreConstants.FailBehavior.ASK)
					{
						VmCoreConstants.FailAction ret = vmCoreImpl.HandleDriveLockingFailed();
						if (( ret == VmCoreConstants.FailAction.IGNORE) ||
						       ( ret == VmCoreConstants.FailAction.IGNORE_DONT_ASK_AGAIN))
						{
							break;
						}
						else if (ret == VmCoreConstants.FailAction.RETRY)
						{
							continue;
						}
					}
					throw;
				}
			}
		}

		/// <summary>
		/// Unlocks while ignoring VmException, so cleanup paths can call it without handling
		/// errors.
		/// </summary>
		public void UnlockAccess ()
		{
			try
			{
				LockAccess(true);
			}
			catch (VmException)
			{
			}
		}

		public void LockAccess ()
		{
			LockAccess(false);
		}

		/// <summary>
		/// Base behavior reports NO_CHANGE; subclasses that track media changes override these
		/// three members.
		/// </summary>
		public virtual MediumChangeState GetMediumChangeState ()
		{
			return MediumChangeState.NO_CHANGE;
		}

		public virtual void MediumRemovedForChange ()
		{
			// empty default implementation
		}

		public virtual void MediumInsertedAfterChange ()
		{
			// empty default implementation
		}
	};
}
