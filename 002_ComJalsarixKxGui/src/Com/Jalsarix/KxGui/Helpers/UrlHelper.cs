/*
 * Builds device URLs from a host name or address and a port, always through GetDeviceUrl. That
 * method also returns, through an out parameter, the first address DNS gives for the host.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Com.Jalsarix.KxGui.Helpers
{
    class UrlHelper
    {
        public static string GetKXLaunchURL(String scheme, String strAddress, int port, out System.Net.IPAddress ipAddress)
        {
            // The scheme comes from the caller; the other builders always use https.
            return scheme + "://" + GetDeviceUrl(strAddress, port, out ipAddress) + "/auth.asp?client=dotnet";
        }

        public static string GetKXDpaLaunchURLWithSid(String strAddress, int port, out System.Net.IPAddress ipAddress, string sid)
        {
            return "https://" + GetDeviceUrl(strAddress, port, out ipAddress) + "/akc_dpa_get_param.asp?sid=" + sid;
        }

        public static string GetKXDpaLaunchURLWithCookie(String strAddress, int port, out System.Net.IPAddress ipAddress, string cookie)
        {
            return "https://" + GetDeviceUrl(strAddress, port, out ipAddress) + "/akc_dpa_get_param.asp?link=" + cookie;
        }

        public static string GetCCSGLaunchURLWithCookie(String strAddress, int port, out System.Net.IPAddress ipAddress)
        {
            return "https://" +GetDeviceUrl(strAddress, port, out ipAddress);
        }

        /// <summary>
        /// A literal address is written from the resolved address, and IPv6 is bracketed, so
        /// "fe80::1" with port 443 gives "[fe80::1]:443". A host name stays as given, for example
        /// "kvm.local:443", though ipAddress still gets its first resolved address. The DNS lookup
        /// runs for literals too, and its exceptions reach the caller.
        /// </summary>
        public static string GetDeviceUrl(String strAddress, int port, out System.Net.IPAddress ipAddress)
        {
            IPAddress[] ipAddresses = Dns.GetHostAddresses(strAddress);
            ipAddress = ipAddresses[0];
            string strVal = strAddress;
            IPAddress parsedAddress;
            
            if (IPAddress.TryParse(strAddress, out parsedAddress))
            {
                strVal = ipAddresses[0].ToString();
                if (ipAddresses[0].AddressFamily.Equals(AddressFamily.InterNetworkV6))
                {
                    strVal = "[" + strVal + "]";
                }
            }
            return strVal + ":" + port.ToString();
        }
    }
}
