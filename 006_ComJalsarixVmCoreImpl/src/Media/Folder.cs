/*
 * Wraps a local directory path as a redirectable object that always reports itself as a removable
 * drive. The long name is the full path. The short name is the part after the last platform
 * separator, so on Windows "C:\data\iso" gives "iso".
 */
using System.IO;
using log4net;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.VmCore.Impl.Media
{
    /// <summary>
    /// This class represents a local folder
    /// </summary>
    internal class Folder : RedirectableObject
    {
        public string Directory { get; private set;}

        /// <summary>
        /// Folder Constructor.
        /// </summary>
        /// <param name="directory">directory name</param>
        public Folder(string directory, ILog logger): base(logger)
        {
            Directory = directory;
        }

        /// <inheritdoc />
		public override string GetShortName()
        {
            // A path ending in a separator yields an empty short name, and a path with no
            // separator is returned whole.
            int i = Directory.LastIndexOf(Path.DirectorySeparatorChar);
            if (i != -1)
                return Directory.Substring(i + 1);
            return Directory;
        }

        /// <inheritdoc />
		public override string GetLongName()
        {
            return Directory;
        }

        /// <inheritdoc />
		public override string GetRedirectionType()
        {
            return T._("Local Folder");
        } 

        /// <inheritdoc />
        public override VmCoreConstants.DriveType GetDriveType()
        {
            return VmCoreConstants.DriveType.REMOVABLE;
        }
    }
}
