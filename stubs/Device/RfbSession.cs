// The RFB (remote console) side of the KVM device stand-in: it logs the client in, sends two ports,
// connection parameters, mouse modes, USB profiles, two virtual media slots, the ISO list of its image server, and a
// picture it paints itself in LRLE (15-bit colours, 16x16 tiles) or, when it offers ICT (--ict) and the client asks
// for it, ICT-coded (IctEncoder); it answers pings, port switches, video settings,
// USB profile, power, mouse-mode, remote ISO mount, (from 01.31) raw video snapshot and (from 01.32) external device
// requests (with its pulse), and prints every key and pointer event it receives. It reports its features unlicensed
// unless a test licenses them, lets the lock keys it receives toggle its keyboard LEDs, enables power control from
// 01.31 and sends what its settings turn on: hidden client menu, HDMI audio, keyboard layout, OSD, user message.
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;

namespace Jalsarix.Stubs
{
    public class RfbSession
    {
        public const int Width = 160, Height = 120;
        public static readonly string[] PortNames = { "Server One", "Server Two" };
        private const int AUTH_FAILED = 0x10000003;
        private const int SWITCH_COMPLETED = 0x1202000B;
        private const int POWER_COMPLETED = 0x12080001;
        private const int REMOTE_ISO_DONE = 0x12010001, REMOTE_ISO_DENIED = 0x10010003;
        /// <summary>The image the device offers from its ISO server.</summary>
        public const string RemoteIsoHost = "isoserver", RemoteIsoImage = "/images/tools.iso";
        private readonly DeviceServer device;
        private readonly MonitoringDataInputStream sIn;
        private readonly MonitoringDataOutputStream sOut;
        private readonly MemoryStream msg = new MemoryStream();
        private string port = "1";
        private bool dirty = true, pending;
        private int usbProfile = 1;
        private string mouseMode = "absolute";
        private readonly int[] video = { 128, 128, 128, 100, 100, 100, 0, 0, 1344, 16, 0, 0, Width, Height, 60, 2, 30 };

        public RfbSession(DeviceServer device, MonitoringDataInputStream sIn, MonitoringDataOutputStream sOut)
        {
            this.device = device;
            this.sIn = sIn;
            this.sOut = sOut;
        }

        /// <summary>
        /// The picture of a port, in colours that 15-bit RGB carries exactly: on port 1 four
        /// vertical bars (red, green, blue, white) over a black and yellow 8-pixel checkerboard,
        /// on port 2 the bars across.
        /// </summary>
        public static int Pixel(string port, int x, int y)
        {
            int[] bars = { unchecked((int)0xFFFF0000), unchecked((int)0xFF00FF00), unchecked((int)0xFF0000FF), unchecked((int)0xFFFFFFFF) };
            if (port == "2")
            {
                return bars[y * 4 / Height];
            }
            if (y < Height / 2)
            {
                return bars[x * 4 / Width];
            }
            return ((x / 8 + y / 8) % 2 == 0) ? unchecked((int)0xFF000000) : unchecked((int)0xFFFFFF00);
        }

        // Message building: each message is collected, then sent in one write.
        private void B(params int[] bytes) { foreach (int b in bytes) msg.WriteByte((byte)b); }
        private void U16(int v) { B(v >> 8, v); }
        private void U32(int v) { B(v >> 24, v >> 16, v >> 8, v); }
        private void Str(string s) { byte[] b = Encoding.GetEncoding("ISO-8859-1").GetBytes(s); msg.Write(b, 0, b.Length); }
        private void Send() { sOut.Write(msg.ToArray()); msg.SetLength(0); }

        private void Notify(int flags, int code)
        {
            B(3, flags);
            U16(0);
            U32(code);
            Send();
        }

        private void ServerCommand(string name, string value)
        {
            B(132, 0);
            U16(name.Length);
            U16(value.Length);
            Str(name);
            Str(value);
            Send();
        }

