/*
 * Wraps an image file path as a redirectable object whose drive type is found by probing the file
 * rather than stored. GetDriveType loads a RedirectedObject for this file, opens it, determines
 * its geometry and reads its type, closing it on success and on failure. Any exception makes the
 * type UNKNOWN. The validating constructor runs this probe once and throws VmException when the
 * result differs from the required type, so an unreadable file is rejected as well unless UNKNOWN
 * itself is required.
 */
using System;
using System.IO;
using log4net;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.VmCore.Impl.Media
{
    /// <summary>
    /// This class represents an image file.
    /// </summary>
    internal class ImageFile : RedirectableObject
    {
        public string File { get; private set; }

        /// <summary>
        /// ImageFile Constructor.
        /// </summary>
        /// <param name="file">file name</param>
        public ImageFile(string file, ILog logger)
            : base(logger)
        {
            File = file;
        }

        /// <summary>
        /// Constructs an <c>ImageFile</c> instance with required validation
        /// of its drive type
        /// </summary>
        /// <param name="file">File to redirect</param>
        /// <param name="logger">logger</param>
        /// <param name="requiredDriveType">Required drive type</param>
        public ImageFile(string file, ILog logger, VmCoreConstants.DriveType requiredDriveType) : this(file, logger)
        {
            // The probe opens the file on every call, and its result is not cached.
            if (GetDriveType() != requiredDriveType)
            {
                throw new VmException(T._("Invalid image file"));
            }
        }

        /// <inheritdoc />
		public override string GetShortName()
        {
            // Same rule as the folder short name: the text after the last separator, or the whole
            // string if there is none.
            int i = File.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
            if (i != -1)
                return File.Substring(i + 1);
            return File;
        }

        /// <inheritdoc />
        public override string GetLongName()
        {
            return File;
        }

        /// <inheritdoc />
        public override string GetRedirectionType()
        {
            return T._("Image File");
        }

        /// <inheritdoc />
        public override VmCoreConstants.DriveType GetDriveType()
        {
            RedirectedObject ro = null;
            try
            {
                // If this load throws, ro stays null and the catch block skips Close. If Open or a
                // later step throws, ro is already set and gets closed.
                ro = RedirectedObject.LoadRedirectedObject(this, true, logger);
                ro.Open(VmCoreConstants.FailBehavior.FAIL, null);
                ro.DetermineGeometry();
                VmCoreConstants.DriveType type = ro.DriveType;
                // Closing before returning means the file is held open only for the length of the
                // probe.
                ro.Close();
                return type;
            }
            catch (Exception)
            {
                if (ro != null)
                    ro.Close();
                return VmCoreConstants.DriveType.UNKNOWN;
            }
        }
    }
}
