// The RSP (port scan) side of the KVM device stand-in: it logs the client in and answers a scan
// request for a list of ports with a referral id, which the scan window's consoles then present.
using System.Collections.Generic;
using Com.Jalsarix.Core.Impl;

namespace Jalsarix.Stubs
{
    public class RspSession
    {
        /// <summary>The referral id the device gives each scan session.</summary>
        public const int ReferralId = 4242;
        private readonly DeviceServer device;
        private readonly MonitoringDataInputStream sIn;
        private readonly MonitoringDataOutputStream sOut;

        public RspSession(DeviceServer device, MonitoringDataInputStream sIn, MonitoringDataOutputStream sOut)
        {
            this.device = device;
            this.sIn = sIn;
            this.sOut = sOut;
        }

        private void Answer(int type, bool ok, params int[] values)
        {
            sOut.WriteByte(type);
            sOut.WriteBoolean(ok);
            sOut.WriteShort(0);
            foreach (int v in values) sOut.WriteInt(v);
        }

        public void Run()
        {
            device.Log("RSP version " + DeviceServer.VersionExchange(sIn, sOut, "RSP", "01.00").Trim());
            if (!device.Login("RSP", sIn, sOut, 0, 7, 6))
            {
                device.Log("RSP authentication refused");
                Answer(0x80, false, unchecked((int)0xA0000001));
                return;
            }
            Answer(0x80, true, 0);
            while (true)
            {
                int type = sIn.ReadByte();
                switch (type)
                {
                    case 1:
                        int n = sIn.ReadByte();
                        int[] lengths = new int[n];
                        for (int i = 0; i < n; i++) lengths[i] = sIn.ReadByte();
                        List<string> ids = new List<string>();
                        foreach (int l in lengths) ids.Add(sIn.ReadString(l));
                        device.Log("RSP scan request for ports " + string.Join(",", ids) + ", referral id " + ReferralId);
                        Answer(0x81, true, 0, ReferralId);
                        sOut.WriteByte(4);
                        break;
                    case 5:
                        device.Log("RSP pong");
                        break;
                    case 3:
                        sIn.ReadByte();
                        sIn.ReadShort();
                        device.Log("RSP quit, reason 0x" + sIn.ReadInt().ToString("x8"));
                        return;
                    default:
                        device.Log("RSP unexpected message " + type);
                        return;
                }
            }
        }
    }
}
