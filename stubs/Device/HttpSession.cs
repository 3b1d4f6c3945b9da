// The web side of the KVM device stand-in, on the device port (plain or inside TLS): the launch
// parameters of a console (akc_dpa_get_param.asp), the management gateway's CSC_Info document, the
// licence page, the diagnostics pages, and the answer to a server discovery ("CSC_Discover").
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using Com.Jalsarix.Core.Impl;

namespace Jalsarix.Stubs
{
    public class HttpSession
    {
        /// <summary>The error the device sends for a session it doesn't know: 0x80000002, the session timed out.</summary>
        public const int SessionTimedOut = unchecked((int)0x80000002);
        private readonly DeviceServer device;
        private readonly MonitoringDataInputStream sIn;
        private readonly Stream stream;

        public HttpSession(DeviceServer device, MonitoringDataInputStream sIn, Stream stream)
        {
            this.device = device;
            this.sIn = sIn;
            this.stream = stream;
        }

        private string ReadLine()
        {
            StringBuilder sb = new StringBuilder();
            for (int b = sIn.ReadByte(); b != '\n'; b = sIn.ReadByte()) if (b != '\r') sb.Append((char)b);
            return sb.ToString();
        }

        /// <summary>The ports of the target, as the gateway describes them: the second only when the target has two monitors.</summary>
        public static string CscInfo(DeviceServer device)
        {
            DeviceSettings s = device.Settings;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<CSC_Info><Device id=\"stand-in-{3}\" Name=\"Device stand-in\" HostName=\"{0}\" SessionID=\"{1}\" SessionKey=\"{2}\" TCPPort=\"{3}\" Access=\"Control\" VirtualMedia=\"read-write\"/>",
                s.Host, s.Rdm, s.Key, device.Port);
            for (int i = 1; i <= s.Monitors; i++)
            {
                sb.AppendFormat("<Port ID=\"P{0}\" Type=\"kvm\" MonitorIndex=\"{1}\" MonitorHPosition=\"{2}\" MonitorVPosition=\"0\" SessionID=\"{3}\" SessionKey=\"{4}\"><Name>{5}</Name></Port>",
                    i, i - 1, (i - 1) * RfbSession.Width, s.Rdm, s.Key, RfbSession.PortNames[i - 1]);
            }
            return sb.Append("<ConnectionProperties><Permission PowerControl=\"1\"/></ConnectionProperties></CSC_Info>").ToString();
        }

        /// <summary>The console parameters of the session, or the device's error for an unknown session.</summary>
        private string DpaParams(string session)
        {
            if (session != device.Settings.Key)
            {
                return "<error>" + SessionTimedOut + "</error>";
            }
            StringBuilder sb = new StringBuilder();
            Action<string, object> param = (n, v) => sb.AppendFormat("<param name=\"{0}\" value=\"{1}\"/>\n", n, v);
            param("TARGET_PORT", 1);
            param("PortId", "P1");
            param("PortName", RfbSession.PortNames[0]);
            param("PortPermission", "cccc");
            param("PortType", "kvm");
            param("SESSION_ID", device.Settings.Key);
            param("SSL", "YES");
            if (device.Settings.Monitors > 1)
            {
                param("MultiMonitorMode", "TRUE");
                param("SECONDARY_PORT", 2);
                param("SecondaryPortId", "P2");
                param("SecondaryPortName", RfbSession.PortNames[1]);
                param("SecondaryPortPermission", "cccc");
                param("SecondaryMonitorHPosition", RfbSession.Width);
            }
            return sb.ToString();
        }

        /// <summary>Reads one request (its first bytes already read) and answers it.</summary>
        public void Run(string start)
        {
            string[] request = (start + ReadLine()).Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string h = ReadLine(); h.Length > 0; h = ReadLine())
            {
                int colon = h.IndexOf(':');
                headers[h.Substring(0, colon)] = h.Substring(colon + 1).Trim();
            }
            string length;
            string body = headers.TryGetValue("Content-Length", out length) ? sIn.ReadString(int.Parse(length)) : "";
            Uri uri = new Uri("http://device" + request[1]);
            var query = HttpUtility.ParseQueryString(uri.Query);
            string cookie, token;
            headers.TryGetValue("Cookie", out cookie);
            headers.TryGetValue("X-SessionToken", out token);
            string key = device.Settings.Key;
            device.Log("HTTP " + request[0] + " " + uri.AbsolutePath);
            int status = 200;
            string type = "text/html", answer;
            switch (uri.AbsolutePath)
            {
                case "/akc_dpa_get_param.asp":
                    answer = DpaParams(query["sid"] ?? query["link"]);
                    break;
                case "/CSC_Info":
                    answer = CscInfo(device);
                    type = "text/xml";
                    break;
                case "/license/licences.asp":
                    answer = "<html><body><table><tr><td id=\"licstatement\">The device stand-in is licensed for tests only.</td></tr></table>"
                        + "<table id=\"licences\"><tr><td>Device stand-in</td><td>test licence</td></tr></table></body></html>";
                    break;
                case "/diagnostics.asp":
                case "/cgi-bin/diag-data.cgi":
                    bool allowed = token == key || (cookie == "pp_session_id=" + key && body.Contains("name=\"action_save_diagnostics\""));
                    status = allowed ? 200 : 403;
                    type = "application/octet-stream";
                    answer = allowed ? "Diagnostics of " + device.Settings.Host + ": " + device.Lines().Count + " log lines\n" : "";
                    device.Log("HTTP diagnostics " + (allowed ? "sent" : "refused"));
                    break;
                default:
                    status = 404;
                    answer = "";
                    break;
            }
            byte[] data = Encoding.UTF8.GetBytes(answer);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + (status == 200 ? " OK" : " Error") + "\r\nContent-Type: " + type
                + "; charset=utf-8\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        /// <summary>The answer to a server discovery: a line with the device's address and CSC information.</summary>
        public void Discovery()
        {
            sIn.ReadByte();
            device.Log("discovery request");
            byte[] line = Encoding.UTF8.GetBytes(device.Settings.Host + " " + CscInfo(device) + "\n");
            stream.Write(line, 0, line.Length);
            stream.Flush();
        }
    }
}
