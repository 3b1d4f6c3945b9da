/*
 * Wraps a client drive as a redirectable object, holding its name and a drive type that are both
 * fixed at construction. The short name and ToString return the bare name. The long name appends a
 * localized description chosen from the type, so a CDROM drive named "D:" yields "D: (CD-ROM)".
 * Types with no description fall back to the bare name.
 */
using log4net;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.VmCore.Impl.Media
{
    /// <summary>
    /// This class represents drive on client
    /// </summary>
    internal class Drive : RedirectableObject
    {
        public string DriveName { get; private set;}
        /// <summary>
        /// Set once in the constructor and read by both GetDriveType and GetDescription.
        /// </summary>
        VmCoreConstants.DriveType driveType;

        /// <summary>
        /// Drive constructor.
        /// </summary>
        /// <param name="driveName">Name of the drive</param>
        public Drive(string driveName, VmCoreConstants.DriveType driveType, ILog logger):base(logger)
        {
            DriveName = driveName;
            this.driveType = driveType;
        }

        /// <summary>
        /// Returns drive type
        /// </summary>
        public override VmCoreConstants.DriveType GetDriveType()
        {
            return driveType;
        }

		/// <inheritdoc />
		public override string GetShortName()
        {
            return DriveName;
        }
		
		/// <inheritdoc />
		public override string GetLongName()
        {
            string description = GetDescription();
            // Null comes from the default branch of GetDescription, for any type it does not list,
            // so the name is shown without empty parentheses.
            if (description == null)
                return DriveName;
            return DriveName + " (" + description + ")";
        }
		
		/// <inheritdoc />
		public override string GetRedirectionType()
        {
            return T._("Local Drive");
        }

        /// <summary>
        /// Maps each listed drive type to a localized label and returns null for every other value,
        /// which GetLongName relies on to leave out the suffix.
        /// </summary>
        private string GetDescription()
        {
            switch (driveType)
            {
                case  VmCoreConstants.DriveType.CDROM:
                    return T._("CD-ROM");
                case VmCoreConstants.DriveType.HARD_DISK_FULL:
                    return T._("Hard Disk");
                case VmCoreConstants.DriveType.HARD_DISK_PARTITION:
                    return T._("Hard Disk Partition");
                case VmCoreConstants.DriveType.REMOVABLE:
                    return T._("Removable");
                case VmCoreConstants.DriveType.HARD_DISK_FULL_EXTERNAL:
                    return T._("External Hard Disk");
                case VmCoreConstants.DriveType.HARD_DISK_PARTITION_EXTERNAL:
                    return T._("External Hard Disk Partition");
                default:
                    return null;
            }
        }
        
        /// <summary>
        /// Overridden for <c>Display</c> purposes.
        /// </summary>
        /// <returns>a <c>string</c> displaying the drive name</returns>
        public override string ToString()
        {
            // Same value as GetShortName, so list displays show the bare name without the type
            // description.
            return DriveName;
        }
    }
}