        private bool Authenticate()
        {
            B(32, 4 | 1 | 16);
            Send();
            if (sIn.ReadByte() != 32) throw new InvalidDataException("RFB: no login");
            int method = sIn.ReadByte(), len = sIn.ReadByte();
            sIn.ReadByte();
            sIn.ReadInt();
            string user = sIn.ReadString(len).TrimEnd('\0');
            byte[] challenge;
            if (method == 4)
            {
                challenge = new byte[16];
                new Random().NextBytes(challenge);
            }
            else if (method == 1)
            {
                challenge = new byte[65];
                Array.Copy(DeviceServer.NewChallenge(), challenge, 64);
            }
            else
            {
                challenge = new byte[0];
            }
            B(33, challenge.Length);
            msg.Write(challenge, 0, challenge.Length);
            Send();
            if (sIn.ReadByte() != 33) throw new InvalidDataException("RFB: no challenge response");
            string response = sIn.ReadString(sIn.ReadByte()).TrimEnd('\0');
            switch (method)
            {
                case 4:
                    byte[] pass = Encoding.GetEncoding("ISO-8859-1").GetBytes(device.Settings.Password);
                    byte[] data = new byte[challenge.Length + pass.Length];
                    challenge.CopyTo(data, 0);
                    pass.CopyTo(data, challenge.Length);
                    string md5;
                    using (MD5 h = MD5.Create()) md5 = Util.BinToHex(h.ComputeHash(data));
                    device.Log("RFB login " + user + " (MD5)");
                    return user == device.Settings.User && response == md5;
                case 16:
                    device.Log("RFB rdm session " + response);
                    return device.Settings.RdmAccepted(response);
                case 1:
                    byte[] c64 = new byte[64];
                    Array.Copy(challenge, c64, 64);
                    device.Log("RFB session key response " + response);
                    return response == device.ExpectedResponse(c64);
                default:
                    device.Log("RFB unknown auth method " + method);
                    return false;
            }
        }

        private void SendPortList()
        {
            B(4, 0);
            U16(2);
            for (int i = 0; i < 2; i++)
            {
                if (TerminalBlock)
                {
                    // From 01.32 on the list is the extended one: permissions, name, manufacturer, model, last IP.
                    B(2, 2, 1, 0);
                    U16(PortNames[i].Length); U16(0); U16(0); U16(0);
                    Str(PortNames[i]);
                    continue;
                }
                B(2, 2);
                U16(i + 1);
                U16(PortNames[i].Length);
                U16(("P" + (i + 1)).Length);
                Str(PortNames[i]);
                Str("P" + (i + 1));
            }
            Send();
        }

        private void SendConnectionParameters()
        {
            string[,] p = { { "BOARD_NAME", "Jalsarix stand-in" }, { "video_settings", "yes" }, { "vs_perm_std", "yes" },
                            { "vs_perm_adv", "yes" }, { "refresh_video", "yes" }, { "color_calibration", "yes" },
                            { "vs_clear_cache", "yes" }, { "mouse_caps", "yes" }, { "audio_support", "yes" },
                            { "smartcard_support", "yes" }, { "drive_redirection_no_drives", "2" }, { "hwenc", "no" }, { "use_iip", "yes" },
                            { "terminalblock_support", TerminalBlock ? "yes" : "no" },
                            { "RawVideoSupport", Speaks("01.31") ? "RGB24" : "" },
                            { "terminalblock_pulse_support", TerminalBlock ? "yes" : "no" }, { "cim_lang_option", "yes" },
                            { "port_scan_support", "yes" }, { "license_audio", Licensed("audio") }, { "license_smartcard", Licensed("smartcard") },
                            { "license_power", Licensed("power") }, { "ict_enc", device.Settings.Ict ?? "no" } };
            B(18, p.GetLength(0));
            for (int i = 0; i < p.GetLength(0); i++)
            {
                B(p[i, 0].Length, p[i, 1].Length);
                Str(p[i, 0]);
                Str(p[i, 1]);
            }
            Send();
        }

        private string Licensed(string feature) { return device.Settings.Licensed.Contains(feature) ? "yes" : "no"; }

        /// <summary>
        /// What the device's settings turn on: power control (from 01.31), the hidden client menu, HDMI
        /// audio, the keyboard layout, the on-screen display (the picture blanked) and a message for the user.
        /// </summary>
        private void SendDeviceState()
        {
            DeviceSettings s = device.Settings;
            if (Speaks("01.31")) ServerCommand("PowerCtrl", "enable");
            if (s.HideMenu) ServerCommand("HideToolMenuBar", "on");
            if (s.HdmiAudioFormat != null)
            {
                ServerCommand("HDMI_AUDIO", "yes");
                ServerCommand("HDMI_AUDIO_FORMAT", s.HdmiAudioFormat);
            }
            if (s.KeyboardLayout != null)
            {
                B(9, 0);
                U16(s.KeyboardLayout.Length);
                Str(s.KeyboardLayout);
                Send();
            }
            if (s.Osd != null)
            {
                B(16, 1);
                U16(0);
                U16(s.Osd.Length);
                Str(s.Osd);
                Send();
            }
            if (s.Message != null)
            {
                B(131, 0, 0, 0);
                U32(s.Message.Length);
                Str(s.Message);
                Send();
            }
        }

