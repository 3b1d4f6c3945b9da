using System;
using System.Linq;
using System.Diagnostics;
using Com.Jalsarix.VmCore.Impl.Lsp;
using log4net;
using Com.Jalsarix.Core;
using System.Threading;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.App {
    // singleton handler to manage vm_app and keep its lifetime
    // within the lifetime of the owning vmapp handle
    public class AppLauncher {
        /// <summary>
        /// Switch names must match what the helper parses on its command line.
        /// </summary>
        public const string LaunchEventSwitch = "launchEvent"; // event created by this process (ie the C# ui), set by the helper application to signal that it is up and running, and has created its pipe
        public const string StopEventSwitch = "stopEvent"; // event to be created, set by this proces (ie. the C# ui) to signal that the helper application may exit.
        public const string PipeSwitch = "pipe";
        public const string VmApp = "vmhelper.exe";

        static AppLauncher instance;

        readonly ILog logger;
        string launchEventName;
        string stopEventName;
        string pipeName;

        EventWaitHandle launchEvent;
        EventWaitHandle stopEvent;

        Com.Jalsarix.Core.Impl.PipeClientConnector pipeConnector;
        Process appProcess;

        LspClient client;

        /// <summary>
        /// Not synchronized, so the first call must not race with another thread.
        /// </summary>
        public static AppLauncher GetInstance(ILog logger) {
            if(instance == null)
                instance = new AppLauncher(logger);
            return instance;
        }

        private AppLauncher(ILog logger) {
            this.logger = logger;
        }

        /// <summary>
        /// The finalizer only signals the helper to stop; it never waits, so finalization does not
        /// block.
        /// </summary>
        ~AppLauncher() {
            StopApp(false);
        }


        private bool VmAppRunning() {
            // Only the process state counts. A dead pipe with a live process still returns the old
            // client.
            return ((appProcess != null) && !appProcess.HasExited);
            /*
             * Q: Why are pipeConnetor and client not involved in the expression above?
             * A: Both are of no relevance when deciding whether the vm app should be started (or reestablishing a pipe connection).
             *    A client cannot change the app process or event pipe connector.
             */
        }

        /// <summary>
        /// Starts the helper elevated and blocks until it reports that its pipe exists, or throws
        /// VmException.
        /// </summary>
        private void StartVmApp() {
            // initialize handle members (used from the destructor)
            appProcess = null;
            pipeConnector = null;
            client = null;

            String errorText = T._("Could not start VM helper application");

            // create unique names for sync mechanisms
            DateTime launchTime = DateTime.Now;
            // Names are based on the launch time, so each start gets its own event and pipe names
            // and a stale helper does not collide with them.
            launchEventName = "launch" + launchTime.ToBinary();
            stopEventName = "stop" + launchTime.ToBinary();
            pipeName = PipeSwitch + launchTime.ToBinary();

            // first create event mechanisms
            launchEvent = new EventWaitHandle(false, EventResetMode.ManualReset, launchEventName);
            stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, stopEventName);
            pipeConnector = new PipeClientConnector(logger, pipeName);

            // now launch app
            String args = LaunchEventSwitch + "=" + launchEventName + " " + StopEventSwitch + "=" +
                          stopEventName + " " + PipeSwitch + "=" + pipeName;

            Process p;
            try {
                p = VistaSecurity.StartElevated(VmApp, args);
            } catch(Exception e1) {
                logger.Error(errorText, e1);
                throw new VmException(errorText);
            }

            // wait for event to be signalled, kill process on timeout
            if(!launchEvent.WaitOne(10000)) {
                logger.Error(T._("Timeout waiting for VM helper application to signal its initialization"));
                try {
                    p.Kill();
                } catch {
                    ; // ignore
                }
                throw new VmException(errorText);
            }
            logger.Debug("VM helper application successfully started");

            // Assigned only after the signal, so a failed start leaves appProcess null and the
            // next call tries again.
            appProcess = p;
        }

        void Connect() {
            /*
             * this method reconnects a new pipe connector to an existing application and starts a new lsp client loop
             */
            pipeConnector.Connect();
            client = new LspClient(pipeConnector, logger);
        }

        /// <summary>
        /// If wait is false the helper is only signalled. appProcess is cleared either way, so
        /// VmAppRunning returns false from then on.
        /// </summary>
        private void StopApp(bool wait) {
            if((stopEvent == null) || (appProcess == null))
                return;
            stopEvent.Set();
            if(wait)
                appProcess.WaitForExit();
            appProcess = null;
        }

        internal LspClient GetLspClient() {
            if(VmAppRunning()) {
                return client;
            }

            StartVmApp();

            try {
                // If connecting fails, the new helper is told to stop so no elevated process is
                // left running before the error is rethrown.
                Connect();
            } catch {
                StopApp(false);
                throw;
            }

            return client;
        }
    }
}
