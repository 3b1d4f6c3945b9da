using System.IO;

namespace Com.Jalsarix.VmCore
{
    /// <summary>
    /// This is the container for all event handlers related to the VFAT image
    /// </summary>
    public class VfatEventHandler
    {
        /// <summary>
        /// Handler that is called after accessing a file or folder is denied, because
        /// VFAT used too much memory for preload.
        /// </summary>
        /// <param name="sender">the calling VFAT image instance</param>
        /// <param name="info">A reference to the file or folder that was not accessible</param>
        /// <param name="isDirectory">true, if the calling file or folder is a folder</param>
        /// <returns></returns>
        public delegate VmCoreConstants.FailAction AccessFailedHandler(object sender, FileSystemInfo info, bool isDirectory);

        /// <summary>
        /// Handler that is called after the VFAT detect, that adding the file will exceed the maximum
        /// size of a VFAT volume (2 GB for 512 byte per sector, more for more sectors)
        /// </summary>
        /// <param name="sender">the calling VFAT image instance</param>
        /// <param name="file">The file that exceeded the maximum VFAT size</param>
        /// <returns></returns>
        public delegate VmCoreConstants.FailAction MaximumFileSizeExceededHandler(object sender, FileInfo file);

        /// <summary>
        /// Handler that is called after the number of files exceeded the recommended number of
        /// files for VFAT. This number can differ from the maximum number or the actual maximum
        /// number, since this depends on several circumstances.
        /// For a small VFAT image (i.e. <= <code>VMediaVFATImage.getFileSizeAlignment()</code>), 
        /// this number depends on the hardware 
        /// (<code>VmCoreConstants.RecommendedFileNumber.USB11</code> or <code>VmCoreConstants.RecommendedFileNumber.USB20</code>)
        /// that is used. For a large VFAT image
        /// (i.e. &gt; <code>VMediaVFATImage.getFileSizeAlignment()</code>) 
        /// this number is <code>VmCoreConstants.RecommendedFileNumber.LARGE</code>.
        /// </summary>
        /// <param name="sender">the calling VFAT image instance</param>
        /// <param name="fileNumber">the number of files that currently are processed by the image</param>
        /// <param name="recommended">the recommended number, that is exceeded</param>
        /// <param name="finished">set to true, if all files are processed</param>
        /// <returns></returns>
        public delegate VmCoreConstants.FailAction RecommendedFileNumberExceededHandler(object sender, long fileNumber, long recommended, bool finished);

        /// <summary>
        /// A hander that is called to report the progress of the VFAT image processing to the caller.
        /// </summary>
        /// <param name="sender">the calling VFAT image instance</param>
        /// <param name="state">the kind of processing phase</param>
        /// <param name="filesProcessed">the number of files that was processed in this phase (i.e. number of lookups)</param>
        /// <param name="filesTotal">the number of files to process in this phase (total number of lookups), or -1 if unknown or irrelevant</param>
        public delegate void VfatProgressHandler(object sender, VmCoreConstants.VfatProgressState state, long filesProcessed, long filesTotal);
    }
}
