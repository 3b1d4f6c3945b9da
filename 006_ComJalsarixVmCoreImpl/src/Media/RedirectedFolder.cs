/*
 * Presents a host folder to a virtual machine as a FAT32 disk of 512-byte sectors, built in memory
 * and read on demand; writes are always refused. Open first walks the tree with CountSizes to
 * total the files and bytes. Those totals pick the cluster size and disk geometry, and then
 * InitVfat lays out the boot sector, an in-memory FAT and a flat list of 32-byte directory
 * entries, calling ReadDirectory for each folder as the mapping list grows. Each mapping owns a
 * range of cluster numbers and, for files, an open host handle. ReadSectorsVfat serves the boot
 * and FAT sectors from memory and data sectors through ReadCluster, which renders directory
 * entries or reads the mapped file. Problems with access, file size and file count go through the
 * AskFor helpers, which may throw to abort Open; Close releases every handle and empties the
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Com.Jalsarix.VmCore;
using log4net;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.VmCore.Impl.Media
{
    /// <summary>
    /// This class either implements a writable RedirectedFolder or a read-only variant
    /// </summary>
    internal class RedirectedFolder : RedirectedObject
    {
        /// <summary>
        /// Only stores the host path; the base class keeps readOnly and the logger. Nothing is read
        /// from disk until Open.
        /// </summary>
        public RedirectedFolder(string folder, bool readOnly, ILog logger)
            :
            base(readOnly, logger)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Open must run before any sector is read, because BuildVfat creates the vfat state that
        /// GetLastSectorNo and ReadSectors use.
        /// </summary>
        public override void Open(VmCoreConstants.FailBehavior failBehaviour, VmCoreImpl vmCoreImpl)
        {
            // Both values must be stored before BuildVfat, because the AskFor helpers and the
            // progress calls read them while the image is built.
            this.failBehavior = failBehaviour;
            this.vmCoreImpl = vmCoreImpl;
            try
            {
                BuildVfat();
            }
            catch (Exception)
            {
                // ReadDirectory may already have opened host files with FileShare.None when the
                // build fails, so they are released here before the exception goes on to the
                // caller.
                Close();
                throw;
            }
        }

        /// <summary>
        /// Closes the RedirectedObject and releases all locks this RedirectedObject holds
        /// </summary>
        public override void Close()
        {
            // ReleaseLocks returns at once when vfat is still null, so Close may be called before
            // Open or after a failed Open.
            ReleaseLocks();
        }

        /// <summary>
        /// Neither value changes anything; host files stay open with the share mode chosen in
        /// ReadDirectory until Close.
        /// </summary>
        public override void LockAccess(bool unlock)
        {
            // no locking yet
        }

        public override void DetermineGeometry()
        {
            // Only the drive type is set here; the cylinder, head and sector counts are computed
            // in BuildVfat.
            DriveType = VmCoreConstants.DriveType.REMOVABLE;
        }

        public override int GetSectorSize()
        {
            // Must agree with the sectorSize constant, on which every offset in the layout and the
            // read path is based.
            return 512;
        }

        public override Int64 GetLastSectorNo()
        {
            // totalSectors is cyls × heads × secs from BuildVfat, so with 1023 × 63 × 63 =
            // 4,060,287 sectors the last sector number is 4,060,286.
            return vfat.totalSectors - 1;
        }


        public override void ReadSectors(Int64 startSector, int noSectors, byte[] dataBuf)
        {
            ReadSectorsVfat(startSector, noSectors, dataBuf);
        }

        public override void WriteSectors(Int64 startSector, int noSectors, byte[] dataBuf)
        {
            // Writing is refused whatever readOnly was passed to the constructor.
            throw new VmException(T._("Writing not supported"));
        }

        /// <summary>
        /// Builds the whole image in a fixed order: count the sizes, choose the cluster size and
        /// geometry, lay out the FAT and directories, and report progress as finished.
        /// </summary>
        private void BuildVfat()
        {
            int factor = 0;

            vfat = new VfatState(this);
            if (doDeepDebug)
                logger.Debug("Build VFAT");

            // fatType is the number of bits per FAT entry; InitVfat divides by it, and the
            // DirentrySize constant happens to give 32, the FAT32 entry width.
            vfat.fatType = DirentrySize;
            vfat.dirSize = 0;
            vfat.countedFiles = 0;
            vfat.processedFiles = 0;

            if (doDeepDebug)
                logger.Debug("Count Foldersize");
            // Recursive; it adds up countedFiles and the byte total in dirSize, and it may throw
            // through the AskFor helpers.
            CountSizes(folder);
            // From here on dirSize is in units of 1000 bytes, which is what the cluster and
            // cylinder thresholds below expect.
            vfat.dirSize = vfat.dirSize / 1000;
            logger.DebugFormat("Counted folder size: {0} files, {1} kBytes", vfat.countedFiles, vfat.dirSize);

            // Asks again with finished = true once counting is done. The prompt during counting
            // does not suppress this one; only IGNORE_DONT_ASK_AGAIN or the IGNORE behavior does.
            if (vfat.countedFiles > MaxRecommendedFiles)
                AskForMaxFiles(true);

            // Sectors per cluster grow with content size, in units of 1000 bytes: up to 4,000,000
            // gives 4, up to 8,000,000 gives 8, up to 16,000,000 gives 16, and above that 32. A
            // value that lies exactly on a boundary takes the earlier branch. For example,
            // 5,000,000 gives 8 sectors, so clusters are 4096 bytes.
            if (vfat.dirSize <= 4000000) {
                factor = 4;
            }
            else if (vfat.dirSize >= 4000000 && vfat.dirSize <= 8000000)
            {
                factor = 8;
            }
            else if (vfat.dirSize >= 8000000 && vfat.dirSize <= 16000000)
            {
                factor = 16;
            }
            else if (vfat.dirSize >= 16000000)
            {
                // DirentrySize is reused here as the number 32, giving 16 KiB clusters.
                factor = DirentrySize;
            }

            vfat.sectorsPerCluster = factor;
            // A value of 1 means only the boot sector comes before the FATs. InitMbr runs only
            // when this is 64, which fills the whole firstSectors buffer.
            vfat.firstSectorsNumber = 1;
            // Starts at a value no real cluster number reaches, so the first ReadCluster call
            // never takes a stale cache hit.
            vfat.currentCluster = Int32.MaxValue;
            vfat.heads = 63;    // dummy values, taken from wikipedia 'CHS'
            vfat.secs = 63;
            // Small trees get a fixed 1023 cylinders, which is 4,060,287 sectors. Otherwise the
            // image is sized to about twice the content: 2 × dirSize divided by the size of one
            // cylinder in thousands of bytes (63 × 63 × 0.512 = 2032.128). For example, 3,000,000
            // gives 2952 cylinders and 11,716,488 sectors.
            vfat.cyls = vfat.dirSize <= 1000000 ? 1023 : (int)(2 * vfat.dirSize / (vfat.heads * vfat.secs * 0.512));
            vfat.totalSectors = vfat.cyls * vfat.heads * vfat.secs;
            // sectorCount holds the same value as totalSectors; the layout and read code use
            // sectorCount.
            vfat.sectorCount = vfat.totalSectors;

            // InitVfat depends on sectorsPerCluster, sectorCount and firstSectorsNumber, all set
            // above.
            InitVfat();
            if (vfat.firstSectorsNumber == 64)
                InitMbr();

            if (vmCoreImpl != null)
                vmCoreImpl.HandleVfatProgress(VmCoreConstants.VfatProgressState.Finished, vfat.processedFiles, vfat.countedFiles);
        }

        /// <summary>
        /// Writes a partition table of four 16-byte entries plus the 0x55 0xAA signature, 66 bytes
        /// in all, into firstSectors at byte 446, so the table fills the end of the image's first
        /// sector.
        /// </summary>
        private void InitMbr()
        {
            int i;
            Partition partition;

            MasterBootRecord mbr = new MasterBootRecord();

            for (i = 0; i < 4; i++)
            {
                if (i == 0)
                {
                    partition = new Partition();
                    mbr.partition[i] = partition;
                    // 0x80 marks the partition active, and fsType 0x0B is the standard partition
                    // type for FAT32.
                    partition.attributes = 0x80;
                    partition.startHead = 1;
                    partition.startSector = 1;
                    partition.startCylinder = 0;
                    partition.fsType = 0xb;
                    partition.endHead = (int)vfat.heads - 1;
                    partition.endSector = 255;
                    partition.endCylinder = 255;
                    // The partition starts at sector secs (63), where InitVfat places the boot
                    // sector in the 64-sector layout. sectorCount goes into the last four bytes of
                    // the entry.
                    partition.startSectorLong = vfat.secs;
                    partition.endSectorLong = vfat.sectorCount;
                }
                else
                {
                    // The other three entries stay all-zero, but they must exist, because
                    // MasterBootRecord.GetBytes serializes all four.
                    partition = new Partition();
                    mbr.partition[i] = partition;
                }
            }

            mbr.magic[0] = 0x55;
            mbr.magic[1] = 0xaa;

            byte[] bytes = mbr.GetBytes();
            Array.Copy(bytes, 0, vfat.firstSectors, 446, bytes.Length);
        }

        private void CountSizes(string folderName)
        {
            FileInfo[] fileEntries = null;
            DirectoryInfo dirInfo = new DirectoryInfo(folderName);
            // Retries until listing works or the user stops retrying. A non-retry answer skips the
            // whole subtree, so none of its files are counted, and CANCEL throws from inside
            // AskForAccessFailed.
            while (true)
            {
                try
                {
                    fileEntries = dirInfo.GetFiles();
                }
                catch (Exception)
                {
                    if (AskForAccessFailed(dirInfo, true) == VmCoreConstants.FailAction.RETRY)
                    {
                        continue;
                    }
                    return;
                }
                break;
            }

            // Per-folder totals, added to the vfat totals only after every file of this folder is
            // handled.
            long new_files = 0;
            long new_size = 0;
            foreach (FileInfo fileInfo in fileEntries)
            {
                long size;
                bool skipFile = false;
                // Same retry pattern per file. A file whose length cannot be read is left out of
                // both the count and the size when the user declines to retry.
                while (true)
                {
                    size = 0;
                    try
                    {
                        size = fileInfo.Length;
                    }
                    catch (Exception)
                    {
                        if (AskForAccessFailed(fileInfo, false) == VmCoreConstants.FailAction.RETRY)
                        {
                            continue;
                        }
                        skipFile = true;
                    }
                    break;
                }

                if (skipFile)
                {
                    continue;
                }

                // A file over MaxFileSize adds nothing to the size but still counts as a file.
                // AskForTooBigFile either throws or puts its path on ignoreList, so ReadDirectory
                // leaves it out later.
                if (size <= MaxFileSize)
                    new_size += size;
                else
                    AskForTooBigFile(fileInfo);

                new_files++;
            }

            if (doDeepDebug)
                logger.DebugFormat("Folder {0} has {1} files locally, size: {2}", folderName, new_files, new_size);

            vfat.countedFiles += new_files;
            vfat.dirSize += new_size;

            if (vmCoreImpl != null)
                vmCoreImpl.HandleVfatProgress(VmCoreConstants.VfatProgressState.CountingFiles, vfat.countedFiles, 0);

            // askedForMaxFiles limits the prompt during counting to one time, even though the
            // count keeps growing over later folders.
            if (vfat.countedFiles > MaxRecommendedFiles && !askedForMaxFiles)
            {
                AskForMaxFiles(false);
                askedForMaxFiles = true;
            }

            // Folders that are reparse points are not walked; ReadDirectory skips them too, so
            // counts match the layout. An exception from GetDirectories here is not passed to
            // AskForAccessFailed and reaches Open.
            foreach (DirectoryInfo subFolder in dirInfo.GetDirectories())
            {
                if ((subFolder.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    CountSizes(subFolder.FullName);
                }
            }
        }

        /// <summary>
        /// Fills the vfat state in place. Directory and mapping lists are appended to in a single
        /// pass, so cluster numbers are handed out in mapping order and ranges never overlap.
        /// </summary>
        private void InitVfat()
        {
            // One FAT sector holds 512 × 8 / 32 = 128 entries and describes 128 ×
            // sectorsPerCluster data sectors, plus itself. With 4 sectors per cluster that is 1 +
            // 512 = 513 sectors.
            int index = 1 + vfat.sectorsPerCluster * sectorSize * 8 / vfat.fatType;

            BootSector bootSector = new BootSector(this);

            vfat.clusterSize = vfat.sectorsPerCluster * sectorSize;

            vfat.clusterBuffer = new byte[vfat.clusterSize];

            // A rounded-up share of all sectors: with 4,060,287 sectors and index 513, (4,060,287
            // + 513) / 513 = 7915 sectors per FAT.
            vfat.sectorsPerFat = (int)(vfat.sectorCount + index) / index;

            // Directory slot 0 is the volume-label entry. Its next value of 1 starts the counter
            // that later entries build on.
            VfatArray entry = new VfatArray();
            entry.next = 1;
            vfat.directory.Add(entry);

            DirectoryEntry direntry = new DirectoryEntry();
            entry.direntry = direntry;
            direntry.attributes = (byte)(DirEntryAttributes.Archive | DirEntryAttributes.Volume);
            direntry.name = "Jalsarix ".ToCharArray();
            direntry.extension = "VM ".ToCharArray();
            // Placeholder for FAT entry 0, which FatSet(0, …) replaces after the layout loop.
            vfat.fat.Add(new byte[4]);

            // FatSet writes this as the end-of-chain value; only its low 28 bits reach the image.
            vfat.maxFatValue = 0x0fffffff; // maxCluster for FAT32

            // The first data sector comes after the leading sectors and two FAT copies: 1 + 2 ×
            // 7915 = 15,831 in the example above.
            vfat.fakedSectors = vfat.firstSectorsNumber + vfat.sectorsPerFat * 2;
            // The exclusive upper bound for cluster numbers; with the example values, (4,060,287 −
            // 15,831 + 8) / 4 = 1,011,116.
            vfat.clusterCount = SectorToCluster((int)vfat.sectorCount);

            Mapping mapping;
            // create fake floppy to connect the jalsarix directory to the plainFAT view
            vfat.mapping.Add(entry = new VfatArray());
            entry.next = 1;
            entry.mapping = mapping = new Mapping();
            mapping.begin = 0;
            mapping.dirIndex = 0;
            mapping.info.dir.parentMappingIndex = -1;
            mapping.path = folder;
            mapping.mode = MappingMode.ModeDirectory;

            index = 0;
            // Data clusters are numbered from 2, as FAT requires, so the root folder always begins
            // at cluster 2.
            Int64 current_cluster = 2;

            // The count is read on every pass because ReadDirectory appends one mapping per
            // subfolder and file. The loop therefore lays out the tree breadth-first, and begin
            // values only grow, which the bisection in FindMappingForClusterAux relies on.
            for (int i = 0; i < vfat.mapping.Count; i++)
            {
                long cluster = 0;
                bool doFatEntries = true;
                mapping = vfat.mapping.ElementAt(i).mapping;

                if (mapping.mode == MappingMode.ModeDirectory)
                {
                    // begin must be known before ReadDirectory, because the folder's "." entry and
                    // its children's ".." entries copy it; ReadDirectory sets end.
                    mapping.begin = current_cluster;
                    if (doDeepDebug)
                        logger.DebugFormat("Entering Dir (reading content): {0}", mapping.path);
                    ReadDirectory(i);
                    mapping = vfat.mapping.ElementAt(i).mapping;
                }
                else
                {
                    // For a file, end has held the byte length since ReadDirectory; it becomes an
                    // exclusive cluster number here. A 5000-byte file at cluster 10 with 2048-byte
                    // clusters gets end = 10 + 1 + 4999 / 2048 = 13, that is clusters 10 to 12.
                    mapping.mode = MappingMode.ModeNormal;
                    mapping.begin = current_cluster;
                    if (mapping.end > 0)
                    {
                        DirectoryEntry de = vfat.directory.ElementAt(mapping.dirIndex).direntry;
                        mapping.end = current_cluster + 1 + (mapping.end - 1) / vfat.clusterSize;
                        // The file's directory entry was written with begin 0; it gets its real
                        // first cluster only now that placement is known.
                        SetBeginOfDirEntry(de, mapping.begin);
                    }
                    else
                    {
                        // An empty file keeps begin 0 in its entry and gets no FAT chain, but it
                        // still uses up one cluster number.
                        mapping.end = current_cluster + 1;
                        doFatEntries = false;
                    }
                }

                // Links each cluster to the next and ends the chain on the last one: for clusters
                // 10 to 12 this gives fat[10] = 11, fat[11] = 12 and fat[12] = end of chain.
                if (doFatEntries)
                {
                    // install entries for this mapping
                    for (cluster = mapping.begin; cluster < mapping.end - 1; cluster++)
                    {
                        FatSet(cluster, cluster + 1);
                    }
                    FatSet(mapping.end - 1, vfat.maxFatValue);
                }

                current_cluster = mapping.end;
                // A layout that runs past the cluster range aborts Open, which then closes the
                // host files opened so far.
                if (current_cluster > vfat.clusterCount)
                {
                    logger.Warn("Directory does not fit in FAT32");
                    throw new VmException(T._("Directory too large for FAT"));
                }
            }

            // mapping is the last one laid out, so this counts every cluster from 0 to the end of
            // the layout.
            vfat.sectorsOfRootDirectory = (int)mapping.end * vfat.sectorsPerCluster;

            // Entries 0 and 1 are reserved in FAT. Setting entry 0 here replaces the earlier
            // placeholder, and the media byte is then written into it below.
            FatSet(0, vfat.maxFatValue);
            FatSet(1, vfat.maxFatValue);

            // ReadDirectory used currentMapping for the mapping it was filling; it is cleared so
            // that ReadCluster starts without a cached mapping.
            vfat.currentMapping = null;

            // A short jump plus NOP, the usual first three bytes of a FAT boot sector.
            bootSector.jump[0] = 0xEB;
            bootSector.jump[1] = 0x3E;
            bootSector.jump[2] = 0x90;
            bootSector.name = "JALSARIX ".ToCharArray();
            bootSector.sectorSize = sectorSize;
            bootSector.sectorsPerCluster = (byte)vfat.sectorsPerCluster;
            bootSector.reservedSectors = 1;
            bootSector.numberOfFats = 2;
            bootSector.rootEntries = 0;
            // The 16-bit total is used only when the count fits; otherwise it is 0 and the 32-bit
            // field set further down carries the count.
            bootSector.totalSectors16 = vfat.sectorCount > 0xffff ? 0 : (int)vfat.sectorCount;
            bootSector.mediaType = 0xf8;

            // By FAT convention, the low byte of FAT entry 0 repeats the media descriptor.
            byte[] fatBytes = vfat.fat.ElementAt(0);
            fatBytes[0] = bootSector.mediaType;

            bootSector.sectorsPerFatUnused = 0;
            bootSector.sectorsPerTrack = (int)vfat.secs;
            bootSector.numberOfHeads = (int)vfat.heads;
            // 0x3F matches the partition start of 63 sectors written by InitMbr; an unpartitioned
            // image has no hidden sectors.
            bootSector.hiddenSectors = vfat.firstSectorsNumber == 1 ? 0 : 0x3f;
            bootSector.totalSectors = vfat.sectorCount > 0xffff ? vfat.sectorCount : 0;
            bootSector.driveNumber = 0x80;
            bootSector.currentHead = 0;
            bootSector.signature = 0x29;
            bootSector.id = 0x12345678;
            bootSector.sectorsPerFat = vfat.sectorsPerFat;
            bootSector.flags = 0;

            bootSector.major = 0;
            bootSector.minor = 0;

            bootSector.backupBootSector = 6;
            // Must equal the root mapping's begin, which is always 2.
            bootSector.firstClusterOfRootDirectory = 2;

            bootSector.infoSector = 0;

            bootSector.volumeLabel = "Jalsarix VM ".ToCharArray();
            bootSector.fatType = "FAT32   ".ToCharArray();
            bootSector.magic[0] = 0x55;
            bootSector.magic[1] = 0xAA;

            // BootSector.GetBytes yields exactly 512 bytes. The boot sector goes into the last
            // sector of the leading area: offset 0 when firstSectorsNumber is 1, offset 63 × 512
            // when it is 64.
            Array.Copy(bootSector.GetBytes(), 0, vfat.firstSectors, (vfat.firstSectorsNumber - 1) * sectorSize, sectorSize);
        }

        /// <summary>
        /// Appends the 32-byte entries of one folder to vfat.directory and a new mapping for each
        /// subfolder and file, then sets this folder's end cluster. The new mappings are laid out
        /// by later passes of the InitVfat loop.
        /// </summary>
        private void ReadDirectory(int mappingIndex)
        {
            FileStream file = null;
            VfatArray entry;
            List<FolderEntry> entries = new List<FolderEntry>();
            Mapping mapping = vfat.mapping.ElementAt(mappingIndex).mapping;
            string dirName = mapping.path;
            Int64 clusterNum = mapping.begin;
            int mappingIndexOfParent = mapping.info.dir.parentMappingIndex;
            Mapping parentMapping = mappingIndexOfParent >= 0 ? vfat.mapping.ElementAt(mappingIndexOfParent).mapping : null;
            // Only the root has no parent; its "." and ".." entries are skipped, so the -1 is
            // never written.
            int clusterNumOfParent = (int)(parentMapping != null ? parentMapping.begin : -1);

            if (dirName == null)
            {
                mapping.end = mapping.begin;
                throw new VmException(T._("Building FAT-Structure failed"));
            }

            // The root's entries start at slot 0 so the volume label shares its first cluster.
            // Other folders start at the current end of the list, which the padding step at the
            // end of every call keeps aligned.
            mapping.info.dir.firstDirIndex = clusterNum == 2 ? 0 : vfat.directory.Count;
            DirectoryInfo pathInfo = new DirectoryInfo(dirName);
            // "." and ".." always come first; the root skips both below.
            entries.Add(new FolderEntryCurrentDir(pathInfo));
            entries.Add(new FolderEntryParentDir(pathInfo));

            long new_files = 0;

            // On a listing failure that is not retried, the folder shows only its dot entries and
            // adds no files to the progress count.
            while (true)
            {
                try
                {
                    FileInfo[] fileEntries = pathInfo.GetFiles();
                    DirectoryInfo[] dirEntries = pathInfo.GetDirectories();

                    // first, scan the directory; the first two entries are always "." and ".."
                    foreach (FileInfo file1 in fileEntries)
                    {
                        // ignoreList holds full paths that were rejected earlier, including during
                        // CountSizes, so they get no entry and no mapping here.
                        if (ignoreList.Contains(file1.FullName))
                        {
                            continue;
                        }
                        entries.Add(new FolderEntryFile(file1));
                    }

                    foreach (DirectoryInfo subDir in dirEntries)
                    {
                        if (ignoreList.Contains(subDir.FullName))
                        {
                            continue;
                        }
                        if ((subDir.Attributes & FileAttributes.ReparsePoint) == 0)
                        {
                            entries.Add(new FolderEntryDir(subDir));
                        }
                    }

                    // Counts every file that was listed, ignored ones included, for progress
                    // reporting only.
                    new_files += fileEntries.Length;
                }
                catch (Exception ex)
                {
                    logger.InfoFormat(T._("Could not query directory {0}: {1}"), pathInfo.FullName, ex.Message);
                    if (AskForAccessFailed(pathInfo, true) == VmCoreConstants.FailAction.RETRY)
                    {
                        continue;
                    }
                }
                break;
            }


            foreach (FolderEntry Entry in entries)
            {
                if (Entry.IsFile)
                {
                    bool opened = false;
                    while (true)
                    {
                        try
                        {
                            // FileShare.None keeps the host file locked for as long as the mapping
                            // holds it, and that lasts until Close.
                            file = new FileStream(Entry.Path, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite,
                                                      FileShare.None);
                            opened = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            logger.InfoFormat(T._("Could not open file {0}: {1}"), Entry.Path, ex.Message);
                            if (AskForAccessFailed(Entry.Info, false) == VmCoreConstants.FailAction.RETRY)
                            {
                                continue;
                            }
                            break;
                        }
                    }

                    // A file that could not be opened gets no directory entry at all.
                    if (!opened)
                    {
                        continue;
                    }

                    // Over MaxFileSize, which is the largest size the 32-bit size field can hold,
                    // the handle is closed and the file gets no entry; AskForTooBigFile either
                    // throws or marks it ignored.
                    if (file.Length > MaxFileSize)
                    {
                        file.Close();
                        file.Dispose();
                        AskForTooBigFile((FileInfo)Entry.Info);
                        continue;
                    }
                }
                else
                {
                    file = null;
                }

                try
                {
                    bool isCurrentDir = Entry.IsCurrentDir;
                    bool isParentDir = Entry.IsParentDir;

                    if (isCurrentDir || isParentDir)
                    {
                        // The root's cluster is always 2, so this skips "." and ".." only for the
                        // root. The continue still passes through the catch block without error.
                        if (clusterNum == 2)
                        {
                            continue;
                        }
                    }

                    // Appends the long-name entries and then the short entry to vfat.directory,
                    // and returns the short entry; the index passed in is the last slot that
                    // existed before the call.
                    DirectoryEntry de = CreateShortAndLongName(vfat.directory.Count - 1, Entry.Name, isCurrentDir || isParentDir, mapping.info.dir.firstDirIndex);

                    de.attributes = (byte)(Entry.IsDirectory ? DirEntryAttributes.Directory : DirEntryAttributes.Archive);

                    if (readOnly || ((Entry.Info.Attributes & FileAttributes.ReadOnly) != 0))
                    {
                        de.attributes |= (byte)DirEntryAttributes.ReadOnly;
                    }

                    if ((Entry.Info.Attributes & FileAttributes.Hidden) != 0)
                    {
                        de.attributes |= (byte)DirEntryAttributes.Hidden;
                    }

                    if ((Entry.Info.Attributes & FileAttributes.System) != 0)
                    {
                        de.attributes |= (byte)DirEntryAttributes.System;
                    }

                    de.reserved[0] = 0;
                    de.reserved[1] = 0;

                    DateTime fileTime = Entry.Info.CreationTime;
                    // FAT time packs seconds/2 into bits 0-4, minutes into bits 5-10 and hours
                    // into bits 11-15: 14:37:52 gives 26 | 37 << 5 | 14 << 11 = 29882. Dates pack
                    // the day, the month << 5 and the years since 1980 << 9.
                    de.ctime = (fileTime.Second / 2) | (fileTime.Minute << 5) | (fileTime.Hour << 11);
                    de.cdate = (int)((fileTime.Day) | (fileTime.Month << 5)
                                     | ((fileTime.Year - 1980) << 9));

                    fileTime = Entry.Info.LastAccessTime;
                    de.adate = (int)((fileTime.Day) | (fileTime.Month << 5)
                                     | ((fileTime.Year - 1980) << 9));

                    fileTime = Entry.Info.LastWriteTime;
                    de.mtime = (fileTime.Second / 2) | (fileTime.Minute << 5) | (fileTime.Hour << 11);
                    de.mdate = (int)((fileTime.Day) | (fileTime.Month << 5)
                                     | ((fileTime.Year - 1980) << 9));

                    de.beginHi = 0;
                    // ".." points to the parent folder's first cluster and "." to this folder's.
                    // Files and subfolders start at 0 and get their cluster later, in InitVfat or
                    // at the end of the subfolder's own ReadDirectory.
                    if (isParentDir)
                    {
                        SetBeginOfDirEntry(de, clusterNumOfParent);
                    }
                    else
                    {
                        if (isCurrentDir)
                        {
                            SetBeginOfDirEntry(de, clusterNum);
                        }
                        else
                        {
                            de.begin = 0; // as in dos
                        }
                    }
                    // Folders always report size 0.
                    de.size = Entry.IsFile && file != null ? file.Length : 0;

                    /* create mapping for this file */
                    if (!isCurrentDir && !isParentDir)
                    {
                        if (Entry.IsDirectory || ((Entry.IsFile) && (file != null)))
                        {
                            entry = new VfatArray();
                            // The mapping next counter rises by one per mapping appended.
                            entry.next = vfat.mapping.ElementAt(vfat.mapping.Count - 1).next + 1;
                            vfat.mapping.Add(entry);

                            // currentMapping serves only as a working reference while building;
                            // InitVfat clears it afterwards.
                            entry.mapping = vfat.currentMapping = new Mapping();    //new mapping entry
                            vfat.currentMapping.begin = 0;
                            if (file != null)
                            {
                                // end temporarily holds the length in bytes; InitVfat turns it
                                // into a cluster number.
                                vfat.currentMapping.end = file.Length;
                            }
                            else
                            {
                                vfat.currentMapping.end = 0;
                            }
                            // Taken from the next value of the last directory slot, which is the
                            // short entry just appended; InitVfat and the end of ReadDirectory use
                            // it to find the entry whose begin they set.
                            vfat.currentMapping.dirIndex = vfat.directory.ElementAt(vfat.directory.Count - 1).next - 1;
                            if (Entry.IsDirectory)
                            {
                                vfat.currentMapping.mode = MappingMode.ModeDirectory;
                                // Lets the child's ReadDirectory find this folder's begin for its
                                // ".." entry.
                                vfat.currentMapping.info.dir.parentMappingIndex = mappingIndex;
                            }
                            else
                            {
                                vfat.currentMapping.mode = MappingMode.ModeUndefined;
                                vfat.currentMapping.info.file.offset = 0;
                                vfat.currentMapping.info.file.size = file.Length;
                            }

                            vfat.currentMapping.path = dirName + Path.DirectorySeparatorChar.ToString() + Entry.Name;
                            vfat.currentMapping.file = file;
                        }
                    }

                }
                catch
                {
                    // Only the handle not yet stored in a mapping is closed here; handles already
                    // held by mappings are closed when Open's catch calls Close.
                    if (file != null)
                    {
                        file.Close();
                        file.Dispose();
                    }
                    throw;
                }

            }
            // add all files in this directory at current cluster
            vfat.processedFiles += new_files;
            // Progress is reported once per folder, with running totals.
            if (vmCoreImpl != null)
                vmCoreImpl.HandleVfatProgress(VmCoreConstants.VfatProgressState.BuildingVfat, vfat.processedFiles, vfat.countedFiles);

            // add reserved (fat32) empty entries for this directory such that it fits in clusters
            while (vfat.directory.Count % (DirentrySize * vfat.sectorsPerCluster) != 0)
            {
                vfat.directory.Add(new VfatArray());
            }

            mapping = vfat.mapping.ElementAt(mappingIndex).mapping;
            // The number of clusters this folder's slots take up: a root padded to 128 slots with
            // 2048-byte clusters uses 128 × 32 / 2048 = 2, so end becomes 4.
            clusterNum += (vfat.directory.Count - mapping.info.dir.firstDirIndex) * DirentrySize / vfat.clusterSize;
            if (doDeepDebug)
                logger.DebugFormat("Mapping.end = first_cluster: {0}", clusterNum);
            mapping.end = clusterNum;
            // For a subfolder this sets begin on the entry its parent created. For the root,
            // dirIndex 0 is the volume-label entry.
            DirectoryEntry dir = vfat.directory.ElementAt(mapping.dirIndex).direntry;
            SetBeginOfDirEntry(dir, mapping.begin);
        }

        /// <summary>
        /// Grows the list with null slots, which GetFatBytes renders as zero, so any cluster number
        /// can be set in any order. The value is written little-endian with the top nibble masked:
        /// 0x0FFFFFFF becomes FF FF FF 0F.
        /// </summary>
        private void FatSet(Int64 cluster, Int64 value)
        {
            while (vfat.fat.Count < cluster + 1)
            {
                vfat.fat.Add(null);
            }
            byte[] clusterBytesArray = new byte[4];
            clusterBytesArray[0] = (byte)(value & 0xFF);
            clusterBytesArray[1] = (byte)((value >> 8) & 0xFF);
            clusterBytesArray[2] = (byte)((value >> 16) & 0xFF);
            clusterBytesArray[3] = (byte)((value >> 24) & 0x0F);
            vfat.fat[(int)cluster] = clusterBytesArray;
        }

        private bool CharArrayEquals(char[] a1, char[] a2)
        {
            // The same reference, or both null, counts as equal before the lengths are compared.
            if (a1 == a2)
            {
                return true;
            }
            if (a1 == null || a2 == null || a1.Length != a2.Length)
            {
                return false;
            }
            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// @return direntry_t* : a direntry_t with still unused data 
        /// @param directoryStart : first sector of the directory
        /// @param filename
        /// @param isDot : is the currently processed directory a DOT-directory?
        /// @param dirIndex : current index of the directory in the rootDirectory
        /// </summary>
        private DirectoryEntry CreateShortAndLongName(int directoryStart, string filename, bool isDot, int dirIndex)
        {
            // directoryStart's next value marks where the first long-name entry will be appended,
            // before the two Create calls below add to the list.
            int index = 0;

            if (vfat.directory.ElementAt(directoryStart) != null)
            {
                index = vfat.directory.ElementAt(directoryStart).next;
            }

            if (isDot)
            {
                return CreateDotDirectoryEntry(filename);
            }

            DirectoryEntry vLongName = CreateLongFilenameEntry(filename.ToCharArray());
            DirectoryEntry idLongName = CreateShortFilenameEntry(filename, dirIndex);

            // CreateLongFilenameEntry always returns an entry, so the checksum pass always runs
            // for names other than dots.
            if (vLongName != null)
            {
                // mangle duplicates
                byte chksum = FatChkSum(idLongName);
                VfatArray vfatArray = vfat.directory.ElementAt(index);
                int itNext = index;
                while (vfatArray.direntry != idLongName && IsLongName(vfatArray.direntry))
                {
                    vfatArray.fatdata[13] = chksum;
                    itNext++;
                    vfatArray = vfat.directory.ElementAt(itNext);
                }
            }

            return idLongName;
        }

        /// <summary>
        /// creates a DOT directory entry
        /// @return created entry
        /// @param filename
        /// </summary>
        private DirectoryEntry CreateDotDirectoryEntry(string filename)
        {
            // Dot entries get no long name: the name is "." or ".." padded with spaces to 8
            // characters, with a blank extension.
            VfatArray entryArray = new VfatArray();
            DirectoryEntry entry = new DirectoryEntry();
            entryArray.next = vfat.directory.Count + 1;
            vfat.directory.Add(entryArray);
            entryArray.direntry = entry;
            entry.name = "        ".ToCharArray();
            entry.extension = "   ".ToCharArray();
            Array.Copy(filename.ToCharArray(), 0, entry.name, 0, filename.ToCharArray().Length);

            return entry;
        }

        /// <summary>
        /// creates the long filename entry and returns the beginning entry
        /// @return direentry_t*
        /// @param filename
        /// </summary>
        private DirectoryEntry CreateLongFilenameEntry(char[] filename)
        {
            VfatArray vArr = new VfatArray();
            vArr.fatdata = new byte[DirentrySize];
            DirectoryEntry entry;

            // Holds up to 255 characters at 2 bytes each plus a 2-byte terminator, which is 512,
            // rounded up to 520 = 20 × 26.
            char[] longname = new char[520];

            /* Fill the longname-Array and save the number of letters */
            int number = ShortToLongName(longname, filename);
            // Each long-name entry holds 13 UTF-16 characters, or 26 bytes. A 10-character name
            // needs 22 bytes, padded to 26, so 1 entry; a 30-character name needs 62 bytes, padded
            // to 78, so 3 entries.
            int third = (number + 25) / 26;

            // The entries are appended in storage order: the first one appended carries the
            // highest sequence number plus the 0x40 last-part flag, and the one just before the
            // short entry carries sequence 1.
            for (int j = 0; j < third; j++)
            {
                vArr.next = vfat.directory.ElementAt(vfat.directory.Count - 1).next + 1;
                vfat.directory.Add(vArr);
                vArr.direntry = entry = new DirectoryEntry();
                /* Set the initial name-part to empty */
                entry.name = "        ".ToCharArray();
                entry.extension = "   ".ToCharArray();
                /* 0x40 marks the last section of the longname */
                entry.attributes = (byte)(DirEntryAttributes.Pseudo);
                entry.reserved[0] = 0;
                entry.begin = 0;
                entry.name[0] = (char)(third - j | (j == 0 ? 0x40 : 0));
                // A new slot is made only if another entry follows, so after the loop vArr refers
                // to the last entry appended.
                if (j + 1 < third)
                {
                    vArr = new VfatArray();
                    vArr.fatdata = new byte[DirentrySize];
                }
            }

            /* Fill out the name-fields of the entries. The collected letters get copied to the fitting entries. */
            for (int j = 0; j < number; j++)
            {
                int pos;
                int index;

                // Byte offsets inside the 32-byte entry: characters fill bytes 1-10, 14-25 and
                // 28-31. j = 10 lands on byte 14, j = 21 on byte 25 and j = 25 on byte 31.
                pos = j % 26;
                /* Translate the number j of the letter for the logic to the number of the letter in the direntry_t 
                    ("Zeichen 1" to "Zeichen 15"), l = letter */
                if (pos < 10)
                {
                    pos = (int)(1 + pos); /* Letters No. 1-5, Bytes 1-10: l - 1 + 1 */
                }
                else if (pos < 22)
                {
                    pos = (int)(14 + (pos - 10)); /* Letters No. 6-11, Bytes 14-19: l - 10 + 14 */
                }
                else
                {
                    pos = (int)(28 + (pos - 22)); /* Letters No. 12-13, Bytes 28-29: l - 22 + 28 */
                }

                /* Store the beginning of the direntry like imitated earlier and save it later */
                if (j % 26 == 0)
                {
                    byte[] direntry_b_e_array = vArr.direntry.GetBytes();
                    vArr.fatdata[0] = direntry_b_e_array[0];
                    vArr.fatdata[11] = direntry_b_e_array[11];
                    vArr.fatdata[12] = direntry_b_e_array[12];
                    vArr.fatdata[26] = direntry_b_e_array[26];
                    vArr.fatdata[27] = direntry_b_e_array[27];
                }

                // The first chunk goes into the entry appended last, which has sequence 1, and
                // each later chunk steps one slot back toward the 0x40 entry.
                index = vArr.next - 1 - ((j % 26 == 0 && j != 0) ? 1 : 0);
                vArr = vfat.directory.ElementAt(index);
                vArr.fatdata[pos] = (byte)longname[j];
            }

            // The same header copy for the entry the loop ended on, which is the first one
            // appended.
            byte[] direntry_array = vArr.direntry.GetBytes();
            vArr.fatdata[0] = direntry_array[0];
            vArr.fatdata[11] = direntry_array[11];
            vArr.fatdata[12] = direntry_array[12];
            vArr.fatdata[26] = direntry_array[26];
            vArr.fatdata[27] = direntry_array[27];

            // That entry's direntry is rebuilt from its raw bytes; GetDataBytes serves slots whose
            // byte 11 is 0x0F from fatdata anyway.
            vArr.direntry = DirectoryEntry.GetDirEntry(vArr.fatdata);

            return vArr.direntry;
        }

        /// <summary>
        /// filename
        /// dirIndex : current index of the directory in the rootDirectory
        /// </summary>
        private DirectoryEntry CreateShortFilenameEntry(string filename, int dirIndex)
        {
            int old_k;
            int old_j;
            bool copyCharacters = true;
            VfatArray vArr = new VfatArray();

            vArr.next = vfat.directory.ElementAt(vfat.directory.Count - 1).next + 1;
            vfat.directory.Add(vArr);
            DirectoryEntry entry;
            vArr.direntry = entry = new DirectoryEntry();

            // The static flag is set to true, so this branch runs and the duplicate check below is
            // not reached.
            if (implementVfatPatentWorkaround)
            {
                // A non-zero 30-bit random value. Its six 5-bit groups, lowest first, fill name
                // bytes 2 to 7, each in the range 0-31; for example, 42 gives 10 and 1 followed by
                // four zeros.
                int i = random.Next() & 0x3fffffff;
                if (i == 0)
                {
                    i = 1;
                }
                entry.name[0] = (char)' ';
                entry.name[1] = (char)0;
                entry.extension[0] = (char)'/';
                entry.extension[1] = (char)0;
                entry.extension[2] = (char)0;
                for (int k = 2; k < 8; k++)
                {
                    entry.name[k] = (char)(i & 0x1f);
                    i >>= 5;
                }
            }
            else
            {
                int old_dot = filename.Length;
                int i, j = old_dot - 1;
                char[] filenameAsCharArray = filename.ToCharArray();

                /* copy filename and extension */
                while (j > 0 && filenameAsCharArray[j] != '.')
                {
                    j--;
                }

                // The base name is cut to 8 characters and the extension to 3:
                // "Annual.Report.docx" gives the name "Annual.R" and the extension "doc".
                if (j > 0)
                {
                    old_dot = (j > 8 ? 8 : j);
                }
                else if (old_dot > 8)
                {
                    old_dot = 8;
                }

                entry.name = "        ".ToCharArray();
                entry.extension = "   ".ToCharArray();
                Array.Copy(filename.ToCharArray(0, old_dot), entry.name, old_dot);

                if (j > 0)
                {
                    if (filename.Length >= j + 4)
                    {
                        Array.Copy(filename.ToCharArray(j + 1, 3), entry.extension, 3);
                    }
                    if (filename.Length < j + 4)
                    {
                        int fill_length = filename.Length - j - 1;
                        Array.Copy(filename.ToCharArray(j + 1, fill_length), entry.extension, fill_length);
                    }

                }

                /* upcase & terminate */
                i = 'A' - 'a';
                copyCharacters = true;
                for (old_k = 2; old_k >= 0; old_k--)
                {
                    if (copyCharacters)
                    {
                        for (; old_k > 0 && entry.extension[old_k] == ' '; old_k--)
                        {
                        }
                        copyCharacters = false;
                    }

                    if (CheckAllowedChars(entry.name[old_k], old_k))
                    {
                        entry.extension[old_k] = '_';
                    }
                    else if (entry.extension[old_k] >= 'a' && entry.extension[old_k] <= 'z')
                    {
                        entry.extension[old_k] += (char)i;
                    }
                }

                copyCharacters = true;
                // Trailing spaces are skipped; every other character is upcased or, when
                // CheckAllowedChars rejects it, replaced with '_'. "Annual.R" becomes "ANNUAL_R"
                // and "My File" becomes "MY_FILE".
                for (old_k = 7; old_k >= 0; old_k--)
                {
                    if (copyCharacters)
                    {
                        for (; old_k > 0 && entry.name[old_k] == ' '; old_k--)
                        {
                        }
                        copyCharacters = false;
                    }

                    if (CheckAllowedChars(entry.name[old_k], old_k))
                    {
                        entry.name[old_k] = '_';
                    }
                    else if (entry.name[old_k] >= 'a' && entry.name[old_k] <= 'z')
                    {
                        entry.name[old_k] += (char)i;
                    }
                }

                /* mangle duplicates */
                int itDirectoryEntry = dirIndex;
                while (true)
                {
                    DirectoryEntry d = vfat.directory.ElementAt(itDirectoryEntry).direntry;
                    if (d == null)
                    {
                        itDirectoryEntry++;
                        continue;
                    }

                    if ((IsLongName(d) || !CharArrayEquals(entry.name, d.name) || !CharArrayEquals(entry.extension, d.extension)))
                    {
                        itDirectoryEntry++;
                        continue;
                    }

                    if (d == entry)
                    {
                        break;
                    }

                    /* use all 8 characters of name */
                    if (entry.name[7] == ' ')
                    {
                        old_j = 6;
                        while (old_j > 0 && entry.name[old_j] == ' ')
                        {
                            entry.name[old_j] = '~';
                            old_j--;
                        }
                    }

                    /* increment number */
                    old_j = 7;
                    while (old_j > 0 && entry.name[old_j] == '9')
                    {
                        entry.name[old_j] = '0';
                        old_j--;
                    }

                    if (old_j > 0)
                    {
                        if (entry.name[old_j] < '0' || entry.name[old_j] > '9')
                        {
                            entry.name[old_j] = '0';
                        }
                        else
                        {
                            entry.name[old_j]++;
                        }
                    }
                }
            }

            return entry;
        }

        /// <summary>
        /// Writes src as two bytes per character (low byte, then high byte) plus a 0,0 terminator, then
        /// pads with 0xFF to a multiple of 26. Returns that padded length; the name is cut at
        /// MaxFilenameLength characters.
        /// </summary>
        private int ShortToLongName(char[] dest, char[] src)
        {
            int i;
            // For example, "ab" gives 'a',0,'b',0 plus the terminator 0,0, which is 6 bytes,
            // padded with 0xFF up to 26.
            for (i = 0; i < MaxFilenameLength && i < src.Length; i++)
            {
                dest[2 * i] = (char)(src[i] & 0xFF);
                dest[2 * i + 1] = (char)((src[i] >> 8) & 0xFF);
            }
            dest[2 * i] = dest[2 * i + 1] = (char)0x00;
            i = 2 * i + 2;
            while (i % 26 > 0)
            {
                dest[i] = (char)0xff;
                i++;
            }
            return (i);
        }

        /// <summary>
        /// Returns true when the character must be replaced. Position 0 may hold control characters
        /// and spaces; any other position may not.
        /// </summary>
        private bool CheckAllowedChars(char toCheck, int i)
        {
            if (
                (toCheck <= (char)0x20 && i != 0)
                || toCheck > (char)0x7F
                || toCheck == (char)0x22    // "
                || toCheck == (char)0x2E    // .
                || toCheck == (char)0x2A    // *
                || toCheck == (char)0x3F    // ?
                || toCheck == (char)0x3E    // >
                || toCheck == (char)0x3C    // <
                || toCheck == (char)0x7C    // |
                || toCheck == (char)0x2F    // /
                || toCheck == (char)0x5C    // "\" 
                || toCheck == (char)0x5B    // [
                || toCheck == (char)0x5D    // ]
                || toCheck == (char)0x3B    // ;
                || toCheck == (char)0x2C    // ,
                || toCheck == (char)0x2B    // +
                || toCheck == (char)0x3D    // =
                || toCheck == (char)0x27    // '
                || toCheck == (char)0x22    // "
                )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if the given DirectoryEntry is an lname_entry
        /// </summary>
        /// <param name="direntry">The DirectoryEntry to be checked</param>
        /// <returns>Returns true, it's a name entry. Else returns false.</returns>
        private bool IsLongName(DirectoryEntry direntry)
        {
            // Only the exact combination 0x0F counts; a normal entry that has some of these bits
            // set does not.
            if (direntry.attributes == (byte)DirEntryAttributes.Pseudo)
                return true;
            else
                return false;
        }


        /// <summary>
        /// Serves sectors from the in-memory leading area and FAT copies, or from ReadCluster. It
        /// stops quietly at the end of the image and leaves the rest of data as it was.
        /// </summary>
        private void ReadSectorsVfat(Int64 sectorNum, Int64 noSectors, byte[] data)
        {
            int i;
            // A zero sector used where the FAT list has no entries for the requested FAT sector.
            byte[] emptyGuard = new byte[512];
            for (i = 0; i < noSectors; i++)
            {
                if (sectorNum >= vfat.sectorCount)
                {
                    return;
                }

                if (sectorNum < vfat.fakedSectors - 1)
                {

                    if (sectorNum < vfat.firstSectorsNumber)
                    {
                        Array.Copy(vfat.firstSectors, (int)(sectorNum * sectorSize), data, i * sectorSize, sectorSize);
                    }
                    else if (sectorNum - vfat.firstSectorsNumber < vfat.sectorsPerFat)
                    {
                        byte[] fatBytes = null;
                        // FAT sector k holds entries k × 128 to k × 128 + 127; for example, sector
                        // 3 of a FAT covers entries 384 to 511.
                        if ((sectorNum - vfat.firstSectorsNumber) * 128 <= vfat.fat.Count)
                        {
                            fatBytes = vfat.GetFatBytes((int)(sectorNum - vfat.firstSectorsNumber) * 128);
                        }
                        if (fatBytes != null)
                        {
                            Array.Copy(fatBytes, 0, data, i * sectorSize, fatBytes.Length);
                        }
                        else
                        {
                            Array.Copy(emptyGuard, 0, data, i * sectorSize, sectorSize);
                        }

                    }
                    else if (sectorNum - vfat.firstSectorsNumber - vfat.sectorsPerFat < vfat.sectorsPerFat)
                    {
                        byte[] fatBytes = null;
                        if ((sectorNum - vfat.firstSectorsNumber - vfat.sectorsPerFat) * 128 <= vfat.fat.Count)
                        {
                            fatBytes = vfat.GetFatBytes((int)(sectorNum - vfat.firstSectorsNumber - vfat.sectorsPerFat) * 128);
                        }
                        if (fatBytes != null)
                        {
                            Array.Copy(fatBytes, 0, data, i * sectorSize, fatBytes.Length);
                        }
                        else
                        {
                            Array.Copy(emptyGuard, 0, data, i * sectorSize, sectorSize);
                        }
                    }
                }
                else
                {
                    long sectorInCluster;
                    long relativeClusterNum;
                    // Shifts the sector number so that the first data sector falls on cluster 2.
                    // With fakedSectors 15,831 and 4 sectors per cluster, sector 15,840 gives 17,
                    // which is cluster 4, sector 1.
                    long sectorNumber = sectorNum - vfat.fakedSectors + vfat.sectorsPerCluster * 2;

                    sectorInCluster = sectorNumber % vfat.sectorsPerCluster;
                    relativeClusterNum = sectorNumber / vfat.sectorsPerCluster;

                    if (doDeepDebug)
                        logger.DebugFormat("Start reading Sector {0}, Number of Sectors: {1}, Read cluster: {2}, Sector in Cluster: {3}", sectorNum, noSectors, relativeClusterNum, sectorInCluster);

                    int readCluster = ReadCluster((int)relativeClusterNum);
                    // On failure the buffer is zeroed and the cache is dropped, so the guest reads
                    // zeros and the next call tries again.
                    if (readCluster != 0)
                    {
                        vfat.currentCluster = -1;
                        Array.Clear(vfat.clusterBuffer, 0, vfat.clusterBuffer.Length);
                    }

                    Array.Copy(vfat.clusterBuffer, (int)sectorInCluster * sectorSize, data, i * sectorSize, sectorSize);
                }

                sectorNum++;
            }
        }

        /// <summary>
        /// Loads one cluster into clusterBuffer. It returns 0 on success, -1 when the file yields
        /// no bytes and -2 when no mapping covers the cluster. A repeat call for the cluster
        /// already cached does nothing.
        /// </summary>
        private int ReadCluster(int clusterNum)
        {
            Int64 offset;

            if (vfat.currentCluster != clusterNum)
            {
                // The bisection runs only when the cluster lies outside the mapping used last, so
                // sequential reads of one file reuse it.
                if (vfat.currentMapping == null || vfat.currentMapping.begin > clusterNum ||
                    vfat.currentMapping.end <= clusterNum)
                {
                    Mapping mappingOfCluster = FindMappingForCluster(clusterNum);

                    if (mappingOfCluster != null && mappingOfCluster.mode == MappingMode.ModeDirectory)
                    {
                        vfat.currentMapping = mappingOfCluster;
                        if (doDeepDebug)
                            logger.DebugFormat("Mapping-Element: {0}", vfat.currentMapping.path);
                        Int64 firstDirIndex = vfat.currentMapping.info.dir.firstDirIndex;
                        // The slot offset within the folder's entries: cluster 3 of the root, with
                        // begin 2 and 2048-byte clusters, starts at slot 64.
                        offset = ((clusterNum - vfat.currentMapping.begin) * vfat.clusterSize) / DirentrySize;
                        if (doDeepDebug)
                            logger.DebugFormat("Dir_Offset: {0}, Cluster_Offset: {1}", firstDirIndex, offset);
                        vfat.currentCluster = clusterNum;

                        Array.Clear(vfat.clusterBuffer, 0, vfat.clusterBuffer.Length);
                        // GetDataBytes may return less than a full cluster at the end of the list;
                        // the rest stays zero from the Clear above.
                        byte[] dataBytes = vfat.GetDataBytes((int)offset + (int)firstDirIndex, vfat.clusterSize);
                        Array.Copy(dataBytes, 0, vfat.clusterBuffer, 0, dataBytes.Length);
                        return 0;
                    }
                    else if (mappingOfCluster == null)
                    {
                        logger.Warn("No mapping found!");
                        return -2;
                    }
                    else
                    {
                        if (vfat.currentMapping != null)
                        {
                            vfat.currentMapping = null;
                        }
                        vfat.currentMapping = mappingOfCluster;
                    }
                }
                else if (vfat.currentMapping.mode == MappingMode.ModeDirectory)
                {
                    Int32 firstDirIndex = (Int32)vfat.currentMapping.info.dir.firstDirIndex;
                    offset = ((clusterNum - vfat.currentMapping.begin) * vfat.clusterSize) / DirentrySize;
                    if (doDeepDebug)
                        logger.DebugFormat("Dir ffset: {0}, Cluster Offset: {1}", firstDirIndex, offset);
                    vfat.currentCluster = clusterNum;

                    Array.Clear(vfat.clusterBuffer, 0, vfat.clusterBuffer.Length);
                    byte[] dataBytes = vfat.GetDataBytes((int)offset + (int)firstDirIndex, vfat.clusterSize);
                    Array.Copy(dataBytes, 0, vfat.clusterBuffer, 0, dataBytes.Length);
                    return 0;
                }

                // Files are read straight from the handle opened in ReadDirectory. A short read at
                // the end of the file leaves the tail of the cluster zero.
                offset = vfat.clusterSize * (clusterNum - vfat.currentMapping.begin) + vfat.currentMapping.info.file.offset;
                vfat.currentFile = vfat.currentMapping.file;
                vfat.currentFile.Seek(offset, SeekOrigin.Begin);
                Array.Clear(vfat.clusterBuffer, 0, vfat.clusterBuffer.Length);
                vfat.cluster = vfat.clusterBuffer;
                if (vfat.currentFile.Read(vfat.cluster, 0, vfat.clusterSize) <= 0)
                {
                    vfat.currentCluster = -1;
                    return -1;
                }
                vfat.currentCluster = clusterNum;
            }

            return 0;
        }

        /// <summary>
        /// Closes every mapped host file, ignoring errors on close, and empties the FAT, directory
        /// and mapping lists.
        /// </summary>
        private void ReleaseLocks()
        {
            Mapping mapping = null;

            if (vfat == null)
                return;


            if (vfat.mapping == null)
                return;

            for (int i = 0; i < vfat.mapping.Count; i++)
            {
                mapping = vfat.mapping.ElementAt(i).mapping;
                if (mapping.file != null)
                {
                    try
                    {
                        mapping.file.Close();
                        mapping.file.Dispose();
                    }
                    catch
                    {
                    }
                    mapping.file = null;
                }
            }
            vfat.fat.Clear();
            vfat.directory.Clear();
            vfat.mapping.Clear();
        }

        /// <summary>
        /// Searches the index of the mapping that contains the given cluster by bisecting the mapping list.
        /// Used by FindMappingForCluster().
        /// </summary>
        private int FindMappingForClusterAux(long clusterNum, int index1, int index2)
        {
            int pivot = index1 + 1;

            while (true)
            {
                pivot = (index1 + index2) / 2;
                Mapping mapping = vfat.mapping.ElementAt(pivot).mapping;
                if (mapping.begin > mapping.end)
                {
                    throw new Exception(T._("mapping.begin < mapping.end"));
                }

                if (mapping.begin >= clusterNum)
                {
                    if (index2 == pivot)
                    {
                        return index1;
                    }
                    index2 = pivot;
                }
                else
                {
                    if (index1 == pivot)
                    {
                        if (mapping.end > clusterNum)
                        {
                            return index1;
                        }
                        return index2;
                    }
                    index1 = pivot;
                }
            }
        }

        private Mapping FindMappingForCluster(long cluster_num)
        {
            // Returns null for clusters past the last mapping, or before the first one, such as 0
            // or 1.
            int index = FindMappingForClusterAux(cluster_num, 0, vfat.mapping.Count);
            if (doDeepDebug)
                logger.DebugFormat("Index: {0}", index);
            if (index >= vfat.mapping.Count)
            {
                if (doDeepDebug)
                    logger.Debug("index >= m_vvfat.mapping.size() ==> NULLPOINTER");
                return null;
            }

            Mapping mapping = vfat.mapping.ElementAt(index).mapping;
            if (mapping.begin > cluster_num)
            {
                if (doDeepDebug)
                    logger.Debug("mapping.begin>cluster_num  ==> NULLPOINTER");
                return null;
            }
            return mapping;
        }

        private long ClusterToSector(long clusterNum)
        {
            // Inverse of the read-path mapping: cluster 2 is the first data sector, fakedSectors,
            // and cluster numbers below 2 give 0.
            return clusterNum >= 2 ? vfat.fakedSectors + vfat.sectorsPerCluster * (clusterNum - 2) : 0;
        }

        private long SectorToCluster(long sectorNum)
        {
            // Sectors inside the leading area and FAT copies give 0; with fakedSectors 15,831 and
            // 4 sectors per cluster, sector 15,835 gives cluster 3.
            return sectorNum < vfat.fakedSectors ? 0 : (sectorNum - vfat.fakedSectors + 2 * vfat.sectorsPerCluster) /
                                                    vfat.sectorsPerCluster;
        }

        private void SetBeginOfDirEntry(DirectoryEntry direntry, long begin)
        {
            // FAT32 splits the first cluster into two 16-bit halves: cluster 70,000 (0x11170)
            // gives begin 0x1170 and beginHi 1.
            direntry.begin = (int)begin & 0xffff;
            direntry.beginHi = (int)(begin >> 16) & 0xffff;
        }

        /// <summary>
        /// The standard VFAT short-name checksum: for each of the 11 name and extension bytes,
        /// rotate the sum right by one bit and add the byte. It expects name and extension of 8 and
        /// 3 characters.
        /// </summary>
        private static byte FatChkSum(DirectoryEntry entry)
        {
            byte sum = 0;
            char[] ext_filename = new char[11];
            Array.Copy(entry.name, 0, ext_filename, 0, entry.name.Length);
            Array.Copy(entry.extension, 0, ext_filename, entry.name.Length, entry.extension.Length);
            for (int i = 0; i < 11; ++i)
            {
                /* rotate and add */
                sum = (byte)((((sum & 0xfe) >> 1) | (byte)(((sum & 1) == 1) ? '\x80' : '\x00')) + (byte)ext_filename[i]);
            }
            return sum;
        }

        /// <summary>
        /// Returns quietly under the IGNORE behavior or after an earlier don't-ask-again answer.
        /// Without a callback object, or under the FAIL behavior, it cancels. A cancel throws; any
        /// other answer lets the build continue.
        /// </summary>
        private void AskForMaxFiles(bool finished)
        {
            VmCoreConstants.FailAction action;
            if (failBehavior == VmCoreConstants.FailBehavior.IGNORE || ignoreMaxFiles)
            {
                return;
            }
            if (vmCoreImpl == null || failBehavior == VmCoreConstants.FailBehavior.FAIL)
            {
                action = VmCoreConstants.FailAction.CANCEL;
            }
            else
            {
                action = vmCoreImpl.HandleRecommendedFileNumberExceeded(vfat.countedFiles, RedirectedFolder.MaxRecommendedFiles, finished);
            }
            if (action == VmCoreConstants.FailAction.CANCEL)
            {
                throw new VmException(T._("Maximum recommended file number exceeded"));
            }
            else if (action == VmCoreConstants.FailAction.IGNORE_DONT_ASK_AGAIN)
            {
                ignoreMaxFiles = true;
            }
        }

        /// <summary>
        /// Any answer other than cancel puts the file on ignoreList, so it is neither asked about
        /// again nor given an entry. Don't-ask-again also silences all later too-big files.
        /// </summary>
        private void AskForTooBigFile(FileInfo file)
        {
            VmCoreConstants.FailAction action;
            if (failBehavior == VmCoreConstants.FailBehavior.IGNORE || ignoreTooBigFiles || ignoreList.Contains(file.FullName))
            {
                return;
            }
            if (vmCoreImpl == null || failBehavior == VmCoreConstants.FailBehavior.FAIL)
            {
                action = VmCoreConstants.FailAction.CANCEL;
            }
            else
            {
                action = vmCoreImpl.HandleMaximumFileSizeExceeded(file);
            }
            if (action == VmCoreConstants.FailAction.CANCEL)
            {
                throw new VmException(String.Format(T._("Maximum file size exceeded for file {0}"), file.Name));
            }
            else if (action == VmCoreConstants.FailAction.IGNORE_DONT_ASK_AGAIN)
            {
                ignoreTooBigFiles = true;
            }
            ignoreList.Add(file.FullName);
        }

        /// <summary>
        /// A RETRY answer is returned without marking the path, so the caller can loop. Every other
        /// answer that does not throw adds the path to ignoreList, so later passes skip it silently
        /// and get IGNORE.
        /// </summary>
        private VmCoreConstants.FailAction AskForAccessFailed(FileSystemInfo info, bool isDirectory)
        {
            VmCoreConstants.FailAction action;
            if (failBehavior == VmCoreConstants.FailBehavior.IGNORE || ignoreAccessErrors || ignoreList.Contains(info.FullName))
            {
                return VmCoreConstants.FailAction.IGNORE;
            }
            if (vmCoreImpl == null || failBehavior == VmCoreConstants.FailBehavior.FAIL)
            {
                action = VmCoreConstants.FailAction.CANCEL;
            }
            else
            {
                action = vmCoreImpl.HandleAccessFailed(info, isDirectory);
            }
            if (action == VmCoreConstants.FailAction.CANCEL)
            {
                throw new VmException(String.Format(T._("Error accessing {0} {1}"), isDirectory ? T._("directory") : T._("file"), info.Name));
            }
            else if (action == VmCoreConstants.FailAction.IGNORE_DONT_ASK_AGAIN)
            {
                ignoreAccessErrors = true;
            }
            if (action != VmCoreConstants.FailAction.RETRY)
            {
                ignoreList.Add(info.FullName);
            }
            return action;
        }

        /// <summary>
        /// An entry of the virtual directory or of the mapping list.
        /// </summary>
        class VfatArray
        {
            internal Mapping mapping;
            internal DirectoryEntry direntry;
            internal byte[] fatdata; /* the raw bytes that replace this name-entry */
            internal int next;
        }

        /// <summary>
        /// The class 'VfatState' tells the state of the overall process.
        /// </summary>
        class VfatState
        {
            internal long totalSectors;
            internal long cyls;  /* Geometry stuff. The number of cylinders, heads and secs is calculated.*/
            internal long heads;
            internal long secs;
            internal int firstSectorsNumber; /* number of sectors before the FAT - value is 1 if no partitioned MBR */
            internal int fatType; /* Fat 16 or Fat 32 ? (we take Fat32) */
            internal int clusterSize; /* Cluster Size - sectorsPerCluster * 512 Bytes */
            internal int sectorsPerCluster;
            internal int sectorsPerFat;
            internal int sectorsOfRootDirectory;
            internal int fakedSectors;
            internal long sectorCount;
            internal long clusterCount; /* total number of clusters stored */
            internal long maxFatValue; /* maximum index of a cluster in the (virtual) FAT  */
            /// <summary>
            /// Sized for the 64-sector partitioned layout; only the first firstSectorsNumber
            /// sectors are served.
            /// </summary>
            internal byte[] firstSectors = new byte[sectorSize * 64];  /* In the first sectors a bootsector with MBR is written */
            internal List<byte[]> fat = new List<byte[]>(); /* Here the entries in the virtual FAT (=index of the next cluster of a file) get stored. */
            internal FileStream currentFile; /* file handle for the file which is now accessed */
            internal List<VfatArray> directory = new List<VfatArray>(); /* List store name-entries of the virtual directory (including vLNames) */
            internal Mapping currentMapping; /* the mapping currently accessed */
            internal byte[] cluster; /* pointer to cluster content */
            internal byte[] clusterBuffer; /* byte[] of current cluster */
            internal long currentCluster; /* number of current cluster in clusterBuffer */
            internal List<VfatArray> mapping = new List<VfatArray>();
            internal long dirSize; /* The directory size of the directory.  */
            internal long countedFiles; /* The number of all files counted in the preprocess.  */
            internal long processedFiles; /* The number of files which have already been processed.  */

            private RedirectedFolder folder;

            internal VfatState(RedirectedFolder folder)
            {
                this.folder = folder;
            }

            /// <summary>
            /// Collects the FAT entries for one sector starting at the given index and returns them.
            /// </summary>
            internal byte[] GetFatBytes(int index)
            {
                byte[] bytes;
                if (index > folder.vfat.fat.Count)
                {
                    return null;
                }
                using (MemoryStream stream = new MemoryStream(sectorSize))
                {
                    int size = 0;
                    byte[] emptyBytes = new byte[4];
                    do
                    {
                        byte[] tmpByte = null;

                        if (index < folder.vfat.fat.Count)
                        {
                            tmpByte = folder.vfat.fat.ElementAt(index);
                        }
                        if (tmpByte != null)
                        {
                            stream.Write(tmpByte, 0, tmpByte.Length);
                        }
                        else
                        {
                            stream.Write(emptyBytes, 0, emptyBytes.Length);
                        }
                        index++;
                        size += tmpByte != null ? tmpByte.Length : 4;
                    } while (size < sectorSize && index < folder.vfat.fat.Count);
                    if (size < sectorSize)
                    {
                        emptyBytes = new byte[sectorSize - size];
                        stream.Write(emptyBytes, 0, emptyBytes.Length);
                    }
                    bytes = stream.ToArray();
                }
                return bytes;
            }

            /// <summary>
            /// Collects the directory entries starting at the given index up to the given size and returns them.
            /// </summary>
            internal byte[] GetDataBytes(int index, int size)
            {
                byte[] bytes;
                if (index > folder.vfat.directory.Count)
                {
                    return null;
                }
                using (MemoryStream stream = new MemoryStream(sectorSize))
                {
                    int totalSize = 0;
                    byte[] emptyBytes = new byte[DirentrySize];
                    do
                    {
                        VfatArray tmpArray = folder.vfat.directory.ElementAt(index);
                        if (tmpArray != null)
                        {
                            if (tmpArray.direntry != null || tmpArray.fatdata != null)
                            {
                                // only if one of the two is not empty, we need to fill it up with something, otherwise leave it empty
                                if (tmpArray.direntry != null && tmpArray.fatdata == null)
                                {
                                    // if direntry is there, we just copy it in
                                    emptyBytes = tmpArray.fatdata = tmpArray.direntry.GetBytes();
                                }
                                else if (tmpArray.direntry == null && tmpArray.fatdata != null)
                                {
                                    // if fatdata is there we copy that into the emptyBytes-Array
                                    Array.Copy(tmpArray.fatdata, 0, emptyBytes, 0, tmpArray.fatdata.Length);
                                }
                                else if (tmpArray.direntry != null && tmpArray.fatdata != null)
                                {
                                    if (tmpArray.fatdata[11] == (Byte)DirEntryAttributes.Pseudo)
                                    {
                                        // If there is "SpecialData" [fatdata], we use the fatdata-Array, not the direntry.
                                        Array.Copy(tmpArray.fatdata, 0, emptyBytes, 0, tmpArray.fatdata.Length);
                                    }
                                    else
                                    {
                                        emptyBytes = tmpArray.fatdata = tmpArray.direntry.GetBytes();
                                    }
                                }
                            }
                        }

                        stream.Write(emptyBytes, 0, emptyBytes.Length);
                        index++;
                        totalSize += emptyBytes.Length;
                        // emptyBytes can be the same array just stored in fatdata, so this zeroes
                        // that stored copy. On a later read its byte 11 is then 0, and the entry
                        // is serialized again from direntry.
                        Array.Clear(emptyBytes, 0, emptyBytes.Length);
                    }
                    while (totalSize < size && index < folder.vfat.directory.Count);

                    bytes = stream.ToArray();
                }
                return bytes;
            }

        }

        /// <summary>
        /// Field values are serialized little-endian in FAT32 boot-sector order by GetBytes; the
        /// reserved, ignored and magic parts bring the total to exactly 512 bytes.
        /// </summary>
        class BootSector
        {
            internal int sectorSize;
            internal byte sectorsPerCluster;
            internal int reservedSectors;
            internal byte numberOfFats;
            internal int rootEntries;
            internal int totalSectors16;
            internal byte mediaType;
            internal int sectorsPerFatUnused;
            internal int sectorsPerTrack;
            internal int numberOfHeads;
            internal Int64 hiddenSectors;
            internal long totalSectors;
            internal int sectorsPerFat;
            internal int flags;
            internal byte major;
            internal byte minor;
            internal int firstClusterOfRootDirectory;
            internal int infoSector;
            internal int backupBootSector;
            internal Int16 driveNumber;
            internal Int16 currentHead;
            internal Int16 signature;
            internal long id;
            internal byte[] jump = new byte[3];
            internal char[] name = new char[8];
            internal byte[] reserved = new byte[12];
            internal char[] volumeLabel = new char[11];
            internal char[] fatType = new char[8];
            internal byte[] ignored = new byte[0x1A4];
            /// <summary>
            /// Stored as 16-bit values, but only the low byte of each is written.
            /// </summary>
            internal Int16[] magic = new Int16[2];

            RedirectedFolder folder;

            internal BootSector(RedirectedFolder folder)
            {
                this.folder = folder;
            }

            internal byte[] GetBytes()
            {
                byte[] bytes;
                using (MemoryStream stream = new MemoryStream(sectorSize))
                {
                    stream.Write(jump, 0, jump.Length);
                    for (int count = 0; count < 8; count++)
                    {
                        stream.WriteByte((byte)(name[count] & 0xFF));
                    }
                    stream.WriteByte((byte)((sectorSize) & 0xFF));
                    stream.WriteByte((byte)((sectorSize >> 8) & 0xFF));
                    stream.WriteByte((byte)((sectorsPerCluster) & 0xFF));
                    stream.WriteByte((byte)((reservedSectors) & 0xFF));
                    stream.WriteByte((byte)((reservedSectors >> 8) & 0xFF));
                    stream.WriteByte((byte)((numberOfFats) & 0xFF));
                    stream.WriteByte((byte)((rootEntries) & 0xFF));
                    stream.WriteByte((byte)((rootEntries >> 8) & 0xFF));
                    stream.WriteByte((byte)((totalSectors16) & 0xFF));
                    stream.WriteByte((byte)((totalSectors16 >> 8) & 0xFF));
                    stream.WriteByte((byte)((mediaType) & 0xFF));
                    stream.WriteByte((byte)((sectorsPerFatUnused) & 0xFF));
                    stream.WriteByte((byte)((sectorsPerFatUnused >> 8) & 0xFF));
                    stream.WriteByte((byte)((sectorsPerTrack) & 0xFF));
                    stream.WriteByte((byte)((sectorsPerTrack >> 8) & 0xFF));
                    stream.WriteByte((byte)((numberOfHeads) & 0xFF));
                    stream.WriteByte((byte)((numberOfHeads >> 8) & 0xFF));
                    stream.WriteByte((byte)((hiddenSectors) & 0xFF));
                    stream.WriteByte((byte)((hiddenSectors >> 8) & 0xFF));
                    stream.WriteByte((byte)((hiddenSectors >> 16) & 0xFF));
                    stream.WriteByte((byte)((hiddenSectors >> 24) & 0xFF));
                    stream.WriteByte((byte)((totalSectors) & 0xFF));
                    stream.WriteByte((byte)((totalSectors >> 8) & 0xFF));
                    stream.WriteByte((byte)((totalSectors >> 16) & 0xFF));
                    stream.WriteByte((byte)((totalSectors >> 24) & 0xFF));
                    stream.WriteByte((byte)((sectorsPerFat) & 0xFF));
                    stream.WriteByte((byte)((sectorsPerFat >> 8) & 0xFF));
                    stream.WriteByte((byte)((sectorsPerFat >> 16) & 0xFF));
                    stream.WriteByte((byte)((sectorsPerFat >> 24) & 0xFF));
                    stream.WriteByte((byte)((flags) & 0xFF));
                    stream.WriteByte((byte)((flags >> 8) & 0xFF));
                    stream.WriteByte(major);
                    stream.WriteByte(minor);
                    stream.WriteByte((byte)((firstClusterOfRootDirectory) & 0xFF));
                    stream.WriteByte((byte)((firstClusterOfRootDirectory >> 8) & 0xFF));
                    stream.WriteByte((byte)((firstClusterOfRootDirectory >> 16) & 0xFF));
                    stream.WriteByte((byte)((firstClusterOfRootDirectory >> 24) & 0xFF));
                    stream.WriteByte((byte)((infoSector) & 0xFF));
                    stream.WriteByte((byte)((infoSector >> 8) & 0xFF));
                    stream.WriteByte((byte)((backupBootSector) & 0xFF));
                    stream.WriteByte((byte)((backupBootSector >> 8) & 0xFF));
                    stream.Write(reserved, 0, reserved.Length);
                    stream.WriteByte((byte)driveNumber);
                    stream.WriteByte((byte)currentHead);
                    stream.WriteByte((byte)signature);
                    stream.WriteByte((byte)((id) & 0xFF));
                    stream.WriteByte((byte)((id >> 8) & 0xFF));
                    stream.WriteByte((byte)((id >> 16) & 0xFF));
                    stream.WriteByte((byte)((id >> 24) & 0xFF));
                    for (int count = 0; count < 11; count++)
                    {
                        stream.WriteByte((byte)(volumeLabel[count] & 0xFF));
                    }
                    for (int count = 0; count < 8; count++)
                    {
                        stream.WriteByte((byte)(fatType[count] & 0xFF));
                    }
                    stream.Write(ignored, 0, ignored.Length);
                    stream.WriteByte((byte)((magic[0]) & 0xFF));
                    stream.WriteByte((byte)((magic[1]) & 0xFF));
                    bytes = stream.ToArray();
                }
                return bytes;
            }
        }

        /// <summary>
        /// GetBytes gives one 16-byte partition-table entry: the flag, start CHS, type, end CHS,
        /// then two 32-bit values.
        /// </summary>
        class Partition
        {
            internal int attributes;
            internal int startHead;
            internal int startSector;
            internal int startCylinder;
            internal int fsType;
            internal int endHead;
            internal int endSector;
            internal int endCylinder;
            internal Int64 startSectorLong;
            internal Int64 endSectorLong;

            internal byte[] GetBytes()
            {
                byte[] bytes;
                using (MemoryStream stream = new MemoryStream())
                {
                    stream.WriteByte((byte)((attributes) & 0xFF));
                    stream.WriteByte((byte)((startHead) & 0xFF));
                    stream.WriteByte((byte)((startSector) & 0xFF));
                    stream.WriteByte((byte)((startCylinder) & 0xFF));
                    stream.WriteByte((byte)((fsType) & 0xFF));
                    stream.WriteByte((byte)((endHead) & 0xFF));
                    stream.WriteByte((byte)((endSector) & 0xFF));
                    stream.WriteByte((byte)((endCylinder) & 0xFF));
                    stream.WriteByte((byte)((startSectorLong) & 0xFF));
                    stream.WriteByte((byte)((startSectorLong >> 8) & 0xFF));
                    stream.WriteByte((byte)((startSectorLong >> 16) & 0xFF));
                    stream.WriteByte((byte)((startSectorLong >> 24) & 0xFF));
                    stream.WriteByte((byte)((endSectorLong) & 0xFF));
                    stream.WriteByte((byte)((endSectorLong >> 8) & 0xFF));
                    stream.WriteByte((byte)((endSectorLong >> 16) & 0xFF));
                    stream.WriteByte((byte)((endSectorLong >> 24) & 0xFF));
                    bytes = stream.ToArray();
                }
                return bytes;
            }
        }

        class MasterBootRecord
        {
            /// <summary>
            /// The byte offset where the partition table begins in the first sector; InitMbr copies
            /// to this offset.
            /// </summary>
            internal const int ReservedBytes = 446;

            internal Partition[] partition = new Partition[4];
            internal byte[] magic = new byte[2];

            public Byte[] GetBytes()
            {
                byte[] bytes;
                using (MemoryStream stream = new MemoryStream())
                {
                    for (int index = 0; index < 4; index++)
                    {
                        byte[] partitionBytes = partition[index].GetBytes();
                        stream.Write(partitionBytes, 0, partitionBytes.Length);
                    }
                    stream.WriteByte(magic[0]);
                    stream.WriteByte(magic[1]);
                    bytes = stream.ToArray();
                }
                return bytes;
            }
        }

        /// <summary>
        /// This class is similar to classic direntry_t - a name entry.
        /// </summary>
        class DirectoryEntry
        {
            internal char[] name = new char[8]; /* char[8], name */
            internal char[] extension = new char[3]; /* char[3], name extensions */
            internal byte attributes; /* uint8_t, attributes bit vector */
            internal byte[] reserved = new byte[2]; /* entry reserved, first 2 Bytes are reserved by FAT */
            internal int ctime; /* time of creation */
            internal int cdate; /* date of creation */
            internal int adate; /* date of last access */
            internal int beginHi; /* Value of first cluster, high 2 bytes, for FAT32 */
            internal int mtime; /* modify time */
            internal int mdate; /* modify date */
            internal int begin; /* Value of first cluster, low 2 bytes */
            internal long size; /* file size */

            internal byte[] GetBytes()
            {
                byte[] bytes;
                using (MemoryStream stream = new MemoryStream())
                {
                    for (int count = 0; count < 8; count++)
                    {
                        stream.WriteByte((byte)(name[count] & 0xFF));
                    }
                    for (int count = 0; count < 3; count++)
                    {
                        stream.WriteByte((byte)(extension[count] & 0xFF));
                    }
                    stream.WriteByte(attributes);
                    stream.WriteByte(reserved[0]);
                    stream.WriteByte(reserved[1]);
                    stream.WriteByte((byte)((ctime) & 0xFF));
                    stream.WriteByte((byte)((ctime >> 8) & 0xFF));
                    stream.WriteByte((byte)((cdate) & 0xFF));
                    stream.WriteByte((byte)((cdate >> 8) & 0xFF));
                    stream.WriteByte((byte)((adate) & 0xFF));
                    stream.WriteByte((byte)((adate >> 8) & 0xFF));
                    stream.WriteByte((byte)((beginHi) & 0xFF));
                    stream.WriteByte((byte)((beginHi >> 8) & 0xFF));
                    stream.WriteByte((byte)((mtime) & 0xFF));
                    stream.WriteByte((byte)((mtime >> 8) & 0xFF));
                    stream.WriteByte((byte)((mdate) & 0xFF));
                    stream.WriteByte((byte)((mdate >> 8) & 0xFF));
                    stream.WriteByte((byte)((begin) & 0xFF));
                    stream.WriteByte((byte)((begin >> 8) & 0xFF));
                    stream.WriteByte((byte)((size) & 0xFF));
                    stream.WriteByte((byte)((size >> 8) & 0xFF));
                    stream.WriteByte((byte)((size >> 16) & 0xFF));
                    stream.WriteByte((byte)((size >> 24) & 0xFF));
                    bytes = stream.ToArray();
                }
                return bytes;
            }

            /// <summary>
            /// @return direntry_t* allocated direntry_t; Returns the direntryArray as Object
            /// </summary>
            /// <param name="buf">byte[] with direntry</param>
            internal static DirectoryEntry GetDirEntry(byte[] buf)
            {
                DirectoryEntry entry = new DirectoryEntry();
                int position = 0;
                for (; position < 8; position++)
                {
                    entry.name[position] = (char)buf[position];
                }
                for (int count = 0; position < 11; position++, count++)
                {
                    entry.extension[count] = (char)buf[position];
                }
                entry.attributes = buf[position];
                position++; // skip Attributes, write position to reserved space
                entry.reserved[0] = buf[position];
                position++; // skip first reserved byte;
                entry.reserved[1] = buf[position];
                position++; // skip second reserved byte
                // Now, we're behind the attributes and the reservedData, we'll fill it up with the real properties now
                entry.ctime = (int)((buf[position + 1] << 8) & 0xFF00) | (buf[position] & 0xFF);
                position += 2; // skip ctime
                entry.cdate = (int)((buf[position + 1] << 8) & 0xFF00) | (buf[position] & 0xFF);
                position += 2; // skip cdate
                entry.adate = (int)((buf[position + 1] << 8) & 0xFF00) | (buf[position] & 0xFF);
                position += 2; // skip adate
                entry.beginHi = (int)((buf[position + 1] << 8) & 0xFF00) | (buf[position] & 0xFF);
                position += 2; // skip begin_hi
                entry.mtime = (int)((buf[position + 1] << 8) & 0xFF00) | (buf[position] & 0xFF);
                position += 2; //skip mtime
                entry.mdate = (int)((buf[position + 1] << 8) & 0xFF00) | (buf[position] & 0xFF);
                position += 2; //skip mdate
                entry.begin = (int)((buf[position + 1] << 8) & 0xFF00) | (buf[position] & 0xFF);
                position += 2; //skip begin
                entry.size = ((int)((buf[position + 3] << 24) & 0xFF000000)) | ((int)((buf[position + 2] << 16) & 0x00FF0000)) |
                    ((int)((buf[position + 1] << 8) & 0x0000FF00)) | (buf[position] & 0x000000FF);
                return entry;
            }
        }

        /// <summary>
        /// Defines a mapping - the single directories and files in the vfat will have own mappings
        /// </summary>
        class Mapping
        {
            /// <summary>
            /// The mappings path
            /// </summary>
            internal string path;  /* Path of the file or directory the mapping refers to */
            /// <summary>
            /// The type of the mapping
            /// </summary>
            internal MappingMode mode;

            /// <summary>
            /// Directory or file specific information
            /// </summary>
            internal Info info = new Info();

            /// <summary>
            /// The absolute number of the cluster that points to the mappings' first cluster
            /// </summary>
            internal long begin; /*  mapping beginns with cluster begin */

            /// <summary>
            /// The absolute number of the cluster that follows the mappings' last cluster
            /// </summary>
            internal long end; /*  mapping ends with this cluster - UNINCLUSIVE!  */

            /// <summary>
            /// Index into vfat.directory of the entry whose begin is set once this mapping is
            /// placed.
            /// </summary>
            internal int dirIndex; /* Index of the directory entry of this mapping */
            /// <summary>
            /// Owned by the mapping from ReadDirectory until ReleaseLocks closes it.
            /// </summary>
            internal FileStream file; /* Open Filestream of the mapping */

            internal class Info
            {
                internal File file = new File();
                internal Dir dir = new Dir();

                internal class File
                {
                    internal Int64 offset; /* Offset in file */
                    internal Int64 size; /* Size of file in bytes */
                }

                internal class Dir
                {
                    internal int parentMappingIndex; /* mapping index of the parent mapping for this mapping */
                    internal int firstDirIndex; /* Index in rootDirectory at which directories entries with vLNames (the files in it) begin.  */
                }
            }
        }

        /// <summary>
        /// Wraps one item of a folder listing for ReadDirectory; Name and Path come from Info
        /// unless a dot subclass overrides Name.
        /// </summary>
        class FolderEntry
        {
            public FileSystemInfo Info { get; private set; }

            internal virtual bool IsCurrentDir
            {
                get { return false; }
            }

            internal virtual bool IsParentDir
            {
                get { return false; }
            }

            internal bool IsDirectory { get; private set; }

            internal bool IsFile
            {
                get { return !IsDirectory; }
            }

            internal virtual string Name
            {
                get
                {
                    return Info.Name;
                }
            }

            internal string Path
            {
                get
                {
                    return Info.FullName;
                }
            }

            protected FolderEntry(bool isDirectory, FileSystemInfo info)
            {
                this.IsDirectory = isDirectory;
                Info = info;
            }
        }

        class FolderEntryFile : FolderEntry
        {
            internal FolderEntryFile(FileInfo info)
                :
                    base(false, info)
            {
            }
        }

        class FolderEntryDir : FolderEntry
        {
            internal FolderEntryDir(DirectoryInfo info)
                :
                    base(true, info)
            {
            }
        }

        class FolderEntryCurrentDir : FolderEntryDir
        {
            internal override bool IsCurrentDir
            {
                get { return true; }
            }

            internal override string Name
            {
                get { return "."; }
            }

            internal FolderEntryCurrentDir(DirectoryInfo info)
                :
                base(info)
            {
            }
        }

        class FolderEntryParentDir : FolderEntryDir
        {
            internal override bool IsParentDir
            {
                get { return true; }
            }

            internal override string Name
            {
                get { return ".."; }
            }

            /// <summary>
            /// Info is the parent DirectoryInfo, which is null for a drive root. ReadDirectory
            /// reads it only for non-root folders, which always have a parent.
            /// </summary>
            internal FolderEntryParentDir(DirectoryInfo info)
                :
                base(info.Parent)
            {
            }
        }

        /// <summary>
        /// Type of Attributes that a direntry_t object can have
        /// </summary>
        [Flags]
        enum DirEntryAttributes : byte
        {
            ReadOnly = 0x01,
            Hidden = 0x02,
            System = 0x04,
            Volume = 0x08,
            Directory = 0x10,
            Archive = 0x20,
            /// <summary>
            /// 0x0F, the attribute value that marks a VFAT long-name entry.
            /// </summary>
            Pseudo = ReadOnly | Hidden | System | Volume, /* Type of direntry_t.attributes_t for name entry short-filename pseudo direntry_t. */

        }

        /// <summary>
        /// The modes that a mapping can have
        /// </summary>
        enum MappingMode
        {
            /// <summary>
            /// A file mapping is ModeUndefined from ReadDirectory until InitVfat places it and sets
            /// ModeNormal.
            /// </summary>
            ModeUndefined = 0x0,
            ModeNormal = 0x1,
            ModeDirectory = 0x2,
        }

        /// <summary>
        /// If this variable is true, detailed debug messages about building and reading the VFAT are logged.
        /// </summary>
        private static bool doDeepDebug = false;
        /// <summary>
        /// If this variable is true, short names are replaced by random names so that only the long names are used.
        /// </summary>
        private static bool implementVfatPatentWorkaround = true;

        private VmCoreConstants.FailBehavior failBehavior;
        string folder;
        const int sectorSize = 512;
        /// <summary>
        /// Feeds the random short names in CreateShortFilenameEntry.
        /// </summary>
        private Random random = new Random();
        private VfatState vfat;
        private VmCoreImpl vmCoreImpl;
        /// <summary>
        /// Set after the first file-count prompt during counting, so that prompt appears once.
        /// </summary>
        private bool askedForMaxFiles = false;
        /// <summary>
        /// Each flag is set by an IGNORE_DONT_ASK_AGAIN answer and stops the matching prompt for
        /// the rest of this object's life.
        /// </summary>
        private bool ignoreMaxFiles = false, ignoreTooBigFiles = false, ignoreAccessErrors = false;
        /// <summary>
        /// Full host paths to leave out of the image; filled by the AskFor helpers and checked when
        /// counting and laying out.
        /// </summary>
        private List<string> ignoreList = new List<string>();

        const long MaxFileSize = 0xffffffff; /* 4GB - 1 Byte (file size written on 32bit) */
        private const int MaxRecommendedFiles = 5000;
        /// <summary>
        /// The long-name cap used by ShortToLongName; longer names are cut to this many characters.
        /// </summary>
        private const int MaxFilenameLength = 255;
        /// <summary>
        /// The size of one directory entry in bytes; it is also reused as the number 32 for FAT
        /// entry bits, the largest sectors-per-cluster value and the padding unit.
        /// </summary>
        private const int DirentrySize = 32;
    }
}
