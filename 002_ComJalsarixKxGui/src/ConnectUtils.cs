/*
 * Shared helpers for setting up a connection: error codes with an exception that carries them,
 * decoders that turn a per-port permission string into KVM, virtual media, power and terminal
 * block rights, reducers that pick the most restrictive permission across ports, and a parser for
 * WxH resolutions. The two Begin methods load a page in a hidden WebBrowser placed on a given
 * control. When the page event fires they report through a delegate and then dispose the browser.
 */
using System;
using System.Web;
using System.Drawing;
using System.Windows.Forms;
using Com.Jalsarix.KxGui.Helpers;

namespace Com.Jalsarix.KxGui
{
    static class ConnectUtils
    {
        /// <summary>
        /// Every member has an explicit number, so adding or reordering members leaves the existing
        /// values unchanged. The codes run from 0 to 20 with no gaps.
        /// </summary>
        internal enum GetConnectParamsProcessErrorCodes
        {
            ERROR_URL_QUERY_PARAM_NOTFOUND = 0,
            ERROR_URL_PARSING_ERROR = 1,
            ERROR_TIMEOUT_ON_CCSG_HTTP_GET = 2,
            ERROR_ON_CCSG_HTTP_GET = 3,
            ERROR_ON_PARSING_CSSINFO = 4,
            ERROR_ON_RESOLVING_DNS = 5,
            ERROR_ON_PARSING_IPADDRESS = 6,
            ERROR_NO_HOST = 7,
            ERROR_NO_PORT = 8,
            ERROR_NO_SESSIONID = 9,
            ERROR_NO_SESSIONKEY = 10,
            ERROR_PARSING_TCPPORT = 11,
            ERROR_TIMEOUT_ON_KX_HTTP_GET = 12,
            ERROR_ON_KX_HTTP_GET = 13,
            ERROR_ON_PARSING_SSLVALUE = 14,
            ERROR_KXDPA_NO_PORTID = 15,
            ERROR_KXDPA_NO_PORTNAME = 16,
            ERROR_KXDPA_NO_TARGETPORT = 17,
            ERROR_KXDPA_PARSING_TARGETPORT = 18,
            ERROR_KXDPA_FROM_SERVER = 19,
            ERROR_CCSG_FILE_READ_ERROR = 20,
        }

        /// <summary>
        /// ErrorCodeCode tells callers which step failed. ServerErrorCode is set only by the
        /// constructor for errors reported by the server and stays 0 otherwise.
        /// </summary>
        internal class GetConnectParamsProcessException : Exception
        {
            readonly GetConnectParamsProcessErrorCodes _errorCode;
            readonly int _serverErrorCode;

            public GetConnectParamsProcessException(string message, Exception innerException, GetConnectParamsProcessErrorCodes errorCode) : base(message, innerException)
            {
                this._errorCode = errorCode;
            }

            public GetConnectParamsProcessException(string message, GetConnectParamsProcessErrorCodes errorCode)
                : base(message)
            {
                this._errorCode = errorCode;
            }

            //For Server side errors.
            public GetConnectParamsProcessException(int serverErrorCode, GetConnectParamsProcessErrorCodes errorCode) : base("Server Reported Error")
            {
                this._errorCode = errorCode;
                this._serverErrorCode = serverErrorCode;
            }

            public GetConnectParamsProcessErrorCodes ErrorCodeCode
            {
                get { return this._errorCode; }
            }

            public int ServerErrorCode
            {
                get { return this._serverErrorCode; }
            }
        }

        internal delegate void CookieForUrl(string cookie, bool failedToLoadPage);

