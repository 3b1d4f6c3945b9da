/*
 * Fetches HTTPS responses as UTF-8 strings with HttpWebRequest, and formats device addresses for
 * use in URLs. The static constructor enables every TLS version that the runtime's
 * SecurityProtocolType enum defines. Each instance constructor installs the AppDomain-wide
 * certificate callback, which accepts only certificates with no policy errors. The class derives
 * from MarshalByRefObject and has an unlimited lease, so a proxy to it in another AppDomain does
 * not expire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Text;

namespace Com.Jalsarix.KxGui {
    class WebUtils : MarshalByRefObject {
        /// <summary>
        /// Replaces the AppDomain-wide ServicePointManager callback, so the rule applies to every
        /// later HttpWebRequest in the domain, not just this class's.
        /// </summary>
        [SecurityPermission(SecurityAction.Assert, Infrastructure = true)]
        public WebUtils() {
            ServicePointManager.ServerCertificateValidationCallback =
                ValidateServerCertificate;
        }

        static WebUtils() {
            // Starts from SystemDefault and ORs in each enum member whose name begins with "Tls".
            // For example, on a runtime that defines Tls, Tls11, Tls12 and Tls13, all four are
            // set, and Ssl3 is left out.
            SecurityProtocolType protocols = SecurityProtocolType.SystemDefault;
            foreach (SecurityProtocolType type in Enum.GetValues(typeof(SecurityProtocolType))) {
                if (type.ToString().StartsWith("Tls")) {
                    protocols |= type;
                }
            }
            ServicePointManager.SecurityProtocol = protocols;
        }

        /// <summary>
        /// A null lease means the remoting lifetime never expires.
        /// </summary>
        public override object InitializeLifetimeService() {
            return null;
        }

        /// <summary>
        /// Rejects any certificate with a name mismatch, an untrusted chain or a missing
        /// certificate; only SslPolicyErrors.None passes.
        /// </summary>
        internal bool ValidateServerCertificate(object sender, X509Certificate
            certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Creation errors are wrapped. Headers may be null. Timeouts while getting or reading the
        /// response become TimeoutException, and other failures become Exception with the original
        /// as inner exception. On success the whole body is returned as one string.
        /// </summary>
        [WebPermission(SecurityAction.Assert, Unrestricted = true)]
        internal string GetHTTPSResponse(Uri uri, Dictionary<string, string> headers) {
            string responseString = null;
            HttpWebRequest httpWebRequest;
            try {
                httpWebRequest = (HttpWebRequest)WebRequest.Create(uri); // Assert due to operator.
            } catch (Exception e) {
                throw new Exception("Exception on creating WebRequest", e);
            }

            // Set timeout to 30 seconds
            httpWebRequest.Timeout = 30 * 1000;
            // Timeout bounds getting the response, and ReadWriteTimeout bounds each read from the
            // stream; both are 30000 ms.
            httpWebRequest.ReadWriteTimeout = 30 * 1000;
            if (headers != null) {
                foreach (KeyValuePair<string, string> header in headers) {
                    httpWebRequest.Headers[header.Key] = header.Value;
                }
            }
            // Set after the caller's headers, so it overwrites any Accept-Charset the caller
            // passed.
            httpWebRequest.Headers["Accept-Charset"] = "UTF-8";

            HttpWebResponse response;
            try {
                response = (HttpWebResponse)httpWebRequest.GetResponse();
            } catch (WebException webEx) {
                // Only a timeout status gets its own exception type, so callers can retry on
                // timeouts separately from other failures.
                if (webEx.Status == WebExceptionStatus.Timeout) {
                    throw new TimeoutException("Timeout on trying to get " + uri);
                } else {
                    throw new Exception("Exception on gettting Response", webEx);
                }
            } catch (Exception e) {
                throw new Exception("Exception on gettting Response", e);
            }

            // get the response stream
            StreamReader streamReader = null;
            try {
                // The body is always decoded as UTF-8, whatever charset the response declares.
                streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                responseString = streamReader.ReadToEnd();
            } catch (WebException webEx) {
                if (webEx.Status == WebExceptionStatus.Timeout) {
                    throw new TimeoutException("Timeout on trying to get " + uri);
                } else {
                    throw new Exception("Exception on reading Response", webEx);
                }
            } catch (Exception e) {
                throw new Exception("Exception on reading response", e);
            } finally {
                // Runs on success and on failure, so the response and the reader are closed either
                // way.
                if (response != null) {
                    response.Close();
                }
                if (streamReader != null) {
                    streamReader.Close();
                }
            }
            return responseString;
        }

        public static string GetIpv6UrlCompatibleAddr(string devAddress) {
            string urlCompatibleRequestAddr = devAddress;
            IPAddress parsedAddr;
            if (IPAddress.TryParse(devAddress, out parsedAddr) && parsedAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) {
                urlCompatibleRequestAddr = "[" + devAddress + "]";
            }

            return urlCompatibleRequestAddr;
        }
    }
}
