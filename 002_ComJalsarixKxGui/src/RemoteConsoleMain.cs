/*
 * Starts a Windows Forms remote KVM console client and chooses how it connects. Before any UI
 * appears it hooks unhandled-exception handlers, sets up log4net, turns on DPI awareness and
 * creates a WebUtils proxy in a second AppDomain. A ClickOnce launch reads its mode from the
 * activation URI query string (CCSG, DPA, or a plain browser frame); any other launch uses
 * command-line arguments or a login dialog. CCSG and KX-DPA connection parameters are fetched on
 * thread-pool threads and passed back to the progress dialog's UI thread, where
 * ConnectToConsoleCallback opens the console frames. Every frame goes into one static list, and
 * removing the last frame exits the process; launch errors end in LaunchErrorCleanup, which also
 * exits.
 */
namespace Com.Jalsarix.KxGui
{
    using System;
    using System.Web;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Deployment.Application;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Runtime.Remoting.Messaging;
    using System.Security.Permissions;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using log4net;
    using log4net.Appender;
    using log4net.Core;
    using log4net.Layout;
    using log4net.Repository.Hierarchy;
    using global::Com.Jalsarix.Core;
    using global::Com.Jalsarix.KxGui.Dialogs;
    using global::Com.Jalsarix.KxGui.Helpers;
    using global::Com.Jalsarix.KxGui.Preferences;
    using global::Com.Jalsarix.RcCore;
    using global::Com.Jalsarix.KxGui.model;
    using UrlHelper = global::Com.Jalsarix.KxGui.Helpers.UrlHelper;

    /// <summary>
    /// Has only static members. Main drives the startup, and the other methods are the steps and
    /// callbacks it reaches.
    /// </summary>
    public class RemoteConsoleMain
    {
        /// <summary>
        /// Assigned in the static constructor, so it is ready before Main's first statement runs.
        /// </summary>
        private static ILog Logger;

        /// <summary>
        /// Set to true only in LaunchCcsg, before the CCSG parameters are read. Every other launch
        /// path leaves it false, and other code can read it to tell a CCSG launch apart.
        /// </summary>
        public static Boolean IsCCLaunched { get; private set; }

        /// <summary>
        /// _logConfigured makes ConfigureLogging load the embedded XML configuration only once.
        /// _logEnabled keeps the last requested file-logging state, so HandleUnhandledException can
        /// restore it after forcing logging on.
        /// </summary>
        private static bool _logConfigured = false;
        private static bool _logEnabled = false;
        /// <summary>
        /// Built lazily on the first ConfigureLogging call and kept for the process lifetime. Later
        /// calls only attach it to the root logger or detach it, so one rolling-file instance is
        /// reused whenever logging is toggled.
        /// </summary>
        private static IAppender _fileAppender;
        /// <summary>
        /// Looked up by the name "AKCLOGMEMORY" on the root logger after the embedded configuration
        /// loads. It stays null if no appender with that name exists.
        /// </summary>
        private static IAppender _memoryAppender;

        static RemoteConsoleMain()
        {
            Logger = LogManager.GetLogger(typeof(RemoteConsoleMain));
        }

        /// <summary>
        /// Gives the buffered log events as one formatted string, for example to show or attach
        /// them somewhere else in the program.
        /// </summary>
        public static string LoggedEvents
        {
            get
            {
                // The type check also covers a null or differently typed appender; both give the
                // empty string below.
                if (_memoryAppender is MemoryAppender)
                {
                    // dump any events
                    using (StringWriter sw = new StringWriter())
                    {
                        // Each event is written with the appender's own Layout, one after another
                        // into the same writer, so the result has one formatted entry per buffered
                        // event.
                        foreach (LoggingEvent e in (_memoryAppender as MemoryAppender).GetEvents())
                        {
                            (_memoryAppender as MemoryAppender).Layout.Format(sw, e);
                        }

                        return sw.ToString();
                    }
                }

                return "";
            }
        }

        /// <summary>
        /// Stays null until InitializeWebUtils runs in Main. ConnectCCSG and ConnectKxDpa pass this
        /// value to their utilities, so they must only run after that step.
        /// </summary>
        private static WebUtils _webUtils;

        internal static WebUtils WebUtils
        {
            get { return _webUtils; }
        }

        /// <summary>
        /// Windows Forms and the common dialogs need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] s)
        {
            // Registered first, so exceptions thrown during the remaining setup also reach
            // HandleUnhandledException.
            ConfigureUnhandledExceptionCallback();
            IsCCLaunched = false;

            // These global properties are set before logging is configured, so layouts and the
            // embedded configuration can use them. The file layout prints %property{pid} on every
            // line.
            GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id;
            GlobalContext.Properties["logdir"] = global::Com.Jalsarix.KxGui.Preferences.Utils.HOME_DIR;
            ApplicationPreferencesManager applicationPreferencesManager = new ApplicationPreferencesManager();
            // The saved preference decides whether file logging starts on. The LogOptionEvent
            // subscription re-applies ConfigureLogging whenever that preference changes later.
            ConfigureLogging(applicationPreferencesManager.AppPreferences.LogEnabled);
            applicationPreferencesManager.LogOptionEvent += LogOptionEventHandler;
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("Jalsarix Active KVM Client " + GetProductVersion() + " started...");
                Logger.Info("OS : " + UIUtils.GetOSName() + " " + Environment.OSVersion.ServicePack);
                Logger.Info("OS Version : " + Environment.OSVersion.Version);
                Logger.Info("CLR Version : " + Environment.Version);
                // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so this logs 32 or
                // 64.
                Logger.Info("Running on a " + IntPtr.Size * 8 + " bit CLR");
            }
#pragma warning disable 612
            Application.EnableVisualStyles();
#pragma warning restore 612

            // Both conditions must hold: a CLR of major version 4 or higher, and Windows 7 or
            // later.
            if ((Environment.Version.Major >= 4) && WindowsVersion.IsWin7OrHigher())
            {
                //"You should use this API [SetProcessDPIAware] with .NET 4.0 for Windows Vista and higher ."
                Win32.SetProcessDPIAware();
            }

