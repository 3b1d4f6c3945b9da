// Stand-in for the KVM device, which can't be had here: a plain loopback server that answers the
// client's hello, version line and login for each of the client's protocols, does the device's
// side of each session with computed data, and prints what it receives. A connection that begins
// with a TLS handshake is served inside TLS; one that begins with an HTTP request gets a web page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Com.Jalsarix.Core.Impl;

namespace Jalsarix.Stubs
{
    /// <summary>The device's settings, from the command line.</summary>
    public class DeviceSettings
    {
        public string Host = "127.0.0.1";
        public int Port;
        public string User = "admin";
        public string Password = "secret";
        /// <summary>The session key (eric key / HTTP session id) and the RDM session id it accepts.</summary>
        public string Key = "key";
        public string Rdm = "rdm";
        /// <summary>The monitors of the target: with two, port P2 is the second monitor of P1.</summary>
        public int Monitors = 1;
        /// <summary>
        /// The features the device reports licensed (license_audio, license_smartcard, license_power); an
        /// unlicensed device reports them "no". Only a test's own code adds to it.
        /// </summary>
        public readonly HashSet<string> Licensed = new HashSet<string>();
        /// <summary>The target's keyboard layout, sent as the keyboard layout message ("sun": the Sun keys).</summary>
        public string KeyboardLayout;
        /// <summary>The device hides the client's menu and toolbar (HideToolMenuBar=on).</summary>
        public bool HideMenu;
        /// <summary>The HDMI audio format ("rate/bits/channels"), when the target sends its audio over HDMI.</summary>
        public string HdmiAudioFormat;
        /// <summary>An on-screen display text, shown with the picture blanked, and a message for the user.</summary>
        public string Osd, Message;
        /// <summary>The UDP port on which the device answers client discovery broadcasts (0: none).</summary>
        public int DiscoveryPort;
        /// <summary>The ICT encoding the device offers (ict_enc): "yes" (RFB 01.30 and later) or "4k" (01.32 and later).</summary>
        public string Ict;
        public string MspVersion = "01.06";
        public string RfbVersion = "01.28";
        /// <summary>The certificate for TLS connections (the build makes it and trusts it for this user).</summary>
        public string Certificate = Path.Combine(Path.GetDirectoryName(typeof(DeviceSettings).Assembly.Location), "device.pfx");

        /// <summary>The RDM session of the device, or the one its gateway hands out: "id":"key".</summary>
        public bool RdmAccepted(string rdm)
        {
            return rdm == Rdm || rdm == "\"" + Rdm + "\":\"" + Key + "\"";
        }
    }

    public class DeviceServer
    {
        public readonly DeviceSettings Settings;
        private readonly List<string> log = new List<string>();
        private TcpListener listener;

        public DeviceServer(DeviceSettings settings)
        {
            Settings = settings;
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>Prints a line and keeps it for a reader in the same process.</summary>
        public void Log(string line)
        {
            lock (log)
            {
                log.Add(line);
                Monitor.PulseAll(log);
            }
            Console.WriteLine(line);
        }

        public List<string> Lines()
        {
            lock (log) return new List<string>(log);
        }

        /// <summary>Waits until a printed line contains the text; returns it, or null on time-out.</summary>
        public string WaitFor(string text, int timeoutMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (log)
            {
                while (true)
                {
                    foreach (string l in log) if (l.Contains(text)) return l;
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0 || !Monitor.Wait(log, left)) return log.Find(l => l.Contains(text));
                }
            }
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Parse(Settings.Host), Settings.Port);
            listener.Start();
            Thread t = new Thread(AcceptLoop) { IsBackground = true, Name = "device" };
            t.Start();
            Log("device listening on " + Settings.Host + ":" + Port);
            if (Settings.DiscoveryPort > 0)
            {
                new Thread(AnswerDiscovery) { IsBackground = true }.Start(discovery = new UdpClient(new IPEndPoint(IPAddress.Any, Settings.DiscoveryPort)));
            }
        }

        public void Stop()
        {
            listener.Stop();
            discovery?.Close();
        }

        private UdpClient discovery;

