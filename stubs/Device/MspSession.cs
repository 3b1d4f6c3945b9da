// The MSP (virtual media) side of the KVM device stand-in: it logs the client in, accepts the
// medium, reads its first sectors (and the ISO volume descriptor at sector 16 of a CD), tries one
// write, pings, and prints all of it.
using System;
using System.Text;
using Com.Jalsarix.Core.Impl;

namespace Jalsarix.Stubs
{
    public class MspSession
    {
        private const int OK = 0x32020000;
        private const int AUTH_FAILED = 0x30000001;
        private readonly DeviceServer device;
        private readonly MonitoringDataInputStream sIn;
        private readonly MonitoringDataOutputStream sOut;
        private bool v0106;

        public MspSession(DeviceServer device, MonitoringDataInputStream sIn, MonitoringDataOutputStream sOut)
        {
            this.device = device;
            this.sIn = sIn;
            this.sOut = sOut;
        }

        private void Response(bool accepted, int reason)
        {
            sOut.WriteByte(128);
            sOut.WriteBoolean(accepted);
            sOut.WriteShort(0);
            sOut.WriteInt(reason);
        }

        public void Run()
        {
            string version = DeviceServer.VersionExchange(sIn, sOut, "MSP", device.Settings.MspVersion);
            v0106 = version.Contains("01.06");
            device.Log("MSP version " + version.Trim());
            if (!device.Login("MSP", sIn, sOut, 0, 7, 6))
            {
                device.Log("MSP authentication refused");
                Response(false, AUTH_FAILED);
                return;
            }
            Response(true, OK);
            int medium, sectorSize;
            long lastSector;
            ReadConnectionRequest(out medium, out sectorSize, out lastSector);
            Response(true, OK);
            if (medium != 255)
            {
                byte[] first = ReadSectors(0, 1, sectorSize);
                if (medium == 0 && lastSector >= 16)
                {
                    ReadSectors(16, 1, sectorSize);
                }
                if (first != null)
                {
                    WriteSector(0, first, sectorSize);
                }
            }
            sOut.WriteByte(4);
            while (true)
            {
                int type = sIn.ReadByte();
                switch (type)
                {
                    case 5:
                        device.Log("MSP pong");
                        break;
                    case 1:
                        ReadConnectionRequest(out medium, out sectorSize, out lastSector, true);
                        Response(true, OK);
                        break;
                    case 3:
                        sIn.ReadByte();
                        sIn.ReadUnsignedShort();
                        device.Log("MSP quit, reason 0x" + sIn.ReadInt().ToString("x8"));
                        return;
                    default:
                        device.Log("MSP unexpected message " + type);
                        return;
                }
            }
        }

        private void ReadConnectionRequest(out int medium, out int sectorSize, out long lastSector, bool typeRead = false)
        {
            if (!typeRead) sIn.ReadByte();
            int msIndex = sIn.ReadByte();
            sIn.ReadByte();
            bool readOnly = sIn.ReadBoolean();
            medium = sIn.ReadByte();
            sIn.ReadByte();
            sectorSize = sIn.ReadUnsignedShort();
            uint rfbSession;
            if (v0106)
            {
                rfbSession = sIn.ReadUnsignedInt();
                sIn.ReadInt();
                lastSector = sIn.ReadLong();
            }
            else
            {
                lastSector = sIn.ReadUnsignedInt();
                rfbSession = sIn.ReadUnsignedInt();
            }
            device.Log(string.Format("MSP connection request: slot {0} medium {1} read-only {2} sector size {3} last sector {4} rfb session {5}",
                msIndex, medium, readOnly, sectorSize, lastSector, rfbSession));
        }

        private byte[] ReadSectors(long start, int count, int sectorSize)
        {
            sOut.WriteByte(129);
            sOut.WriteByte(0);
            sOut.WriteUnsignedShort(count);
            if (v0106)
            {
                sOut.WriteInt(0);
                sOut.WriteLong(start);
            }
            else
            {
                sOut.WriteUnsignedInt((uint)start);
            }
            if (sIn.ReadByte() != 2) throw new InvalidOperationException("MSP: no data reply");
            int ret = sIn.ReadByte();
            int n = sIn.ReadUnsignedShort(), size = sIn.ReadUnsignedShort();
            sIn.ReadShort();
            if (v0106) sIn.ReadLong(); else sIn.ReadInt();
            byte[] data = new byte[n * size];
            sIn.ReadFully(data);
            if (ret != 0)
            {
                device.Log("MSP read sector " + start + ": error " + ret);
                return null;
            }
            device.Log(string.Format("MSP read sector {0}: {1} |{2}| ... {3}", start, DeviceServer.Hex(data, 0, 16),
                DeviceServer.Ascii(data, 0, 16), DeviceServer.Hex(data, data.Length - 2, 2)));
            return data;
        }

        /// <summary>Writes the sector back with the content it has, so a medium that takes the write is unchanged.</summary>
        private void WriteSector(long start, byte[] data, int sectorSize)
        {
            sOut.WriteByte(2);
            sOut.WriteByte(0);
            sOut.WriteUnsignedShort(1);
            sOut.WriteUnsignedShort(sectorSize);
            sOut.WriteShort(0);
            if (v0106) sOut.WriteLong(start); else sOut.WriteInt((int)start);
            sOut.Write(data, 0, sectorSize);
            if (sIn.ReadByte() != 130) throw new InvalidOperationException("MSP: no data ack");
            device.Log("MSP write sector " + start + ": " + (sIn.ReadBoolean() ? "accepted" : "refused"));
        }
    }
}
