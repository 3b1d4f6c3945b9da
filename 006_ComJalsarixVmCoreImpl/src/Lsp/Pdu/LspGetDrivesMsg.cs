/*
 * Carries the drive-list query. The request is only the type byte. The response is a count byte
 * followed, per drive, by a length-prefixed ANSI name, a drive-type byte and a 64-bit native
 * pointer. The serving side fills Drives with DriveNative objects and calls WriteResponse. The
 * requesting side's ReadResponse rebuilds the entries as DriveLsp proxies, so Client and Logger
 * must be set before reading.
 */
using System;
using System.Collections.Generic;
using Com.Jalsarix.Core.Impl;
using System.IO;
using Com.Jalsarix.VmCore.Impl.Media;
using log4net;

namespace Com.Jalsarix.VmCore.Impl.Lsp.Pdu
{
    class LspGetDrivesMsg : LspMessage {
        public List<RedirectableObject> Drives {
            get; set;
        }

        public LspClient Client {
            get; set;
        }

        public ILog Logger {
            get; set;
        }

        public override void Write(MonitoringDataOutputStream sOut) {
            sOut.WriteByte(LspConstants.lspGetDrives);
        }

        public override void Read(MonitoringDataInputStream sIn, bool skipType) {
            if(!skipType)
                sIn.ReadByte(); // discard type
        }

        public override void WriteResponse(MonitoringDataOutputStream sOut) {
            foreach(var drive in Drives) {
                // If any entry is not a DriveNative, the response is a bare zero count, and the
                // reader ends up with an empty list.
                if(!(drive is DriveNative)) {
                    sOut.WriteByte(0);
                    return;
                }
            }

            // The count and each name length take one byte each, so this layout holds at most 255
            // drives and names of at most 255 ANSI bytes.
            sOut.WriteByte((byte)Drives.Count);
            foreach(DriveNative nativeDrive in Drives) {
                byte[] driveName = StringEncoding.StringToAnsi(nativeDrive.GetShortName());
                sOut.WriteByte((byte)driveName.Length);
                sOut.Write(driveName);

                byte driveType = (byte)nativeDrive.GetDriveType();
                sOut.WriteByte(driveType);

                // The pointer is always widened to 64 bits, so both ends read the same fixed width
                // whatever their process bitness.
                sOut.WriteUnsignedLong((UInt64)nativeDrive.NativePtr); /* size_t */
            }
        }

        /// <summary>
        /// Fields are read in exactly the order WriteResponse writes them. The list is replaced on
        /// each call, not appended to.
        /// </summary>
        public override void ReadResponse(MonitoringDataInputStream sIn) {
            int numDrives = sIn.ReadByte();
            Drives = new List<RedirectableObject>();
            for(int i=0; i<numDrives; i++) {
                int nameLen = sIn.ReadByte();
                byte[] ansiName = new byte[nameLen];
                sIn.ReadFully(ansiName);
                string driveName = StringEncoding.StringFromAnsi(ansiName);

                VmCoreConstants.DriveType driveType = (VmCoreConstants.DriveType)sIn.ReadByte();

                IntPtr nativePtr = (IntPtr)sIn.ReadUnsignedLong();

                // Each proxy keeps the remote native pointer, and later requests for that drive
                // can name it by this pointer.
                Drives.Add(new DriveLsp(driveName, driveType, Client, nativePtr, Logger));
            }
        }
    }
}