        /// <summary>The target's lock keys (Caps, Num, Scroll Lock scan codes): a press toggles the key's LED.</summary>
        private void ToggleLed(int key)
        {
            string[] names = { "capslockled", "numlockled", "scrolllockled" };
            int i = Array.IndexOf(new[] { 0x3a, 0x45, 0x46 }, key);
            if (i < 0) return;
            leds[i] = !leds[i];
            ServerCommand(names[i], leds[i] ? "on" : "off");
            device.Log("RFB " + names[i] + " " + (leds[i] ? "on" : "off"));
        }

        private readonly bool[] leds = new bool[3];

        /// <summary>Whether the device speaks the protocol version or a later one.</summary>
        private bool Speaks(string version) { return string.CompareOrdinal(device.Settings.RfbVersion, version) >= 0; }

        /// <summary>The external device (terminal block) came with protocol 01.32.</summary>
        private bool TerminalBlock { get { return Speaks("01.32"); } }

        /// <summary>The terminal block state: enabled, action (0 off, 1 on, 2 blink), blink interval.</summary>
        private void SendTerminalConfig()
        {
            B(173, 1, terminalAction, terminalInterval);
            Send();
        }

        private int terminalAction, terminalInterval = 1;

        private void SendUsbProfiles()
        {
            string[] names = { "Generic", "Windows" };
            B(170);
            U16(2);
            for (int i = 0; i < 2; i++)
            {
                int id = i + 1;
                string desc = names[i] + " USB profile";
                B(names[i].Length);
                U16(desc.Length);
                B(1 | (id == usbProfile ? 2 : 0) | (id == 1 ? 4 : 0));
                U16(id);
                Str(names[i]);
                Str(desc);
            }
            Send();
        }

        private void SendVideoSettings()
        {
            B(8, 0);
            for (int i = 0; i < 8; i++) B(video[i]);
            for (int i = 8; i < video.Length; i++) U16(video[i]);
            Send();
        }

        private uint ict;

        /// <summary>
        /// The whole picture ICT-coded in the encoding the client asked for (its subencoding names the
        /// quality), padded with black to whole tiles (160x128) and to 8 bytes.
        /// </summary>
        private void SendIctPicture()
        {
            int h = (Height + 15) / 16 * 16, enc = (int)(ict & 0xFF), ccr = (int)(ict >> 12) & 0xF;
            byte[] data = IctEncoder.Encode((x, y) => y < Height ? Pixel(port, x, y) : 0, Width, h, ccr,
                enc == 132 ? 1 : enc == 133 ? 2 : 0, enc == 129 ? 0 : Speaks("01.33") ? 2 : 1);
            SendUpdate(h, (int)ict, data);
            device.Log(string.Format("RFB sent picture of port {0} ({1}x{2}), ICT encoding {3} quality {4} ({5})", port, Width, h, enc,
                IctTables.Qualities[ccr], enc == 132 ? "4:2:2" : enc == 133 ? "4:4:4" : "4:2:0"));
        }

        /// <summary>One update with the whole picture, LRLE subencoding 1 (15-bit colours), or ICT when asked for.</summary>
        private void SendPicture()
        {
            if (ict != 0)
            {
                SendIctPicture();
                return;
            }
            MemoryStream data = new MemoryStream();
            for (int ty = 0; ty < Height; ty += 16)
            {
                for (int tx = 0; tx < Width; tx += 16)
                {
                    List<int> tile = new List<int>();
                    for (int y = ty; y < Math.Min(ty + 16, Height); y++)
                        for (int x = tx; x < Math.Min(tx + 16, Width); x++)
                            tile.Add(Pixel(port, x, y));
                    for (int i = 0; i < tile.Count; )
                    {
                        int p = tile[i];
                        int c = (((p >> 19) & 0x1F) << 10) | (((p >> 11) & 0x1F) << 5) | ((p >> 3) & 0x1F);
                        data.WriteByte((byte)(c >> 8));
                        data.WriteByte((byte)c);
                        int repeats = 0;
                        for (i++; i < tile.Count && tile[i] == p; i++) repeats++;
                        for (; repeats > 0; repeats -= 32)
                        {
                            data.WriteByte((byte)(0xC0 | (Math.Min(repeats, 32) - 1)));
                        }
                    }
                }
            }
            SendUpdate(Height, 0x100B, data.ToArray());
            device.Log("RFB sent picture of port " + port + " (" + Width + "x" + Height + ")");
        }

