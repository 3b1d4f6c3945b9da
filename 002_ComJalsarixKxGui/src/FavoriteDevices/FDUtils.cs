/*
 * Helpers for favorite devices. They decrypt and parse the CSC_Info XML that a device returns, and
 * turn its values into a new DevicePreferences. They also sort the stored devices into one
 * delimited string for display. GetParsedCSCInfo builds a dictionary whose keys follow the
 * CSC_PARAM_ constants, and GetDevicePreferencesFromCSC reads that dictionary. BuildDeviceShowList
 * relies on SortDevices and ConvertStringArrayToString to lay out its result. IsIPv6Support checks
 * the local network interfaces for a routable IPv6 address.
 */
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Xml;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.RcCore;


namespace Com.Jalsarix.KxGui.FavoriteDevices
{
    static class FDUtils
    {
        private static ILog Logger = LogManager.GetLogger(typeof(FDUtils));
        // SoapParameter names for CheckServerCertificate call
        internal const string CSC_PARAM_DEVICE_Hostname = "Device.Hostname";
        /// <summary>
        /// These keys match what GetParsedCSCInfo builds: "Device." plus an attribute or element
        /// name. Device.Model therefore can only come from a Model attribute on the Device element.
        /// </summary>
        internal const string CSC_PARAM_DEVICE_IPAddress = "Device.IPAddress";
        internal const string CSC_PARAM_DEVICE_IPAddress_V6 = "Device.IPAddress_v6";
        internal const string CSC_PARAM_DEVICE_Name = "Device.Name";
        internal const string CSC_PARAM_DEVICE_Model = "Device.Model";
        internal const string CSC_PARAM_DEVICE_ID = "Device.id";
        // delimiter for storing device name/ip/dns list in file
        internal static string DELIMITER = "\u001E";
        /// <summary>
        /// DELIMITER separates entries within one list; DELIMITER_LIST separates the five parts of
        /// BuildDeviceShowList's result.
        /// </summary>
        internal static string DELIMITER_LIST = "\u001D";
        // sorting method
        internal static int SORT_BY_DESCRIPTION = 0;
        /// <summary>
        /// Values for sortMethod; SortDevices sorts by description for any value other than
        /// SORT_BY_IPADDRESS or SORT_BY_DNSNAME.
        /// </summary>
        internal static int SORT_BY_IPADDRESS = 1;
        internal static int SORT_BY_DNSNAME = 2;

        /// <summary>
        /// Marker value; BuildDeviceShowList writes an empty entry in place of any field that
        /// equals it.
        /// </summary>
        internal static string CANNOT_BE_RESOLVED = "CANNOT_BE_RESOLVED";

        // decryption key and iv to decrypt encrypted cscinfo (placeholders, supply the real values)
        private static readonly byte[] DECRYPT_KEY = new byte[32];
        private static readonly byte[] DECRYPT_IV = new byte[16];
        #region private helper method
        /// <summary>
        /// Decrypts Base64 text with AES in CBC mode. The decryptor is built from the key and IV
        /// passed in, and the plaintext is read back with a StreamReader. A CryptographicException,
        /// such as bad padding, is written to the console and gives null. Invalid Base64 raises a
        /// FormatException, which is not caught here.
        /// </summary>
        private static string Decrypt(string cipherData, byte[] key, byte[] iv)
        {
            try
            {
                var rijndael = new RijndaelManaged()
                {
                    Key = key,
                    IV = iv,
                    Mode = CipherMode.CBC,
                    KeySize = 256
                };

                using (var aes = rijndael)
                    using (var ms = new MemoryStream(Convert.FromBase64String(cipherData)))
                        using (var cs = new CryptoStream(ms, aes.CreateDecryptor(key , iv), CryptoStreamMode.Read))
                        {
                            return new StreamReader(cs).ReadToEnd();
                        }
            }
            catch (CryptographicException e)
            {
                Console.WriteLine("A Cryptographic error occurred: {0}", e.Message);
                return null;
            }
        }
        /// <summary>
        /// Text containing the &lt;CSC_Info&gt; tag is treated as plain XML. Anything else is
        /// treated as Base64 ciphertext, with trailing NUL characters removed first because Base64
        /// decoding rejects them.
        /// </summary>
        private static string DecryptCscInfo(string cscInfo)
        {
            // check if it is not encrypted
            if (cscInfo.Contains("<CSC_Info>"))
            {
                return cscInfo;
            }
            return Decrypt(cscInfo.TrimEnd('\0'), FDUtils.DECRYPT_KEY, FDUtils.DECRYPT_IV);
        }

        #endregion

        #region public methods

