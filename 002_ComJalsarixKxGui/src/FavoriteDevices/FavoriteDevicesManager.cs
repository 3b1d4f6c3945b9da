/*
 * Keeps a set of favorite devices in an XML preferences file in the home directory, plus separate
 * lists of devices found by server or client discovery. Init loads the file into a Hashtable keyed
 * by each device node's name. It then starts a background thread that looks up whichever half of
 * an address is missing, DNS name or IP, writes the resolved entries back and reloads. Each add,
 * overwrite or delete edits the file first and reloads the table only when the save succeeds, so
 * the file stays the source of truth. Discovery results skip devices already in favorites and are
 * returned as display strings built by FDUtils using the current sort method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;

using log4net;

using Com.Jalsarix.KxGui.Preferences;
using static Com.Jalsarix.RcCore.RcCoreConstants;

namespace Com.Jalsarix.KxGui.FavoriteDevices
{
    public class FavoriteDevicesManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(FavoriteDevicesManager));
        /// <summary>
        /// Static completion signal shared by every instance. DnsLookupStart resets it and then
        /// waits on it once per lookup it started, and DnsLookupCompleted sets it at the end of
        /// every callback, including failed ones.
        /// </summary>
        public static ManualResetEvent GetHostEntryFinished = new ManualResetEvent(false);

        private readonly ApplicationPreferencesManager _applicationPreferencesManager;

        /// <summary>
        /// The favorites file. LoadFavoriteDevices reads it, and AddDevicesToFile and
        /// DeleteDevicesFromFile rewrite it.
        /// </summary>
        private static readonly string FilePath = Path.Combine(Utils.HOME_DIR, "DeviceTree.xml");
        /// <summary>
        /// Keyed by the name attribute of each device node, with DevicePreferences values. Each
        /// LoadFavoriteDevices call replaces the whole table with a new object, so a reference held
        /// across a reload still points at the old contents.
        /// </summary>
        private Hashtable _favoriteDevices;
        /// <summary>
        /// Results of the last client discovery, keyed by IP address. The field stays null until
        /// the first client discovery builds a table.
        /// </summary>
        private Hashtable _clientDiscovered;
        /// <summary>
        /// Results of the last server discovery, keyed by address. AddDiscoveredToFavorites removes
        /// entries from it once they are saved as favorites.
        /// </summary>
        private Hashtable _serverDiscovered;
        /// <summary>
        /// IP-to-host-name pairs collected by DnsLookupCompleted during one Run.
        /// </summary>
        private Hashtable _resolved;
        /// <summary>
        /// Favorites for which exactly one of IP address or DNS name is known, so the other can be
        /// looked up.
        /// </summary>
        private Hashtable _needResolved;
        /// <summary>
        /// Holds one of the FDUtils sort constants. Init sets it to sort by description.
        /// </summary>
        private int _sortMethod;

        /// <summary>
        /// The order here must match the values array in GetRetrievalDeviceValues, because callers
        /// pair keys and values by position.
        /// </summary>
        static readonly string[] FavoriteDeviceKeys = { "description", "ipAddress", "dnsName", "productType", "port" };
        /// <summary>
        /// Static, so it is shared across instances. ClientDiscovery uses it whenever it is asked
        /// for port -1.
        /// </summary>
        private static int _broadcastPort;

        #region constructor
        /// <summary>
        /// Only stores the manager. Nothing is loaded until Init is called.
        /// </summary>
        internal FavoriteDevicesManager(ApplicationPreferencesManager applicationPreferencesManager)
        {
            _applicationPreferencesManager = applicationPreferencesManager;
        }
        #endregion

        //===============================================================================================
        // public methods
        //===============================================================================================
        public void Init()
        {
            // Order matters here: the broadcast port is read before anything else, and the file is
            // loaded before the lookup thread starts, because Run enumerates _favoriteDevices.
            _sortMethod = FDUtils.SORT_BY_DESCRIPTION;

            InitializeBroadcastPort();
            LoadFavoriteDevices();
            // DnsNameLookup returns at once. Resolution and any resulting reload happen later on
            // another thread.
            if (null != _favoriteDevices)
                DnsNameLookup();
        }

        /// <summary>
        /// Takes the starting port from the injected preferences manager. SetBroadcastPort can
        /// change it later.
        /// </summary>
        private void InitializeBroadcastPort()
        {
            _broadcastPort = _applicationPreferencesManager.AppPreferences.BroadcastPort;
        }

        //===============================================================================================
        // Private methods
        //===============================================================================================
        void LoadFavoriteDevices()
        {
            // The table is replaced before the file is read, so a missing file leaves an empty
            // table rather than the previous contents.
            _favoriteDevices = new Hashtable();
            XmlDocument doc = Utils.GetXmlDocument(FilePath);
            if (null == doc)
            {
                Logger.Debug(FilePath + " not found.");
                return;
            }
            // Each child node of the devices node under the user root is one favorite, and its
            // name attribute becomes the key.
            XmlNodeList nodeList = doc.SelectNodes("preferences/root[@type='user']/node[@name='JalsarixDevices']/node");

            if (null != nodeList)
            {
                for (int i = 0; i < nodeList.Count; i++)
                {
                    XmlNode node = nodeList[i];
                    string key = node.Attributes["name"].Value;
                    // The node is transformed by XSLT into the shape that XmlDevicePreferences
                    // deserializes from.
                    string str = (Utils.GetTransformedXml("ToDevPreferences.xslt", node.OuterXml));
                    XmlSerializer serializer = new XmlSerializer(typeof(XmlDevicePreferences));
                    // A node that fails to deserialize is skipped silently and loading continues
                    // with the next node.
                    try
                    {
                        XmlDevicePreferences preferences = (XmlDevicePreferences)serializer.Deserialize(new StringReader(str));
                        // If two nodes share a name, the first one wins. Nodes with an empty
                        // description are not loaded.
                        if (!_favoriteDevices.ContainsKey(key) && !string.IsNullOrEmpty(preferences.Description))
                        {
                            if (string.IsNullOrEmpty(preferences.IpAddress) ||
                                preferences.IpAddress.Equals("0.0.0.0") ||
                                preferences.IpAddress.Equals("::0") ||
                                preferences.IpAddress.Equals("0"))
                            {
                                preferences.IpAddress = FDUtils.CANNOT_BE_RESOLVED;
                            }
                            if (string.IsNullOrEmpty(preferences.DnsName))
                            {
                                preferences.DnsName = FDUtils.CANNOT_BE_RESOLVED;
                            }
                            DevicePreferences devicePreferences = new DevicePreferences(preferences);
                            _favoriteDevices.Add(key, devicePreferences);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Runs the resolution on a separately named thread so that Init does not block on the
        /// network.
        /// </summary>
        void DnsNameLookup()
        {
            Thread thread = new Thread(Run) { Name = "hostname look up" };
            thread.Start();
        }

        private void Run()
        {
            // Both tables are rebuilt on every run, so results from an earlier run never leak into
            // this one.
            _resolved = new Hashtable();
            _needResolved = new Hashtable();
            IDictionaryEnumerator favDevListEnum = _favoriteDevices.GetEnumerator();
            while (favDevListEnum.MoveNext())
            {
                string dns = ((DevicePreferences)favDevListEnum.Value).DnsName;
                string ip = ((DevicePreferences)favDevListEnum.Value).IpAddress;
                // Acts as an exclusive-or. When both values are known there is nothing to do, and
                // when both are markers there is nothing to look up by, so neither case is queued.
                if ((!ip.Equals(FDUtils.CANNOT_BE_RESOLVED) && dns.Equals(FDUtils.CANNOT_BE_RESOLVED)) ||
                    (ip.Equals(FDUtils.CANNOT_BE_RESOLVED) && !dns.Equals(FDUtils.CANNOT_BE_RESOLVED)))
                {
                    _needResolved.Add(favDevListEnum.Key, favDevListEnum.Value);
                }
            }
            if (_needResolved.Count > 0)
            {
                // The lookups run on their own thread so this thread can bound the wait with Join.
                // After 120 × 1000 ms, which is two minutes, the thread is aborted and whatever
                // _resolved holds by then is used.
                Thread dnsLookupThread = new Thread(DnsLookupStart);
                dnsLookupThread.Start();
                if (!dnsLookupThread.Join(120 * 1000))
                {
                    Logger.Debug("Timeout, kill thread DnsLookupStart");
                    dnsLookupThread.Abort();
                }

                Hashtable toBeUpdatedDevList = new Hashtable();
                IDictionaryEnumerator resolvedEnum = _resolved.GetEnumerator();
                while (resolvedEnum.MoveNext())
                {
                    string ip = (string)resolvedEnum.Key;
                    string dns = (string)resolvedEnum.Value;
                    IDictionaryEnumerator needResolvedEnum = _needResolved.GetEnumerator();
                    while (needResolvedEnum.MoveNext())
                    {
                        DevicePreferences devicePreferences = (DevicePreferences)needResolvedEnum.Value;
                        if (ip.Equals(devicePreferences.IpAddress) || dns.Equals(devicePreferences.DnsName))
                        {
                            // Copies every setting from the queued entry and replaces only the IP
                            // and DNS name with the resolved pair.
                            DevicePreferences newDevicePreferences = new DevicePreferences
                                (devicePreferences.ColorDepth, devicePreferences.Smoothing, devicePreferences.ConnectionSpeed, devicePreferences.ColorSubsampling,
                                 devicePreferences.PreferredConnectionType, devicePreferences.NoiseFilter, devicePreferences.SmartCardReaderName, ip, devicePreferences.Description, dns, devicePreferences.ProductType, devicePreferences.Port, 
                                 devicePreferences.AutoConnectAudio, devicePreferences.ConnectPlaybackDevice, devicePreferences.PlaybackDevice, devicePreferences.PlaybackFormat, devicePreferences.PlaybackBufferSize, devicePreferences.ConnectCaptureDevice, 
                                 devicePreferences.CaptureDevice, devicePreferences.CaptureFormat, devicePreferences.CaptureBufferSize);
                            toBeUpdatedDevList.Add(needResolvedEnum.Key, newDevicePreferences);
                            break;
                        }
                    }
                }
                // AddDevicesToFile merges these entries into the existing nodes. The table is
                // reloaded only when the save succeeds, so memory matches the file.
                if (toBeUpdatedDevList.Count > 0 && AddDevicesToFile(toBeUpdatedDevList))
                {
                    LoadFavoriteDevices();
                }
            }
        }


        #region dns lookup

        /// <summary>
        /// Starts one asynchronous lookup per queued device, using the IP if it is known and the
        /// DNS name otherwise. It then waits for one completion signal per lookup it started. A
        /// Begin call that throws is not counted, so the wait does not expect a callback that will
        /// never come.
        /// </summary>
        void DnsLookupStart()
        {
            IDictionaryEnumerator devListEnum = _needResolved.GetEnumerator();
            int currentListCount = 0;
            try
            {
                // Resetting the event before any lookup starts stops a signal left over from an
                // earlier run from being counted.
                GetHostEntryFinished.Reset();
                while (devListEnum.MoveNext())
                {
                    string ip4 = ((DevicePreferences)devListEnum.Value).IpAddress;
					if (ip4.Equals(FDUtils.CANNOT_BE_RESOLVED))
					{
						ip4 = ((DevicePreferences)devListEnum.Value).DnsName;
					}
					if (!ip4.Equals("0"))
					{
						try
						{
                            Dns.BeginGetHostEntry(ip4, new AsyncCallback(DnsLookupCompleted), null);
							currentListCount++;
						}
						catch (Exception e)
						{
							Logger.Error("A error occurred while attempting to DNS BeginGetHostEntry: " + e.Message);
						}
					}
                }
                // Each pass consumes one completion signal. The Join timeout in Run caps how long
                // this loop can keep the resolution pending.
                for (int i = 0; i < currentListCount; i++)
                {
                    GetHostEntryFinished.WaitOne();
                    GetHostEntryFinished.Reset();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in DnsLookupStart: " + e.Message);
            }
        }
	
        void DnsLookupCompleted(IAsyncResult ar)
        {
            try
            {
                IPHostEntry host = Dns.EndGetHostEntry(ar);
                string hostName = host.HostName;
                string ip4 = host.AddressList[0].ToString();
                if (string.IsNullOrEmpty(ip4))
                {
                    ip4 = FDUtils.CANNOT_BE_RESOLVED;
                }
                if (string.IsNullOrEmpty(hostName) || (!string.IsNullOrEmpty(ip4) && ip4.Equals(hostName)))
                {
                    hostName = FDUtils.CANNOT_BE_RESOLVED;
                }
                if (!ip4.Equals(FDUtils.CANNOT_BE_RESOLVED) && !(hostName.Equals(FDUtils.CANNOT_BE_RESOLVED)))
                {
                    _resolved.Add(ip4, hostName);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Cannot find host info: " + e.Message);
            }

            //Thread finished, signal
            GetHostEntryFinished.Set();
        }

        /// <summary>
        /// A non-null server IP chooses server discovery; otherwise a client broadcast is used. Any
        /// exception is logged and returns an empty string, which is the same result as finding no
        /// devices.
        /// </summary>
        public string DiscoverDevices(string serverIp, int port)
        {
            try
            {
                if (serverIp != null)
                {
                    return ServerDiscovery(serverIp, port);
                }

                return ClientDiscovery(port);
            }
            catch (Exception e)
            {
                Logger.Error("DiscoverDevices Exception: " + e.Message);
            }

            return "";
        }
        #endregion discovery

        #region favorite devices
        /// <summary>
        /// Formats the favorites with the current sort method, using FDUtils' delimited display
        /// format.
        /// </summary>
        public string GetFavoriteDeviceList()
        {
            return FDUtils.BuildDeviceShowList(_favoriteDevices, _sortMethod);
        }

		/// <summary>
		/// Affects the next list that is built. The discovery lists replace DNS-name sorting with
		/// IP sorting because they have no DNS names to sort by.
		/// </summary>
		public void SetSortMethod(int sortMothod)
		{
			_sortMethod = sortMothod;
		}
        #endregion favorite devices

        #region For UIHelper only
        /* Called when user double clicked on a device in 'Device Tree' */
        public string GetRetrievalDeviceKeys()
        {
            // The field names joined with FDUtils.DELIMITER. They pair by position with the string
            // returned by GetRetrievalDeviceValues.
            return FDUtils.ConvertStringArrayToString(FavoriteDeviceKeys, FDUtils.DELIMITER);
        }

        /// <summary>
        /// Returns the five values in the same order as FavoriteDeviceKeys. A null or unknown key
        /// is logged and returns null.
        /// </summary>
        public string GetRetrievalDeviceValues(string key)
        {
            if (key != null && _favoriteDevices.ContainsKey(key))
            {
                DevicePreferences device = (DevicePreferences)_favoriteDevices[key];
                string[] retrievalValues = { device.Description, device.IpAddress, device.DnsName, device.ProductType, device.Port };
                return FDUtils.ConvertStringArrayToString(retrievalValues, FDUtils.DELIMITER);
            }
            else
            {
                Logger.Error("cannot find the node with name:" + key);
                return null;
            }
        }

        public bool FavListHasThisKey(string key)
        {
            return key != null && _favoriteDevices.ContainsKey(key);
        }

        /// <summary>
        /// True only when the key exists and the stored description equals deviceDesc exactly, with
        /// a case-sensitive comparison. An empty description never matches.
        /// </summary>
        public bool FavListHasThisDescr(string key, string deviceDesc)
        {
            return key != null && _favoriteDevices.ContainsKey(key) && !string.IsNullOrEmpty(deviceDesc) &&
                   ((DevicePreferences)_favoriteDevices[key]).Description.Equals(deviceDesc);
        }
        #endregion for UIHelper only

        #region favorite devices: add, overwrite, delete
        /// <summary>
        /// The key may be a host name or an IP literal. A full host entry is tried first to get
        /// both the address and the name. If that throws, GetHostAddresses supplies only an address
        /// and the DNS name stays as the marker. If both fail, the outer catch logs the error and
        /// nothing is saved.
        /// </summary>
        public void AddDeviceToFavorites(string key, string deviceDesc, string port, string productType)
        {
            try
            {
                IPAddress ip;
                string dnsName = FDUtils.CANNOT_BE_RESOLVED;
                try
                {
                    IPHostEntry host = Dns.GetHostEntry(key);
                    ip = host.AddressList[0];
                    dnsName = host.HostName;
                }
                catch(Exception)//"key" may be an IP address
                {
                    ip = Dns.GetHostAddresses(key)[0];
                }
                string ip4 = ip.ToString();
                if (ip4.Equals(dnsName))
                {
                    dnsName = FDUtils.CANNOT_BE_RESOLVED;
                }

                Hashtable addthisDev = new Hashtable();
                // A new favorite takes only its address, description, DNS name, product type and
                // port from the caller. Every other setting starts as null or as one of the fixed
                // literal values passed here.
                DevicePreferences preferences = new DevicePreferences(null, null, null, null, null, null, null, ip4, deviceDesc, dnsName, productType, port, false,
                                                                      true, null, null, 40, false, null, null, 120);
                addthisDev.Add(key, preferences);

                // Written to the file first. The in-memory table is reloaded only after a
                // successful save.
                if (AddDevicesToFile(addthisDev))
                {
                    LoadFavoriteDevices();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to resolve the hostname " + key + ", Exception: " + e);
            }
        }
		
        /// <summary>
        /// The stored settings come from the entry currently under oldKey and are kept in the
        /// rewritten entry. Only the description, port and product type come from the caller, and
        /// the address fields are recomputed only when the key changes.
        /// </summary>
        public void OverwriteDeviceToFavorites(string key, string oldKey, string deviceDesc, string port, string productType)
        {
            //key and oldKey must not be null
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(oldKey))
            {
                return;
            }

            DevicePreferences preferencesInFileForTheKey = (DevicePreferences)_favoriteDevices[oldKey];
            string ip4 = preferencesInFileForTheKey.IpAddress;
            string dnsName = preferencesInFileForTheKey.DnsName;
            // On a rename the new key is resolved and the old node is deleted from the file. If
            // resolution throws, the delete is skipped, and the entry is still written under the
            // new key with the old IP and the DNS marker.
            if (!key.Equals(oldKey))
            {
                try
                {
					dnsName = FDUtils.CANNOT_BE_RESOLVED;
					try
					{
						IPHostEntry host = Dns.GetHostEntry(key);
						ip4 = host.AddressList[0].ToString();
						dnsName = host.HostName;
					}
					catch (Exception)//"key" may be an IP address
					{
						ip4 = Dns.GetHostAddresses(key)[0].ToString();
					}
                    if (ip4.Equals(dnsName))
                    {
                        dnsName = FDUtils.CANNOT_BE_RESOLVED;
                    }
                    DeleteDevicesFromFile(oldKey);
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to resolve the hostname " + key + ", Exception: " + e);
                }
            }
            // For an unchanged key, AddDevicesToFile replaces the listed entries inside the
            // existing node instead of appending a new node.
            Hashtable addthisDevice = new Hashtable();
            DevicePreferences preferences = new DevicePreferences(preferencesInFileForTheKey.ColorDepth, preferencesInFileForTheKey.Smoothing,
                                          preferencesInFileForTheKey.ConnectionSpeed, preferencesInFileForTheKey.ColorSubsampling,
                                          preferencesInFileForTheKey.PreferredConnectionType, preferencesInFileForTheKey.NoiseFilter,
                                          preferencesInFileForTheKey.SmartCardReaderName, ip4, deviceDesc, dnsName, productType, port,
                                          preferencesInFileForTheKey.AutoConnectAudio, preferencesInFileForTheKey.ConnectPlaybackDevice, preferencesInFileForTheKey.PlaybackDevice,
                                          preferencesInFileForTheKey.PlaybackFormat, preferencesInFileForTheKey.PlaybackBufferSize, preferencesInFileForTheKey.ConnectCaptureDevice,
                                          preferencesInFileForTheKey.CaptureDevice, preferencesInFileForTheKey.CaptureFormat, preferencesInFileForTheKey.CaptureBufferSize);
            addthisDevice.Add(key, preferences);

            if (AddDevicesToFile(addthisDevice))
            {
                LoadFavoriteDevices();
            }
        }

        /// <summary>
        /// Accepts one key or several keys joined with FDUtils.DELIMITER, and reloads only when the
        /// file was saved.
        /// </summary>
        public void DeleteFromFavorites(string deleteDevices)
        {
            if (string.IsNullOrEmpty(deleteDevices))
            {
                return;
            }

            if (DeleteDevicesFromFile(deleteDevices))
            {
                LoadFavoriteDevices();
            }
        }

        /// <summary>
        /// Keys are split on the delimiter and looked up in the server or client discovery table.
        /// After a successful save, the added devices are removed from that table so they are not
        /// offered again. The refreshed favorites list is returned whether or not the save worked.
        /// </summary>
        public string AddDiscoveredToFavorites(string addString, bool isServerDiscovered) /* Called when user clicked on 'OK' or 'Connect' button */
        {
            if (string.IsNullOrEmpty(addString))
            {
                return "";
            }

            Hashtable devicesDiscovered = isServerDiscovered ? _serverDiscovered : _clientDiscovered;
            Hashtable addDevList = new Hashtable();
            string[] addKeys = addString.Split(new[] { FDUtils.DELIMITER }, StringSplitOptions.None);

            for (int i = 0; i < addKeys.Length; i++)
            {
                addDevList.Add(addKeys[i], devicesDiscovered[addKeys[i]]);
            }

            if (AddDevicesToFile(addDevList))
            {
                for (int i = 0; i < addKeys.Length; i++)
                {
                    if (devicesDiscovered.ContainsKey(addKeys[i]))
                    {
                        devicesDiscovered.Remove(addKeys[i]);
                    }
                }
                LoadFavoriteDevices();
            }

            string devicesL = GetFavoriteDeviceList();
            return devicesL;
        }
        #endregion favorite devices: add, overwrite, delete


        #region discovery helpers

        private string ServerDiscovery(string serverIp, int port)
        {
            string discoveryInfo = Discovery.ServerDiscovery(serverIp, port);
            if (string.IsNullOrEmpty(discoveryInfo))
            {
                Logger.Info("KX discovery responses are empty.");
                return "";                
            }

            // KX discovery responses from slot ports.
            // To parse it, we keep track of the UUIDs which have seen before.
            _serverDiscovered = new Hashtable();
            Hashtable discovered = new Hashtable();
            Hashtable uuidIpMap = new Hashtable();
            StringReader reader = new StringReader(discoveryInfo);
            string line = reader.ReadLine();

            List<DevicePreferences> needDnsNameList = new List<DevicePreferences>();
            bool v6Support = FDUtils.IsIPv6Support();
            // Parsing stops at the first empty line as well as at the end of the input.
            while (!string.IsNullOrEmpty(line))
            {
                int n = line.IndexOf("<");
                // Skips a line that has no '<' (n = -1) or that starts with '<', since neither
                // leaves room for an address.
                if (n <= 0) //We require at least 1 character for the IP address
                {
                    Logger.Error("Failed to parse discovery data provided by KX: " + line);
                    line = reader.ReadLine();
                    continue;
                }

                string ipAddress = line.Substring(0, n - 1).Trim();
                // The address part must be an IP literal. Otherwise Parse throws, which ends the
                // whole discovery through the catch in DiscoverDevices.
                IPAddress ipAddr = IPAddress.Parse(ipAddress);
                Dictionary<string, string> cscInfo = FDUtils.GetParsedCSCInfo(line.Substring(n - 1));  // key: Device.id etc...                   
                string uuid = null;

                if (null != cscInfo)
                {
                    // If ipAddress contains ipv6 token ("%"), it is a local ipv6 address.
                    // In this case, try to use ipv6 address contained in CSC field.
                    if (ipAddr != null && ipAddr.IsIPv6LinkLocal && cscInfo.ContainsKey("Device.IPAddress_v6"))
                    {
                        ipAddress = cscInfo["Device.IPAddress_v6"];
                    }

                    if (cscInfo.ContainsKey("Device.id"))
                    {
                        uuid = cscInfo["Device.id"];
                    }
                    
                    // This entry represents a slot but the device id 
                    // has been discovered already.
                    if (string.IsNullOrEmpty(ipAddress) || !ValidateIpAddress(ipAddress) || _favoriteDevices.ContainsKey(ipAddress))
                    {
                        if (null != uuid && !uuidIpMap.ContainsKey(uuid))
                        {
                            uuidIpMap.Add(uuid, ipAddress);
                        }
                        line = reader.ReadLine();
                        continue;
                    }

                    // Checked against the originally reported address, so it applies when a
                    // link-local address was swapped for the info-section one and IPv6 is not
                    // supported.
                    if (ipAddr != null && ipAddr.IsIPv6LinkLocal && !v6Support)
                    {
                        line = reader.ReadLine();
                        continue;
                    }

                    // Entries that GetDevicePreferencesFromCSC places in needDnsNameList get their
                    // DNS name filled in by QueryDnsNames below.
                    DevicePreferences preferences = FDUtils.GetDevicePreferencesFromCSC(ipAddress, cscInfo, needDnsNameList);
                    if (null != preferences)
                    {
                        if (null != uuid)
                        {
                            if (discovered.ContainsKey(uuid))
                            {
                                if (null != ipAddr && ipAddr.IsIPv6LinkLocal)
                                {
                                    DevicePreferences previousPreferences = (DevicePreferences)discovered[uuid];
                                    if (null != previousPreferences && null != previousPreferences.IpAddress)
                                    {
                                        _serverDiscovered.Remove(previousPreferences.IpAddress);
                                        _serverDiscovered.Add(ipAddress, preferences);
                                        discovered.Remove(uuid);
                                        discovered.Add(uuid, preferences);
                                    }
                                }
                            }
                            else if (!uuidIpMap.ContainsKey(uuid))
                            {
                                _serverDiscovered.Add(ipAddress, preferences);
                                discovered.Add(uuid, preferences);
                            }
                        }
                    }
                    else
                    {
                        string errorMsg = string.Format("Failed to get device preferences by (key, info): ({0}, {1})", ipAddress, cscInfo);
                        Logger.Error(errorMsg);
                    }
                }
                else
                {
                    Logger.Error("Invalided ipAddress provided by KX: " + ipAddress);                    
                }
                line = reader.ReadLine();
            }

            QueryDnsNames(needDnsNameList); // query DNS names for needDnsNameList asynchronously and remove entries from the list after query
            // Any id that also appeared on a skipped line, such as one already in favorites, has
            // its entry removed by its stored address. The result is the same whichever line
            // arrived first.
            foreach (string uuid in discovered.Keys)    //clean up server discovery list
            {
                if (uuidIpMap.ContainsKey(uuid))
                {
                    DevicePreferences preferences = (DevicePreferences)discovered[uuid];
                    if (preferences != null && preferences.IpAddress != null)
                    {
                        _serverDiscovered.Remove(preferences.IpAddress);
                    }
                }
            }

            // if sort by dns name is selected, switch to sort by IP address 
            // since we don't have dns name info.            
            int sortMethod = (_sortMethod == FDUtils.SORT_BY_DNSNAME) ? FDUtils.SORT_BY_IPADDRESS : _sortMethod;
            // Built from _serverDiscovered after the cleanup above, so removed ids do not appear
            // in the list.
            return FDUtils.BuildDeviceShowList(_serverDiscovered, sortMethod);
        }

        /// <summary>
        /// A port of -1 means the stored broadcast port. A null result returns an empty string and
        /// leaves the previous _clientDiscovered table in place.
        /// </summary>
        private string ClientDiscovery(int port)
        {

            Dictionary<string, Dictionary<string, string>> discovered = Discovery.ClientDiscovery(port == -1 ? _broadcastPort : port);
            if (null == discovered)
            {
                return "";
            }

            _clientDiscovered = new Hashtable();
            Dictionary<string, Dictionary<string, string>>.Enumerator enumerator = discovered.GetEnumerator();

            List<DevicePreferences> needDnsNameList = new List<DevicePreferences>();
            while (enumerator.MoveNext())
            {
                string ipAddress = enumerator.Current.Key;
                Dictionary<string, string> cscInfo = enumerator.Current.Value;
                // Addresses already in favorites also fall through to the else branch and are
                // logged as parse failures.
                if (!string.IsNullOrEmpty(ipAddress) && null != cscInfo && !_favoriteDevices.ContainsKey(ipAddress))
                {
                    DevicePreferences preferences = FDUtils.GetDevicePreferencesFromCSC(ipAddress, cscInfo, needDnsNameList);
                    if (null != preferences)
                    {
                        _clientDiscovered.Add(ipAddress, preferences);
                    }
                }
                else
                {
                    Logger.Error("Failed to parse client discovery data");
                }
            }

            // Blocks until every queued entry has a DNS name or the marker, so the list built next
            // shows final names.
            QueryDnsNames(needDnsNameList); // query DNS names for needDnsNameList asynchronously and remove entries from the list after query

            // if sort by dns name is selected, switch to sort by IP address 
            // since we don't have dns name info.            
            int sortMethod = (_sortMethod == FDUtils.SORT_BY_DNSNAME) ? FDUtils.SORT_BY_IPADDRESS : _sortMethod;
            return FDUtils.BuildDeviceShowList(_clientDiscovered, sortMethod);
        }

        #endregion discovery helpers

        #region favorite devices file read / write
        /// <summary>
        /// Removes the node for each delimited key that is present and ignores keys that have no
        /// node. It returns true whenever the save succeeds, even if nothing matched.
        /// </summary>
        private bool DeleteDevicesFromFile(string deleteDevices)
        {
            if (string.IsNullOrEmpty(deleteDevices))
            {
                return false;
            }

            XmlDocument doc = Utils.GetXmlDocument(FilePath);
            if (null == doc)
            {
                Logger.Error("cannot open file");
                return false;
            }

            XPathNavigator navigator = doc.CreateNavigator();
            string[] deleteKeys = deleteDevices.Split(new[] { FDUtils.DELIMITER }, StringSplitOptions.None);
            for (int i = 0; i < deleteKeys.Length; i++)
            {
                string xPath = "preferences/root[@type='user']/node[@name='JalsarixDevices']/node[@name='" + deleteKeys[i] + "']";
                XPathNavigator deleteNode = navigator.SelectSingleNode(xPath);
                if (null != deleteNode)
                {
                    deleteNode.DeleteSelf();
                }
            }

            try
            {
                doc.Save(FilePath);
            }
            catch (Exception e)
            {
                string errMsg = "Falied to delete node from " + FilePath;
                Logger.Error(errMsg, e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A key without a node gets a full node appended from the FromDevPreferences transform.
        /// For an existing node, the eight listed entries are deleted and replaced from the
        /// FromDevPrefEntries transform, and any other entries in that node stay as they are in the
        /// file.
        /// </summary>
        private bool AddDevicesToFile(Hashtable addDevices)
        {
            XmlDocument doc = Utils.GetXmlDocument(FilePath);
            if (null == doc)
            {
                // When the file is missing, the template is used and the file is created at
                // FilePath on save.
                Logger.Info("cannot open file:" + FilePath);
                
                // FilePath doesn't exist.
                // Try to read template from application installation dir.
                doc = Utils.GetPrefernecesTemplate("DevPreferencesTemplate.xml");
            }

            XPathNavigator navigator = doc.CreateNavigator();
            IDictionaryEnumerator enumerator = addDevices.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // Serialized once per device with its key as the node name. Both branches below
                // append from this same text.
                string ss = Utils.Serialize(new XmlDevicePreferences((DevicePreferences)enumerator.Value, (string)enumerator.Key));

                string xPath = "preferences/root[@type='user']/node[@name='JalsarixDevices']/node[@name='" + enumerator.Key + "']";
                if (null == navigator.SelectSingleNode(xPath))
                {
                    navigator.SelectSingleNode("preferences/root[@type='user']/node[@name='JalsarixDevices']").AppendChild(Utils.GetTransformedXml("FromDevPreferences.xslt", ss));
                }
                else
                {
                    XPathNavigator xPathNavigator;
                    xPathNavigator = navigator.SelectSingleNode(xPath + "/map/entry[@key='g3ConnectionSpeed']");
                    if (xPathNavigator != null)
                    {
                        xPathNavigator.DeleteSelf();
                    }
                    xPathNavigator = navigator.SelectSingleNode(xPath + "/map/entry[@key='g3ColorDepth']");
                    if (xPathNavigator != null)
                    {
                        xPathNavigator.DeleteSelf();
                    }
                    xPathNavigator = navigator.SelectSingleNode(xPath + "/map/entry[@key='autoMountSmartCardReaderName']");
                    if (xPathNavigator != null)
                    {
                        xPathNavigator.DeleteSelf();
                    }
                    xPathNavigator = navigator.SelectSingleNode(xPath + "/map/entry[@key='ipAddress']");
                    if (xPathNavigator != null)
                    {
                        xPathNavigator.DeleteSelf();
                    }
                    xPathNavigator = navigator.SelectSingleNode(xPath + "/map/entry[@key='dnsName']");
                    if (xPathNavigator != null)
                    {
                        xPathNavigator.DeleteSelf();
                    }
                    xPathNavigator = navigator.SelectSingleNode(xPath + "/map/entry[@key='description']");
                    if (xPathNavigator != null)
                    {
                        xPathNavigator.DeleteSelf();
                    }
                    xPathNavigator = navigator.SelectSingleNode(xPath + "/map/entry[@key='port']");
                    if (xPathNavigator != null)
                    {
                        xPathNavigator.DeleteSelf();
                    }
                    xPathNavigator = navigator.SelectSingleNode(xPath + "/map/entry[@key='productType']");
                    if (xPathNavigator != null)
                    {
                        xPathNavigator.DeleteSelf();
                    }
                    navigator.SelectSingleNode(xPath + "/map").AppendChild(Utils.GetTransformedXml("FromDevPrefEntries.xslt", ss));
                }
            }

            // A failed save is logged as a warning and returns false, so callers skip the reload
            // and memory keeps the last saved state.
            try
            {
                doc.Save(FilePath);
            }
            catch (Exception e)
            {
                string errMsg = "Falied to add/modify " + FilePath;
                Logger.Warn(errMsg, e);
                return false;
            }
            return true;
        }
        #endregion favorite devices file read / write

        /// <summary>
        /// Set broadcast port.
        /// Port scan manager is responsible to call SetBroadcastPort when
        /// port scan manager is reloaded to reload client discovery.
        /// </summary>
        public void SetBroadcastPort(int port)
        {
            // Acts only on a changed port within 0 to 65535. It persists through a newly created
            // ApplicationPreferencesManager and copies every other field unchanged. The in-memory
            // port is updated even if persisting throws.
            if ((_broadcastPort != port) && (port <= 65535) && (port >= 0))
            {
                // persist app preferences
                ApplicationPreferencesManager manager = new ApplicationPreferencesManager();
                ApplicationPreferences oldPreferences = manager.AppPreferences;

                ApplicationPreferences newPreferences = new ApplicationPreferences(oldPreferences.LogEnabled, oldPreferences.EnableLaunchInFS, oldPreferences.KeyboardType,
                    oldPreferences.SingleMouseExitHotKey, oldPreferences.ScalingHotKey, oldPreferences.KeyboardMenuHotKey, oldPreferences.ConnectionExitHotKey,
                    port, oldPreferences.Screen, oldPreferences.EnableLaunchWithSMM, oldPreferences.EnableLaunchWithScaling, oldPreferences.PinMenuToolbar,
                    oldPreferences.ScanDisplayInterval, oldPreferences.PortScanInterval, oldPreferences.ScanThumbnailSize, oldPreferences.ScanOrientation,
                    oldPreferences.AlwaysShowToolbar, oldPreferences.AlwaysShowStatusBar, oldPreferences.DisableHardwareAcceleration,
                    oldPreferences.AdjustFullScreenToTarget, oldPreferences.CursorShape);

                try
                {
                    manager.PersistAppPreferences(newPreferences);
                }
                catch (Exception e)
                {
                    Logger.Error("Exception on saving Application preferences", e);
                }

                _broadcastPort = port;
            }
        }

        public int GetBroadcastPort()
        {
            return _broadcastPort;
        }

        /// <summary>
        /// validate client (IPv4/IPv6) or dns name
        /// </summary>
        public bool ValidateIpAddress(string addr)
        {
            bool valid = false;
            if (!string.IsNullOrEmpty(addr))
            {
                IPAddress ipAddr;
                if (IPAddress.TryParse(addr, out ipAddr))
                {
                    if (!ipAddr.IsIPv6LinkLocal)
                    {
                        valid = true;
                    }
                }
                else
                {
                    try
                    {
                        Dns.GetHostAddresses(addr);

                        valid = true;
                    }
                    catch (Exception e)
                    {
                        string errMsg = "Failed to resolve the hostname " + addr;
                        Logger.Error(errMsg, e);
                    }
                }
            }
            return valid;
        }

        /// <summary>
        /// Query dns names for a list of device preferences asynchronously.
        /// It removes the DevicePreferences from the given list after query.
        /// This method is blocking.
        /// </summary>
        private void QueryDnsNames(List<DevicePreferences> dnsRequiredList)
        {
            // base case
            if (null == dnsRequiredList || 0 == dnsRequiredList.Count)
            {
                return;
            }

            // create queries from the list
            AutoResetEvent evt = new AutoResetEvent(false);
            // mtx guards the list and the DnsName writes. Queries are issued while holding it, so
            // an early callback waits until every query has started. That way the count cannot
            // reach zero and set the event too soon.
            object mtx = new object();
            AsyncCallback callback = asyncResult =>
                                         {
                                             DevicePreferences preferences = (DevicePreferences)asyncResult.AsyncState;
                                             string dnsName = preferences.IpAddress;
                                             try
                                             {
                                                 dnsName = Dns.EndGetHostEntry(asyncResult).HostName;
                                             }
                                             catch (Exception e)
                                             {
                                                 Logger.Error("A error occurred while attempting to DNS GetHostEntry, ip=" + preferences.IpAddress +
                                                              ", dnsName=" + preferences.DnsName + ", error=" + e.Message);
                                             }
                                             if (preferences.IpAddress.Equals(dnsName))
                                             {
                                                 dnsName = FDUtils.CANNOT_BE_RESOLVED;
                                             }

                                             lock (mtx)
                                             {
                                                 preferences.DnsName = dnsName;
                                                 dnsRequiredList.Remove(preferences);
                                                 // signal event if we've resolved them all
                                                 if (0 == dnsRequiredList.Count)
                                                 {
                                                     evt.Set();
                                                 }
                                             }
                                         };

            // query all
            lock (mtx)
            {
                // Iterates over a copy, because both the catch block and the callbacks remove
                // items from the list during the loop.
                foreach (DevicePreferences preferences in dnsRequiredList.ToArray())
                {
                    try
                    {
                        Dns.BeginGetHostEntry(preferences.IpAddress, callback, preferences);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("A error occurred while attempting to DNS GetHostEntry, ip=" + preferences.IpAddress +
                                     ", dnsName=" + preferences.DnsName + ", error=" + e.Message);
                        preferences.DnsName = FDUtils.CANNOT_BE_RESOLVED;
                        dnsRequiredList.Remove(preferences);
                        if (0 == dnsRequiredList.Count)
                        {
                            evt.Set();
                        }
                    }
                }
            }

            // wait for result
            evt.WaitOne();
            // Reached only after every entry has been removed, each one having been given either a
            // resolved name or the marker.
            evt.Close();
        }
    }

}