        /// <summary>
        /// One update of one rectangle at the origin, the whole width and h lines high, in the encoding;
        /// padded to 4 bytes, or to 8 when the device offers ICT.
        /// </summary>
        private void SendUpdate(int h, int encoding, byte[] data)
        {
            int align = device.Settings.Ict != null ? 8 : 4, pad = (align - data.Length % align) % align;
            B(0, 0);
            U16(1);
            U32(12 + data.Length + pad);
            U16(0); U16(0); U16(Width); U16(h);
            U32(encoding);
            U32(data.Length);
            msg.Write(data, 0, data.Length);
            for (int i = 0; i < pad; i++) B(0);
            Send();
            dirty = pending = false;
        }

        /// <summary>
        /// The captured picture, uncompressed: RGB24 in 16x16 chunks of 768 bytes, the rows padded
        /// with black to whole chunks (160x128).
        /// </summary>
        private void SendRawSnapshot()
        {
            int h = (Height + 15) / 16 * 16;
            B(171, 0);
            U16(Width); U16(h); U16(0); U32(0);
            U32(Width * h * 3);
            for (int ty = 0; ty < h; ty += 16)
                for (int tx = 0; tx < Width; tx += 16)
                    for (int y = ty; y < ty + 16; y++)
                        for (int x = tx; x < tx + 16; x++)
                        {
                            int p = y < Height ? Pixel(port, x, y) : 0;
                            B(p >> 16, p >> 8, p);
                        }
            Send();
        }