            // Must run before either CCSG or DPA branch, because their asynchronous parameter
            // fetches take the WebUtils proxy as an argument.
            InitializeWebUtils();

            // In a ClickOnce network deployment, the parameters come from the activation URI.
            // Otherwise they come from the command-line array s.
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                // Logging the activation source is best effort. Any exception from reading the
                // deployment information is swallowed, so the launch continues.
                try
                {
                    Logger.Info("Source of AKC Download : " + ApplicationDeployment.CurrentDeployment.ActivationUri);
                    Logger.Info("If you face issues that are related to firewall, add the executable " + Application.ExecutablePath + " to the firewall exception list.");
                }
                catch
                {
                }
                // Null means the activation URI had no query string. That case falls through to
                // the browser-frame launch below.
                NameValueCollection collection = GetDeploymentParameters();
                if (collection != null)
                {
                    Logger.Debug("Launched with Parameters");
                    Logger.Debug("Listing Parameters");
                    foreach (string key in collection.AllKeys)
                    {
                        // The value under the "token" key is replaced with asterisks, so the DPA
                        // token never appears in the debug log.
                        string value = "token".Equals(key) ? "****" : collection[key];
                        Logger.Debug("Param - " + key + " : " + value);
                    }
                    // Only "ccsg" and "dpa" are recognised, compared case-sensitively. Any other
                    // value, or no appid at all, logs a fatal message and Main returns without
                    // showing any window.
                    string appID = collection["appid"];
                    if ("ccsg".Equals(appID))
                    {
                        LaunchCcsg(applicationPreferencesManager, collection);
                    }
                    else if ("dpa".Equals(appID))
                    {
                        LaunchDpa(applicationPreferencesManager, collection);
                    }
                    else
                    {
                        Logger.Fatal("No recognized appid detected. Exiting.");
                    }
                }
                else
                {
                    // A query-less ClickOnce launch opens the device's web page in a browser
                    // frame.
                    LaunchBrowserFrame(applicationPreferencesManager);
                }
            }
            else
            {
                // Launch by assembly parameters
                if (s.Length > 0)
                {
                    // A first argument starting with "/" or a single quote is read as named
                    // parameters. Any other first argument is treated as a device address and
                    // opened in the browser frame.
                    if (s[0].StartsWith("/") || s[0].StartsWith("'"))
                    {
                        // Launched with Parameters
                        string host = ParameterUtils.GetParameter(s, "host");
                        // The trailing arguments (0, false, "unknown") are the fallbacks given to
                        // ParameterUtils for a port, SSL flag and port name that are not supplied.
                        int port = ParameterUtils.GetParameter(s, "port", 0);
                        bool ssl = ParameterUtils.GetParameter(s, "ssl", false);
                        string dpaKey = ParameterUtils.GetParameter(s, "erickey");
                        string rdmSession = ParameterUtils.GetParameter(s, "rdmsession");
                        string username = ParameterUtils.GetParameter(s, "username");
                        string password = ParameterUtils.GetParameter(s, "password");
                        string portId = ParameterUtils.GetParameter(s, "portid");
                        string portName = ParameterUtils.GetParameter(s, "portname", "unknown");
                        ConnectAndRun(applicationPreferencesManager, host, port, ssl, dpaKey, rdmSession, username, password, portId, portName);
                    }
                    else
                    {
                        //Launch from the browser url
                        try
                        {
                            IPAddress ipAddress;
                            // A bare address is always opened over http on port 80. GetKXLaunchURL
                            // also returns the resolved address through ipAddress, which keys the
                            // device preferences.
                            string url = UrlHelper.GetKXLaunchURL("http", s[0], 80, out ipAddress);
                            LaunchBrowserFrame(applicationPreferencesManager, ipAddress, url);
                        }
                        catch
                        {
                            // If building the URL or starting the frame throws, Main ends quietly
                            // without telling the user.
                            return;
                        }
                    }
                }
                else
                {
                    // No arguments: the login dialog asks for what the named parameters give; Cancel ends the program.
                    using (LoginDialog login = new LoginDialog())
                    {
                        // Any result other than OK, including Cancel or closing the dialog, ends
                        // Main.
                        if (login.ShowDialog() != DialogResult.OK)
                        {
                            return;
                        }
                        LoginData data = login.Result;
                        // A login-dialog connection always runs without SSL, DPA key or RDM
                        // session, and the port name is fixed to "unknown".
                        ConnectAndRun(applicationPreferencesManager, data.Endpoint.Address.ToString(), data.Endpoint.Port, false, null, null,
                            data.Username, data.Password, data.PortId, "unknown");
                    }
                }
            }
        }

        /// <summary>
        /// Connects straight to a device from explicit parameters. It opens one full-control frame
        /// and runs the message loop with that frame as the main form.
        /// </summary>
        private static void ConnectAndRun(ApplicationPreferencesManager applicationPreferencesManager, string host, int port, bool ssl,
            string dpaKey, string rdmSession, string username, string password, string portId, string portName)
        {
            // portId fills both of the first two KvmPort arguments. The port is always given KVM
            // control and read-write virtual media permission, whatever the caller is allowed
            // elsewhere.
            var kvmPort = new KvmPort(portId, portId, portName,
                KvmPort.KvmPermissions.CONTROL,
                KvmPort.VmPermissions.READWRITE,
                true);

            // Only the first seven arguments carry values here; the remaining six are passed as
            // null.
            var connectionParams = new
                DeviceConnectionParams(host, port, ssl, dpaKey, username, password, rdmSession, null,
                    null, null, null, null, null);
            DevicePreferencesManager deviceManager = new DevicePreferencesManager(host);


            // A null start location and monitor position, index 0 and a count of 1 give a
            // single-monitor frame. It is also registered in allFrames, so closing it ends the
            // process.
            RemoteConsoleFrame frame = CreateRemoteConsoleFrame(applicationPreferencesManager, null, null, 0, 1);
            // The frame is shown before the connection starts, so the connection runs against a
            // visible window.
            frame.Show();
            frame.ConnectToRemoteConsole(kvmPort, null, null,
                connectionParams, deviceManager);
            // Blocks until the frame closes. In practice the exit handler wired in
            // CreateRemoteConsoleFrame calls Environment.Exit when the last frame is removed.
            Application.Run(frame);
        }

        /// <summary>
        /// Opens the device's web UI in a browser frame. The resolved IP address is the key for the
        /// device preferences, and the frame runs as the main form.
        /// </summary>
        private static void LaunchBrowserFrame(ApplicationPreferencesManager applicationPreferencesManager, IPAddress ipAddress, string url)
        {
            Logger.Info("Device URL : " + url);
            DevicePreferencesManager deviceManager = new DevicePreferencesManager(ipAddress.ToString());
            Application.Run(new RemoteConsoleBrowserFrame(ipAddress.ToString(), url, deviceManager, applicationPreferencesManager));

        }


        /// <summary>
        /// Takes the scheme, DNS-safe host and port from the ClickOnce activation URI. The device
        /// page is therefore loaded from the same server that served the deployment.
        /// </summary>
        private static void LaunchBrowserFrame(ApplicationPreferencesManager applicationPreferencesManager)
        {
            //Launch by using ClickOnce from browser
            Logger.Info("Launched from KX HTML");
            string dnsSafeHost = ApplicationDeployment.CurrentDeployment.ActivationUri.DnsSafeHost;
            Logger.Info("ActivationUri dnssafehost : " + dnsSafeHost);
            IPAddress ipAddress;
            string url = UrlHelper.GetKXLaunchURL(ApplicationDeployment.CurrentDeployment.ActivationUri.Scheme,
                                                  dnsSafeHost,
                                                  ApplicationDeployment.CurrentDeployment.ActivationUri.Port,
                                                  out ipAddress);

            LaunchBrowserFrame(applicationPreferencesManager, ipAddress, url);
        }

        /// <summary>
        /// Picks a CCSG mode by checking "url", then "link2", then "link1". The first key that is
        /// present wins, so a query carrying both "url" and "link1" runs in cert mode.
        /// </summary>
        private static void LaunchCcsg(ApplicationPreferencesManager applicationPreferencesManager,
                                      NameValueCollection collection)
        {
            IsCCLaunched = true; // is Invoked by CCSG
            //Launch by using Deploymentparams for CCSG
            ConnectProgressDialog dialog = new ConnectProgressDialog();
            // The progress dialog is shown before any work starts. It owns the error message
            // boxes, and later marshals the asynchronous results onto the UI thread.
            dialog.Show();
            string certModeURLParamVal = collection["url"];
            string fileModeURLParamVal = collection["link2"];
            string cookieModeCookieName = collection["link1"];
            if (certModeURLParamVal != null)
            {
                Logger.Info("Launched from CCSG Cert Mode");
            }
            else if (fileModeURLParamVal != null)
            {
                Logger.Info("Launched from CCSG File Mode");
            }
            else if (cookieModeCookieName != null)
            {
                Logger.Info("Launched from CCSG Cookie Mode");
            }
            else
            {
                Logger.Fatal("No recognized mode in ccsg mode.");
                // LaunchErrorCleanup ends the process with Environment.Exit, so the mode handling
                // below never runs when no mode key was found.
                LaunchErrorCleanup(dialog, KxGuiResources.CCSG_Connect_InternalError);
            }

            // Cert and file modes pass the original query collection to ConnectCCSG. Cookie mode
            // first has to fetch the cookie, then builds its own collection from it.
            if ((certModeURLParamVal != null) || (fileModeURLParamVal != null))
            {
                ConnectCCSG(collection, dialog, applicationPreferencesManager);


            }
            else
            {
                // Flow: KX->Browser->CCSG(Cookie)->AKC
                // Read the cookie by reading http response and headers.
                int tcpPort;
                // A missing or non-numeric "tcpport" falls back to 443. For example, "8443" parses
                // to 8443, while "abc" or no value gives 443.
                if (!int.TryParse(collection["tcpport"], out tcpPort))
                    tcpPort = 443; //Default https port
                IPAddress ipAddress;
                string url = UrlHelper.GetCCSGLaunchURLWithCookie(ApplicationDeployment.CurrentDeployment.ActivationUri.DnsSafeHost, tcpPort, out ipAddress);

                // ConnectUtils receives the cookie name, the CCSG URL, the completion callback and
                // the dialog. The callback gets the cookie text and a flag telling whether the
                // page failed to load.
                ConnectUtils.BeginReadCookie(cookieModeCookieName, new Uri(url),
                    (cookie, failedToLoadPage) =>
                    {
                        if (failedToLoadPage)
                        {
                            Logger.Fatal("Unable to Connect to CCSG server");
                            LaunchErrorCleanup(dialog, KxGuiResources.CCSG_Access_Communication_Error);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(cookie))
                            {
                                // Drops the cookie name and one separator character. For example,
                                // name "sess" and cookie "sess=url=http%3A%2F%2Fh" leave
                                // "url=http%3A%2F%2Fh".
                                string cookieString = cookie.Substring(cookieModeCookieName.Length + 1);
                                // is in the format - url=<<cookie Val>>
                                // gets the cookie value, if dp doesn't have any cookie, urlCookieValue will be empty.
                                string urlCookieValue = "";
                                if (cookieString.StartsWith("url="))
                                {
                                    urlCookieValue = cookieString.Substring(4);
                                    urlCookieValue = HttpUtility.UrlDecode(urlCookieValue, Encoding.UTF8);
                                }

                                // The new collection holds only the "url" key, so ConnectCCSG
                                // handles the cookie value just as it handles a cert-mode launch.
                                NameValueCollection nameValues = new NameValueCollection { { "url", urlCookieValue } };
                                ConnectCCSG(nameValues, dialog, applicationPreferencesManager);
                            }
                            else
                            {
                                Logger.Fatal("Unable to Read the Cookie");
                                // Builds a resource key from this code, with "_Vista" appended on
                                // Vista or later. The looked-up message is then formatted with the
                                // activation host as its first placeholder.
                                string errorCode = "80000001";
                                if (UIUtils.isVistaOrAbove())
                                {
                                    errorCode = errorCode + "_Vista";
                                }
                                var message = Oem.GetString(KxGuiResources.ResourceManager, "PP_NOTIFICATION_" + errorCode);
                                message = String.Format(message, ApplicationDeployment.CurrentDeployment.ActivationUri.DnsSafeHost);

                                LaunchErrorCleanup(dialog, message);
                            }
                        }
                    }, dialog);
            }
            
            // Runs a message loop with no main form. This keeps the process alive for the
            // asynchronous callbacks; it ends only through an Environment.Exit call in the exit
            // handler or in LaunchErrorCleanup.
            Application.Run();
        }
        /// <summary>
        /// A "token" key in the query chooses token mode. Without it the launch goes to the cookie
        /// and cert modes in LaunchDpaRegular.
        /// </summary>
        private static void LaunchDpa(ApplicationPreferencesManager applicationPreferencesManager,
                                      NameValueCollection collection)
        {
            if (collection["token"] != null)
            {
                LaunchDpaWithToken(collection, applicationPreferencesManager);
                return;
            }
            LaunchDpaRegular(collection, applicationPreferencesManager);
        }
        /// <summary>
        /// Builds the port and connection parameters straight from the query, with no progress
        /// dialog and no network fetch. It then opens the console through ConnectToConsoleCallback
        /// with a null dialog.
        /// </summary>
        private static void LaunchDpaWithToken(NameValueCollection collection, ApplicationPreferencesManager applicationPreferencesManager)
        {
            Logger.Info("Launched in DPA token mode");

            string dTargetHost = ApplicationDeployment.CurrentDeployment.ActivationUri.DnsSafeHost;
            // Fallbacks when a key is absent: port number "1", port name "Unknown Port", HTTPS
            // port "443" and SSL "true". There is no fallback for "portid", "perm" or "token".
            string dTargetPortNum = collection["port"] ?? "1";
            string dTargetPortId = collection["portid"];
            string dTargetPortName = collection["portname"] ?? "Unknown Port";
            string dTargetPortType = collection["perm"];
            string dTargetHTTPSPortStr = collection["tcpport"];
            if (dTargetHTTPSPortStr == null)
                dTargetHTTPSPortStr = "443";
            string dTargetHTTPSSupport = collection["ssl"] ?? "true";
            string dpaToken = collection["token"];
            int dTargetHTTPSPort;
            // A "tcpport" that is present but not numeric also ends up as 443, the same as an
            // absent one.
            if (!int.TryParse(dTargetHTTPSPortStr, out dTargetHTTPSPort))
                dTargetHTTPSPort = 443; //Default https port

            if (dpaToken == null)
            {
                Logger.Fatal("No token. Exiting.");
                return;
            }
            // Without a port id, Main returns before Application.Run, so the process ends without
            // any UI.
            if (dTargetPortId == null)
            {
                Logger.Fatal("No portID found. Exiting.");
                return;
            }
            // Both the KVM and the virtual media permission come from the single "perm" value,
            // which ConnectUtils translates into each kind.
            var port = new KvmPort(dTargetPortNum, dTargetPortId, dTargetPortName,
                                   ConnectUtils.GetKvmPermission(dTargetPortType),
                                   ConnectUtils.GetVmPermission(dTargetPortType),
                                   true);
            // SSL is on only when "ssl" equals "true" in any letter case. "TRUE" enables it, while
            // "yes" or "1" disable it.
            var connectionParams = new DeviceConnectionParams(dTargetHost, dTargetHTTPSPort,
                                                              "true".Equals(dTargetHTTPSSupport, StringComparison.OrdinalIgnoreCase),
                                                              dpaToken);
            // With a null dialog, the callback uses an empty rectangle for the screen bounds.
            // Every frame therefore starts at (0, 0).
            ConnectToConsoleCallback(port, null, null, connectionParams, null, null, applicationPreferencesManager);
            Application.Run();
        }

        /// <summary>
        /// Chooses between DPA cookie mode, when "link" is present, and cert mode, when "sid" is
        /// present; "link" is checked first. With neither key it shows an internal error and exits.
        /// </summary>
        private static void LaunchDpaRegular(NameValueCollection collection, ApplicationPreferencesManager applicationPreferencesManager)
        {
            ConnectProgressDialog dialog = new ConnectProgressDialog();
            dialog.Show();
            string kxLink = collection["link"];
            if (kxLink != null)
            {
                // KX->Browser->DPA->AKC
                Logger.Info("Launched in DPA Cookie mode");
                int tcpPort;
                if (!int.TryParse(collection["tcpport"], out tcpPort))
                    tcpPort = 443; //Default https port

                IPAddress ipAddress;
                string url = UrlHelper.GetKXDpaLaunchURLWithCookie(ApplicationDeployment.CurrentDeployment.ActivationUri.DnsSafeHost,
                                                                    tcpPort, 
                                                                    out ipAddress, 
                                                                    kxLink);

                // A null response means the KX page could not be read; that case shows the
                // communication error and exits. Otherwise the response is parsed into a port and
                // connection parameters.
                ConnectUtils.BeginReadKxDpaParams(new Uri(url),
                    response =>
                    {
                        if (response != null)
                        {
                            KvmPort port;
                            DeviceConnectionParams connectionParams;

                            try
                            {
                                // Parsing happens inside the callback. Any exception it throws
                                // goes to ConnectToConsoleCallback, which turns it into a
                                // user-facing message and exits.
                                KXDpaUtils.GetConnectionParams(response, ipAddress, tcpPort, out port, out connectionParams);
                            }
                            catch (Exception e)
                            {
                                ConnectToConsoleCallback(null, null, null, null, e, dialog, applicationPreferencesManager);
                                return;
                            }

                            ConnectToConsoleCallback(port, null, null, connectionParams, null, dialog, applicationPreferencesManager);
                        }
                        else
                        {
                            Logger.Fatal("Unable to Connect to server");
                            LaunchErrorCleanup(dialog, KxGuiResources.DPA_Access_Communication_Error);
                        }
                    }, dialog);
            }
            else
            {
                string kxSID = collection["sid"];
                if (kxSID != null)
                {
                    // KX->DPA->AKC
                    Logger.Info("Launched in DPA Cert mode");
                    IPAddress ipAddress;

                    // Cert mode uses the activation URI's port, not the "tcpport" query value.
                    // That port is both built into the URL and passed on for the connection.
                    int tcpPort = ApplicationDeployment.CurrentDeployment.ActivationUri.Port;
                    string url = UrlHelper.GetKXDpaLaunchURLWithSid(ApplicationDeployment.CurrentDeployment.
                                                                        ActivationUri.DnsSafeHost,
                                                                    ApplicationDeployment.CurrentDeployment.ActivationUri.
                                                                        Port,
                                                                    out ipAddress,
                                                                    kxSID);
                    // The URL already carries the sid. ConnectKxDpa fetches and parses the
                    // response on a worker thread.
                    ConnectKxDpa(url, ipAddress, tcpPort, collection, dialog, applicationPreferencesManager);
                }
                else
                {
                    // Neither "link" nor "sid" is present, so there is nothing to connect with.
                    // The CCSG internal-error text is reused for this DPA case.
                    Logger.Fatal("DPA mode but no sid or link query param");
                    LaunchErrorCleanup(dialog, KxGuiResources.CCSG_Connect_InternalError);
                }
            }
            // Keeps the UI thread pumping messages so the progress dialog and the posted callbacks
            // can run. The process ends through Environment.Exit.
            Application.Run();
        }

        #region AsyncConnect Params

        /// <summary>
        /// These delegates copy the signatures of the parameter utilities so they can run on the
        /// thread pool through BeginInvoke and EndInvoke. The out values become available only from
        /// EndInvoke.
        /// </summary>
        private delegate void AsyncKXDpaGetConnectionParams(string kxUrl, NameValueCollection collection, IPAddress ipaddress, int port, WebUtils webUtils, out KvmPort kvmPort, out DeviceConnectionParams deviceConnectionParams);

        private delegate void AysncCCSGGetConnectionParams(NameValueCollection collection,
                                                           WebUtils webUtils,
                                                           out KvmPort kvmPort,
                                                           out bool? powerControlPermission,
                                                           out bool? terminalBlockPermission,
                                                           out DeviceConnectionParams deviceConnectionParams);

        /// <summary>
        /// Has the same signature as ConnectToConsoleCallback, so worker threads can post that
        /// method to the dialog's UI thread through Control.BeginInvoke with an object array of
        /// arguments.
        /// </summary>
        private delegate void ConnectToRemoteConsole(KvmPort port,
                                                     bool? powerControlPermission,
                                                     bool? terminalBlockPermission,
                                                     DeviceConnectionParams deviceConnectionParams,
                                                     Exception exception,
                                                     Form dialog, ApplicationPreferencesManager applicationPreferencesManager);
        #endregion

        /// <summary>
        /// Fetches the CCSG connection parameters on a thread-pool thread. The completion lambda
        /// runs on that worker thread and forwards either the results or the exception to the
        /// dialog's UI thread.
        /// </summary>
        private static void ConnectCCSG(NameValueCollection collection, Form dialog, ApplicationPreferencesManager applicationPreferencesManager)
        {
            AysncCCSGGetConnectionParams asyncGetCCSGParams = CCSGUtils.GetConnectionParams;
            KvmPort port;
            bool? powerControlPermission;
            bool? terminalBlockPermission;
            DeviceConnectionParams deviceConnectionParams;
            // The out variables here only satisfy the BeginInvoke signature. The real values are
            // read by EndInvoke inside the completion callback.
            asyncGetCCSGParams.BeginInvoke(collection, WebUtils, out port, out powerControlPermission,
                                           out terminalBlockPermission,
                                           out deviceConnectionParams, result =>
                                                                           {
                                                                               // Gets the original delegate back from the
                                                                               // AsyncResult so EndInvoke can be called. EndInvoke
                                                                               // rethrows any exception that
                                                                               // CCSGUtils.GetConnectionParams threw on the worker.
                                                                               AysncCCSGGetConnectionParams asyncGetCCSGParams1 = (AysncCCSGGetConnectionParams)((AsyncResult)result).AsyncDelegate;
                                                                               KvmPort Port;
                                                                               bool? PowerControlPermission;
                                                                               bool? TerminalBlockPermission;
                                                                               DeviceConnectionParams DeviceConnectionParams;
                                                                               ConnectToRemoteConsole connectToRemoteConsole =
                                                                                   ConnectToConsoleCallback;
                                                                               try
                                                                               {
                                                                                   asyncGetCCSGParams1.EndInvoke(out Port,
                                                                                       out PowerControlPermission,
                                                                                       out TerminalBlockPermission,
                                                                                       out DeviceConnectionParams,
                                                                                       result);
                                                                               }
                                                                               catch (Exception exception)
                                                                               {
                                                                                   // On failure, only the exception, dialog and
                                                                                   // preferences manager are sent.
                                                                                   // ConnectToConsoleCallback then takes its error
                                                                                   // branch on the UI thread.
                                                                                   dialog.BeginInvoke(
                                                                                       connectToRemoteConsole,
                                                                                       new object[]
                                                                                           {
                                                                                               null,
                                                                                               null,
                                                                                               null,
                                                                                               null,
                                                                                               exception,
                                                                                               dialog, applicationPreferencesManager
                                                                                           });
                                                                                   return;
                                                                               }
                                                                               // On success, the port, both permission flags and
                                                                               // the parameters are posted with a null exception,
                                                                               // so the frames are created on the dialog's UI
                                                                               // thread.
                                                                               dialog.BeginInvoke(connectToRemoteConsole,
                                                                                                  new object[]
                                                                                                      {
                                                                                                          Port,
                                                                                                          PowerControlPermission,
                                                                                                          TerminalBlockPermission,
                                                                                                          DeviceConnectionParams,
                                                                                                          null,
                                                                                                          dialog,applicationPreferencesManager
                                                                                                      });
                                                                           }, null);
        }
        /// <summary>
        /// Follows the same pattern as ConnectCCSG for KX-DPA cert mode. The difference is that no
        /// power or terminal permissions exist, so both are posted as null.
        /// </summary>
        private static void ConnectKxDpa(string url, IPAddress ipAddress, int tcpPort, NameValueCollection collection, Form dialog, ApplicationPreferencesManager applicationPreferencesManager)
        {
            KvmPort port;
            DeviceConnectionParams deviceConnectionParams;

            AsyncKXDpaGetConnectionParams asyncGetKXParams = KXDpaUtils.GetConnectionParams;
            asyncGetKXParams.BeginInvoke(url, collection, ipAddress, tcpPort, WebUtils, out port, out deviceConnectionParams,
                                         result =>
                                             {
                                                 AsyncKXDpaGetConnectionParams asyncGetKXParams1 = (AsyncKXDpaGetConnectionParams)((AsyncResult)result).AsyncDelegate;
                                                 KvmPort port1;
                                                 DeviceConnectionParams deviceConnectionParams1;
                                                 ConnectToRemoteConsole connectToRemoteConsole = ConnectToConsoleCallback;
                                                 try
                                                 {
                                                     asyncGetKXParams1.EndInvoke(out port1, out deviceConnectionParams1, result);
                                                 }
                                                 catch (Exception e)
                                                 {
                                                     dialog.BeginInvoke(connectToRemoteConsole, new object[] { null, null, null, null, e, dialog, applicationPreferencesManager });
                                                     return;
                                                 }
                                                 dialog.BeginInvoke(connectToRemoteConsole,
                                                                    new object[]
                                                                        {port1, null, null, deviceConnectionParams1, null, dialog, applicationPreferencesManager});
                                             }, null);
        }

        /// <summary>
        /// needClose is true when the frame must be closed from here. It is false when the frame is
        /// already closing and only needs disposing and unregistering.
        /// </summary>
        private delegate void ExitHandler(bool needClose);

        /// <summary>
        /// Holds every frame made by CreateRemoteConsoleFrame, in creation order. Index 0 is the
        /// first frame, and an empty list means the process should end.
        /// </summary>
        static private List<RemoteConsoleFrame> allFrames = new List<RemoteConsoleFrame>();

        /// <summary>
        /// Creates a console frame, adds it to allFrames and wires its events. Closing it, exiting,
        /// a server quit or a session end then removes the frame, and the last removal exits the
        /// process.
        /// </summary>
        private static RemoteConsoleFrame CreateRemoteConsoleFrame(ApplicationPreferencesManager applicationPreferencesManager, Nullable<Point> startLocation, Nullable<Point> monitorPos, int monitorIndex, int numberOfMonitorsForTarget)
        {
            RemoteConsoleFrame frame = new RemoteConsoleFrame(applicationPreferencesManager, startLocation, monitorPos, monitorIndex, numberOfMonitorsForTarget, null);
            allFrames.Add(frame);

            // Runs in this order: close if needed, dispose, unregister. If no frame is left, help
            // resources are cleaned up and the process exits. Otherwise every remaining frame is
            // closed as well, so a multi-monitor session ends as a whole.
            ExitHandler exitHandler = delegate(bool needClose)
            {
                if (needClose)
                {
                    frame.Close();
                }
                frame.Dispose();
                allFrames.Remove(frame);
                if (allFrames.Count == 0)
                {
                    HelpManager.Cleanup();
                    // exit main since the last console frame has gone
                    Environment.Exit(0);
                }

                foreach (RemoteConsoleFrame aFrame in allFrames)
                {
                    aFrame.Close();
                }
            };

            // Each frame captures its own counter. Only the first Shown event of a frame brings
            // allFrames[0] to the front; later Shown events on that frame do nothing.
            int cnt = 0;
            frame.FrameCloseHandlerEvent +=
                () => exitHandler(false);
            frame.ExitHandlerEvent +=
                () => exitHandler(true);
            frame.ServerQuitNotificationEvent +=
                () => exitHandler(true);
            frame.SessionTerminatedEvent +=
                () => exitHandler(true);
            // The bring-to-front hook is added only when the target has more than one monitor,
            // that is, when several frames are opened together.
            if (numberOfMonitorsForTarget > 1)
            {
                frame.Shown +=
                    (a, b) =>
                    {
                        if (cnt++ == 0)
                        {
                            // Move the first frame on front
                            allFrames[0].BringToFront();
                        }
                    };
            }
            // When one frame leaves single-cursor mode, every registered frame is told to leave
            // it, including the one that raised the event.
            frame.SingleMouseModeLeftEvent +=
                () =>
                {
                    foreach (RemoteConsoleFrame rFrame in allFrames)
                    {
                        rFrame.LeaveSingleCursorMode();
                    }
                };

            return frame;
        }

        /// <summary>
        /// Re-applies only the file-logging switch. The one-time configuration and the memory
        /// appender are left unchanged.
        /// </summary>
        static void LogOptionEventHandler(ApplicationPreferencesManager manager)
        {
            ConfigureLogging(manager.AppPreferences.LogEnabled);
        }

        /// <summary>
        /// Returns null when the activation URI has no query, which Main treats as a browser-frame
        /// launch. Otherwise it decodes the query as UTF-8; for example, "?appid=dpa&amp;token=x"
        /// gives appid "dpa" and token "x".
        /// </summary>
        private static NameValueCollection GetDeploymentParameters()
        {
            string query = ApplicationDeployment.CurrentDeployment.ActivationUri.Query;
            if (String.IsNullOrEmpty(query))
                return null;
            return HttpUtility.ParseQueryString(query, Encoding.UTF8);
        }

        /// <summary>
        /// Returns the product version in a PATCH-LEVEL dot separated format.
        /// </summary>
        /// <remarks>
        /// Derived from the version of the executing assembly.
        /// </remarks>
        /// <returns>The product version in a PATCH-LEVEL dot separated format.</returns>
        internal static string GetProductVersion()
        {
            Version version = new AssemblyName(Assembly.GetExecutingAssembly().FullName).Version;
            string revision = version.Revision.ToString();
            // Splits the revision after its first digit. Assembly version 3.1.0.5123 becomes
            // "3.1.0.5.123", and a single-digit revision 7 gives "3.1.0.7." with an empty tail.
            return version.Major + "." + version.Minor + "." + version.Build + "." + revision[0] + "." + revision.Substring(1);
        }

        /// <summary>
        /// Loads the embedded configuration once, then attaches or detaches the rolling-file
        /// appender to match enabled. It can be called again at any time to switch file logging.
        /// </summary>
        private static void ConfigureLogging(bool enabled)
        {
            // Anything other than a log4net Hierarchy repository is left as it is, and the method
            // returns without changes.
            Hierarchy hierarchy = LogManager.GetRepository() as Hierarchy;

            if (hierarchy == null)
            {
                return;
            }

            // configure logging
            if (!_logConfigured)
            {
                // get memory appender
                log4net.Config.XmlConfigurator.Configure(Assembly.GetExecutingAssembly().GetManifestResourceStream("Log4net.Config.xml"));
                // The memory appender comes from the embedded "Log4net.Config.xml" resource. If
                // that configuration has no "AKCLOGMEMORY" appender, LoggedEvents returns the
                // empty string.
                _memoryAppender = (hierarchy.Root.GetAppender("AKCLOGMEMORY"));

                // replace layout because we are using static log4net configuration
                if (_memoryAppender is LimitedMemoryAppender)
                {
                    // initialize the memory appender
                    var layout = new PatternLayout
                        {
                            ConversionPattern = "%date %-5level: %message%newline"
                        };
                    // A PatternLayout reads its ConversionPattern only when ActivateOptions runs;
                    // without this call the new pattern would not be used.
                    layout.ActivateOptions();
                    (_memoryAppender as LimitedMemoryAppender).Layout = layout;
                    (_memoryAppender as LimitedMemoryAppender).Limit = 1000;
                }

                _logConfigured = true;
            }

            if (_fileAppender == null)
            {
                // Writes akc.log in HOME_DIR and rolls by size at 1 MB, keeping up to 10 backups.
                // MinimalLock opens the file only while writing, and each line carries the process
                // id and thread.
                var logFileAppender = new RollingFileAppender
                    {
                        Name = "AKCLOGFILE",
                        File = Path.Combine(global::Com.Jalsarix.KxGui.Preferences.Utils.HOME_DIR, "akc.log"),
                        AppendToFile = true,
                        RollingStyle = RollingFileAppender.RollingMode.Size,
                        MaxSizeRollBackups = 10,
                        MaximumFileSize = "1MB",
                        LockingModel = new FileAppender.MinimalLock(),
                        StaticLogFileName = true,
                        Layout = new PatternLayout
                            {
                                ConversionPattern = "%date %-5level [%property{pid} %thread] %logger %message%newline"
                            }
                    };
                _fileAppender = logFileAppender;
            }

            _logEnabled = enabled;
            if (enabled)
            {
                // The Contains check stops the same appender from being attached twice when
                // logging is enabled repeatedly.
                if (!hierarchy.Root.Appenders.Contains(_fileAppender))
                {
                    hierarchy.Root.AddAppender(_fileAppender);
                }

                (((RollingFileAppender)_fileAppender).Layout as PatternLayout).ActivateOptions();
                (_fileAppender as RollingFileAppender).ActivateOptions();
            }
            else if (hierarchy.Root.Appenders.Contains(_fileAppender))
            {
                // Disabling only detaches the appender. The instance is kept, so a later enable
                // attaches the same object again.
                hierarchy.Root.RemoveAppender(_fileAppender);
            }

            log4net.Config.BasicConfigurator.Configure();

        }

        private static AppDomain _appDomain;

        /// <summary>
        /// WebUtils is created in a separate AppDomain based on the application directory and reached
        /// through remoting. The object returned is a proxy.
        /// </summary>
        private static void InitializeWebUtils()
        {
            // The new domain is based on the current domain's settings but uses the same base
            // directory. It can therefore load this assembly and create WebUtils from it.
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            setup.LoaderOptimization = LoaderOptimization.MultiDomain;
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;


            _appDomain = AppDomain.CreateDomain("com.jalsarix.akc", null, setup);

            // The instance is built from this assembly's full name and the WebUtils type name
            // inside the new domain, and the result is stored in the field that the parameter
            // fetches use.
            _webUtils = (WebUtils)_appDomain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, typeof(WebUtils).FullName);
        }
        /// <summary>
        /// Runs on the UI thread, either called directly or posted through dialog.BeginInvoke. With
        /// no exception it closes the dialog and opens one frame per monitor port; otherwise it
        /// maps the exception to a message and exits.
        /// </summary>
        private static void ConnectToConsoleCallback(KvmPort port,
                                            bool? powerControlPermission,
                                            bool? terminalBlockPermission,
                                            DeviceConnectionParams deviceConnectionParams,
                                            Exception exception,
                                            Form dialog, ApplicationPreferencesManager applicationPreferencesManager)
        {
            if (exception == null)
            {
                // Device preferences are keyed by the connection host, and all frames of this
                // connection share the same manager.
                DevicePreferencesManager deviceManager = new DevicePreferencesManager(deviceConnectionParams.Host);
                // Clears leftover window-placement registry entries under this key before any new
                // frames save their own placement.
                UIUtils.DeleteUnusedPlacementEntries(@"Software\App\Jalsarix\RAKC\VideoWindows\", UIUtils.RegistryCleanup);

                Rectangle primaryScreenBounds;
                if (dialog != null)
                {
                    // The working area of the screen that holds the progress dialog becomes the
                    // start location, read before the dialog is closed. A null dialog gives an
                    // empty rectangle and a start location of (0, 0).
                    primaryScreenBounds = Screen.FromHandle(dialog.Handle).WorkingArea;
                    dialog.Close();
                    dialog.Dispose();
                }
                else
                {
                    primaryScreenBounds = new Rectangle();
                }

                // A PrimaryPort stands for a multi-monitor target. Each of its ports gets its own
                // frame, monitor position and index.
                PrimaryPort primaryPort = port as PrimaryPort;
                if (primaryPort != null)
                {
                    List<MultiMonitorKvmPort> ports = primaryPort.AllPorts;

                    foreach (MultiMonitorKvmPort aPort in ports)
                    {
                        // ports.Count is passed as the monitor count, so with two or more ports
                        // every frame gets the bring-to-front hook in CreateRemoteConsoleFrame.
                        RemoteConsoleFrame frame = CreateRemoteConsoleFrame(applicationPreferencesManager,
                                                                            new Point(primaryScreenBounds.X,
                                                                                      primaryScreenBounds.Y),
                                                                            aPort.MonitorPosition, aPort.MonitorIndex,
                                                                            ports.Count);
                        frame.Show();
                        frame.ConnectToRemoteConsole(aPort, powerControlPermission, terminalBlockPermission,
                                                     deviceConnectionParams, deviceManager);
                    }
                }
                else
                {
                    // Any other port opens a single frame as monitor index 0 of 1, with no monitor
                    // position.
                    RemoteConsoleFrame frame = CreateRemoteConsoleFrame(applicationPreferencesManager,
                                                                        new Point(primaryScreenBounds.X,
                                                                                  primaryScreenBounds.Y), null,
                                                                        0, 1);
                    frame.Show();
                    frame.ConnectToRemoteConsole(port, powerControlPermission, terminalBlockPermission,
                                                 deviceConnectionParams, deviceManager);
                }
            }
            else
            {
                ConnectUtils.GetConnectParamsProcessException connectParamsProcessException =
                    exception as ConnectUtils.GetConnectParamsProcessException;
                // The default message remains for exceptions of other types and for the URL-query,
                // URL-parsing and CCSG-file-read codes.
                string errorMessage = KxGuiResources.CCSG_Connect_InternalError;

                if (connectParamsProcessException != null)
                {
                    //Error codes for non http failures
                    switch (connectParamsProcessException.ErrorCodeCode)
                    {
                        case ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_URL_QUERY_PARAM_NOTFOUND:
                        case ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_URL_PARSING_ERROR:
                        case ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_CCSG_FILE_READ_ERROR:
                            break;
                        case ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_TIMEOUT_ON_CCSG_HTTP_GET:
                            errorMessage = KxGuiResources.CCSG_Connect_Error_CCSGGETTimeout;
                            break;
                        case ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_ON_CCSG_HTTP_GET:
                            errorMessage = KxGuiResources.CCSG_Connect_Error_CCSGGET;
                            break;
                        case ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_ON_RESOLVING_DNS:
                            errorMessage = KxGuiResources.CCSG_Connect_Error_DNS_Resolve;
                            break;
                        case ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_TIMEOUT_ON_KX_HTTP_GET:
                            errorMessage = KxGuiResources.CCSG_Connect_Error_KXGETTimeout;
                            break;
                        case ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_ON_KX_HTTP_GET:
                            errorMessage = KxGuiResources.CCSG_Connect_Error_KXGET;
                            break;
                        case ConnectUtils.GetConnectParamsProcessErrorCodes.ERROR_KXDPA_FROM_SERVER:
                            // Formats the server error as uppercase hex with no prefix. A value of
                            // 0x1F gives "1F", looks up "PP_NOTIFICATION_1F" and produces "[0x1F]
                            // : " followed by the message.
                            string hex = connectParamsProcessException.ServerErrorCode.ToString("X");
                            var errorCode = hex;
                            if (UIUtils.isVistaOrAbove() && hex.Equals("80000001"))
                            {
                                errorCode = "80000001_Vista";
                            }
                            // Oem looks up the OEM resource string for the built key. When it
                            // finds none, the generic unknown-error text is used, still prefixed
                            // with the hex code.
                            errorMessage = Oem.GetString(KxGuiResources.ResourceManager, "PP_NOTIFICATION_" + errorCode);
                            if (errorMessage != null)
                            {
                                // Found messages are formatted with the activation host as the
                                // first placeholder before the code prefix is added.
                                errorMessage = String.Format(errorMessage, ApplicationDeployment.CurrentDeployment.ActivationUri.DnsSafeHost);
                                errorMessage = "[0x" + hex + "] : " + errorMessage;
                            }
                            else
                            {
                                errorMessage = "[0x" + hex + "] : " + KxGuiResources.PP_NOTIFICATION_UNKNOWN_ERROR;
                            }
                            break;
                    }
                }

                LaunchErrorCleanup(dialog, errorMessage);
            }
        }
        /// <summary>
        /// Shows a modal error box owned by the dialog, then closes and disposes the dialog and
        /// ends the process with exit code 0. The dialog must not be null, since Close is called on
        /// it.
        /// </summary>
        private static void LaunchErrorCleanup(Form dialog, string errorMessage)
        {
            MsgBox.Show(dialog,
                errorMessage,
                KxGuiResources.NOTIFICATION_TITLE_ERROR,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            dialog.Close();
            dialog.Dispose();
            Environment.Exit(0);
        }
        /// <summary>
        /// The attribute demands the ControlAppDomain permission. Any exception while registering
        /// the handlers is swallowed, so startup goes on without them.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        private static void ConfigureUnhandledExceptionCallback()
        {
            try
            {
                Application.ThreadException += UnhandledExceptionInGuiCallback;
                // CatchException sends UI-thread exceptions to ThreadException instead of ending
                // the process. Exceptions on other threads still reach the AppDomain
                // UnhandledException handler.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionCallback;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Forces file logging on so the fatal entry reaches akc.log, then restores the earlier
        /// setting. The finally block shows the error box and calls Application.Exit even if
        /// logging fails.
        /// </summary>
        private static void HandleUnhandledException(Exception ex)
        {

            try
            {
                bool orgLogEnablement = _logEnabled;
                ConfigureLogging(true);
                Logger.Fatal("An unhandled exception occurred.", ex);
                ConfigureLogging(orgLogEnablement);

            }
            catch
            {

            }
            finally
            {
                MessageBox.Show(KxGuiResources.UnexpectedError,
                KxGuiResources.NOTIFICATION_TITLE_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        private static void UnhandledExceptionInGuiCallback(object sender, ThreadExceptionEventArgs e)
        {
            HandleUnhandledException(e.Exception);
        }

        private static void UnhandledExceptionCallback(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case null is passed on and logged
            // as the exception argument.
            HandleUnhandledException(e.ExceptionObject as Exception);
        }
    }
}
