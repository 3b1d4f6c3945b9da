/*
 * Loads and saves the settings of one device, identified by its address, in a single
 * DeviceTree.xml file in Utils.HOME_DIR. The constructor reads that device's node, transforms it
 * with an XSLT and deserializes the result. It falls back to a default XmlDevicePreferences when
 * the file or the node is missing, or when the XML cannot be deserialized.
 * PersistDevicePreferences writes the given preferences back into the same tree, either creating
 * the device node or replacing its entries, then updates the in-memory copy and saves the file.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using log4net;
using log4net.Core;

using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui.Preferences
{
    public class DevicePreferencesManager
    {
        /// <summary>
        /// Every manager reads and writes this one file, and devices are told apart only by the
        /// name attribute of their node.
        /// </summary>
        private static readonly string Filepath = Path.Combine(Utils.HOME_DIR, "DeviceTree.xml");

        private static readonly ILog Logger = LogManager.GetLogger(typeof(DevicePreferencesManager));

        private readonly string _deviceAddress;

        public string DeviceAddress
        {
            get { return _deviceAddress; }
        }
        /// <summary>
        /// This is set from storage at construction and replaced by PersistDevicePreferences;
        /// outside code can only read it.
        /// </summary>
        public DevicePreferences DevicePreferences { get; private set; }

        public DevicePreferencesManager(string deviceAddress)
        {
            _deviceAddress = deviceAddress;
            XmlDevicePreferences preferences = LoadPreferences(DeviceAddress);
            DevicePreferences = new DevicePreferences(preferences);
        }

        /// <summary>
        /// Three paths return the default object: GetXmlDocument returns null, no node exists for
        /// this address, or XmlSerializer rejects the transformed XML with
        /// InvalidOperationException. Only the last case is logged as a warning. The default
        /// carries the address as its seventh argument and 40 and 120 as buffer sizes.
        /// </summary>
        private static XmlDevicePreferences LoadPreferences(string deviceAddress)
        {
            XmlDocument doc = Utils.GetXmlDocument(Filepath);
            if (doc == null)
            {
                Logger.Debug(Filepath + " not found, using default DevicePreferences");
                return new XmlDevicePreferences(null, null, null, null, null, null, deviceAddress, null, null, null, null, null, null, false, true, null, null, 40, false, null, null, 120);
            }
            // The address goes into the XPath as a quoted literal, so the lookup matches the name
            // attribute exactly.
            XmlNode node =
                doc.SelectSingleNode("preferences/root[@type='user']/node[@name='JalsarixDevices']/node[@name='" + deviceAddress + "']");

            //if node is null it means we are getting preferences for the first time
            if (node != null)
            {
                // The transformed text is what XmlSerializer reads as an XmlDevicePreferences
                // below.
                string transformedXml = Utils.GetTransformedXml("ToDevPreferences.xslt", node.OuterXml);
                /// deserialize
                XmlSerializer deserializer = new XmlSerializer(typeof(XmlDevicePreferences));
                XmlDevicePreferences preferences;
                try
                {
                    preferences = (XmlDevicePreferences)deserializer.Deserialize(new StringReader(transformedXml));
                }
                catch (InvalidOperationException ioe)
                {
                    Logger.Warn("Error Reading XmlDevicePreferences, using default", ioe);
                    preferences = new XmlDevicePreferences(null, null, null, null, null, null, deviceAddress, null, null, null, null, null, null, false, true, null, null, 40, false, null, null, 120);
                }
                return preferences;
            }
            return new XmlDevicePreferences(null, null, null, null, null, null, deviceAddress, null, null, null, null, null, null, false, true, null, null, 40, false, null, null, 120);
        }

        /// <summary>
        /// Serializes the preferences together with this manager's address, then merges them into
        /// the document. If the device has no node yet, FromDevPreferences.xslt produces a whole
        /// node that is appended under JalsarixDevices. Otherwise the known entries are removed and
        /// FromDevPrefEntries.xslt appends fresh ones. The in-memory DevicePreferences is replaced
        /// before the file is saved, so after a failed save, which is logged and rethrown, the new
        /// value still stays in memory.
        /// </summary>
        public void PersistDevicePreferences(DevicePreferences pref)
        {
            string xmlPref = Utils.Serialize(new XmlDevicePreferences(pref, DeviceAddress));

            XmlDocument doc = Utils.GetXmlDocument(Filepath);
            if (doc == null)
            {
                // With no file yet, a template supplies the JalsarixDevices parent node that the
                // append below needs.
                doc = Utils.GetPrefernecesTemplate("DevPreferencesTemplate.xml");
            }
            XPathNavigator navigator = doc.CreateNavigator();
            string xpath = "preferences/root[@type='user']/node[@name='JalsarixDevices']/node[@name='" + DeviceAddress + "']";
            if (navigator.SelectSingleNode(xpath) == null)
            {
                navigator.SelectSingleNode("preferences/root[@type='user']/node[@name='JalsarixDevices']").
                    AppendChild(Utils.GetTransformedXml("FromDevPreferences.xslt", xmlPref));
            }
            else
            {
                // Each known key is deleted before the new entries are appended, so saving a
                // setting again does not leave two entries with the same key.
                XPathNavigator node = navigator.SelectSingleNode(xpath + "/map/entry[@key='g3ConnectionSpeed']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='g3ColorDepth']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='g4ColorSubsampling']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='preferredConnectionType']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='noiseFilter']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='autoMountSmartCardReaderName']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='ipAddress']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='dnsName']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='description']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='port']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='productType']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='autoConnectAudio']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='connectPlaybackDevice']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='playbackDevice']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='playbackFormat']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='playbackBufferSize']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='connectCaptureDevice']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='captureDevice']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='captureFormat']");
                if (node != null)
                    node.DeleteSelf();
                node = navigator.SelectSingleNode(xpath + "/map/entry[@key='captureBufferSize']");
                if (node != null)
                    node.DeleteSelf();

                // This append runs after all the deletions, so the new entries are not themselves
                // removed.
                navigator.SelectSingleNode(xpath + "/map").
                    AppendChild(Utils.GetTransformedXml("FromDevPrefEntries.xslt", xmlPref));

            }
            DevicePreferences = pref;
            try
            {
                doc.Save(Filepath);
            }
            catch (Exception e)
            {
                Logger.Warn("Falied to persist " + Filepath, e);
                throw;
            }
        }
    }
}