        // parse CSC_info returned by Device check server identity
        // populate result in the dictionary
        internal static Dictionary<string, string> GetParsedCSCInfo(string response)
        {
            // Returns null when decryption gives null or the XML does not parse, and an empty
            // dictionary when there is no CSC_Info/Device element. Other exceptions from
            // decryption are not caught and reach the caller.
            Dictionary<string, String> result = new Dictionary<string, String>();
            XmlDocument doc = new XmlDocument();
            // With no resolver, DTDs and external entities named in the response are not fetched.
            doc.XmlResolver = null;
            XmlNode child;
            try
            {
                // Decryption runs inside the try, but only XmlException is caught; a null from a
                // failed decryption is logged and returns null before LoadXml is reached.
                response = FDUtils.DecryptCscInfo(response);
                if (response == null)
                {
                    Logger.Error("Error decrypting kx CSC_Info params");
                    return null;
                }
                doc.LoadXml(response);
            }
            catch (XmlException e)
            { 
                Logger.Error("Error parsing kx CSC_Info params", e);
                return null;
            }
            // Each attribute of the Device element becomes a "Device."-prefixed entry, so
            // Model="X" gives Device.Model = X. Dictionary.Add throws on a duplicate key, so a
            // Name attribute together with a Name child element makes this method throw
            // ArgumentException.
            child = doc.SelectSingleNode("CSC_Info/Device");
            if (child != null)
            {
                foreach (XmlAttribute attr in child.Attributes)
                {
                    result.Add("Device." + attr.Name, attr.Value);
                }
            }
            // name
            child = doc.SelectSingleNode("CSC_Info/Device/" + "Name");
            if (child != null)
            {
                result.Add(CSC_PARAM_DEVICE_Name, child.InnerText);
            }
            // host
            child = doc.SelectSingleNode("CSC_Info/Device/" + "Hostname");
            if (child != null)
            {
                result.Add(CSC_PARAM_DEVICE_Hostname, child.InnerText);
            }
            // ipv4
            child = doc.SelectSingleNode("CSC_Info/Device/" + "IPAddress");
            if (child != null)
            {
                result.Add(CSC_PARAM_DEVICE_IPAddress, child.InnerText);
            }
            // ipv6
            child = doc.SelectSingleNode("CSC_Info/Device/" + "IPAddress_v6");
            if (child != null)
            {
                result.Add(CSC_PARAM_DEVICE_IPAddress_V6, child.InnerText);
            }            
            return (result);
        }
        //
        // Build one string from the sorted ip addresses, descriptions, dns names, keys
        // and the sort method; entries of a list are separated by the record separator,
        // the lists by the group separator
        //

