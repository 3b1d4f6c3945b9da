using log4net;

namespace Com.Jalsarix.VmCore.Impl.Media
{
	/// <summary>
	/// Special implementation of ImageFile that only reports that this is an image of an ISO9660
	/// file system.
	/// This is used to handle a redirected ISO image which is mounted by the CD emulation
	/// Because accessing such a file is quite slow over network we do not try to detect the filetype
	/// </summary>
	internal class RemoteIsoImageFile : ImageFile
	{
		public RemoteIsoImageFile (string file, ILog logger) : base (file, logger)
		{
		}

		/// <summary>
		/// Always reports CDROM without reading the file, so no sectors are fetched over the
		/// network.
		/// </summary>
		public override VmCoreConstants.DriveType GetDriveType ()
		{
			// We do not try to detect the filetype by reading first sectors of the redirected ISO
			// because accessing such a file is quite slow over network.
			return VmCoreConstants.DriveType.CDROM;
		}
	}
}
