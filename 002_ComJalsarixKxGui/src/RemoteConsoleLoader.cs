/*
 * Opens, switches and closes remote console windows for the KVM ports of one device, and keeps a
 * registry of open ports keyed by port number. Update turns an XML parameter fragment into the
 * connection parameters that every later connection uses. Connect requests arrive as strings, as
 * typed values or as a KvmPort, and all of them end in ConnectToPorts. ConnectToPorts builds one
 * RemoteConsoleFrame per port, links a single primary port to its secondary monitor ports and
 * shows them, optionally on a new STA thread with its own message loop. The nested PortInfo
 * listens to each frame and reports connection, switch and disconnection back to the loader, which
 * updates the registry and both primary/secondary maps and raises its own events. A lock on the
 * ports dictionary guards the registry and both maps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Com.Jalsarix.Core;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.RcCore;
using log4net;
using Microsoft.Win32;
using static Com.Jalsarix.RcCore.KvmPort;

namespace Com.Jalsarix.KxGui
{
    public class RemoteConsoleLoader
    {
        /// <summary>
        /// When true, each connect request runs on a new STA thread whose message loop lasts until
        /// all its frames are disposed or the request is dropped; when false, everything runs on
        /// the caller's thread.
        /// </summary>
        public bool UseMultipleGuiThreads { get; set; }

        public delegate void KvmConnectedHandler(string portno);

        /// <summary>
        /// Each event starts with an empty handler, so raising it never needs a null check;
        /// handlers receive port numbers as strings.
        /// </summary>
        public event KvmConnectedHandler KvmConnectedEvent = delegate { };

        public delegate void KvmDisconnectedHandler(string portno);

        public event KvmDisconnectedHandler KvmDisconnectedEvent = delegate { };

        public delegate void KvmSwitchedHandler(string fromPort, string toPort);

        public event KvmSwitchedHandler KvmSwitchedEvent = delegate { };

        public DeviceConnectionParams DeviceConnectionParamertes => _deviceConnectionParams;

        private readonly string _deviceAddress;
        /// <summary>
        /// Replaced on every successful Update and passed to each frame's ConnectToRemoteConsole;
        /// an Update that throws leaves the previous value in place.
        /// </summary>
        private DeviceConnectionParams _deviceConnectionParams;

        /// <summary>
        /// Open ports keyed by port number. Locking this dictionary also guards
        /// primaryToSecondaryMap and secondaryToPrimaryMap, and PortInfo locks it directly when it
        /// re-keys an entry after a switch.
        /// </summary>
        private readonly Dictionary<string, PortInfo> ports = new Dictionary<string, PortInfo>();

        /// <summary>
        /// Name/value pairs from the last Update; cleared at the start of each Update.
        /// </summary>
        private readonly Dictionary<string, string> deviceParms = new Dictionary<string, string>();

        /// <summary>
        /// Links each primary port to the secondary ports opened with it, and each secondary back
        /// to its primary; both maps are filled and emptied together under the ports lock.
        /// </summary>
        private readonly Dictionary<PortInfo, List<PortInfo>> primaryToSecondaryMap = new Dictionary<PortInfo, List<PortInfo>>();
        private readonly Dictionary<PortInfo, PortInfo> secondaryToPrimaryMap = new Dictionary<PortInfo, PortInfo>();

        private readonly DevicePreferencesManager _devicePreferencesManager;
        private readonly ApplicationPreferencesManager _applicationPreferencesManager;
        private readonly IWin32Window _owner;

        /// <summary>
        /// The numeric values show up in PortInfo.ToString and so in GetPortsStatus output.
        /// </summary>
        enum PortStatus
        {
            StatusConnected = 1,
            StatusConnecting = 2,
            StatusSwitching = 3,
            StatusClosing = 4
        }

        private static readonly ILog Logger = LogManager.GetLogger(typeof(RemoteConsoleLoader));

        /// <summary>
        /// Parses param immediately, so construction throws the same exceptions as Update, for
        /// example when no SESSION_ID is given.
        /// </summary>
        public RemoteConsoleLoader(string param, string deviceAddress, DevicePreferencesManager devicePreferencesManager,
            ApplicationPreferencesManager applicationPreferencesManager, IWin32Window owner)
        {
            UseMultipleGuiThreads = false;
            _devicePreferencesManager = devicePreferencesManager;
            _applicationPreferencesManager = applicationPreferencesManager;
            _owner = owner;
            _deviceAddress = deviceAddress;
            Update(param);
        }

        /// <summary>
        /// Reads every element of the XML fragment that has a name attribute into deviceParms, then
        /// derives the connection parameters from it. A missing HOST falls back to the device
        /// address given to the constructor.
        /// </summary>
        public void Update(string param)
        {
            string oem = null;
            string sessionId = null;
            string host = null;
            int port = 443;
            bool enableSsl = false;

            XmlReaderSettings xrs = new XmlReaderSettings();
            // Fragment conformance lets param hold several top-level elements without a single
            // root.
            xrs.ConformanceLevel = ConformanceLevel.Fragment;
            deviceParms.Clear();
            using (XmlReader reader = XmlReader.Create(new StringReader(param), xrs))
            {
                while (reader.Read())
                {
                    // Every node the reader visits is checked, so any element carrying a name
                    // attribute counts; a repeated name makes Dictionary.Add throw.
                    string parmName = reader.GetAttribute("name");
                    if (parmName != null)
                    {
                        deviceParms.Add(parmName, reader.GetAttribute("value"));
                    }
                }
            }

            if (deviceParms.TryGetValue("OEM", out oem))
            {
                // The OEM value is applied even when the SESSION_ID check below throws.
                Oem.SetOem(oem);
            }

            if (!deviceParms.TryGetValue("HOST", out host))
            {
                host = _deviceAddress;
            }

            string portString;
            // int.TryParse sets port to 0 on failure, so a present but unparsable value is put
            // back to 443; e.g. PORT "5900" gives 5900, PORT "x" gives 443, and no PORT keeps 443.
            if (deviceParms.TryGetValue("PORT", out portString) && !int.TryParse(portString, out port))
            {
                port = 443;
            }

            string sslString;
            if (deviceParms.TryGetValue("SSL", out sslString))
            {
                // The comparison ignores case; any other SSL value, or none, leaves SSL off.
                if (sslString.ToUpperInvariant().Equals("YES") || sslString.ToUpperInvariant().Equals("FORCE") || sslString.ToUpperInvariant().Equals("TRY"))
                {
                    enableSsl = true;
                }
            }
            deviceParms.TryGetValue("SESSION_ID", out sessionId);

            Logger.Debug("Parameters from HTML : " + deviceParms?.ToString());

            // SESSION_ID is the only required key; throwing here leaves _deviceConnectionParams
            // from the previous Update untouched, though deviceParms has already been refilled.
            if (sessionId == null) throw new Exception("EricKey cannot be null");

            _deviceConnectionParams = new DeviceConnectionParams(host, port, enableSsl, sessionId);
            Logger.Debug($"DeviceConncetionParameters : " + _deviceConnectionParams?.ToString());
        }

        /// <summary>
        /// When isSwitch is 1, the frame already showing fromPort is retargeted; any other value
        /// opens toPort as a new single-window connection.
        /// </summary>
        public void Connect(int isSwitch, string fromPort, string toPort, string portId, string channelName,
            KvmPermissions kvmPermissions, VmPermissions vmPermissions, bool isVmPort, Size? resolution)
        {
            if (isSwitch == 1)
            {
                SwitchToPort(fromPort, toPort, portId, channelName, kvmPermissions, vmPermissions, isVmPort);
            }
            else 
            {
                ConnectToPort(toPort, portId, channelName, kvmPermissions, vmPermissions, isVmPort, resolution);
            }
        }

        /// <summary>
        /// A PrimaryPort with more than one port in AllPorts opens all of them in one multi-monitor
        /// request and keeps each port's monitor index and position. Any other port, including a
        /// PrimaryPort with a single entry, opens as one window on monitor index 0.
        /// </summary>
        public void Connect(KvmPort port)
        {
            if (port is PrimaryPort primary)
            {
                var allPorts = primary.AllPorts;
                if (allPorts.Count > 1)
                {
                    var count = allPorts.Count;
                    string[] toPorts = new string[count];
                    string[] portIds = new string[count];
                    string[] channelNames = new string[count];
                    KvmPermissions[] kvmPermissions = new KvmPermissions[count];
                    VmPermissions[] vmPermissions = new VmPermissions[count];
                    bool[] isVmPort = new bool[count];
                    int[] monitorIndexes = new int[count];
                    Point?[] monitorPositions = new Point?[count];
                    Size?[] resolutions = new Size?[count];
                    for (var i = 0; i < count; ++i)
                    {
                        var p = allPorts[i];
                        toPorts[i] = p.PortNo;
                        portIds[i] = p.UniquePortId;
                        channelNames[i] = p.PortName;
                        kvmPermissions[i] = p.KvmPermission;
                        vmPermissions[i] = p.VmPermission;
                        isVmPort[i] = p.VmPortType;
                        monitorIndexes[i] = p.MonitorIndex;
                        monitorPositions[i] = p.MonitorPosition;
                        // No resolution is requested for any monitor of a multi-monitor connect.
                        resolutions[i] = null;
                    }
                    ConnectToPorts(toPorts, portIds, channelNames, kvmPermissions, vmPermissions, isVmPort, monitorIndexes, monitorPositions, resolutions);
                    return;
                }
            }
            ConnectToPort(port.PortNo, port.UniquePortId, port.PortName, port.KvmPermission, port.VmPermission, port.VmPortType, null);
        }

        /// <summary>
        /// String form of the connect request: ConnectUtils converts the permissions, port type and
        /// resolution, and the typed overload then handles the request.
        /// </summary>
        public void Connect(int isSwitch, string fromPort, string toPort, string portId, string channelName,
           string portType, string portPermission, string resolution)
        {
            Logger.Debug((isSwitch == 1 ? "Switch " : " Connect")
                + "Request.\nfromPort : " + fromPort + " toPort : " + toPort + " portId : " + portId + " channelName : "
                + channelName + " portTyte : " + portType + " portPermission : " + portPermission + " resolution : " + resolution);
            Connect(isSwitch, fromPort, toPort, portId, channelName, 
                ConnectUtils.GetKvmPermission(portPermission), // get KVM permissions
                ConnectUtils.GetVmPermission(portPermission), // get VM permissions
                 ConnectUtils.IsVMPortType(portType), // check VM port
                ConnectUtils.TranslateResolution(resolution)); // get resolution
        }

        /// <summary>
        /// When fromPort is not open, it only logs. Otherwise the existing PortInfo keeps its
        /// dictionary key until the frame reports the switch as completed. Here it only records the
        /// target port and the new KvmPort, which ReceivedNotification later uses to re-key the
        /// entry.
        /// </summary>
        private void SwitchToPort(string fromPort, string toPort, string portId, string channelName,
            KvmPermissions kvmPermissions, VmPermissions vmPermissions, bool isVmPort)
        {
            if (TryGetPort(fromPort, out PortInfo oldPortInfo))
            {
                oldPortInfo.PortStatusVal = PortStatus.StatusSwitching;
                KvmPort port = new KvmPort(toPort, portId, channelName, kvmPermissions, vmPermissions, isVmPort);
                Logger.Debug("Interpreted Port Information : " + port?.ToString());
                oldPortInfo.SwitchToPort = toPort;
                oldPortInfo.Port = port;
                RemoteConsoleFrame rcf = oldPortInfo.Rcf;
                MethodInvoker invoker = delegate
                {
                    // The frame is set back to a single window before switching; Invoke runs both
                    // calls on the frame's UI thread and blocks until they finish.
                    rcf.SetToSingle();
                    rcf.SwitchToRemoteConsole(port);
                };
                if (rcf.InvokeRequired)
                {
                    rcf.Invoke(invoker);
                }
                else
                {
                    invoker.Invoke();
                }
            }
            else
            {
                Logger.Info("Port " + fromPort + " is not connected. Ignoring Switch request");
            }
        }

        /// <summary>
        /// All arrays are parallel and indexed by position. Their length comes from toPorts, so
        /// every other array needs at least that many entries. The horizontal and vertical strings
        /// are combined into one Point per monitor, and monitor index 0 marks the primary port.
        /// </summary>
        public void ConnectPorts(string[] toPorts, string[] portIds, string[] channelNames, string[] portTypes, string[] portPermissions, string[] monitorIndexes, string[] monitorHorizontalPositions, string[] monitorVerticalPositions, string[] resolutions)
        {
            var count = toPorts.Length;
            KvmPermissions[] kvmPermissions = new KvmPermissions[count];
            VmPermissions[] vmPermissions = new VmPermissions[count];
            bool[] isVmPort = new bool[count];
            int[] monitorIndexesInt = new int[count];
            Point?[] monitorPositions = new Point?[count];
            Size?[] resolutions2 = new Size?[count];
            for (var i = 0; i < count; ++i)
            {
                kvmPermissions[i] = ConnectUtils.GetKvmPermission(portPermissions[i]);
                vmPermissions[i] = ConnectUtils.GetVmPermission(portPermissions[i]);
                isVmPort[i] = ConnectUtils.IsVMPortType(portTypes[i]);
                monitorIndexesInt[i] = monitorIndexes[i].ParseInt();
                monitorPositions[i] = new Point(monitorHorizontalPositions[i].ParseInt(), monitorVerticalPositions[i].ParseInt());
                resolutions2[i] = ConnectUtils.TranslateResolution(resolutions[i]);
            }
            ConnectToPorts(toPorts, portIds, channelNames, kvmPermissions, vmPermissions, isVmPort, monitorIndexesInt, monitorPositions, resolutions2);
        }

        /// <summary>
        /// A single port is sent as a one-element multi-port request with monitor index 0, so it
        /// becomes a primary with no secondaries.
        /// </summary>
        private void ConnectToPort(string toPort, string portId, string channelName, KvmPermissions kvmPermissions,
            VmPermissions vmPermissions, bool isVmPort, Size? resolution)
        {
            ConnectToPorts(new[] { toPort }, new[] { portId }, new[] { channelName }, new [] {kvmPermissions}, new [] { vmPermissions }, new [] { isVmPort }, new int[] { 0 }, new Point?[] { null }, new Size?[] { resolution } );
        }

        /// <summary>
        /// Builds frames and PortInfo entries for a whole request, then registers, shows and
        /// connects them. Exactly one port must have monitor index 0; if none or two do, it throws
        /// ArgumentException. rect is the working area of the owner's screen, and its top-left
        /// corner is given to every frame.
        /// </summary>
        private void ConnectToPortsInternal(string[] toPorts, string[] portIds, string[] channelNames, KvmPermissions[] kvmPermissions, VmPermissions[] vmPermissions,
            bool[] isVmPort, int[] monitorIndexes, Point?[] monitorPositions, Size?[] resolutions, System.Drawing.Rectangle rect)
        {
            PortInfo primaryPort = null;
            List<PortInfo> secondaryPorts = new List<PortInfo>();
            for (var i = 0; i < toPorts.Length; ++i)
            {
                lock (ports)
                {
                    // If a requested port is registered with an already disposed frame, the
                    // entries for every port in the request are dropped so the loop below rebuilds
                    // them instead of treating them as open. The break then ends the scan after
                    // the first such port.
                    if (ports.ContainsKey(toPorts[i]) && ports[toPorts[i]].Rcf != null && ports[toPorts[i]].Rcf.IsDisposed)
                    {
                        // remove all the ports if one of chosen was closed
                        for (var j = 0; j < toPorts.Length; ++j)
                        {
                            ports.Remove(toPorts[j]);
                        }
                        break;
                    }
                }
            }
            for (var i = 0; i < toPorts.Length; ++i)
            {
                if (!TryGetPort(toPorts[i], out PortInfo existing))
                {
                    // Every port gets the most restrictive KVM and VM permission found across the
                    // whole request, so all monitors of one request share the lowest permission of
                    // any of them.
                    KvmPort port = new KvmPort(toPorts[i], portIds[i], channelNames[i], ConnectUtils.GetMostRestrictiveKvmPermission(kvmPermissions), 
                        ConnectUtils.GetMostRestrictiveVmPermission(vmPermissions), isVmPort[i]);
                    Logger.Debug("Interpreted Port Information : " + port);
                    // A second index-0 port throws before its frame is built; frames made earlier
                    // in this call are neither registered nor shown.
                    if (monitorIndexes[i] == 0 && primaryPort != null)
                    {
                        throw new ArgumentException("Too many primary ports");
                    }
                    RemoteConsoleFrame rcFrame = new RemoteConsoleFrame(_applicationPreferencesManager, new Point(rect.X, rect.Y), monitorPositions[i], monitorIndexes[i], toPorts.Length, resolutions[i]);
                    PortInfo pi = new PortInfo(toPorts[i], rcFrame, this, port, monitorIndexes[i] == 0)
                    {
                        PortStatusVal = PortStatus.StatusConnecting
                    };
                    if (monitorIndexes[i] == 0)
                    {
                        primaryPort = pi;
                    }
                    else
                    {
                        secondaryPorts.Add(pi);
                    }
                }
                else
                {
                    // Any port of the request that is already open cancels the whole request. That
                    // frame is brought to the front, and the method returns before registering or
                    // showing anything. In the multi-thread case it first posts a quit message, so
                    // the Application.Run that follows this call ends at once.
                    Logger.Info("Port " + toPorts[i] + " is already connected. Ignoring connect request");
                    RemoteConsoleFrame rcFrame = existing.Rcf;
                    MethodInvoker invoker = rcFrame.BringToFront;
                    if (rcFrame.InvokeRequired)
                    {
                        rcFrame.Invoke(invoker);
                    }
                    else
                    {
                        invoker.Invoke();
                    }
                    if (UseMultipleGuiThreads)
                    {
                        Win32.PostQuitMessage(0);
                    }
                    return;
                }
            }

            UIUtils.DeleteUnusedPlacementEntries(@"Software\App\Jalsarix\RAKC\VideoWindows\", UIUtils.RegistryCleanup);

            // Checked after the loop, so a request whose monitor indexes are all non-zero fails
            // here before anything is registered.
            if (primaryPort == null) throw new ArgumentException("No primary port");
            // The maps are filled before any port enters ports, so association lookups made from
            // frame events find the group already linked.
            lock (ports)
            {
                primaryToSecondaryMap[primaryPort] = secondaryPorts;
                foreach (PortInfo secondaryPort in secondaryPorts)
                {
                    secondaryToPrimaryMap[secondaryPort] = primaryPort;
                }
            }

            // The primary comes first, so it is registered, shown and connected before its
            // secondaries.
            var allPorts = new List<PortInfo>(secondaryPorts.Count + 1);
            allPorts.Add(primaryPort);
            allPorts.AddRange(secondaryPorts);
            try
            {
                int count = 0;
                foreach (PortInfo pi in allPorts)
                {
                    lock (ports)
                    {
                        // Add throws on a port number that is already present, which sends the
                        // whole request to the catch block below.
                        ports.Add(pi.PortIndex, pi);
                    }
                    RemoteConsoleFrame rcFrame = pi.Rcf;
                    rcFrame.Show();
                    rcFrame.ConnectToRemoteConsole(pi.Port, null, null, _deviceConnectionParams, _devicePreferencesManager);

                    if (UseMultipleGuiThreads)
                    {
                        count++;
                        // count is shared by the Disposed handlers of this request, so the last
                        // frame to be disposed posts the quit message that ends this thread's
                        // Application.Run; e.g. three frames raise count to 3, and the third
                        // disposal brings it to 0 and quits.
                        rcFrame.Disposed += (sender, args) =>
                        {
                            if (--count == 0)
                            {
                                Win32.PostQuitMessage(0);
                            }
                        };
                    }
                }
            }
            catch(Exception e)
            {
                // On any failure, every port of the request takes the same path as a lost
                // connection. CleanupOnDisconnect raises KvmDisconnectedEvent for ports that were
                // already registered, and RemoveAssociations closes the linked frames. The later
                // Remove then finds nothing left.
                foreach (PortInfo pi in allPorts)
                {
                    pi.Disconnected(null, false, e);
                    lock (ports)
                    {
                        ports.Remove(pi.PortIndex);
                    }
                }
            }
        }

        private void ConnectToPorts(string[] toPorts, string[] portIds, string[] channelNames, KvmPermissions[] kvmPermissions, VmPermissions[] vmPermissions,
            bool[] isVmPort, int[] monitorIndexes, Point?[] monitorPositions, Size?[] resolutions)
        {
            // The working area is read on the calling thread, before any new thread starts, and is
            // then handed to ConnectToPortsInternal.
            var r = Screen.FromHandle(_owner.Handle).WorkingArea;
            if (UseMultipleGuiThreads)
            {
                // Application.Run without a form keeps this thread's message loop running until
                // PostQuitMessage is called, by the Disposed counter above or when the request is dropped.
                Thread uiThread = new Thread(() => {
                    ConnectToPortsInternal(toPorts, portIds, channelNames, kvmPermissions, vmPermissions, isVmPort, monitorIndexes, monitorPositions, resolutions, r);
                    System.Windows.Forms.Application.Run();
                });
                // All UI elements run in STA
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
            }
            else
            {
                ConnectToPortsInternal(toPorts, portIds, channelNames, kvmPermissions, vmPermissions, isVmPort, monitorIndexes, monitorPositions, resolutions, r);
            }
        }

        /// <summary>
        /// Closes and disposes the port's frame on its UI thread. This method leaves ports
        /// unchanged; entries are dropped through CleanupOnDisconnect, which PortInfo's handlers
        /// call.
        /// </summary>
        public void Disconnect(string port)
        {
            if (TryGetPort(port, out PortInfo portInfo))
            {
                RemoteConsoleFrame rcFrame = portInfo.Rcf;
                MethodInvoker invoker = delegate
                {
                    rcFrame.Close();
                    rcFrame.Dispose();
                };
                if (rcFrame.InvokeRequired)
                {
                    rcFrame.Invoke(invoker);
                }
                else
                {
                    invoker.Invoke();
                }
            }
            else
            {
                Logger.Info("Port " + port + " does not exist. Ignoring disconnect request");
            }
        }

        /// <summary>
        /// Raises KvmDisconnectedEvent only when the entry was still present, so several handlers
        /// reporting the same port raise it once; the event is raised after the lock is released.
        /// </summary>
        private void CleanupOnDisconnect(string p)
        {
            bool removed;
            lock (ports)
            {
                removed = ports.Remove(p);
            }
            if (removed)
            {
                KvmDisconnectedEvent.Invoke(p);
            }
        }

        private bool TryGetPort(string portNo, out PortInfo portInfo)
        {
            lock (ports)
            {
                return ports.TryGetValue(portNo, out portInfo);
            }
        }

        /// <summary>
        /// Returns a new list, never null, that callers can use outside the lock. For a primary it
        /// holds its secondaries; for a secondary it holds its primary followed by that primary's
        /// other secondaries. Example: primary A with secondaries B and C gives [B, C] for A and
        /// [A, C] for B. A port with no map entry gets an empty list.
        /// </summary>
        private List<PortInfo> GetAssociatedPorts(PortInfo port)
        {
            List<PortInfo> associatedPorts = new List<PortInfo>();
            lock (ports)
            {
                if (port.IsPrimary)
                {
                    if (primaryToSecondaryMap.ContainsKey(port))
                    {
                        var associated = primaryToSecondaryMap[port];
                        associatedPorts.AddRange(associated);
                    }
                }
                else
                {
                    if (secondaryToPrimaryMap.ContainsKey(port))
                    {
                        PortInfo primary = secondaryToPrimaryMap[port];
                        associatedPorts.Add(primary);
                        if (primaryToSecondaryMap.ContainsKey(primary))
                        {
                            var secondaries = primaryToSecondaryMap[primary];
                            associatedPorts.AddRange(secondaries.Where(portInfo => !Equals(portInfo, port)));
                        }
                    }
                }
            }
            return associatedPorts;
        }

        /// <summary>
        /// Detaches port from both maps and, when doDisconnect is true, closes what it was linked
        /// to: a primary closes all its secondaries, while a secondary closes only its primary.
        /// Frames are collected under the lock but closed after it is released, because
        /// DisconnectPort waits on the frame's UI thread through Invoke, and handlers running there
        /// take the same lock.
        /// </summary>
        private void RemoveAssociations(PortInfo port, bool doDisconnect)
        {
            List<PortInfo> toDisconnect = new List<PortInfo>();
            lock (ports)
            {
                if (port.IsPrimary)
                {
                    if (primaryToSecondaryMap.ContainsKey(port))
                    {
                        var secondaries = primaryToSecondaryMap[port];
                        primaryToSecondaryMap.Remove(port);
                        foreach (PortInfo secondaryPort in secondaries)
                        {
                            secondaryToPrimaryMap.Remove(secondaryPort);
                            if (doDisconnect)
                            {
                                toDisconnect.Add(secondaryPort);
                            }
                        }
                    }
                }
                else
                {
                    if (secondaryToPrimaryMap.ContainsKey(port))
                    {
                        PortInfo primaryPort = secondaryToPrimaryMap[port];
                        secondaryToPrimaryMap.Remove(port);
                        if (primaryToSecondaryMap.ContainsKey(primaryPort))
                        {
                            // Only this port leaves the primary's list; the other secondaries stay
                            // linked to that primary.
                            primaryToSecondaryMap[primaryPort].Remove(port);
                        }
                        if (doDisconnect)
                        {
                            toDisconnect.Add(primaryPort);
                        }

                    }
                }
            }
            foreach (PortInfo linkedPort in toDisconnect)
            {
                DisconnectPort(linkedPort);
            }
        }

        /// <summary>
        /// Runs the close on the frame's UI thread and blocks until it is done.
        /// </summary>
        private void DisconnectPort(PortInfo port)
        {
            Logger.Info("Disconnecting associated port " + port);
            RemoteConsoleFrame rcFrame = port.Rcf;
            MethodInvoker invoker = delegate
            {
                try
                {
                    rcFrame.Close();
                    rcFrame.Dispose();
                }
                catch
                {
                    // Framework seems to have problems with diposing
                    // there's an exception sometimes. let's keep trying
                    // to kill the connection that exists.
                }
            };
            if (rcFrame.InvokeRequired)
            {
                rcFrame.Invoke(invoker);
            }
            else
            {
                invoker.Invoke();
            }
        }

        /// <summary>
        /// Lists every open port as its port number, an underscore and its numeric PortStatus, each
        /// followed by a space, in dictionary order; e.g. port 3 connected and port 5 connecting
        /// give "3_1 5_2 ". With no ports it returns an empty string.
        /// </summary>
        public string GetPortsStatus()
        {
            string result = "";
            lock (ports)
            {
                foreach (var entry in ports)
                {
                    result = result + entry.Value + " ";
                }
            }
            return result;
        }

        internal void DisconnectAll()
        {
            // Copy ports values, because ports dictionary gets thread
            // modified during closing the window.
            PortInfo[] portsCopy;
            lock (ports)
            {
                portsCopy = new PortInfo[ports.Count];
                ports.Values.CopyTo(portsCopy, 0);
            }

            // Each frame is closed after the lock is released, so handlers that remove entries
            // from ports can take the lock while the frames close.
            foreach (var pi in portsCopy)
            {
                RemoteConsoleFrame rcFrame = pi.Rcf;
                MethodInvoker invoker = delegate
                {
                    rcFrame.Close();
                    rcFrame.Dispose();
                };
                if (rcFrame.InvokeRequired)
                {
                    rcFrame.Invoke(invoker);
                }
                else
                {
                    invoker.Invoke();
                }
            }
        }

        /// <summary>
        /// Closes every open frame, exactly as DisconnectAll does.
        /// </summary>
        internal void Destroy()
        {
            DisconnectAll();
        }

        /// <summary>
        /// Ties one port number to its frame and handles the frame's events for the loader. An
        /// instance subscribes in its constructor; after a switch, a new instance takes over the
        /// same frame and the old one unsubscribes.
        /// </summary>
        private class PortInfo
        {
            private readonly RemoteConsoleLoader _parent;
            private readonly RemoteConsoleFrame _rcf;

            public string PortIndex { get; private set; }
            internal string SwitchToPort { get; set; }
            /// <summary>
            /// Set from outside but read only by ToString.
            /// </summary>
            public PortStatus PortStatusVal { private get; set; }
            public KvmPort Port { get; set; }
            public bool IsPrimary { get; private set; }

            public RemoteConsoleFrame Rcf => _rcf;

            public PortInfo(string toPort, RemoteConsoleFrame rcf, RemoteConsoleLoader parent, KvmPort port, 
                bool isPrimary)
            {
                PortIndex = toPort;
                _rcf = rcf;
                _parent = parent;
                Port = port;
                IsPrimary = isPrimary;
                AddRemoveListeners(true);
            }

            /// <summary>
            /// Handles both server quit and session termination: the entry is removed and
            /// KvmDisconnectedEvent raised before the frame is closed and disposed. Unlike
            /// Disconnected, it does not close linked frames.
            /// </summary>
            private void RcfServerQuitNotificationEvent()
            {
                _parent.CleanupOnDisconnect(PortIndex);
                _rcf.CloseOnError();
                _rcf.Dispose();
            }

            /// <summary>
            /// Closes and disposes the frame without touching ports.
            /// </summary>
            private void RcfExitHandlerEvent()
            {
                _rcf.Close();
                _rcf.Dispose();
            }

            /// <summary>
            /// Called for a lost connection and also directly by ConnectToPortsInternal after a
            /// failed connect; sender, disconnectedLocally and e are not used. It removes the entry
            /// first, then closes every frame linked to this port.
            /// </summary>
            public void Disconnected(object sender, bool disconnectedLocally, Exception e)
            {
                _parent.CleanupOnDisconnect(PortIndex);
                _parent.RemoveAssociations(this, true);
            }

            /// <summary>
            /// Only the switch-completed notification is handled. With no pending switch, it marks
            /// the first connect: the status becomes connected, KvmConnectedEvent is raised, and
            /// the sending core is told which cores belong to the other monitors of the same
            /// request. With a pending switch, the entry is re-keyed to the target port.
            /// </summary>
            private void ReceivedNotification(object sender, NotificationEvent evt)
            {
                if (evt.ErrorCode == ErrorCodes.PP_INFO_RFB_SWITCH_COMPLETED)
                {
                    if (SwitchToPort == null)
                    {
                        PortStatusVal = PortStatus.StatusConnected;
                        _parent.KvmConnectedEvent.Invoke(PortIndex.ToString());

                        // GetAssociatedPorts never returns null, and ports without a frame are
                        // skipped.
                        var associated = _parent.GetAssociatedPorts(this);
                        if (associated != null)
                        {
                            List<RcCore.RcCore> associatedto = new List<RcCore.RcCore>();
                            foreach (var pi in associated)
                            {
                                if (pi._rcf != null)
                                {
                                    associatedto.Add(pi._rcf.RcApiCore);
                                }
                            }
                            ((RcCore.RcCore)sender).SetAssociatedRcCores(associatedto);
                        }
                    }
                    else {
                        // A switch breaks up the multi-monitor group: linked frames are closed
                        // before the entry moves.
                        _parent.RemoveAssociations(this, true);
                        lock (_parent.ports)
                        {
                            _parent.ports.Remove(PortIndex);
                        }
                        // The new PortInfo reuses the same frame and KvmPort and subscribes to the
                        // frame's events in its constructor. This instance unsubscribes
                        // afterwards, so later events report the new port number. Example:
                        // switching from 2 to 7 leaves ports keyed by 7 and raises
                        // KvmSwitchedEvent("2", "7").
                        PortInfo switched = new PortInfo(SwitchToPort, Rcf, _parent, Port, IsPrimary)
                        {
                            PortStatusVal = PortStatus.StatusConnected
                        };
                        lock (_parent.ports)
                        {
                            _parent.ports.Add(switched.PortIndex, switched);
                        }
                        _parent.KvmSwitchedEvent.Invoke(PortIndex.ToString(), switched.PortIndex.ToString());
                        AddRemoveListeners(false);
                    }
                }
            }

            /// <summary>
            /// Brings the group's primary frame to the front when a frame first connects. A primary
            /// brings itself, a secondary brings its mapped primary, and an unmapped secondary
            /// brings nothing. BeginInvoke queues the call on that frame's UI thread without
            /// waiting.
            /// </summary>
            private void RcfInitiallyConnected()
            {
                var portToBringToFront = this;
                if (!IsPrimary)
                {
                    lock (_parent.ports)
                    {
                        if (_parent.secondaryToPrimaryMap.ContainsKey(this))
                        {
                            portToBringToFront = _parent.secondaryToPrimaryMap[this];
                        }
                        else
                        {
                            portToBringToFront = null;
                        }
                    }
                }
                portToBringToFront?._rcf.BeginInvoke(new MethodInvoker(portToBringToFront._rcf.BringToFront));
                // Unsubscribing here makes this handler run once per PortInfo.
                _rcf.InitiallyConnected -= new RemoteConsoleFrame.GenericEventHandler(RcfInitiallyConnected);
            }

            /// <summary>
            /// When one frame leaves single cursor mode, every other frame of its group is told to
            /// leave it too.
            /// </summary>
            private void RcfSingleMouseModeLeft()
            {
                var associated = _parent.GetAssociatedPorts(this);
                foreach (var pi in associated)
                {
                    pi._rcf.LeaveSingleCursorMode();
                }
            }

            /// <summary>
            /// Removal passes new delegate instances, which works because delegates over the same
            /// target and method compare equal. Server quit and session termination go to the same
            /// handler.
            /// </summary>
            private void AddRemoveListeners(bool add)
            {
                if (add)
                {
                    _rcf.RcApiCore.ReceivedNotification += new NotificationHandler.ReceivedNotificationHandler(ReceivedNotification);
                    _rcf.RcApiCore.Disconnected += new ConnectionEventHandler.DisconnectedHandler(Disconnected);
                    _rcf.ExitHandlerEvent += new RemoteConsoleFrame.GenericEventHandler(RcfExitHandlerEvent);
                    _rcf.ServerQuitNotificationEvent += new RemoteConsoleFrame.GenericEventHandler(RcfServerQuitNotificationEvent);
                    _rcf.SessionTerminatedEvent += new RemoteConsoleFrame.GenericEventHandler(RcfServerQuitNotificationEvent);
                    _rcf.InitiallyConnected += new RemoteConsoleFrame.GenericEventHandler(RcfInitiallyConnected);
                    _rcf.SingleMouseModeLeftEvent += new RemoteConsoleFrame.GenericEventHandler(RcfSingleMouseModeLeft);
                }
                else
                {
                    _rcf.RcApiCore.ReceivedNotification -= new NotificationHandler.ReceivedNotificationHandler(ReceivedNotification);
                    _rcf.RcApiCore.Disconnected -= new ConnectionEventHandler.DisconnectedHandler(Disconnected);
                    _rcf.ExitHandlerEvent -= new RemoteConsoleFrame.GenericEventHandler(RcfExitHandlerEvent);
                    _rcf.ServerQuitNotificationEvent -= new RemoteConsoleFrame.GenericEventHandler(RcfServerQuitNotificationEvent);
                    _rcf.SessionTerminatedEvent -= new RemoteConsoleFrame.GenericEventHandler(RcfServerQuitNotificationEvent);
                    _rcf.InitiallyConnected -= new RemoteConsoleFrame.GenericEventHandler(RcfInitiallyConnected);
                    _rcf.SingleMouseModeLeftEvent -= new RemoteConsoleFrame.GenericEventHandler(RcfSingleMouseModeLeft);
                }
            }

            public override string ToString()
            {
                // Formatting with "D" gives the status as its number, e.g. "7_1" for port 7 when
                // connected.
                return PortIndex + "_" + Enum.Format(typeof(PortStatus), PortStatusVal, "D");
            }
        }
    }
}
