using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using Com.Jalsarix.VmCore.Impl;
using Com.Jalsarix.VmCore.Impl.Media;

namespace Com.Jalsarix.VmCore
{
    /// <summary>
    /// Base class for an object that can be redirected, i.e. mass storage (
    /// <see cref="Com.Jalsarix.VmCore.Drive" />
    /// ) or an image file (
    /// <see cref="Com.Jalsarix.VmCore.ImageFile" />
    /// )
    /// 
    /// <para>To start the redirection, specify a redirectable object to the
    /// method
    /// <see cref="Com.Jalsarix.VmCore.VmCore#connect" />
    /// .</para>
    /// </summary>
    public abstract class RedirectableObject
    {
        /// <summary>
        /// a reference to a logging object
        /// </summary>
        protected log4net.ILog logger;

        /// <summary>
        /// return the name of the redirectable object
        /// </summary>
        public abstract string GetShortName();

        /// <summary>
        /// return the unique name of the redirectable object
        /// </summary>
        public abstract string GetLongName();

        /// <summary>
        /// Returns the type of redirection: DVD or Floppy
        /// </summary>
        public abstract string GetRedirectionType();

        /// <summary>
        /// Returns the type of the redirected drive
        /// </summary>
        public abstract VmCoreConstants.DriveType GetDriveType();

        /// <summary>
        /// create a redirectable object
        /// </summary>
        protected RedirectableObject(log4net.ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Returns local drives that can be redirected, minus any drive currently marked locked; an
        /// enumeration failure yields an empty list rather than an exception.
        /// </summary>
        public static List<Com.Jalsarix.VmCore.RedirectableObject> GetAvailableDrives(log4net.ILog logger, bool dontElevate)
        {
            // A new enumerator is built on every call, so the native enumeration handle it holds
            // is tied to this call's list; the static locked-drive list and native load state are
            // still shared across calls.
            DriveEnumerator enumerator = new DriveEnumerator(logger);
            // The dontElevate flag is passed on as forceLocalLookup, so true skips the LSP path
            // even for a non-admin process on Vista or later.
            return enumerator.GetAvailableDrives(dontElevate);
        }

        /// <summary>
        /// Redirect an image file
        /// </summary>
        public static RedirectableObject GetImageFile(string file, log4net.ILog logger)
        {
            return new ImageFile(file, logger);
        }

        /// <summary>
        /// Redirect an image file
        /// </summary>
        public static RedirectableObject GetImageFile(FileInfo file, log4net.ILog logger)
        {
            // Only FullName is used, so the FileInfo need not refer to an existing file at this
            // point.
            return GetImageFile(file.FullName, logger);
        }

        /// <summary>
        /// Redirect an ISO image file
        /// </summary>
        public static RedirectableObject GetIsoImageFile(string file, log4net.ILog logger)
        {
            // Unlike the untyped overload, this fixes the drive type to CDROM instead of leaving
            // it to ImageFile.
            return new ImageFile(file, logger, VmCoreConstants.DriveType.CDROM);
        }

        /// <summary>
        /// Redirect an ISO image file
        /// </summary>
        public static RedirectableObject GetIsoImageFile(FileInfo file, log4net.ILog logger)
        {
            return GetIsoImageFile(file.FullName, logger);
        }

        public static RedirectableObject GetRemoteIsoImageFile(string file, log4net.ILog logger)
        {
            return new RemoteIsoImageFile(file, logger);
        }

        /// <summary>
        /// Redirect a floppy image file
        /// </summary>
        public static RedirectableObject GetFloppyImageFile(string file, log4net.ILog logger)
        {
            // Fixes the drive type to FLOPPY regardless of the file's extension or content.
            return new ImageFile(file, logger, VmCoreConstants.DriveType.FLOPPY);
        }

        /// <summary>
        /// Redirect a floppy image file
        /// </summary>
        public static RedirectableObject GetFloppyImageFile(FileInfo file, log4net.ILog logger)
        {
            return GetFloppyImageFile(file.FullName, logger);
        }

        /// <summary>
        /// Redirect a removable media image file
        /// </summary>
        public static RedirectableObject GetRemovableImageFile(string file, log4net.ILog logger)
        {
            // Fixes the drive type to REMOVABLE regardless of the file's extension or content.
            return new ImageFile(file, logger, VmCoreConstants.DriveType.REMOVABLE);
        }

        /// <summary>
        /// Redirect a removable media image file
        /// </summary>
        public static RedirectableObject GetRemovableImageFile(FileInfo file, log4net.ILog logger)
        {
            return GetRemovableImageFile(file.FullName, logger);
        }

        /// <summary>
        /// Redirect a folder
        /// </summary>
        public static RedirectableObject GetRedirectedFolder(string folder, log4net.ILog logger)
        {
            return new Folder(folder, logger);
        }

        /// <summary>
        /// Redirect a folder
        /// </summary>
        public static RedirectableObject GetRedirectedFolder(DirectoryInfo folder, log4net.ILog logger)
        {
            // Only FullName is passed on, so relative DirectoryInfo paths are resolved against the
            // current directory at this point.
            return GetRedirectedFolder(folder.FullName, logger);
        }

        /// <summary>
        /// Returns a string representation of this RedirectableObject
        /// with the concrete implementing class of this object and it's
        /// short name as descriptive part.
        /// </summary>
        /// <returns>The string of the RedirectableObject</returns>
        override public string ToString()
        {
            // Example: a floppy image named "boot.img" would read as its redirection type, " - ",
            // then "boot.img".
            return string.Format("{0} - {1}", GetRedirectionType(), GetShortName());
        }
    }
}