        internal static string BuildDeviceShowList(Hashtable table, int sortMethod)
        {
            // Five parts, in this order: IP addresses, descriptions, DNS names, keys, then the
            // sort method as a number.
            string[] devicesInfo = new string[5];

            if (table != null && table.Count > 0)
            {
                try
                {
                    int count = table.Count;
                    string[] descriptions = new string[count];
                    string[] ipAddresses = new string[count];
                    string[] dnsNames = new string[count];
                    string[] keys = new string[count];
                    // Sorted once, and all four lists are filled from this one order, so position
                    // i refers to the same device in each list.
                    var ds = FDUtils.SortDevices(table, sortMethod);

                    if (ds != null)
                    {
                        for (int i = 0; i < (count); i++)
                        {
                            keys[i] = ds[i].Key;
                        }
                        for (int i = 0; i < (count); i++)
                        {
                            // An unresolved value stays null, and StringBuilder.Append adds
                            // nothing for a null string, so that entry comes out empty between two
                            // delimiters.
                            if (ds[i].Description != FDUtils.CANNOT_BE_RESOLVED)
                                descriptions[i] = ds[i].Description;
                        }
                        for (int i = 0; i < (count); i++)
                        {
                            if (ds[i].IpAddress != FDUtils.CANNOT_BE_RESOLVED)
                                ipAddresses[i] = ds[i].IpAddress;
                        }
                        for (int i = 0; i < (count); i++)
                        {
                            if (ds[i].DnsName != FDUtils.CANNOT_BE_RESOLVED)
                                dnsNames[i] = ds[i].DnsName;
                        }
                        devicesInfo[0] = ConvertStringArrayToString(ipAddresses, FDUtils.DELIMITER);
                        devicesInfo[1] = ConvertStringArrayToString(descriptions, FDUtils.DELIMITER);
                        devicesInfo[2] = ConvertStringArrayToString(dnsNames, FDUtils.DELIMITER);
                        devicesInfo[3] = ConvertStringArrayToString(keys, FDUtils.DELIMITER);
                        devicesInfo[4] = sortMethod.ToString();
                        // For two devices sorted by IP address, the result reads ip1 D ip2 L desc1
                        // D desc2 L dns1 D dns2 L key1 D key2 L 1, where D is DELIMITER and L is
                        // DELIMITER_LIST.
                        string final_list = ConvertStringArrayToString(devicesInfo, FDUtils.DELIMITER_LIST);
                        return (final_list);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from sorting or joining is logged, and control falls through
                    // to return an empty string, as it also does for a null or empty table.
                    FDUtils.Logger.Error("BuildDeviceShowList failed: " + e.Message);
                }
            }
            return ("");
        }

        /// <summary>
        /// Holds one device's key and display fields, so the devices can be sorted as an array and
        /// then read back in order.
        /// </summary>
        internal class SortedDeviceSelection
        {
            public string Key { get; private set; }
            public string IpAddress { get; private set; }
            public string DnsName { get; private set; }
            public string Description { get; private set; }
            public SortedDeviceSelection(string key, string ipAddress, string dnsName, string description)
            {
                this.Key = key;
                this.IpAddress = ipAddress;
                this.DnsName = dnsName;
                this.Description = description;
            }
        }

        /// <summary>
        /// Copies each table entry into an array in enumeration order and sorts it in place. Each
        /// key must be a string and each value a DevicePreferences. Sorting by IP address or
        /// description calls CompareTo on the field, so that field must be non-null; the DNS sort
        /// uses string.Compare, which accepts nulls. Array.Sort is not stable, so devices with
        /// equal values can come out in any order.
        /// </summary>
        internal static SortedDeviceSelection[] SortDevices(Hashtable table, int sortMethod)
        {
            if (table == null)
                return null;

            // pack all selected favorite devices into an array, so we can sort later
            SortedDeviceSelection[] ds = new SortedDeviceSelection[table.Count];
            IDictionaryEnumerator en = table.GetEnumerator();
            int i = 0;
            while (en.MoveNext())
            {
                DevicePreferences appdd = (DevicePreferences)en.Value;
                ds[i] = new SortedDeviceSelection((string)en.Key,
                                                  appdd.IpAddress,
                                                  appdd.DnsName,
                                                  appdd.Description);
                ++i;
            }

            //sort
            if (sortMethod == SORT_BY_IPADDRESS)
                //sort by ipaddress
                Array.Sort(ds, (dev1, dev2) => dev1.IpAddress.CompareTo(dev2.IpAddress));
            else if (sortMethod == SORT_BY_DNSNAME)
            {
                //sort by dnsname
                Array.Sort(ds, (dev1, dev2) =>
                {
                    // A null DNS name sorts before any name, so devices without a name come
                    // first.
                    return string.Compare(dev1.DnsName, dev2.DnsName);
                });

            }
            else
                //sort by description
                Array.Sort(ds, (dev1, dev2) => dev1.Description.CompareTo(dev2.Description));
            return (ds);
        }

        /// <summary>
        /// Puts the delimiter only between entries, so n entries give n-1 delimiters, and a null
        /// entry adds nothing. For example, {"a", null, "c"} joined with ";" gives "a;;c", and an
        /// empty array gives "".
        /// </summary>
        internal static String ConvertStringArrayToString(String[] array, String delimiter)
        {
            StringBuilder builder = new StringBuilder();
            if (array.Length > 0)
                builder.Append(array[0]);
            for (int i = 1; i < array.Length; i++)
            {
                builder.Append(delimiter);
                builder.Append(array[i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Builds a new DevicePreferences from parsed CSC parameters for the device whose address
        /// is in key. Returns null for an empty key. It also logs and returns null when the CSC
        /// info gives no name; a null cscParams always ends there. A device with no host name is
        /// also added to dnsRequiredList, which must then be non-null.
        /// </summary>
        internal static DevicePreferences GetDevicePreferencesFromCSC(string key, Dictionary<string, string> cscParams, List<DevicePreferences> dnsRequiredList)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            var dnsName = (string)null;
            //key is device ip address
            var ipAddress = key;
            var deviceName = (string)null;
            var deviceType = (string)null;
            //try to get parameters from parsed cscInfo
            if (cscParams != null)
            {
                foreach (var keyValue in cscParams)
                {
                    // Only the name, host name and model are read in this loop; the IPv6 address
                    // is looked up separately below.
                    switch (keyValue.Key)
                    {
                        case CSC_PARAM_DEVICE_Name:
                            deviceName = keyValue.Value;
                            break;
                        case CSC_PARAM_DEVICE_Hostname:
                            dnsName = keyValue.Value;
                            break;
                        case CSC_PARAM_DEVICE_Model:
                            var value = keyValue.Value;
                            var index = 0;
                            // A model without "DKX2-101" in it is cut at its first hyphen, unless
                            // that hyphen is the first character, so "ABC-123" becomes "ABC".
                            // Models containing "DKX2-101" are kept whole so that their full
                            // string can match a case below.
                            if(keyValue.Value.IndexOf("DKX2-101") < 0)
                            {
                                index = keyValue.Value.IndexOf("-");
                                if(index > 0)
                                {
                                    value = keyValue.Value.Substring(0, index);
                                }
                            }

                            // Known model values map to display names; any other value becomes the
                            // device type unchanged, so "ABC" stays "ABC".
                            switch (value)
                            {
                                case "DKX3":
                                    deviceType = "Dominion KX G3";
                                    break;
                                case "DKX2":
                                    deviceType = "Dominion KX G2";
                                    break;
                                case "DKX":
                                    deviceType = "Dominion KX G1";
                                    break;
                                case "DKSX2":
                                    deviceType = "Dominion KSX G2";
                                    break;
                                case "DKSX":
                                    deviceType = "Dominion KSX G1";
                                    break;
                                case "DKX2-101-V2":
                                    deviceType = "KX101 G2";
                                    break;
                                case "DKX2-101":
                                    deviceType = "KX101 G1";
                                    break;
                                case "DLX":
                                    deviceType = "Dominion LX";
                                    break;
                                case "IP-Reach":
                                    deviceType = "IP-Reach";
                                    break;
                                case "USTIP":
                                    deviceType = "UST-IP G1";
                                    break;
                                default:
                                    deviceType = value;
                                    break;
                            }

                            break;
                    }
                }
                
                // For ipv6 link local address, we should  try to get CSC_PARAM_DEVICE_IPAddress_V6
                // since otherwise login will not work because we can not connect to linklocal address
                key = ipAddress;
                IPAddress parsedIP = null;
                if (!string.IsNullOrEmpty(key))
                {
                    try
                    {
                        // A key that is not an address, such as a host name, leaves parsedIP null,
                        // and ipAddress keeps the key.
                        parsedIP = System.Net.IPAddress.Parse(key);
                    }
                    catch (Exception)
                    {
                    }
                }
                if (parsedIP != null)
                {
                    // Only a link-local IPv6 key is replaced, and only when a Device.IPAddress_v6
                    // entry exists. For example, key fe80::1 with Device.IPAddress_v6 =
                    // 2001:db8::5 gives an ipAddress of 2001:db8::5.
                    if (parsedIP.IsIPv6LinkLocal &&
                            cscParams.ContainsKey(CSC_PARAM_DEVICE_IPAddress_V6))
                    {
                        ipAddress = cscParams[CSC_PARAM_DEVICE_IPAddress_V6];
                    }
                }
            }
     
            //create a new device

            if (!string.IsNullOrEmpty(deviceName) && !string.IsNullOrEmpty(ipAddress))
            {
                // Only the address, name, host name and device type come from the CSC info; every
                // other argument is a fixed value for a new entry.
                var devicePreference = new DevicePreferences(null, null, null, null, null, null, null,
                    ipAddress,
                    deviceName,
                    dnsName,
                    deviceType,
                    null,
                    false,
                    true, null, null, 40, false, null, null, 120
                );

                //Add to a list we need to tell user to fix DNS issue later.
                if (string.IsNullOrEmpty(dnsName))
                {
                    // A device with no host name is still returned; the list only collects such
                    // devices for the caller to handle.
                    dnsRequiredList.Add(devicePreference);
                }
                return devicePreference;
            }
            else
            {
                Logger.Error("Cannot find device name from CSC Info");
                return null;
            }
        }

        /// <summary>
        /// Check whether an ethernet or wireless interface has an ipv6 address
        /// that is not link local, site local or multicast
        /// </summary>
        /// <returns>
        /// Return true if there is such an ipv6 address
        /// </returns>
        internal static bool IsIPv6Support()
        {
            // Returns at the first qualifying address. Interfaces are filtered by the text of
            // their type name, so any type whose name contains Ethernet or Wireless is checked.
            foreach (System.Net.NetworkInformation.NetworkInterface networkInterface in
                     System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!networkInterface.NetworkInterfaceType.ToString().Contains("Ethernet") &&
                        !networkInterface.NetworkInterfaceType.ToString().Contains("Wireless"))
                    continue;
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ipAddress in
                         networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (ipAddress.Address.AddressFamily.Equals(System.Net.Sockets.AddressFamily.InterNetworkV6) &&
                            !ipAddress.Address.IsIPv6LinkLocal &&
                            !ipAddress.Address.IsIPv6SiteLocal &&
                            !ipAddress.Address.IsIPv6Multicast)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion
    }
}