        /// <summary>
        /// Permission strings are read by position: character 0 is KVM access, 1 virtual media, 2
        /// power and 3 terminal block. In any case, c means control or read-write and r means view
        /// or read-only. Example: "crc" gives CONTROL, READONLY, power true and terminal block
        /// false, since the string is too short to have index 3. A string too short for the
        /// requested index gives DENY or false.
        /// </summary>
        internal static RcCore.KvmPort.VmPermissions GetVmPermission(string portPermission)
        {
            if (String.IsNullOrEmpty(portPermission) || portPermission.Length <= 1)
                return RcCore.KvmPort.VmPermissions.DENY;
            return TranslateVmPermission(portPermission[1]);
        }
        internal static RcCore.KvmPort.KvmPermissions GetKvmPermission(string portPermission)
        {
            if (String.IsNullOrEmpty(portPermission))
                return RcCore.KvmPort.KvmPermissions.DENY;
            return TranslateKvmPermission(portPermission[0]);
        }
        internal static bool GetPowerPermission(string portPermission)      // index 2
        {
            if (String.IsNullOrEmpty(portPermission) || portPermission.Length <= 2)
                return false;
            return TranslatePowerPermission(portPermission[2]);
        }

        internal static bool GetTerminalBlockPermission(string portPermission)      // index 3
        {
            if (String.IsNullOrEmpty(portPermission) || portPermission.Length <= 3)
                return false;
            return TranslateTerminalBlockPermission(portPermission[3]);
        }
      
        /// <summary>
        /// Returns DENY at the first DENY; otherwise any READONLY lowers the result from READWRITE.
        /// An empty sequence gives READWRITE, and {READWRITE, READONLY} gives READONLY.
        /// </summary>
        internal static RcCore.KvmPort.VmPermissions GetMostRestrictiveVmPermission(System.Collections.Generic.IEnumerable<RcCore.KvmPort.VmPermissions> perms)
        {
            RcCore.KvmPort.VmPermissions ret = RcCore.KvmPort.VmPermissions.READWRITE;
            foreach (var perm in perms)
            {
                if (perm == RcCore.KvmPort.VmPermissions.DENY)
                    return RcCore.KvmPort.VmPermissions.DENY;
                if (perm == RcCore.KvmPort.VmPermissions.READONLY && ret == RcCore.KvmPort.VmPermissions.READWRITE)
                    ret = RcCore.KvmPort.VmPermissions.READONLY;
            }
            return ret;
        }

        /// <summary>
        /// Same rule for KVM: DENY wins at once, VIEW beats CONTROL, and an empty sequence yields
        /// CONTROL.
        /// </summary>
        internal static RcCore.KvmPort.KvmPermissions GetMostRestrictiveKvmPermission(System.Collections.Generic.IEnumerable<RcCore.KvmPort.KvmPermissions> perms)
        {
            RcCore.KvmPort.KvmPermissions ret = RcCore.KvmPort.KvmPermissions.CONTROL;
            foreach (var perm in perms)
            {
                if (perm == RcCore.KvmPort.KvmPermissions.DENY)
                    return RcCore.KvmPort.KvmPermissions.DENY;
                if (perm == RcCore.KvmPort.KvmPermissions.VIEW && ret == RcCore.KvmPort.KvmPermissions.CONTROL)
                    ret = RcCore.KvmPort.KvmPermissions.VIEW;
            }
            return ret;
        }

        /// <summary>
        /// Any character other than c or r, such as - or n, gives DENY.
        /// </summary>
        static RcCore.KvmPort.KvmPermissions TranslateKvmPermission(char perm)
        {
            switch (Char.ToLowerInvariant(perm))
            {
                case 'c': return RcCore.KvmPort.KvmPermissions.CONTROL;
                case 'r': return RcCore.KvmPort.KvmPermissions.VIEW;
                default: return RcCore.KvmPort.KvmPermissions.DENY;
            }
        }
        static RcCore.KvmPort.VmPermissions TranslateVmPermission(char perm)
        {
            switch (Char.ToLowerInvariant(perm))
            {
                case 'c': return RcCore.KvmPort.VmPermissions.READWRITE;
                case 'r': return RcCore.KvmPort.VmPermissions.READONLY;
                default: return RcCore.KvmPort.VmPermissions.DENY;
            }
        }

