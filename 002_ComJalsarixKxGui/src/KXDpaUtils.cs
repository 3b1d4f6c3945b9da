/*
 * Turns the connection data returned for a KVM port into a KvmPort and the DeviceConnectionParams
 * needed to open a session. The URL overload fetches that data over HTTPS through WebUtils and
 * passes the body to the string overload. The string overload parses the body with
 * GetParsedCSCInfo into a name/value dictionary, checks the required keys, and builds either a
 * single KvmPort or, in multi-monitor mode, a PrimaryPort holding one SecondaryPort. Each failure
 * is logged and rethrown as a GetConnectParamsProcessException with its own error code, so callers
 * can tell parse, server, missing-field and transport failures apart.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Xml;
using log4net;

using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui
{
    class KXDpaUtils
    {
        /// <summary>
        /// One logger shared by all the static methods; the session id is masked before anything
        /// from the response reaches it.
        /// </summary>
        private static ILog Logger = LogManager.GetLogger(typeof(KXDpaUtils));

        /// <summary>
        /// PARAM and ERROR are XML element names in the response, and ERROR is also the dictionary
        /// key for the error text; the other constants are values of a param element's name
        /// attribute.
        /// </summary>
        private const string PARAM             = "param";
        private const string PORT_PERMISSION   = "PortPermission";
        private const string PORT_ID           = "PortId";
        private const string TARGET_PORT       = "TARGET_PORT";
        private const string PORT_NAME         = "PortName";
        private const string PORT_TYPE         = "PortType";
        private const string SESSION_ID        = "SESSION_ID";
        private const string ERROR             = "error";
        private const string MULTI_MONITOR_MODE          = "MultiMonitorMode";
        private const string MONITOR_H_POSITION          = "MonitorHPosition";
        private const string MONITOR_V_POSITION          = "MonitorVPosition";

        /// <summary>
        /// These keys are read only when MultiMonitorMode is TRUE, and they describe the second
        /// monitor of the same target.
        /// </summary>
        private const string SECONDARY_PORT = "SECONDARY_PORT";
        private const string SECONDARY_PORT_PERMISSION = "SecondaryPortPermission";
        private const string SECONDARY_PORT_ID = "SecondaryPortId";
        private const string SECONDARY_PORT_NAME = "SecondaryPortName";
        private const string SECONDARY_PORT_TYPE = "SecondaryPortType";
        private const string SECONDARY_MONITOR_H_POSITION = "SecondaryMonitorHPosition";
        private const string SECONDARY_MONITOR_V_POSITION = "SecondaryMonitorVPosition";
        /// <summary>
        /// When this key is present, its value goes to Oem.SetOem before the error check, so it is
        /// applied even for a response that reports an error.
        /// </summary>
        private const string OEM = "OEM";

        /// <summary>
        /// Collects the name and value attributes of every param element, plus the text of an error
        /// element, into one dictionary; for example &lt;param name="PortId"
        /// value="7"/&gt;&lt;error&gt;3&lt;/error&gt; gives {PortId: "7", error: "3"}. It returns
        /// null on malformed XML and also on a repeated name, because Dictionary.Add throws on a
        /// duplicate key and the catch turns that into null.
        /// </summary>
        internal static Dictionary<string, string> GetParsedCSCInfo(String response)
        {
            Dictionary<String, String> configurations = new Dictionary<string, string>();
            // Fragment conformance accepts several top-level elements, so a response made only of
            // sibling param elements still parses.
            XmlReaderSettings settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment };
            using (XmlReader reader = XmlReader.Create(new StringReader(response), settings))
            {
                try
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (ERROR.Equals(reader.Name))
                            {
                                // Only a text node that comes straight after the error start tag
                                // is kept, so <error/> or an error with child elements adds
                                // nothing.
                                if (reader.Read() && reader.NodeType == XmlNodeType.Text)
                                {
                                    configurations.Add(ERROR, reader.Value);
                                }
                            }
                            else if (PARAM.Equals(reader.Name))
                            {
                                string name = reader.GetAttribute("name");
                                // A param with no name attribute is skipped; a missing value
                                // attribute is stored as a null value under its name.
                                if (name != null)
                                {
                                    configurations.Add(name, reader.GetAttribute("value"));
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error("Error parsing KXDpa connection params", exception);
                    return null;
                }
            }
            return configurations;
        }

        /// <summary>
        /// Checks the parsed keys in a fixed order (parse result, server error, PortId, PortName,
        /// TARGET_PORT, multi-monitor keys, SESSION_ID) and throws at the first failure. Both out
        /// values are set only when it returns normally.
        /// </summary>
        internal static void GetConnectionParams(String paramData, IPAddress ipaddress, int port,
            out KvmPort kvmPort, out DeviceConnectionParams deviceConnectionParams)
        {
            Dictionary<String, String> cscParams = GetParsedCSCInfo(paramData);
            // Null here can only come from a parse failure in GetParsedCSCInfo, which has already
            // logged the cause.
            if (cscParams == null)
            {
                string errorString = "Failed to Parse the connection data provided by KXDpa";
                Logger.Error(errorString);
                throw new ConnectUtils.GetConnectParamsProcessException(errorString,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_ON_PARSING_CSSINFO);
            }
            Logger.Debug("CSCInfo params from KxDpa");
            foreach (KeyValuePair<string, string> param in cscParams)
            {
                // Every key is logged, but the SESSION_ID value is shown as **** so the session
                // key never reaches the debug log.
                Logger.Debug("Param - " + param.Key + " : " + (SESSION_ID.Equals(param.Key) ? "****" : param.Value));
            }
            if (cscParams.ContainsKey(OEM))
            {
                Oem.SetOem(cscParams[OEM]);
            }
            if (cscParams.ContainsKey(ERROR))
            {
                // Error text that is not a number leaves errorCode at 0, and the exception still
                // carries the ERROR_KXDPA_FROM_SERVER category.
                Int32.TryParse(cscParams[ERROR], out int errorCode);
                throw new ConnectUtils.GetConnectParamsProcessException(errorCode,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_KXDPA_FROM_SERVER);
            }
            // The three primary keys are checked before any port is built, each with its own error
            // code, so a later cscParams[...] lookup for them cannot throw KeyNotFoundException.
            if (!cscParams.ContainsKey(PORT_ID))
            {
                string errorString = "Missing PortID";
                Logger.Error(errorString);
                throw new ConnectUtils.GetConnectParamsProcessException(errorString,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_KXDPA_NO_PORTID);
            }
            if (!cscParams.ContainsKey(PORT_NAME))
            {
                string errorString = "Missing PortName";
                Logger.Error(errorString);
                throw new ConnectUtils.GetConnectParamsProcessException(errorString,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_KXDPA_NO_PORTNAME);
            }
            if (!cscParams.ContainsKey(TARGET_PORT))
            {
                string errorString = "Missing Target_port";
                Logger.Error(errorString);
                throw new ConnectUtils.GetConnectParamsProcessException(errorString,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_KXDPA_NO_TARGETPORT);
            }

            String portPermission;
            KvmPort.KvmPermissions kvmPermission;
            KvmPort.VmPermissions vmPermission;

            // TryGetValue leaves portPermission null when the key is absent, and that null is
            // passed on to ConnectUtils as it is.
            cscParams.TryGetValue(PORT_PERMISSION, out portPermission);
            kvmPermission = ConnectUtils.GetKvmPermission(portPermission);
            vmPermission = ConnectUtils.GetVmPermission(portPermission);

            String portType;
            bool isVmPortType;

            cscParams.TryGetValue(PORT_TYPE, out portType);
            isVmPortType = ConnectUtils.IsVMPortType(portType);

            // The mode flag is compared without regard to case, so "true" and "True" both enable
            // it; any other value, or no value, builds a plain KvmPort.
            if (cscParams.ContainsKey(MULTI_MONITOR_MODE) && cscParams[MULTI_MONITOR_MODE].ToUpperInvariant().Equals("TRUE"))
            {
                int primaryMonitorX = 0;
                int primaryMonitorY = 0;

                // A missing or non-numeric position only logs a warning and keeps 0, so that
                // monitor is placed at the target origin.
                if (!cscParams.ContainsKey(MONITOR_H_POSITION) || !Int32.TryParse(cscParams[MONITOR_H_POSITION], out primaryMonitorX))
                    Logger.Warn("Monitor H Position not found or invalid");
                if (!cscParams.ContainsKey(MONITOR_V_POSITION) || !Int32.TryParse(cscParams[MONITOR_V_POSITION], out primaryMonitorY))
                    Logger.Warn("Monitor V Position not found or invalid");

                // The secondary checks reuse the primary error codes, so the code alone does not
                // say which monitor's key was missing; only the message does.
                if (!cscParams.ContainsKey(SECONDARY_PORT_ID)) {
                    string errorString = "Missing Secondary PortID";
                    Logger.Error(errorString);
                    throw new ConnectUtils.GetConnectParamsProcessException(errorString,
                        ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_KXDPA_NO_PORTID);
                }
                if (!cscParams.ContainsKey(SECONDARY_PORT_NAME)) {
                    string errorString = "Missing Secondary PortName";
                    Logger.Error(errorString);
                    throw new ConnectUtils.GetConnectParamsProcessException(errorString,
                        ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_KXDPA_NO_PORTNAME);
                }
                if (!cscParams.ContainsKey(SECONDARY_PORT)) {
                    string errorString = "Missing Secondary port";
                    Logger.Error(errorString);
                    throw new ConnectUtils.GetConnectParamsProcessException(errorString,
                        ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_KXDPA_NO_TARGETPORT);
                }

                String secondaryPortPermission;
                cscParams.TryGetValue(SECONDARY_PORT_PERMISSION, out secondaryPortPermission);
                KvmPort.KvmPermissions secondaryKvmPermission = ConnectUtils.GetKvmPermission(secondaryPortPermission);
                KvmPort.VmPermissions secondaryVmPermission = ConnectUtils.GetVmPermission(secondaryPortPermission);

                String secondaryPortType;
                cscParams.TryGetValue(SECONDARY_PORT_TYPE, out secondaryPortType);
                bool secondaryIsVmPortType = ConnectUtils.IsVMPortType(secondaryPortType);

                int secondaryMonitorX = 0;
                int secondaryMonitorY = 0;
                if (!cscParams.ContainsKey(SECONDARY_MONITOR_H_POSITION) || !Int32.TryParse(cscParams[SECONDARY_MONITOR_H_POSITION], out secondaryMonitorX))
                    Logger.Warn("Secondary Monitor H Position not found or invalid");
                if (!cscParams.ContainsKey(SECONDARY_MONITOR_V_POSITION) || !Int32.TryParse(cscParams[SECONDARY_MONITOR_V_POSITION], out secondaryMonitorY))
                    Logger.Warn("Secondary Monitor V Position not found or invalid");

                // The primary gets monitor index 0 and the secondary gets index 1. The secondary
                // keeps a reference to the primary and is added to its SecondaryPorts, and its
                // permissions are then read back through the primary.
                var kvmPortA = new PrimaryPort(cscParams[TARGET_PORT], cscParams[PORT_ID], cscParams[PORT_NAME], kvmPermission, vmPermission, isVmPortType, 0, new System.Drawing.Point(primaryMonitorX, primaryMonitorY));
                kvmPortA.SecondaryPorts.Add(new SecondaryPort(kvmPortA, cscParams[SECONDARY_PORT], cscParams[SECONDARY_PORT_ID], cscParams[SECONDARY_PORT_NAME], secondaryKvmPermission, secondaryVmPermission, secondaryIsVmPortType, 1, new System.Drawing.Point(secondaryMonitorX, secondaryMonitorY)));
                kvmPort = kvmPortA;
            }
            else
            {
                kvmPort = new KvmPort(cscParams[TARGET_PORT], cscParams[PORT_ID], cscParams[PORT_NAME], kvmPermission, vmPermission, isVmPortType);
            }
            // The session key is checked after the port is built, but a missing key still throws,
            // so the caller never receives that port.
            if (!cscParams.ContainsKey(SESSION_ID))
            {
                string errorString = "Missing SessionKey";
                Logger.Error(errorString);
                throw new ConnectUtils.GetConnectParamsProcessException(errorString,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_NO_SESSIONKEY);
            }
            bool sslOn = false;
            String useSSL;
            // SSL is turned on for YES, FORCE or TRY in any letter case; any other value, or no
            // SSL key, leaves it off.
            if (cscParams.TryGetValue("SSL", out useSSL))
            {
                if (useSSL.ToUpperInvariant().Equals("YES") ||
                  useSSL.ToUpperInvariant().Equals("FORCE") ||
                  useSSL.ToUpperInvariant().Equals("TRY"))
                {
                    sslOn = true;
                }
            }
            // The device address and port come from the caller's arguments, not from the response;
            // only the session key is taken from the parsed data.
            deviceConnectionParams = new DeviceConnectionParams(ipaddress.ToString(), port, sslOn, cscParams[SESSION_ID]);
        }

        /// <summary>
        /// Fetches the connection data from kxUrl and then builds the port and parameters exactly
        /// as the string overload does.
        /// </summary>
        internal static void GetConnectionParams(String kxUrl, NameValueCollection collection, IPAddress ipaddress, int port, WebUtils webUtils,
            out KvmPort kvmPort, out DeviceConnectionParams deviceConnectionParams)
        {
            Uri kxHttpsUrl;
            try {
                // The Uri constructor throws for null or malformed text, and both cases become
                // ERROR_URL_PARSING_ERROR with the original exception attached.
                kxHttpsUrl = new Uri(kxUrl);
            }
            catch (Exception exception) {
                string errorString = "Exception on parsing the url";
                Logger.Error(errorString, exception);
                throw new ConnectUtils.GetConnectParamsProcessException(errorString, exception,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_URL_PARSING_ERROR);
            }
            Logger.Debug("Performing a HTPPS Get on " + kxHttpsUrl);
            String cscResponse;
            // Timeouts are mapped to ERROR_TIMEOUT_ON_KX_HTTP_GET and every other exception to
            // ERROR_ON_KX_HTTP_GET, so callers can handle slow and failing servers differently.
            try
            {
                cscResponse = webUtils.GetHTTPSResponse(kxHttpsUrl, null);
            }
            catch(System.TimeoutException timeoutEx)
            {
                    string errorString = "Timeout occured on connecting to KX";
                    Logger.Error(errorString, timeoutEx);
                    throw new ConnectUtils.GetConnectParamsProcessException(errorString, timeoutEx,
                        ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_TIMEOUT_ON_KX_HTTP_GET);
            }
            catch (Exception exception)
            {
                string errorString = "Exception occured on connecting to KX";
                Logger.Error(errorString, exception);
                throw new ConnectUtils.GetConnectParamsProcessException(errorString, exception,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_ON_KX_HTTP_GET);
            }
            // A null body gets the same ERROR_ON_KX_HTTP_GET code as a thrown exception.
            if (cscResponse == null)
            {
                string errorString = "Failed to GETResponse from KX";
                Logger.Error(errorString);
                throw new ConnectUtils.GetConnectParamsProcessException(errorString,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_ON_KX_HTTP_GET);
            }
            // Only the length is logged, because the body contains the session key.
            Logger.Debug("HTTPSGetResponse received, length : " + cscResponse.Length);
            GetConnectionParams(cscResponse, ipaddress, port, out kvmPort, out deviceConnectionParams);
        }

    }
}
