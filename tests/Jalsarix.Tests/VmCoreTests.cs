/*
 * Runs the virtual-media core end to end against an in-process DeviceServer and checks the text
 * lines that server records for each MSP step. Each test builds a medium (an ISO image, a folder,
 * or a drive image found through JALSARIX_DRIVES_DIR), connects a core with one of the login
 * variants, and matches the device's records with WaitFor. The constructor gives each test a fresh
 * temp directory and a running device, and Dispose stops the device and deletes the directory. The
 * last test instead runs the LSP helper over a named pipe and sends an open, geometry, read, write
 * and close sequence through LspClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore;
using Com.Jalsarix.VmCore.Impl.Lsp;
using Jalsarix.Stubs;
using log4net;
using Xunit;

namespace Jalsarix.Tests
{
    /// <summary>
    /// Virtual media: media served to the device stand-in over MSP, and the LSP helper protocol.
    /// </summary>
    public class VmCoreTests : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger("vm");
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so the folder name is path-safe and
        /// differs for each test instance.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vmtest" + Guid.NewGuid().ToString("N"));
        private readonly DeviceServer device;

        public VmCoreTests()
        {
            Directory.CreateDirectory(dir);
            device = new DeviceServer(new DeviceSettings());
            device.Start();
        }

        public void Dispose()
        {
            device.Stop();
            Directory.Delete(dir, true);
        }

        /// <summary>An ISO image: 20 sectors of 2048 bytes, "BOOT" at its start and the volume descriptor at sector 16.</summary>
        private string MakeIso()
        {
            // Twenty sectors give a last sector of 19, which the connection request checks.
            byte[] iso = new byte[20 * 2048];
            System.Text.Encoding.ASCII.GetBytes("BOOTSECTOR").CopyTo(iso, 0);
            // Byte 1 followed by "CD001" at offset 1 of sector 16 forms the ISO 9660 volume
            // descriptor that GetIsoImageFile accepts; the sector-16 check expects these six bytes
            // in hex.
            iso[16 * 2048] = 1;
            System.Text.Encoding.ASCII.GetBytes("CD001").CopyTo(iso, 16 * 2048 + 1);
            string path = Path.Combine(dir, "test.iso");
            File.WriteAllBytes(path, iso);
            return path;
        }

        /// <summary>
        /// Counts Connected events, then waits until the device has logged a write to sector 0, so
        /// the session has already served reads, and requires exactly one connection before handing
        /// the core back for the caller to disconnect.
        /// </summary>
        private VmCore Connect(RedirectableObject medium, bool readOnly, Action<VmCore> connect)
        {
            VmCore core = VmCoreFactory.LoadVmCore(Log, null, 0);
            int connected = 0;
            core.Connected += s => connected++;
            connect(core);
            Assert.NotNull(device.WaitFor("MSP write sector 0", 10000));
            Assert.Equal(1, connected);
            return core;
        }

        [Fact]
        public void IsoImageIsReadByTheDeviceAndRefusesWrites()
        {
            RedirectableObject iso = RedirectableObject.GetIsoImageFile(MakeIso(), Log);
            VmCore core = Connect(iso, true, c => c.ConnectVmWithEricKey("127.0.0.1", device.Port, false, 7, iso, true,
                VmCoreConstants.FailBehavior.FAIL, device.Settings.Key));
            // The 7 passed as the session argument comes back in the device's connection record,
            // and 19 is the last sector of the 20-sector image.
            Assert.Contains("medium 0 read-only True sector size 2048 last sector 19 rfb session 7", device.WaitFor("MSP connection request", 1000));
            Assert.Contains("|BOOTSECTOR", device.WaitFor("MSP read sector 0", 1000));
            Assert.Contains("01 43 44 30 30 31", device.WaitFor("MSP read sector 16", 1000));
            // The medium was opened read-only, so the device logs its write attempt as refused.
            Assert.Contains("refused", device.WaitFor("MSP write sector 0", 1000));
            // Waiting up to 5 seconds for a pong shows the session stays alive between transfers.
            Assert.NotNull(device.WaitFor("MSP pong", 5000));
            core.Disconnect();
            Assert.Contains("0x32020003", device.WaitFor("MSP quit", 5000));
        }

        [Fact]
        public void FolderIsServedAsFatDrive()
        {
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "hello");
            RedirectableObject folder = RedirectableObject.GetRedirectedFolder(dir, Log);
            VmCore core = Connect(folder, false, c => ((VmCore)c).ConnectVmWithRdmSession("127.0.0.1", device.Port, false, 1, folder, false,
                VmCoreConstants.FailBehavior.FAIL, device.Settings.Rdm, null, false));
            string sector0 = device.WaitFor("MSP read sector 0", 1000);
            // 55 aa is the boot-sector signature that closes sector 0 of the generated FAT drive.
            Assert.EndsWith("... 55 aa", sector0);
            // The device logs its write as refused even though this connect call passes false.
            Assert.Contains("refused", device.WaitFor("MSP write sector 0", 1000));
            core.Disconnect();
        }

        [Fact]
        public void DriveOfTheDriveLibraryIsServedReadWrite()
        {
            string drives = Path.Combine(dir, "drives");
            Directory.CreateDirectory(drives);
            byte[] disk = new byte[64 * 512];
            System.Text.Encoding.ASCII.GetBytes("USBSTICK").CopyTo(disk, 0);
            File.WriteAllBytes(Path.Combine(drives, "stick.img"), disk);
            // Points the drive library at the test directory, so GetAvailableDrives lists
            // stick.img among the drives it finds.
            Environment.SetEnvironmentVariable("JALSARIX_DRIVES_DIR", drives);
            List<RedirectableObject> found = RedirectableObject.GetAvailableDrives(Log, true);
            RedirectableObject stick = found.Find(d => d.GetShortName() == "stick.img");
            Assert.NotNull(stick);
            Assert.Equal(VmCoreConstants.DriveType.REMOVABLE, stick.GetDriveType());
            VmCore core = Connect(stick, false, c => c.ConnectVmWithUserLogin("127.0.0.1", device.Port, false, 1, stick, false,
                VmCoreConstants.FailBehavior.FAIL, device.Settings.User, device.Settings.Password));
            Assert.Contains("|USBSTICK", device.WaitFor("MSP read sector 0", 1000));
            // A drive from the library accepts the device's write to sector 0, unlike the ISO
            // image and the folder.
            Assert.Contains("accepted", device.WaitFor("MSP write sector 0", 1000));
            core.Disconnect();
        }

        [Fact]
        public void FileThatIsNoIsoIsRefused()
        {
            string path = Path.Combine(dir, "plain.iso");
            // 40000 zero bytes lack the CD001 descriptor, so opening the file as an ISO image
            // throws.
            File.WriteAllBytes(path, new byte[40000]);
            Assert.Throws<VmException>(() => RedirectableObject.GetIsoImageFile(path, Log));
        }

        [Fact]
        public void WrongLoginIsRefusedByTheDevice()
        {
            RedirectableObject iso = RedirectableObject.GetIsoImageFile(MakeIso(), Log);
            VmCore core = VmCoreFactory.LoadVmCore(Log, null, 0);
            Exception error = null;
            ManualResetEvent down = new ManualResetEvent(false);
            // The handler stores the error and releases the wait, so the test can assert on it
            // from its own thread.
            core.Disconnected += (s, locally, e) => { error = e; down.Set(); };
            core.ConnectVmWithUserLogin("127.0.0.1", device.Port, false, 1, iso, true, VmCoreConstants.FailBehavior.FAIL, "admin", "wrong");
            Assert.True(down.WaitOne(5000));
            Assert.IsType<VmException>(error);
            Assert.NotNull(device.WaitFor("MSP authentication refused", 1000));
        }

        [Fact]
        public void LspMessagesRoundTripBetweenClientAndHelper()
        {
            string drives = Path.Combine(dir, "lsp");
            Directory.CreateDirectory(drives);
            // Eight 512-byte sectors make the last sector 7, and byte 512 is the first byte of
            // sector 1.
            byte[] disk = new byte[8 * 512];
            disk[512] = 0x42;
            File.WriteAllBytes(Path.Combine(drives, "disk.img"), disk);
            Environment.SetEnvironmentVariable("JALSARIX_DRIVES_DIR", drives);
            string pipe = "lsptest" + Guid.NewGuid().ToString("N");
            LspHandler helper = new LspHandler();
            helper.Init(new PipeServerAcceptor(Log, pipe), Log);
            helper.StartListening(3000);
            PipeClientConnector connector = new PipeClientConnector(Log, pipe);
            connector.Connect();
            LspClient client = new LspClient(connector, Log);

            RedirectableObject drive = client.GetDrives().Find(d => d.GetShortName() == "disk.img");
            Assert.NotNull(drive);
            IntPtr handle;
            // A return of 0 from the client calls means success, and the handle from OpenDrive is
            // passed to every later call.
            Assert.Equal(0, client.OpenDrive(((Com.Jalsarix.VmCore.Impl.Media.DriveLsp)drive).LspNativePtr, false, out handle));
            int sectorSize;
            long last;
            Assert.Equal(0, client.DetermineDriveGeometry(handle, out sectorSize, out last));
            Assert.Equal(512, sectorSize);
            Assert.Equal(7L, last);
            byte[] buf = new byte[1024];
            Assert.Equal(0, client.ReadData(handle, 1, 1, 512, buf));
            Assert.Equal(0x42, buf[0]);
            buf[0] = 0x43;
            // Writing sector 2 lands at file offset 2 × 512 = 1024, which the next line reads back
            // from disk.
            Assert.Equal(0, client.WriteData(handle, 2, 1, 512, buf));
            Assert.Equal(0x43, File.ReadAllBytes(Path.Combine(drives, "disk.img"))[1024]);
            Assert.Equal(0, client.CloseDrive(handle));
            // The client's pipe is disconnected before the helper closes.
            connector.Disconnect();
            helper.Close();
        }
    }
}
