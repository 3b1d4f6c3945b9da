// The CRP (smart-card redirection) side of the KVM device stand-in: it logs the client in, mounts
// the reader the client offers, sends a command APDU to the card once one is inserted, pings, and
// prints the card events and the response APDUs it gets.
using System.Text;
using Com.Jalsarix.Core.Impl;

namespace Jalsarix.Stubs
{
    public class CrpSession
    {
        private const int OK = 0x72020000;
        private const int AUTH_FAILED = 0x70000001;
        /// <summary>SELECT by AID, the command the device sends to each inserted card.</summary>
        public static readonly byte[] Command = { 0x00, 0xA4, 0x04, 0x00, 0x07, 0xA0, 0x00, 0x00, 0x02, 0x47, 0x10, 0x01 };
        private readonly DeviceServer device;
        private readonly MonitoringDataInputStream sIn;
        private readonly MonitoringDataOutputStream sOut;

        public CrpSession(DeviceServer device, MonitoringDataInputStream sIn, MonitoringDataOutputStream sOut)
        {
            this.device = device;
            this.sIn = sIn;
            this.sOut = sOut;
        }

        private void Ack(int type, bool ok, int reason)
        {
            sOut.WriteByte(type);
            sOut.WriteBoolean(ok);
            sOut.WriteShort(0);
            sOut.WriteInt(reason);
        }

        public void Run()
        {
            device.Log("CRP version " + DeviceServer.VersionExchange(sIn, sOut, "CRP", "01.00").Trim());
            if (!device.Login("CRP", sIn, sOut, -1, 7, 6))
            {
                device.Log("CRP authentication refused");
                Ack(0x80, false, AUTH_FAILED);
                return;
            }
            Ack(0x80, true, OK);
            int seq = 0;
            while (true)
            {
                int type = sIn.ReadByte();
                switch (type)
                {
                    case 1:
                        int msIndex = sIn.ReadByte();
                        sIn.ReadShort();
                        uint rfb = sIn.ReadUnsignedInt();
                        sIn.ReadInt();
                        device.Log("CRP mount reader: slot " + msIndex + " rfb session " + rfb);
                        Ack(0x81, true, OK);
                        break;
                    case 2:
                        int protoLen = sIn.ReadByte(), atrLen = sIn.ReadByte();
                        string proto = sIn.ReadString(protoLen);
                        byte[] atr = new byte[atrLen];
                        sIn.ReadFully(atr);
                        device.Log("CRP card inserted: " + proto + " ATR " + DeviceServer.Hex(atr, 0, atr.Length));
                        sOut.WriteByte(0x82);
                        sOut.WriteByte(0);
                        sOut.WriteShort(0);
                        sOut.WriteInt(++seq);
                        sOut.WriteInt(Command.Length);
                        sOut.Write(Command);
                        device.Log("CRP command APDU " + seq + ": " + DeviceServer.Hex(Command, 0, Command.Length));
                        break;
                    case 8:
                        sIn.ReadByte();
                        sIn.ReadShort();
                        int rseq = sIn.ReadInt();
                        byte[] resp = new byte[sIn.ReadInt()];
                        sIn.ReadFully(resp);
                        device.Log("CRP response APDU " + rseq + ": " + DeviceServer.Hex(resp, 0, resp.Length));
                        sOut.WriteByte(4);
                        break;
                    case 5:
                        device.Log("CRP pong");
                        break;
                    case 9:
                        device.Log("CRP card removed");
                        break;
                    case 3:
                        sIn.ReadByte();
                        sIn.ReadShort();
                        device.Log("CRP quit, reason 0x" + sIn.ReadInt().ToString("x8"));
                        return;
                    default:
                        device.Log("CRP unexpected message " + type);
                        return;
                }
            }
        }
    }
}