        public void Run()
        {
            device.Log("RFB version " + DeviceServer.VersionExchange(sIn, sOut, "RFB", device.Settings.RfbVersion).Trim());
            if (!Authenticate())
            {
                device.Log("RFB authentication refused");
                Notify(1, AUTH_FAILED);
                return;
            }
            SendPortList();
            B(34, 0);
            U16(0);
            U32(0);
            Send();
            while (true)
            {
                int type = sIn.ReadByte();
                switch (type)
                {
                    case 7:
                        sIn.ReadByte();
                        device.Log("RFB client init, flags " + sIn.ReadUnsignedShort());
                        break;
                    case 8:
                        sIn.ReadByte();
                        device.Log("RFB associated tag " + sIn.ReadString(sIn.ReadUnsignedShort()));
                        break;
                    case 137:
                        sIn.ReadByte();
                        string id = sIn.ReadString(sIn.ReadUnsignedShort());
                        port = id == "P2" || id == "2" || id == "Server Two" ? "2" : "1";
                        device.Log("RFB switch to port " + id);
                        if (!sentInit)
                        {
                            sentInit = true;
                            SendConnectionParameters();
                            foreach (string[] c in new[] { new[] { "support_mouse_absolute", "yes" }, new[] { "support_mouse_auto", "yes" },
                                                           new[] { "support_mouse_direct", "yes" }, new[] { "current_mouse_mode", mouseMode },
                                                           new[] { "rc_users", "1" }, new[] { "video", "stable" } })
                                ServerCommand(c[0], c[1]);
                            B(128, 0);
                            U16(Width); U16(Height);
                            B(32, 24, 0, 1);
                            U16(255); U16(255); U16(255);
                            B(16, 8, 0, 0, 0, 0);
                            Send();
                            B(5, 0, 0, 0);
                            U32(4711);
                            Send();
                            SendUsbProfiles();
                            if (TerminalBlock) SendTerminalConfig();
                            B(168, 2, 29, 29);
                            Send();
                            B(167, 1, RemoteIsoHost.Length, RemoteIsoImage.Length);
                            Str(RemoteIsoHost);
                            Str(RemoteIsoImage);
                            Send();
                            Notify(0, SWITCH_COMPLETED);
                            SendDeviceState();
                        }
                        else
                        {
                            dirty = true;
                            Notify(0, SWITCH_COMPLETED);
                            if (pending) SendPicture();
                        }
                        break;
                    case 0:
                        sIn.ReadFully(new byte[19]);
                        break;
                    case 2:
                        sIn.ReadByte();
                        uint[] encodings = new uint[sIn.ReadUnsignedShort()];
                        for (int i = 0; i < encodings.Length; i++) encodings[i] = sIn.ReadUnsignedInt();
                        // The first ICT encoding asked for (129, or 131/132/133 for 4K 4:2:0/4:2:2/4:4:4) is sent.
                        ict = device.Settings.Ict == null ? 0 : encodings.FirstOrDefault(e => (e & 0xFF) == 129 || ((e & 0xFF) >= 131 && (e & 0xFF) <= 133));
                        device.Log("RFB encodings " + string.Join(",", encodings.Select(e => "0x" + e.ToString("x"))));
                        dirty = true;
                        if (pending) SendPicture();
                        break;
                    case 3:
                        bool incremental = sIn.ReadBoolean();
                        sIn.ReadFully(new byte[8]);
                        if (!incremental || dirty) SendPicture(); else pending = true;
                        break;
                    case 4:
                        sIn.ReadByte();
                        int key = sIn.ReadUnsignedShort();
                        device.Log(string.Format("RFB key 0x{0:x2} {1}", key & 0x7FFF, (key & 0x8000) != 0 ? "pressed" : "released"));
                        if ((key & 0x8000) != 0) ToggleLed(key & 0x7FFF);
                        break;
                    case 5:
                    case 147:
                        int mask = sIn.ReadByte();
                        short px = sIn.ReadShort(), py = sIn.ReadShort(), pz = sIn.ReadShort();
                        device.Log(string.Format("RFB pointer {0} {1},{2} buttons {3} wheel {4}", type == 5 ? "absolute" : "relative", px, py, mask, pz));
                        break;
                    case 134:
                        device.Log("RFB mouse sync " + sIn.ReadByte());
                        break;
                    case 135:
                    case 155:
                        int kl = sIn.ReadByte(), vl = sIn.ReadByte();
                        string k = sIn.ReadString(kl), v = sIn.ReadString(vl);
                        device.Log("RFB " + (type == 135 ? "user property " : "connection parameter ") + k + "=" + v);
                        if (k == "current_mouse_mode")
                        {
                            mouseMode = v;
                            ServerCommand(k, v);
                        }
                        break;
                    case 144:
                        int vtype = sIn.ReadByte();
                        short value = sIn.ReadShort();
                        device.Log("RFB video setting " + vtype + "=" + value);
                        // The stored value only comes back in the next settings message and never
                        // changes the picture Pixel paints, unlike a real device, where these
                        // settings adjust the captured video.
                        if (vtype < video.Length) video[vtype] = value;
                        SendVideoSettings();
                        break;
                    case 145:
                        device.Log("RFB video settings request " + sIn.ReadByte());
                        SendVideoSettings();
                        break;
                    case 146:
                        device.Log("RFB video refresh");
                        dirty = true;
                        if (pending) SendPicture();
                        break;
                    case 148:
                    case 149:
                        sIn.ReadFully(new byte[3]);
                        uint serial = sIn.ReadUnsignedInt();
                        if (type == 148)
                        {
                            B(149, 0, 0, 0);
                            U32((int)serial);
                            Send();
                        }
                        break;
                    case 156:
                        int op = sIn.ReadByte();
                        device.Log("RFB power " + (op == 0 ? "on" : op == 1 ? "off" : "cycle"));
                        // The power request is only logged and always answered as completed;
                        // nothing is switched, unlike a real KVM device, which acts on the
                        // target's power.
                        Notify(0, POWER_COMPLETED);
                        break;
                    case 169:
                        sIn.ReadByte();
                        usbProfile = sIn.ReadUnsignedShort();
                        device.Log("RFB USB profile " + usbProfile);
                        SendUsbProfiles();
                        break;
                    case 171:
                        terminalAction = sIn.ReadByte();
                        terminalInterval = sIn.ReadByte();
                        device.Log("RFB external device " + (terminalAction == 3 ? "pulse" : "action " + terminalAction) + " interval " + terminalInterval);
                        SendTerminalConfig();
                        break;
                    case 166:
                        int option = sIn.ReadByte(), slot = sIn.ReadByte();
                        int[] lengths = { sIn.ReadByte(), sIn.ReadByte(), sIn.ReadByte(), sIn.ReadByte() };
                        sIn.ReadByte();
                        string[] fields = lengths.Select(l => sIn.ReadString(l)).ToArray();
                        bool granted = fields[0] == device.Settings.User && fields[1] == device.Settings.Password;
                        device.Log(string.Format("RFB remote ISO {0} slot {1}: {2} on {3} as {4}, {5}", option == 1 ? "mount" : "unmount",
                            slot, fields[3], fields[2], fields[0], granted ? "done" : "denied"));
                        B(166, option, slot, 0);
                        U32(granted ? REMOTE_ISO_DONE : REMOTE_ISO_DENIED);
                        Send();
                        break;
                    case 157:
                        device.Log("RFB raw video snapshot, format " + sIn.ReadByte());
                        SendRawSnapshot();
                        break;
                    case 170:
                        device.Log("RFB port list request");
                        SendPortList();
                        break;
                    default:
                        device.Log("RFB unexpected message " + type);
                        return;
                }
            }
        }

        private bool sentInit;
    }
}
