// Starts the KVM device stand-in (DeviceServer.cs) on 127.0.0.1.
// Options: --port N (0: any free port), --host A, --user U, --password P, --key K, --rdm R,
// --msp-version MM.mm, --rfb-version MM.mm, --monitors N (1 or 2), --keyboard-layout L (sun), --hide-menu on,
// --hdmi-audio RATE/BITS/CHANNELS, --osd TEXT, --message TEXT, --discovery-port N (UDP), --ict yes|4k.
using System;
using System.Threading;

namespace Jalsarix.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            DeviceSettings s = new DeviceSettings();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--port": s.Port = int.Parse(v); break;
                    case "--host": s.Host = v; break;
                    case "--user": s.User = v; break;
                    case "--password": s.Password = v; break;
                    case "--key": s.Key = v; break;
                    case "--rdm": s.Rdm = v; break;
                    case "--msp-version": s.MspVersion = v; break;
                    case "--rfb-version": s.RfbVersion = v; break;
                    case "--monitors": s.Monitors = int.Parse(v); break;
                    case "--keyboard-layout": s.KeyboardLayout = v; break;
                    case "--hide-menu": s.HideMenu = v == "on"; break;
                    case "--hdmi-audio": s.HdmiAudioFormat = v; break;
                    case "--osd": s.Osd = v; break;
                    case "--message": s.Message = v; break;
                    case "--discovery-port": s.DiscoveryPort = int.Parse(v); break;
                    case "--ict": s.Ict = v; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return;
                }
            }
            new DeviceServer(s).Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