        /// <summary>
        /// Answers each client discovery broadcast ("CSC_Discover") with the device's CSC information;
        /// a broadcast doesn't reach a loopback address, so this port listens on all addresses.
        /// </summary>
        private void AnswerDiscovery(object udp)
        {
            UdpClient u = (UdpClient)udp;
            try
            {
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    string request = Encoding.ASCII.GetString(u.Receive(ref from));
                    Log("client discovery request " + request + " from " + from.Address);
                    if (request != "CSC_Discover") continue;
                    byte[] answer = Encoding.UTF8.GetBytes(HttpSession.CscInfo(this));
                    u.Send(answer, answer.Length, from);
                }
            }
            catch (Exception)
            {
            }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        /// <summary>Reads the hello and hands the connection to the session of its protocol.</summary>
        private void Serve(TcpClient c)
        {
            string proto = "?";
            try
            {
                using (c)
                {
                    Stream ns = c.GetStream();
                    byte[] first = new byte[1];
                    if (c.Client.Receive(first, SocketFlags.Peek) == 1 && first[0] == 0x16)
                    {
                        // A TLS handshake record: the session runs inside TLS.
                        SslStream tls = new SslStream(ns);
                        tls.AuthenticateAsServer(new X509Certificate2(Settings.Certificate, "device"), false, SslProtocols.Tls12, false);
                        ns = tls;
                    }
                    MonitoringDataInputStream sIn = new MonitoringDataInputStream(ns, true);
                    MonitoringDataOutputStream sOut = new MonitoringDataOutputStream(ns, true);
                    string hello = sIn.ReadString(11);
                    proto = hello.Substring(6, 3);
                    Log("hello: " + hello.Trim());
                    if (hello.StartsWith("GET ") || hello.StartsWith("POST "))
                    {
                        new HttpSession(this, sIn, ns).Run(hello);
                        return;
                    }
                    if (hello == "CSC_Discove")
                    {
                        new HttpSession(this, sIn, ns).Discovery();
                        return;
                    }
                    switch (proto)
                    {
                        case "MSP":
                            sIn.ReadFully(new byte[8]);
                            new MspSession(this, sIn, sOut).Run();
                            break;
                        case "AUT":
                            new RfbSession(this, sIn, sOut).Run();
                            break;
                        case "RAP":
                            new RapSession(this, sIn, sOut).Run();
                            break;
                        case "RSP":
                            sIn.ReadByte();
                            new RspSession(this, sIn, sOut).Run();
                            break;
                        case "CRP":
                            sIn.ReadByte();
                            new CrpSession(this, sIn, sOut).Run();
                            break;
                        default:
                            Log("unknown hello, closing");
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Log(proto + " session ended: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>Sends "e-RIC XXX MM.mm\n" and reads the client's echo of it.</summary>
        public static string VersionExchange(MonitoringDataInputStream sIn, MonitoringDataOutputStream sOut, string proto, string version)
        {
            string line = "e-RIC " + proto + " " + version + "\n";
            sOut.Write(Encoding.ASCII.GetBytes(line));
            return sIn.ReadString(16);
        }

        /// <summary>A challenge that asks for SHA-256: "{SHA256}" and 56 random hex digits.</summary>
        public static byte[] NewChallenge()
        {
            byte[] r = new byte[28];
            new Random().NextBytes(r);
            return Encoding.ASCII.GetBytes("{SHA256}" + Util.BinToHex(r));
        }

        /// <summary>
        /// Reads the login type byte and checks the login of that type; each protocol numbers its
        /// user, RDM-session and key logins differently (-1: the protocol has none).
        /// </summary>
        public bool Login(string proto, MonitoringDataInputStream sIn, MonitoringDataOutputStream sOut, int user, int rdm, int key)
        {
            int type = sIn.ReadByte();
            if (type == user) return UserLogin(proto, sIn);
            if (type == rdm) return RdmLogin(proto, sIn);
            if (type == key) return KeyLogin(proto, sIn, sOut);
            Log(proto + " unknown auth type " + type);
            return false;
        }

        /// <summary>
        /// The session-key login: sends "XXX CHAL=" and a challenge, reads "XXX RESP=" and the
        /// answer (73 bytes in all) and checks it.
        /// </summary>
        public bool KeyLogin(string proto, MonitoringDataInputStream sIn, MonitoringDataOutputStream sOut)
        {
            byte[] challenge = NewChallenge();
            sOut.Write(Encoding.ASCII.GetBytes(proto + " CHAL="));
            sOut.Write(challenge);
            string resp = sIn.ReadString(73).Substring(9).TrimEnd('\0');
            Log(proto + " session key response " + resp);
            return resp == ExpectedResponse(challenge);
        }

        /// <summary>The user login: a pad byte, the two lengths (16 bits each), the name and the password.</summary>
        public bool UserLogin(string proto, MonitoringDataInputStream sIn)
        {
            sIn.ReadByte();
            int ul = sIn.ReadUnsignedShort(), pl = sIn.ReadUnsignedShort();
            string user = sIn.ReadString(ul), pass = sIn.ReadString(pl);
            Log(proto + " login " + user);
            return user == Settings.User && pass == Settings.Password;
        }

        /// <summary>The RDM-session login: a length byte and the session id with its closing zero.</summary>
        public bool RdmLogin(string proto, MonitoringDataInputStream sIn)
        {
            string rdm = sIn.ReadString(sIn.ReadByte()).TrimEnd('\0');
            Log(proto + " rdm session " + rdm);
            return Settings.RdmAccepted(rdm);
        }

        /// <summary>The answer the device expects: hex SHA-256 of the challenge and the key.</summary>
        public string ExpectedResponse(byte[] challenge)
        {
            byte[] key = Encoding.GetEncoding("ISO-8859-1").GetBytes(Settings.Key);
            byte[] data = new byte[challenge.Length + key.Length];
            challenge.CopyTo(data, 0);
            key.CopyTo(data, challenge.Length);
            using (SHA256 h = SHA256.Create()) return Util.BinToHex(h.ComputeHash(data));
        }

        public static string Hex(byte[] b, int off, int n)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < n; i++) sb.Append(b[off + i].ToString("x2")).Append(i + 1 < n ? " " : "");
            return sb.ToString();
        }

        public static string Ascii(byte[] b, int off, int n)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < n; i++) sb.Append(b[off + i] >= 32 && b[off + i] < 127 ? (char)b[off + i] : '.');
            return sb.ToString();
        }
    }
}
