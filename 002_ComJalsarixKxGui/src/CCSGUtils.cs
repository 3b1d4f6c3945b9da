/*
 * Turns a connection's launch parameters into a KvmPort tree and a DeviceConnectionParams object.
 * GetConnectionParams takes a URL from the collection, or from a temp file named by link2, and
 * fetches XML over HTTPS through WebUtils. GetParsedCSCInfo flattens that XML into a string
 * dictionary with keys such as Device.X and Port.X.n. The method then checks the required keys in
 * that dictionary and fills its four out parameters. Each failure is logged and thrown as a
 * GetConnectParamsProcessException with its own error code. Each call also overwrites the static
 * IsMultiMonitorLaunch flag, so later readers see the result of the last call.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Text;
using System.Xml;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.RcCore;
using log4net;

namespace Com.Jalsarix.KxGui
{
    static class CCSGUtils
    {
        //CSC Params
        internal static string CCSG_PARAM_DEVICE_HostName = "Device.HostName";
        internal static string CCSG_PARAM_DEVICE_IPAddress = "Device.IPAddress";
        internal static string CCSG_PARAM_DEVICE_SessionID = "Device.SessionID";
        internal static string CCSG_PARAM_DEVICE_SessionKey = "Device.SessionKey";
        internal static string CCSG_PARAM_DEVICE_TCPPort = "Device.TCPPort";
        internal static string CCSG_PARAM_DEVICE_VirtualMedia = "Device.VirtualMedia";
        internal static string CCSG_PARAM_DEVICE_TerminalBlock = "Device.TerminalBlock";
        internal static string CCSG_PARAM_DEVICE_Access = "Device.Access";
        internal static string CCSG_PARAM_DEVICE_ConnectionID = "Device.ConnectionID";
        internal static string CCSG_PARAM_DEVICE_ConnectionIDHTTPS = "Device.ConnectionIDHTTPS";
        internal static string CCSG_PARAM_DEVICE_Name = "Device.Name";
        internal static string CCSG_PARAM_DEVICE_Model = "Device.Model";
        internal static string CCSG_PARAM_DEVICE_useSSLInProxy = "Device.useSSLInProxy";
        internal static string CCSG_PARAM_DEVICE_MultiMonitorLaunch = "Device.MultiMonitorLaunch";
        internal static string CCSG_PARAM_DEVICE_RequiredEncryption = "Device.RequiredEncryption";

        /// <summary>
        /// Keys for ports. The first Port element uses these names as they are, and the port at
        /// position n adds the suffix ".n", so the third port's ID is under "Port.ID.2". PortCount
        /// has no prefix because the parser adds it itself rather than copying it from an
        /// attribute.
        /// </summary>
        internal static string CCSG_PARAM_PORT_Count = "PortCount";
        internal static string CCSG_PARAM_PORT_Type = "Port.Type";
        internal static string CCSG_PARAM_PORT_Class = "Port.Class";
        internal static string CCSG_PARAM_PORT_ID = "Port.ID";
        internal static string CCSG_PARAM_PORT_Name = "Port.Name";
        internal static string CCSG_PARAM_PORT_MonitorIndex = "Port.MonitorIndex";
        internal static string CCSG_PARAM_PORT_MonitorHPosition = "Port.MonitorHPosition";
        internal static string CCSG_PARAM_PORT_MonitorVPosition = "Port.MonitorVPosition";
        internal static string CCSG_PARAM_PORT_SessionID = "Port.SessionID";
        internal static string CCSG_PARAM_PORT_SessionKey = "Port.SessionKey";
        internal static string CCSG_PARAM_PORT_ConnectionID = "Port.ConnectionID";
        internal static string CCSG_PARAM_PORT_ConnectionIDHTTPS = "Port.ConnectionIDHTTPS";
        /// <summary>
        /// Set by every GetConnectionParams call and true only when Device.MultiMonitorLaunch is
        /// "true" in any case. Being static, it is shared by all callers.
        /// </summary>
        internal static bool IsMultiMonitorLaunch { get; private set; }

        /// <summary>
        /// Returns null when the text is not well-formed XML. Otherwise it adds PortCount from the
        /// number of Port elements. That count is "0" when there are none, which later makes
        /// GetConnectionParams fail with ERROR_NO_PORT.
        /// </summary>
        internal static Dictionary<string, string> GetParsedCSCInfo(string response)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            var cscInfo = new XmlDocument();
            try
            {
                cscInfo.LoadXml(response);
            }
            catch (XmlException ex)
            {
                Logger.Error("Error parsing ccsg connection params", ex);
                return null;
            }

            // Only the first Device element under the CSC_Info root is read. Each attribute
            // becomes a key such as "Device.SessionID" that keeps the attribute's case, and the
            // dictionary compares keys case-sensitively, so lookups must match exactly.
            XmlNode node = cscInfo.SelectSingleNode("CSC_Info/Device");
            if (node != null)
            {
                foreach (XmlAttribute attr in node.Attributes)
                    ret.Add("Device." + attr.Name, attr.Value);
            }

            XmlNodeList nodes = cscInfo.SelectNodes("CSC_Info/Port");
            if (nodes != null)
            {
                ret.Add(CCSG_PARAM_PORT_Count, nodes.Count + "");
                for (int i = 0; i < nodes.Count; i++)
                {
                    node = nodes[i];
                    // Suffix example: ports 0, 1 and 2 give "", ".1" and ".2". GetConnectionParams
                    // rebuilds the same scheme, so the two must change together.
                    string lastSuffix = (i == 0 ? "" : "." + i);
                    foreach (XmlAttribute attr in node.Attributes)
                        ret.Add("Port." + attr.Name + lastSuffix, attr.Value);
                    // A Name child element supplies the port name as text. Dictionary.Add throws
                    // ArgumentException on a repeated key, for example a Port with both a Name
                    // attribute and a Name child, and that exception is not caught in this method.
                    node = node.SelectSingleNode("Name");
                    if (node != null)
                        ret.Add(CCSG_PARAM_PORT_Name + lastSuffix, node.InnerText);
                }
            }

            // From the permission element only the PowerControl attribute is kept, under the flat
            // key PowerControlPermission, which GetConnectionParams reads back by that literal
            // name.
            XmlNode permissionNode = cscInfo.SelectSingleNode("CSC_Info/ConnectionProperties/Permission");
            if (permissionNode != null)
            {
                foreach (XmlAttribute attr in permissionNode.Attributes)
                {
                    if ("PowerControl".Equals(attr.Name))
                        ret.Add("PowerControlPermission", attr.Value);
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the low 32 bits as an IPv4 address, most significant byte first: 3232235777 yields
        /// 192.168.1.1. The masks drop higher bits, and a negative value still gives four numbers
        /// from 0 to 255, for example -1 gives 255.255.255.255.
        /// </summary>
        internal static string Long2IpString(long ip)
        {
            StringBuilder ipString = new StringBuilder();
            ipString.Append((ip >> 24) & 0xff);
            ipString.Append('.');
            ipString.Append((ip >> 16) & 0xff);
            ipString.Append('.');
            ipString.Append((ip >> 8) & 0xff);
            ipString.Append('.');
            ipString.Append(ip & 0xff);
            return ipString.ToString();
        }

        /// <summary>
        /// Case-insensitive check that sets the virtual media flag passed to each port. A null type
        /// matches none of the names and gives false.
        /// </summary>
        static bool IsVMPortType(string portType)
        {
            return 
                "vm".Equals(portType, StringComparison.OrdinalIgnoreCase) || 
                "dual-vm".Equals(portType, StringComparison.OrdinalIgnoreCase) || 
                "vkp-vm".Equals(portType, StringComparison.OrdinalIgnoreCase) || 
                "kvm".Equals(portType, StringComparison.OrdinalIgnoreCase);   //kvm is assign vm access by powerbroker if the user has rw access
        }

        static ILog Logger = LogManager.GetLogger(typeof(CCSGUtils));

        /// <summary>
        /// Either fills all four out parameters or throws GetConnectParamsProcessException. The
        /// steps run in order: find the URL, fetch, parse, then validate host, port count, device
        /// session, ports, TCP port and permissions. The collection supplies either url directly or
        /// link2, the name of a temp file whose content is url= followed by a URL-encoded address.
        /// </summary>
        internal static void GetConnectionParams(NameValueCollection collection, WebUtils webUtils,
            out KvmPort kvmPort, out bool? powerControlPermission, out bool? terminalBlockPermission,
            out DeviceConnectionParams deviceConnectionParams)
        {
            string url = collection["url"];
            string filecontent = null;
            if (url == null)
            {
                string link2 = collection["link2"];
                try
                {
                    // The temp path is normalized and given a trailing separator. This stops the
                    // StartsWith test below from accepting a sibling folder whose name only begins
                    // with the same text, such as Temp2 beside Temp.
                    var tempDir = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());
                    if (!tempDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                        tempDir += System.IO.Path.DirectorySeparatorChar;
                    // GetFullPath resolves any .. segments in link2 before the check, so a name
                    // leading outside tempDir is rejected. A null link2 makes Path.Combine throw,
                    // which the catch below reports as ERROR_CCSG_FILE_READ_ERROR.
                    var filename = System.IO.Path.GetFullPath(System.IO.Path.Combine(tempDir, link2));
                    if (!filename.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
                        throw new System.IO.IOException("File is not located in the temp folder: " + link2);
                    filecontent = System.IO.File.ReadAllText(filename);
                    try
                    {
                        // The file is deleted once read. A failed delete is only logged and does
                        // not stop the connection.
                        System.IO.File.Delete(filename);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Failed to delete file " + filename, ex);
                    }
                }
                catch (Exception ex)
                {
                    var errorMessage = "Exception on reading the file : " + link2 + " in " +
                                       System.IO.Path.GetTempPath();
                    Logger.Error(errorMessage, ex);                                           
                    throw new ConnectUtils.GetConnectParamsProcessException(errorMessage, ex,
                        ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_CCSG_FILE_READ_ERROR);
                }
                // Content without the url= prefix leaves url null, and new Uri(null) then fails
                // with ERROR_URL_PARSING_ERROR.
                if (filecontent.StartsWith("url="))
                {
                    // Drops the four characters of url= and then URL-decodes the rest, so a%20b or
                    // a+b becomes a b.
                    url = filecontent.Substring(4);
                    url = HttpUtility.UrlDecode(url, Encoding.UTF8);        // to handle urls with space in it
                }
            }
            Uri cscInfoUri;
            try
            {
                cscInfoUri = new Uri(url);
            }
            catch (Exception ex)
            {
                string errorMessage = "Exception on parsing the url";
                Logger.Error(errorMessage, ex);
                throw new ConnectUtils.GetConnectParamsProcessException(errorMessage, ex,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_URL_PARSING_ERROR);
            }

            Logger.Debug("Performing a HTPPS Get on " + cscInfoUri);
            string response;
            try
            {
                response = webUtils.GetHTTPSResponse(cscInfoUri, null);
            }
            catch (TimeoutException ex)
            {
                string errorMessage = "Timeout occured on connecting to CCSG";
                Logger.Error(errorMessage, ex);
                throw new ConnectUtils.GetConnectParamsProcessException(errorMessage, ex,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_TIMEOUT_ON_CCSG_HTTP_GET);
            }
            catch (Exception ex)
            {
                string errorMessage = "Exception occured on connecting to CCSG";
                Logger.Error(errorMessage, ex);
                throw new ConnectUtils.GetConnectParamsProcessException(errorMessage, ex,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_ON_CCSG_HTTP_GET);
            }
            if (response == null)
            {
                string errorMessage = "Failed to GETResponse from CCSG";
                Logger.Error(errorMessage);
                throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_ON_CCSG_HTTP_GET);
            }
            Logger.Debug("HTTPSGetResponse received, length : " + response.Length);

            // A null result here means the response body was not well-formed XML.
            Dictionary<string, string> cscInfoParams = GetParsedCSCInfo(response);
            if (cscInfoParams == null)
            {
                string errorMessage = "Failed to Parse the connection data provided by CCSG";
                Logger.Error(errorMessage);
                throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_ON_PARSING_CSSINFO);
            }

            Logger.Debug("CSCInfo params from CCSG");
            // Every parsed key is logged at debug level. Any key containing SessionKey, in any
            // case, has its value shown as ****, which also covers the suffixed Port.SessionKey.1
            // and later keys.
            foreach (KeyValuePair<string, string> kvp in cscInfoParams)
                Logger.Debug("Param - " + kvp.Key + " : " +
                    (kvp.Key.IndexOf("SessionKey", StringComparison.OrdinalIgnoreCase) >= 0 ? "****" : kvp.Value));

            // Without Device.Access the user gets CONTROL. With it, only Control or View in any
            // case grant access, and any other text, even empty, gives DENY. This one permission
            // is later applied to every port.
            KvmPort.KvmPermissions kvmPermission = KvmPort.KvmPermissions.CONTROL;
            if (cscInfoParams.ContainsKey(CCSG_PARAM_DEVICE_Access))
            {
                var kvmAccess = cscInfoParams[CCSG_PARAM_DEVICE_Access];
                if ("Control".Equals(kvmAccess, StringComparison.InvariantCultureIgnoreCase))
                    kvmPermission = KvmPort.KvmPermissions.CONTROL;
                else if ("View".Equals(kvmAccess, StringComparison.InvariantCultureIgnoreCase))
                    kvmPermission = KvmPort.KvmPermissions.VIEW;
                else
                    kvmPermission = KvmPort.KvmPermissions.DENY;
            }

            // Virtual media stays DENY unless Device.VirtualMedia is read-write or read-only in
            // any case.
            KvmPort.VmPermissions vmPermission = KvmPort.VmPermissions.DENY;
            if (cscInfoParams.ContainsKey(CCSG_PARAM_DEVICE_VirtualMedia))
            {
                var vmAccess = cscInfoParams[CCSG_PARAM_DEVICE_VirtualMedia];
                if ("read-write".Equals(vmAccess, StringComparison.InvariantCultureIgnoreCase))
                    vmPermission = KvmPort.VmPermissions.READWRITE;
                else if ("read-only".Equals(vmAccess, StringComparison.InvariantCultureIgnoreCase))
                    vmPermission = KvmPort.VmPermissions.READONLY;
            }

            // Left null when the attribute is absent, so the caller can tell missing from false. A
            // value of 1, or true in any case, gives true; anything else gives false.
            terminalBlockPermission = null;
            if (cscInfoParams.ContainsKey(CCSG_PARAM_DEVICE_TerminalBlock))
            {
                var terminalBlockAccess = cscInfoParams[CCSG_PARAM_DEVICE_TerminalBlock];
                terminalBlockPermission = "1".Equals(terminalBlockAccess)
                    || "true".Equals(terminalBlockAccess, StringComparison.InvariantCultureIgnoreCase);
            }

            string ipAddress = null;
            // A host name wins over an IP address when both are present. The name is resolved
            // through DNS, so a lookup failure ends the call with ERROR_ON_RESOLVING_DNS.
            if (cscInfoParams.ContainsKey(CCSG_PARAM_DEVICE_HostName))
            {
                ipAddress = GetDevAddress(cscInfoParams[CCSG_PARAM_DEVICE_HostName]);
            }
            else if (cscInfoParams.ContainsKey(CCSG_PARAM_DEVICE_IPAddress))
            {
                ipAddress = cscInfoParams[CCSG_PARAM_DEVICE_IPAddress];
                try
                {
                    // IPAddress holds the address as a decimal integer, which Long2IpString
                    // converts. A non-numeric or out-of-range value raises
                    // ERROR_ON_PARSING_IPADDRESS.
                    ipAddress = Long2IpString(Int64.Parse(ipAddress));
                }
                catch (Exception ex)
                {
                    string errorMessage = "Failed to parse the IPAddress";
                    Logger.Error(errorMessage, ex);
                    throw new ConnectUtils.GetConnectParamsProcessException(errorMessage, ex,
                        ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_ON_PARSING_IPADDRESS);
                }
            }
            else
            {
                string errorMessage = "Missing IPAddress attribute in Device Element";
                Logger.Error(errorMessage);
                throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_NO_HOST);
            }

            string portCountStr;
            int portCount;
            // Requires PortCount to be a positive integer. XML with no Port elements yields 0 and
            // fails here with ERROR_NO_PORT.
            if (!cscInfoParams.TryGetValue(CCSG_PARAM_PORT_Count, out portCountStr) ||
                !Int32.TryParse(portCountStr, out portCount) || portCount <= 0)
            {
                string errorMessage = "Missing port count attribute in Port Element";
                Logger.Error(errorMessage);
                throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_NO_PORT);

            }
            string sessionId, sessionKey;
            string connectionQueryString;
            string connectionIdHttp = null;
            string connectionIdHttps = null;
            string useSSLInProxy = null;
            // These maps are keyed by port ID and filled only in the multi-port branch, so they
            // stay empty for a single port.
            var sessionIds = new Dictionary<string, string>();
            var connectionIds = new Dictionary<string, string>();
            var connectionIdsHttp = new Dictionary<string, string>();

            if (!cscInfoParams.TryGetValue(CCSG_PARAM_DEVICE_SessionID, out sessionId))
            {
                string errorMessage = "Missing SessionID attribute in Device Element";
                Logger.Error(errorMessage);
                throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_NO_SESSIONID);
            }
            if (!cscInfoParams.TryGetValue(CCSG_PARAM_DEVICE_SessionKey, out sessionKey))
            {
                string errorMessage = "Missing SessionKey attribute in Device Element";
                Logger.Error(errorMessage);
                throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_NO_SESSIONKEY);
            }
            // The device-level session pair in the quoted form "id":"key", so SessionID 7 and
            // SessionKey k give "7":"k". Both values are required even when each port carries its
            // own pair.
            connectionQueryString = "\"" + sessionId + "\":\"" + sessionKey + "\"";

            // These three are optional. On a miss, TryGetValue sets the out variable to null.
            cscInfoParams.TryGetValue(CCSG_PARAM_DEVICE_ConnectionID, out connectionIdHttp);
            cscInfoParams.TryGetValue(CCSG_PARAM_DEVICE_ConnectionIDHTTPS, out connectionIdHttps);
            cscInfoParams.TryGetValue(CCSG_PARAM_DEVICE_useSSLInProxy, out useSSLInProxy);

            string multiMonitorLaunch;
            if (cscInfoParams.TryGetValue(CCSG_PARAM_DEVICE_MultiMonitorLaunch, out multiMonitorLaunch) && !String.IsNullOrEmpty(multiMonitorLaunch))
            {
                IsMultiMonitorLaunch = multiMonitorLaunch.ToLower().Equals("true");
            }
            else
            {
                IsMultiMonitorLaunch = false;
            }

            // With one port only ID, Name and Type are read. Per-port session and monitor fields
            // are ignored, and the port gets the index "0".
            if (portCount == 1)
            {
                string portId, portName, portType;
                if (!cscInfoParams.TryGetValue(CCSG_PARAM_PORT_ID, out portId))
                {
                    string errorMessage = "Missing ID attribute in Port Element";
                    Logger.Error(errorMessage);
                    throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                        ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_NO_PORT);
                }
                if (!cscInfoParams.TryGetValue(CCSG_PARAM_PORT_Name, out portName))
                    portName = "";
                portType = null;
                cscInfoParams.TryGetValue(CCSG_PARAM_PORT_Type, out portType);
                int primaryIndex = 0;
                kvmPort = new KvmPort(primaryIndex + "", portId, portName, kvmPermission, vmPermission,
                    IsVMPortType(portType));
            }
            else
            {
                // With several ports, each needs ID, SessionID and SessionKey. Name defaults to
                // empty, and the monitor fields default to 0 when missing or not numeric. The one
                // port with MonitorIndex 0 becomes primary. Example: MonitorIndex values 1, 0, 2
                // make port 1 primary, with ports 0 and 2 as its secondaries. Two ports lacking
                // MonitorIndex both default to 0 and fail with Duplicate primary port.
                int primaryIndex = -1;
                var portIds = new string[portCount];
                var portNames = new string[portCount];
                var portTypes = new string[portCount];
                var monitorIndices = new int[portCount];
                var monitorHPositions = new int[portCount];
                var monitorVPositions = new int[portCount];

                for (int i = 0; i < portCount; i++)
                {
                    string lastSuffix = (i == 0 ? "" : "." + (i).ToString());
                    if (!cscInfoParams.TryGetValue(CCSG_PARAM_PORT_ID + lastSuffix, out portIds[i]))
                    {
                        string errorMessage = "Missing ID attribute in Port Element";
                        Logger.Error(errorMessage);
                        throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                            ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_NO_PORT);
                    }
                    if (!cscInfoParams.TryGetValue(CCSG_PARAM_PORT_Name + lastSuffix, out portNames[i]))
                        portNames[i] = "";
                    cscInfoParams.TryGetValue(CCSG_PARAM_PORT_Type + lastSuffix, out portTypes[i]);

                    string strVal;
                    if (!cscInfoParams.TryGetValue(CCSG_PARAM_PORT_MonitorIndex + lastSuffix, out strVal) || !Int32.TryParse(strVal, out monitorIndices[i]))
                    {
                        monitorIndices[i] = 0;
                    }
                    if (!cscInfoParams.TryGetValue(CCSG_PARAM_PORT_MonitorHPosition + lastSuffix, out strVal) || !Int32.TryParse(strVal, out monitorHPositions[i]))
                    {
                        monitorHPositions[i] = 0;
                    }
                    if (!cscInfoParams.TryGetValue(CCSG_PARAM_PORT_MonitorVPosition + lastSuffix, out strVal) || !Int32.TryParse(strVal, out monitorVPositions[i]))
                    {
                        monitorVPositions[i] = 0;
                    }
                    string portSessionId, portSessionKey, portConnectionIdHttp = null, portConnectionIdHttps = null;
                    if (!cscInfoParams.TryGetValue(CCSG_PARAM_PORT_SessionID + lastSuffix, out portSessionId))
                    {
                        string errorMessage = "Missing SessionID attribute in Port Element";
                        Logger.Error(errorMessage);
                        throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                            ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_NO_SESSIONID);
                    }
                    if (!cscInfoParams.TryGetValue(CCSG_PARAM_PORT_SessionKey + lastSuffix, out portSessionKey))
                    {
                        string errorMessage = "Missing SessionKey attribute in Port Element";
                        Logger.Error(errorMessage);
                        throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                            ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_NO_SESSIONKEY);
                    }
                    cscInfoParams.TryGetValue(CCSG_PARAM_PORT_ConnectionID + lastSuffix, out portConnectionIdHttp);
                    cscInfoParams.TryGetValue(CCSG_PARAM_PORT_ConnectionIDHTTPS + lastSuffix, out portConnectionIdHttps);
                    string portConnectionQueryString = "\"" + portSessionId + "\":\"" + portSessionKey + "\"";
                    // Each port's own session pair is stored under its ID, and a repeated port ID
                    // overwrites the earlier entry. A port without its own ConnectionID or
                    // ConnectionIDHTTPS takes the device-level value, which may also be null.
                    sessionIds[portIds[i]] = portConnectionQueryString;
                    connectionIds[portIds[i]] = portConnectionIdHttp ?? connectionIdHttp;
                    connectionIdsHttp[portIds[i]] = portConnectionIdHttps ?? connectionIdHttps;
                    if (monitorIndices[i] == 0)
                    {
                        if (primaryIndex == -1)
                            primaryIndex = i;
                        else
                        {
                            string errorMessage = "Duplicate primary port";
                            Logger.Error(errorMessage);
                            throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                                ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_NO_PORT);
                        }
                    }
                }
                if (primaryIndex == -1)
                {
                    string errorMessage = "No primary port";
                    Logger.Error(errorMessage);
                    throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                        ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_NO_PORT);
                }
                // The index string of each port is its place in XML order, not its monitor index.
                // Secondaries keep that order and skip the primary.
                PrimaryPort primaryPort = new PrimaryPort(primaryIndex + "", portIds[primaryIndex],
                    portNames[primaryIndex], kvmPermission, vmPermission, IsVMPortType(portTypes[primaryIndex]),
                    monitorIndices[primaryIndex], new Point(monitorHPositions[primaryIndex], monitorVPositions[primaryIndex]));
                kvmPort = primaryPort;
                for (int i = 0; i < portCount; i++)
                    if (i != primaryIndex)
                        primaryPort.SecondaryPorts.Add(new SecondaryPort(primaryPort, i + "",
                            portIds[i], portNames[i], kvmPermission, vmPermission, IsVMPortType(portTypes[i]),
                            monitorIndices[i], new Point(monitorHPositions[i], monitorVPositions[i])));
            }
            // 443 is used when Device.TCPPort is absent. A present but non-numeric or out-of-range
            // value fails with ERROR_PARSING_TCPPORT rather than falling back to 443.
            int tcpPort = 443;
            string tcpPortStr;
            if (cscInfoParams.TryGetValue(CCSG_PARAM_DEVICE_TCPPort, out tcpPortStr))
                try
                {
                    tcpPort = Int32.Parse(tcpPortStr);
                }
                catch (Exception ex)
                {
                    string errorMessage = "Failed to parse the TCPPort";
                    Logger.Error(errorMessage, ex);
                    throw new ConnectUtils.GetConnectParamsProcessException(errorMessage, ex,
                        ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_PARSING_TCPPORT);
                }

            bool useSSL = false;      // powerbroker < v.2.9.x cannot reset cookie after sslv3->tls upgrade
                                        // so in these units we have to use sslv3 directly
            if (connectionIdHttp == null)           // old powerbroker
            {
                // useSSL can only become true when the device gave no ConnectionID. Then
                // RequiredEncryption must start with SSL (case-sensitive) and must not contain
                // Management Only; a value starting with SSL that also contains Management Only
                // gives false.
                string securityProtocol;
                if (cscInfoParams.TryGetValue(CCSG_PARAM_DEVICE_RequiredEncryption, out securityProtocol))
                    useSSL = securityProtocol.StartsWith("SSL") && securityProtocol.IndexOf("Management Only") == -1;
            }
            powerControlPermission = null;
            { // parse Power control permission
                string powerControl;
                if (cscInfoParams.TryGetValue("PowerControlPermission", out powerControl))
                {
                    // Stays null when the permission element had no PowerControl attribute. Here
                    // only 1 or lowercase true give true, whereas the TerminalBlock test ignores
                    // case.
                    powerControlPermission = "1".Equals(powerControl) || "true".Equals(powerControl);
                }
            } // end of parsing Power Control permission ends
            // Bundles the resolved address, port and SSL choice with the device session string,
            // the per-port maps, the optional connection IDs and the proxy flag exactly as read.
            deviceConnectionParams = new DeviceConnectionParams(
                ipAddress, tcpPort, useSSL, null, null, null, connectionQueryString, sessionIds,
                connectionIdHttp, connectionIds, connectionIdHttps, connectionIdsHttp, useSSLInProxy);
        }

        /// <summary>
        /// Returns the first address DNS gives for the name, as text, which may be IPv4 or IPv6. An
        /// empty name skips the lookup. An empty result gives the same ERROR_ON_RESOLVING_DNS error
        /// as a failed lookup.
        /// </summary>
        private static string GetDevAddress(string hostName)
        {
            string hostAddress = null;
            if(hostName.Length > 0)
            {
                try
                {
                    var addresses = System.Net.Dns.GetHostAddresses(hostName);
                    if(addresses.Length > 0)
                    {
                        hostAddress = addresses[0].ToString();
                    }
                }
                catch (Exception ex)
                {
                    string errorMessage = "Failed to resolve the hostname " + hostName;
                    Logger.Error(errorMessage, ex);
                    throw new ConnectUtils.GetConnectParamsProcessException(errorMessage, ex,
                        ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_ON_RESOLVING_DNS);
                }
            }
            if(hostAddress == null)
            {
                string errorMessage = "Failed to resolve the hostname " + hostName;
                Logger.Error(errorMessage);
                throw new ConnectUtils.GetConnectParamsProcessException(errorMessage,
                    ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_ON_RESOLVING_DNS);
            }
            return hostAddress;
        }
    }

}