        static bool TranslatePowerPermission(char perm)
        {
            return Char.ToLowerInvariant(perm) == 'c';
        }

        static bool TranslateTerminalBlockPermission(char perm)
        {
            return Char.ToLowerInvariant(perm) == 'c';
        }

        /// <summary>
        /// Null or empty gives false. Matching ignores case and accepts the eight names listed, a
        /// wider set than the check in CCSGUtils, so the two can judge the same type differently.
        /// </summary>
        internal static bool IsVMPortType(string portType)
        {
            if (String.IsNullOrEmpty(portType)) return false;
            var pType = portType.ToLowerInvariant();
			return pType.Equals("vm") || pType.Equals("dual-vm") || pType.Equals("vm-usbc") || pType.Equals("dvm-hdmi") || pType.Equals("dvm-dp") || pType.Equals("dvm-dvi") || pType.Equals("vkp-vm") || pType.Equals("kvm");
        }

        /// <summary>
        /// Parses WIDTHxHEIGHT, so 1024x768 gives Size(1024, 768). An uppercase X, a missing part,
        /// an extra x, a non-number, or a zero or negative size gives null.
        /// </summary>
        internal static Size? TranslateResolution(string res)
        {
            if (res != null)
            {
                string[] sds = res.Split('x');
                int w, h;
                if (sds.Length == 2 && Int32.TryParse(sds[0], out w) && Int32.TryParse(sds[1], out h) && w > 0 && h > 0)
                    return new Size(w, h);
            }
            return null;                // unknown resolution
        }

        internal delegate void ResponseFromBrowser(string res);

        /// <summary>
        /// Loads url in an invisible WebBrowser added to control, and on Navigated passes the
        /// cookie named cookieName to del. The value handed over is the whole trimmed, URL-decoded
        /// name=value entry, or null if absent. A page with the res scheme sets failedToLoadPage
        /// instead. The cookie is emptied before del runs, and the browser is disposed after del
        /// returns.
        /// </summary>
        internal static void BeginReadCookie(string cookieName, Uri url, CookieForUrl del, Control control)
        {
            var browser = new WebBrowser();
            browser.Visible = false;
            control.Controls.Add(browser);

            browser.Navigated += delegate
            {
                string cookie = null;
                bool failedToLoadPage = false;
                if (!"res".Equals(browser.Document.Url.Scheme))
                {
                    cookie = browser.Document.Cookie;
                    if (cookie != null)
                    {
                        string[] cookies = cookie.Split(';');
                        for (int i = 0; i < cookies.Length; i++)
                        {
                            cookies[i] = cookies[i].Trim();
                            cookies[i] = HttpUtility.UrlDecode(cookies[i], System.Text.Encoding.UTF8);
                        }
                        // Matching on name= skips cookies whose names only begin with cookieName;
                        // when looking for sid, an entry sid2=x is skipped.
                        cookie = Array.Find(cookies, o => o.StartsWith(cookieName + "="));
                    }
                }
                else
                {
                    failedToLoadPage = true;
                }
                browser.Stop();
                if (cookie != null)
                    browser.Document.Cookie = cookieName + "=;";  // immediately expires
                del(cookie, failedToLoadPage);
                browser.Dispose();
            };
            browser.Url = url;
        }

        /// <summary>
        /// Same hidden-browser pattern: when the document finishes loading, its full text goes to
        /// del, or null when the page has the res scheme. The browser is disposed after del
        /// returns.
        /// </summary>
        internal static void BeginReadKxDpaParams(Uri url, ResponseFromBrowser del, Control control)
        {
            var browser = new WebBrowser();
            browser.Visible = false;
            control.Controls.Add(browser);

            browser.DocumentCompleted += (sender, e) => 
            {
                string doc = browser.DocumentText;
                if ("res".Equals(browser.Document.Url.Scheme)) doc = null;
                del(doc);
                browser.Dispose();
            };
            browser.Url = url;
        }
    }
}
