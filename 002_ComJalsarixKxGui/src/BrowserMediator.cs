/*
 * Connects a page hosted in a WinForms WebBrowser with the remote console loader, the scan window
 * and the favorite devices store. The class is marked ComVisible so that its public methods can be
 * reached through COM. Port lists arrive as newline-separated strings. They are split, checked for
 * equal lengths and then handed to the loader or turned into port objects for a scan window.
 * Loader events flow back the other way as calls to script functions in the "container_sidebar"
 * frame. Init must run before loader events reach the page, Cleanup undoes it, and _scanFrame
 * allows at most one scan window at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using log4net;
using Com.Jalsarix.KxGui.FavoriteDevices;
using Com.Jalsarix.KxGui.Scan;
using System.Diagnostics;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.KxGui.Preferences;


namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// Helpers for the string lists and numbers that arrive from the page as text.
    /// </summary>
    static class ExtensionMethods
    {
        /// <summary>
        /// A null or empty string gives a one-element array holding "", so an empty list still
        /// counts as one entry when lengths are compared. For example, "a\nb" gives ["a","b"] and
        /// "" gives [""]. Only '\n' splits, so "a\r\nb" gives ["a\r","b"].
        /// </summary>
        public static string[] SplitOnNewline(this String s)
        {
            if (String.IsNullOrEmpty(s)) return new String[] { "" };
            return s.Split('\n');
        }
        /// <summary>
        /// Any text that Int32.TryParse rejects becomes 0, including null, "abc" and values beyond
        /// the Int32 range. For example, "12" gives 12 and "x" gives 0. A bad monitor index or
        /// position therefore becomes 0 instead of throwing.
        /// </summary>
        public static int ParseInt(this String s)
        {

            int result = 0;

            if (Int32.TryParse(s, out result))
                return result;
            else
                return 0;
        }
    }

    [ComVisible(true)]
    public class BrowserMediator
    {
        /// <summary>
        /// One logger is shared by all instances; it records requests and initialization failures.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(BrowserMediator));

        private readonly WebBrowser _browser;
        private readonly IRemoteConsoleLoaderMgmt _remoteConsoleLoaderManger;
        private readonly FavoriteDevicesManager _favoriteDevicesManager;
        private readonly ApplicationPreferencesManager _applicationPreferencesManager;
        private readonly DevicePreferencesManager _devicePreferencesManager;
        /// <summary>
        /// Holds the single open scan window, or null when none is open. Scan sets it, and
        /// ScanFrameClosed disposes it and clears it again.
        /// </summary>
        private ScanFrame _scanFrame = null;
        /// <summary>
        /// Decides whether Init creates the loader and subscribes to its events, or only updates
        /// the existing loader. Cleanup sets it back to false.
        /// </summary>
        private Boolean _initialized = false;

        internal BrowserMediator(WebBrowser browser, FavoriteDevicesManager favoriteDevicesManager,  
            IRemoteConsoleLoaderMgmt remoteConsoleLoaderManger, ApplicationPreferencesManager applicationPreferencesManager,
            DevicePreferencesManager devicePreferencesManager)
        {
            _browser = browser;
            _remoteConsoleLoaderManger = remoteConsoleLoaderManger;
            _favoriteDevicesManager = favoriteDevicesManager;
            _applicationPreferencesManager = applicationPreferencesManager;
            _devicePreferencesManager = devicePreferencesManager;
        }

        /// <summary>
        /// With a null frame the script runs in the top-level document; otherwise it runs in the
        /// named child frame. Every exception is caught and discarded, so a missing document, an
        /// unknown frame or a failing script function has no visible effect.
        /// </summary>
        private void InvokeScript(string script, string frame, object[] param)
        {
            try
            {
                HtmlDocument document = frame == null ? _browser.Document : _browser.Document.Window.Frames[frame].Document;
                document.InvokeScript(script, param);
            }
            catch
            {
                // Failed to call script.
            }
        }

        /// <summary>
        /// Runs the script with arguments in the top-level document.
        /// </summary>
        private void InvokeScript(string script, object[] param)
        {
            InvokeScript(script, null, param);
        }

        /// <summary>
        /// Same frame lookup and swallowed exceptions as the overload with arguments, but calls the
        /// script with no arguments.
        /// </summary>
        private void InvokeScript(string script, string frame)
        {
            try
            {
                HtmlDocument document = frame == null ? _browser.Document : _browser.Document.Window.Frames[frame].Document;
                document.InvokeScript(script);
            }
            catch
            {
                // Failed to call script.
            }
        }

        /// <summary>
        /// The cast to string is needed because a bare null would match both the string-frame
        /// overload and the object[] overload, and the call would not compile.
        /// </summary>
        private void InvokeScript(string script)
        {
            InvokeScript(script, (string)null);
        }

        /// <summary>
        /// On the first call it creates the loader and attaches the three event handlers; later
        /// calls only update the loader with the new parameters, so the handlers are never attached
        /// twice. A failure is logged and ends the method early. On the first call that leaves
        /// _initialized false and skips setting ScriptErrorsSuppressed.
        /// </summary>
        public void Init(string parameters)
        {
            if (_initialized)
            {
                Logger.Debug("Re-Initializing the new RemoteConsoleLoader");
                try
                {
                    // Exceptions from updating are caught in the same way as during first
                    // initialization below.
                    _remoteConsoleLoaderManger.UpdateRemoteConsoleLoader(parameters);
                }
                catch (System.Xml.XmlException e)
                {
                    Logger.Error("Exception on parsing parameters. RemoteConsoleLoader initialization failed.", e);
                    return;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception on intializing the RemoteConsole Loader. RemoteConsoleLoader initialization failed.", e);
                    return;
                }
            }
            else
            {
                Logger.Debug("Initializing the new RemoteConsoleLoader");
                try
                {
                    _remoteConsoleLoaderManger.InitRemoteConsoleLoader(parameters);
                }
                catch(System.Xml.XmlException e)
                {
                    Logger.Error("Exception on parsing parameters. RemoteConsoleLoader initialization failed.", e);
                    return;
                }
                catch (Exception e)
                {
                    Logger.Error("Exception on intializing the RemoteConsole Loader. RemoteConsoleLoader initialization failed.", e);
                    return;
                }
                // The handlers are attached only after InitRemoteConsoleLoader succeeds, and the
                // flag is set last. A failed first Init can therefore be retried as a first-time
                // initialization.
                RemoteConsoleLoader rcLoader = _remoteConsoleLoaderManger.RemoteConsoleLoader;
                rcLoader.KvmConnectedEvent += new RemoteConsoleLoader.KvmConnectedHandler(JacConnected);
                rcLoader.KvmDisconnectedEvent += new RemoteConsoleLoader.KvmDisconnectedHandler(JacDisconnected);
                rcLoader.KvmSwitchedEvent += new RemoteConsoleLoader.KvmSwitchedHandler(JacSwitched);
                _initialized = true;
            }
            // Reached only when initializing or updating succeeded.
            _browser.ScriptErrorsSuppressed = true;
        }

        public void Cleanup()
        {
            Logger.Debug("Cleaningup the RemoteConsoleLoader");
            // When no loader exists, no handlers are detached and the loader is not cleaned up,
            // but the scan window is still closed.
            RemoteConsoleLoader rcLoader = _remoteConsoleLoaderManger.RemoteConsoleLoader;
            if (rcLoader != null) {
                // New delegate instances are used for removal. Removal matches on target and
                // method, so these remove the handlers that Init attached.
                rcLoader.KvmConnectedEvent -= new RemoteConsoleLoader.KvmConnectedHandler(JacConnected);
                rcLoader.KvmDisconnectedEvent -= new RemoteConsoleLoader.KvmDisconnectedHandler(JacDisconnected);
                rcLoader.KvmSwitchedEvent -= new RemoteConsoleLoader.KvmSwitchedHandler(JacSwitched);
                _remoteConsoleLoaderManger.CleanupRemoteConsoleLoader();
            }
            // _scanFrame is not cleared here; ScanFrameClosed clears it when the window's Closed
            // event fires.
            if (_scanFrame != null)
                _scanFrame.Close();

            // The next Init is treated as a first-time initialization again and attaches the
            // handlers anew.
            _initialized = false;
        }

        /// <summary>
        /// When there is no loader the connect request is silently dropped, but an open scan window
        /// is still paused in both cases. isSwitch is passed to the loader unchanged.
        /// </summary>
        public void ConnectAtResolution(int isSwitch,
            String fromPort, String toPort, String portId,
            String channelName, String portType, String portPermission,
            String resolution
        )
        {
            Logger.Debug("Connect/switch Request for Port: " + toPort);
            RemoteConsoleLoader rcLoader = _remoteConsoleLoaderManger.RemoteConsoleLoader;
            if( rcLoader != null )
                rcLoader.Connect(isSwitch, fromPort, toPort, portId,
                             channelName, portType, portPermission, resolution);

            if (_scanFrame != null)
                _scanFrame.Pause();
        }

        /// <summary>
        /// Same request with a null resolution, which leaves the choice of resolution to the
        /// loader.
        /// </summary>
        public void Connect( int isSwitch, String fromPort, String toPort, String portId,
                             String channelName, String portType, String portPermission)
        {
            ConnectAtResolution(isSwitch, fromPort, toPort, portId, channelName, portType,
                portPermission, null);
        }
        
        /// <summary>
        /// All nine lists must split to the same length. Otherwise the method returns without
        /// logging, connecting or pausing the scan. For example, toPorts "1\n2" with portIds "a"
        /// gives lengths 2 and 1, and nothing happens. A null or empty argument counts as one empty
        /// entry.
        /// </summary>
        public void ConnectPortsAtResolution(
            String toPortsString, String portIdsString,String channelNamesString,
            String portTypesString,String portPermissionsString,
            String monitorIndexesString,String monitorHorizontalPositionsString ,
            String monitorVerticalPositionsString, String resolutionsString
        )
        {
            String[] toPorts = toPortsString.SplitOnNewline();
            String[] portIds = portIdsString.SplitOnNewline();
            String[] channelNames = channelNamesString.SplitOnNewline();
            String[] portTypes = portTypesString.SplitOnNewline();
            String[] portPermissions = portPermissionsString.SplitOnNewline();
            String[] monitorIndexes = monitorIndexesString.SplitOnNewline();
            String[] monitorHorizontalPositions = monitorHorizontalPositionsString.SplitOnNewline();
            String[] monitorVerticalPositions = monitorVerticalPositionsString.SplitOnNewline();
            String[] resolutions = resolutionsString.SplitOnNewline();

            if (toPorts.Length != portIds.Length ||
                toPorts.Length != channelNames.Length ||
                toPorts.Length != portTypes.Length ||
                toPorts.Length != portPermissions.Length ||
                toPorts.Length != monitorIndexes.Length ||
                toPorts.Length != monitorHorizontalPositions.Length ||
                toPorts.Length != monitorVerticalPositions.Length ||
                toPorts.Length != resolutions.Length
            )
                return;

            RemoteConsoleLoader rcLoader = _remoteConsoleLoaderManger.RemoteConsoleLoader;
            if( rcLoader != null )
                rcLoader.ConnectPorts(toPorts, portIds, channelNames,
                                  portTypes, portPermissions,
                                  monitorIndexes,
                                  monitorHorizontalPositions, monitorVerticalPositions,
                                  resolutions);
            
            if (_scanFrame != null)
                _scanFrame.Pause();

        } // connectPortsAtResolution()

        /// <summary>
        /// Builds a resolutions string of empty entries, as many as there are ports, so the length
        /// check in ConnectPortsAtResolution passes. For example, toPorts "1\n2\n3" gives ns = 2,
        /// and "\n\n" splits into ["","",""]. For an empty toPorts, ns = 0 and "" splits into [""],
        /// which matches the single empty port entry.
        /// </summary>
        public void ConnectPorts(
            String toPortsString, String portIdsString,String channelNamesString,
            String portTypesString,String portPermissionsString,
            String monitorIndexesString,String monitorHorizontalPositionsString ,
            String monitorVerticalPositionsString
        )
        {
            String[] toPorts = toPortsString.SplitOnNewline();

            int ns = toPorts.Length-1;
            String resolutions = "";
            for (int i = 0; i < ns; ++i)
                resolutions += "\n";

            ConnectPortsAtResolution(toPortsString, portIdsString, channelNamesString,
                portTypesString, portPermissionsString, monitorIndexesString,
                monitorHorizontalPositionsString, monitorVerticalPositionsString, resolutions);
        }

        /// <summary>
        /// Forwards straight to the loader's Disconnect for this port.
        /// </summary>
        public void Disconnect(String port)
        {
            Logger.Debug("Disconnect Request for port : " + port);
            _remoteConsoleLoaderManger.RemoteConsoleLoader.Disconnect(port); 
        }

        /// <summary>
        /// Forwards straight to the loader's DisconnectAll.
        /// </summary>
        public void DisconnectAll()
        {
            Logger.Debug("Disconnect Request for all ports");
            _remoteConsoleLoaderManger.RemoteConsoleLoader.DisconnectAll();
        }

        /// <summary>
        /// Simple scan with five lists of equal length; a mismatch returns silently. Passing null
        /// for all monitor and secondary data makes the private Scan build plain KvmPort objects
        /// and skip secondary ports.
        /// </summary>
        public void Scan(String indexes, String ids, String names, String types, String perms)
        {
            String[] _indexes = indexes.SplitOnNewline();
            String[] _ids = ids.SplitOnNewline();
            String[] _names = names.SplitOnNewline();
            String[] _types = types.SplitOnNewline();
            String[] _perms = perms.SplitOnNewline();

            if (_indexes.Length != _ids.Length || _indexes.Length != _names.Length
                || _indexes.Length != _types.Length || _indexes.Length != _perms.Length)
                return;

            this.Scan(_indexes, _ids, _names, _types, _perms, null, null, null, null, null, null, null, null, null, null, null, null);
        }

        /// <summary>
        /// Checks two groups separately. The eight primary lists must share one length and the nine
        /// secondary lists another, and either mismatch returns silently. Monitor indexes and
        /// positions are parsed with ParseInt, so "x" becomes 0. Because blank secondary arguments
        /// split to [""], the secondary group always has at least one entry.
        /// </summary>
        public void ScanPorts(String indexes, String ids, String names, String types, String perms,
            String monitorIndexs, String hpositions, String vpositions,
            String primaryIndexs, String secondaryIndexs, String secondaryIds, String secondaryNames, String secondaryTypes, String secondaryPerms, 
            String secondaryMonitorIndexs, String secondaryHpositions, String secondaryVpositions)
        {
            String[] _indexes = indexes.SplitOnNewline();
            String[] _ids = ids.SplitOnNewline();
            String[] _names = names.SplitOnNewline();
            String[] _types = types.SplitOnNewline();
            String[] _perms = perms.SplitOnNewline();
            String[] monitorIndexes = monitorIndexs.SplitOnNewline();
            String[] hor_pos = hpositions.SplitOnNewline();
            String[] ver_pos = vpositions.SplitOnNewline();

            String[] primary_indexs = primaryIndexs.SplitOnNewline();
            String[] secondary_indexes = secondaryIndexs.SplitOnNewline();
            String[] sportIds = secondaryIds.SplitOnNewline();
            String[] sportNames = secondaryNames.SplitOnNewline();
            String[] sportTypes = secondaryTypes.SplitOnNewline();
            String[] sportPerms = secondaryPerms.SplitOnNewline();
            String[] sportMonIndexes = secondaryMonitorIndexs.SplitOnNewline();
            String[] sportHPos = secondaryHpositions.SplitOnNewline();
            String[] sportVPos = secondaryVpositions.SplitOnNewline();

            if (_indexes.Length != _ids.Length || _indexes.Length != _names.Length
                || _indexes.Length != _types.Length || _indexes.Length != _perms.Length
                || _indexes.Length != monitorIndexes.Length || _indexes.Length != hor_pos.Length || _indexes.Length != ver_pos.Length )
                return;

            if (primary_indexs.Length != secondary_indexes.Length
                || primary_indexs.Length != sportIds.Length || primary_indexs.Length != sportNames.Length
                || primary_indexs.Length != sportTypes.Length
                || primary_indexs.Length != sportPerms.Length
                || primary_indexs.Length != sportMonIndexes.Length
                || primary_indexs.Length != sportHPos.Length
                || primary_indexs.Length != sportVPos.Length)
                return;

            this.Scan(_indexes, _ids, _names, _types, _perms,
                monitorIndexes.Select(x => x.ParseInt()).ToArray(), hor_pos.Select(x => x.ParseInt()).ToArray(), ver_pos.Select(x => x.ParseInt()).ToArray(),
                primary_indexs, secondary_indexes, sportIds, sportNames, sportTypes, sportPerms,
                sportMonIndexes.Select(x => x.ParseInt()).ToArray(), sportHPos.Select(x => x.ParseInt()).ToArray(), sportVPos.Select(x => x.ParseInt()).ToArray());
        }

        /// <summary>
        /// Indexes in the parallel arrays line up: entry i of each array describes the same port.
        /// When a scan window is already open, it is only brought to the front, and the new port
        /// lists are ignored until it closes.
        /// </summary>
        private void Scan(String[] indexes, String[] ids, String[] names, String[] types,
            String[] perms,
            int[] monitorIndexs, int[] hpositions, int[] vpositions,
            String[] primaryIndexs, String[] secondaryIndexs, String[] secondaryIds, String[] secondaryNames, String[] secondaryTypes, String[] secondaryPerms, 
            int[] secondaryMonitorIndexs, int[] secondaryHpositions, int[] secondaryVpositions)
        {
            if (_scanFrame != null)
            {
                _scanFrame.BringToFront();
                return;
            }
            // Disables scanning in the sidebar page; ScanFrameClosed turns it back on.
            InvokeScript("disableScan", "container_sidebar");
            int n = indexes.Length;
            List<KvmPort> rcPorts = new List<KvmPort>(n);
            for (int i = 0; i < n; ++i)
            {
                // A PrimaryPort with monitor index and position is built only when all three
                // arrays are present. ScanPorts always passes them and the simple Scan never does.
                // For example, hpositions[i] = 100 and vpositions[i] = 0 give Point(100, 0).
                if( monitorIndexs != null && hpositions != null && vpositions != null)
                    rcPorts.Add(new PrimaryPort(indexes[i], ids[i], names[i],
                        ConnectUtils.GetKvmPermission(perms[i]), ConnectUtils.GetVmPermission(perms[i]),
                        ConnectUtils.IsVMPortType(types[i]),
                        monitorIndexs[i], new Point(hpositions[i], vpositions[i])));
                else
                    rcPorts.Add(new KvmPort(indexes[i], ids[i], names[i],
                        ConnectUtils.GetKvmPermission(perms[i]), 
                        ConnectUtils.GetVmPermission(perms[i]),
                        ConnectUtils.IsVMPortType(types[i])));
            }

            // Each secondary entry is attached to the first port whose PortNo equals its primary
            // index. If no port matches, or the match is a plain KvmPort, the entry is dropped.
            // For example, primaryIndexs ["2"] attaches one secondary port to the port numbered
            // "2". An empty entry "" is attached only to a port whose PortNo is "".
            if (primaryIndexs != null)
            {
                n = primaryIndexs.Length;
                for (int i = 0; i < n; ++i)
                {
                    String pi = primaryIndexs[i];
                    PrimaryPort pport = rcPorts.FirstOrDefault(x => x.PortNo.Equals(pi)) as PrimaryPort;
                    if (pport != null)
                    {
                        pport.SecondaryPorts.Add(new SecondaryPort(pport, secondaryIndexs[i], secondaryIds[i], secondaryNames[i], 
                            ConnectUtils.GetKvmPermission(secondaryPerms[i]), ConnectUtils.GetVmPermission(secondaryPerms[i]),
                            ConnectUtils.IsVMPortType(secondaryTypes[i]),
                            secondaryMonitorIndexs[i], new Point(secondaryHpositions[i], secondaryVpositions[i])));
                    }
                }
            }

            // The ports are copied to an array for the window, and the window shares the
            // preference managers and the loader manager. Closed is subscribed before Show so that
            // closing always runs ScanFrameClosed.
            _scanFrame = new ScanFrame(rcPorts.ToArray(), _applicationPreferencesManager,
                _devicePreferencesManager, _remoteConsoleLoaderManger);
            _scanFrame.Closed += new EventHandler(ScanFrameClosed);
            _scanFrame.Show();
        }



        /// <summary>
        /// The null check skips a second run if the event fires after the window has already been
        /// cleared. It re-enables scanning in the sidebar, disposes the window and clears the field
        /// so that the next Scan builds a fresh window.
        /// </summary>
        private void ScanFrameClosed(object sender, EventArgs e)
        {
            if (_scanFrame != null)
            {
                InvokeScript("enableScan", "container_sidebar");
                _scanFrame.Dispose();
                _scanFrame = null;
            }
        }

        /// <summary>
        /// Returns "" when no loader exists; otherwise returns the loader's port status text
        /// unchanged.
        /// </summary>
        public String GetUsedPorts()
        {
            RemoteConsoleLoader rcLoader = _remoteConsoleLoaderManger.RemoteConsoleLoader;
            if (rcLoader == null)
                return "";
            return rcLoader.GetPortsStatus();
        }


        /// <summary>
        /// Handles the loader's connect event. The port is only logged, and the sidebar script gets
        /// no arguments.
        /// </summary>
        internal void JacConnected(String port)
        {
            Logger.Debug("Calling JavaScript jacConnected for port " + port);
            InvokeScript("jacConnected", "container_sidebar");
        }

        /// <summary>
        /// Handles the loader's disconnect event; the port is only logged and the script gets no
        /// arguments.
        /// </summary>
        internal void JacDisconnected(String port)
        {
            Logger.Debug("Calling JavaScript  jacDisconnected for port " + port);
            InvokeScript("jacDisconnected", "container_sidebar");
        }

        /// <summary>
        /// Handles the loader's switch event; both ports are only logged and the script gets no
        /// arguments.
        /// </summary>
        internal void JacSwitched(String fromPort, String toPort)
        {
            Logger.Debug("Calling JavaScript jacSwitched from port " + fromPort + " to port " + toPort);
            InvokeScript("jacSwitched", "container_sidebar");
        }

        /// <summary>
        /// Asks the sidebar page to run its logout script; script failures are swallowed like every
        /// other script call.
        /// </summary>
        internal void Logout()
        {
            Logger.Debug("Calling JavaScript logout");
            InvokeScript("logout", "container_sidebar");
        }

        /// <summary>
        /// The favorites methods below delegate to FavoriteDevicesManager, which owns the favorites
        /// data.
        /// </summary>
        public String DisplayFavoriteDevices()
        {
            return _favoriteDevicesManager.GetFavoriteDeviceList();
        }

        /// <summary>
        /// Applies the sort method and returns the re-read list, so the caller gets the newly
        /// sorted list from this one call.
        /// </summary>
        public String SetSortMethod(int sortMothod)
        {
            _favoriteDevicesManager.SetSortMethod(sortMothod);
            return _favoriteDevicesManager.GetFavoriteDeviceList();
        }

        /// <summary>
        /// Both retrieval methods pass the manager's string results through unchanged.
        /// </summary>
        public String GetRetrievalDeviceKeys()
        {
            return _favoriteDevicesManager.GetRetrievalDeviceKeys();
        }

        public String GetRetrievalDeviceValues(String key)
        {
            return _favoriteDevicesManager.GetRetrievalDeviceValues(key);
        }

        /// <summary>
        /// Both lookups return the manager's answer without changing anything.
        /// </summary>
        public bool FavListHasThisKey(String key)
        {
            return _favoriteDevicesManager.FavListHasThisKey(key);
        }

        public bool FavListHasThisDescr(String key, String deviceDesc)
        {
            return _favoriteDevicesManager.FavListHasThisDescr(key, deviceDesc);
        }

        /// <summary>
        /// Like the other changing calls, this returns the whole refreshed favorites list instead
        /// of a status.
        /// </summary>
        public String AddDeviceToFavorites(String key, String deviceDesc, String port, String productType)
        {
            _favoriteDevicesManager.AddDeviceToFavorites(key, deviceDesc, port, productType);
            return _favoriteDevicesManager.GetFavoriteDeviceList();
        }

        /// <summary>
        /// Passes both the new key and oldKey to the manager, then returns the refreshed list.
        /// </summary>
        public String OverwriteDeviceToFavorites(String key, String oldKey, String deviceDesc, String port, String productType)
        {
            _favoriteDevicesManager.OverwriteDeviceToFavorites(key, oldKey, deviceDesc, port, productType);
            return _favoriteDevicesManager.GetFavoriteDeviceList();
        }

        /// <summary>
        /// Validation of the address is done entirely by the manager.
        /// </summary>
        public bool ValidateIpAddress(String addr)
        {
            return _favoriteDevicesManager.ValidateIpAddress(addr);
        }

        /// <summary>
        /// deleteDevices is passed to the manager as a single string; after deleting, the refreshed
        /// list is returned.
        /// </summary>
        public String DeleteFromFavorites(String deleteDevices)
        {
            _favoriteDevicesManager.DeleteFromFavorites(deleteDevices);
            
            return _favoriteDevicesManager.GetFavoriteDeviceList();
        }

        /// <summary>
        /// Returns the manager's discovery result for the given server address and port unchanged.
        /// </summary>
        public String DiscoverDevices(String serverIp, int port)
        {
            return _favoriteDevicesManager.DiscoverDevices(serverIp, port);
        }

        /// <summary>
        /// The broadcast port getter and setter both pass straight through to the manager.
        /// </summary>
        public int GetBroadcastPort()
        {
            return _favoriteDevicesManager.GetBroadcastPort();
        }

        public void SetBroadcastPort(int port)
        {
            _favoriteDevicesManager.SetBroadcastPort(port);
        }

        /// <summary>
        /// Unlike the other adding methods, this returns the manager's own result instead of
        /// re-reading the favorites list.
        /// </summary>
        public String AddDiscoveredToFavorites(String addDevices, bool isServerDiscovered)
        {
            return _favoriteDevicesManager.AddDiscoveredToFavorites(addDevices, isServerDiscovered);
        }
    }
}
