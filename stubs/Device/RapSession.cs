// The RAP (audio) side of the KVM device stand-in: it logs the client in, accepts the connection
// request, sends a computed 440 Hz tone in the playback format the client asked for, switches the
// microphone on and counts the captured data it receives.
using System;
using System.Security.Cryptography;
using System.Text;
using Com.Jalsarix.Core.Impl;

namespace Jalsarix.Stubs
{
    public class RapSession
    {
        private const int OK = unchecked((int)0x92020000);
        private const int AUTH_FAILED = unchecked((int)0x90000001);
        private const int MIC_ON = unchecked((int)0x92020006);
        /// <summary>Packets of 40 ms of tone sent for playback.</summary>
        public const int TonePackets = 10;
        private readonly DeviceServer device;
        private readonly MonitoringDataInputStream sIn;
        private readonly MonitoringDataOutputStream sOut;

        public RapSession(DeviceServer device, MonitoringDataInputStream sIn, MonitoringDataOutputStream sOut)
        {
            this.device = device;
            this.sIn = sIn;
            this.sOut = sOut;
        }

        /// <summary>A 440 Hz sine: little-endian signed 16-bit or unsigned 8-bit samples, the same in each channel.</summary>
        public static byte[] Tone(int rate, int bits, int channels, int frames, int firstFrame)
        {
            int bytes = bits / 8;
            byte[] pcm = new byte[frames * channels * bytes];
            for (int f = 0; f < frames; f++)
            {
                double v = Math.Sin(2 * Math.PI * 440 * (firstFrame + f) / rate);
                for (int c = 0; c < channels; c++)
                {
                    int o = (f * channels + c) * bytes;
                    if (bits == 16)
                    {
                        short s = (short)(v * 8000);
                        pcm[o] = (byte)s;
                        pcm[o + 1] = (byte)(s >> 8);
                    }
                    else
                    {
                        pcm[o] = (byte)(128 + v * 60);
                    }
                }
            }
            return pcm;
        }

        private void Response(int type, bool ok, int reason)
        {
            sOut.WriteByte(type);
            sOut.WriteBoolean(ok);
            sOut.WriteShort(0);
            sOut.WriteInt(reason);
        }

        public void Run()
        {
            device.Log("RAP version " + DeviceServer.VersionExchange(sIn, sOut, "RAP", "02.00").Trim());
            if (!device.Login("RAP", sIn, sOut, 4, 6, 5))
            {
                device.Log("RAP authentication refused");
                Response(0x80, false, AUTH_FAILED);
                return;
            }
            Response(0x80, true, OK);
            if (sIn.ReadByte() != 7) throw new InvalidOperationException("RAP: no connection request");
            int n = sIn.ReadByte(), msIndex = sIn.ReadByte();
            sIn.ReadByte();
            uint rfb = sIn.ReadUnsignedInt();
            byte[] playback = null;
            bool capture = false;
            for (int i = 0; i < n; i++)
            {
                byte[] fmt = new byte[8];
                sIn.ReadFully(fmt);
                int rate = (fmt[4] << 24) | (fmt[5] << 16) | (fmt[6] << 8) | fmt[7];
                device.Log(string.Format("RAP connection request: slot {0} rfb session {1} {2} {3} Hz {4} bit {5} channels",
                    msIndex, rfb, fmt[0] == 1 ? "playback" : "capture", rate, fmt[3], fmt[2]));
                if (fmt[0] == 1) playback = fmt; else capture = true;
            }
            Response(0x80, true, OK);
            if (playback != null)
            {
                SendTone(playback);
            }
            if (capture)
            {
                sOut.WriteByte(2);
                sOut.WriteByte(0);
                sOut.WriteShort(0);
                sOut.WriteInt(MIC_ON);
            }
            long captured = 0;
            bool reported = false;
            while (true)
            {
                int type = sIn.ReadByte();
                switch (type)
                {
                    case 3:
                        sIn.ReadByte();
                        sIn.ReadShort();
                        sIn.ReadFully(new byte[8]);
                        byte[] data = new byte[sIn.ReadInt()];
                        sIn.ReadFully(data);
                        captured += data.Length;
                        if (!reported && captured >= 8000)
                        {
                            device.Log("RAP received " + captured + " bytes of captured data, starting " + DeviceServer.Hex(data, 0, Math.Min(8, data.Length)));
                            reported = true;
                        }
                        break;
                    case 8:
                        int devType = sIn.ReadByte();
                        sIn.ReadShort();
                        device.Log("RAP block size of device " + devType + ": " + sIn.ReadInt() + " ms");
                        Response(0x81, true, OK);
                        break;
                    case 1:
                        device.Log("RAP pong");
                        break;
                    case 2:
                        sIn.ReadByte();
                        sIn.ReadShort();
                        device.Log("RAP quit, reason 0x" + sIn.ReadInt().ToString("x8") + ", " + captured + " bytes of captured data in all");
                        return;
                    default:
                        device.Log("RAP unexpected message " + type);
                        return;
                }
            }
        }

        /// <summary>Sends TonePackets packets of 40 ms of tone and prints the SHA-256 of all the samples sent.</summary>
        private void SendTone(byte[] fmt)
        {
            int channels = fmt[2], bits = fmt[3];
            int rate = (fmt[4] << 24) | (fmt[5] << 16) | (fmt[6] << 8) | fmt[7];
            int frames = rate / 25;
            byte[] all = Tone(rate, bits, channels, frames * TonePackets, 0);
            int size = all.Length / TonePackets;
            for (int p = 0; p < TonePackets; p++)
            {
                sOut.WriteByte(3);
                sOut.WriteByte(0);
                sOut.WriteShort(0);
                sOut.Write(fmt);
                sOut.WriteInt(size);
                sOut.Write(all, p * size, size);
            }
            sOut.WriteByte(0);
            using (SHA256 h = SHA256.Create())
            {
                device.Log("RAP sent " + all.Length + " bytes of tone, sha256 " + Util.BinToHex(h.ComputeHash(all)));
            }
        }
    }
}
