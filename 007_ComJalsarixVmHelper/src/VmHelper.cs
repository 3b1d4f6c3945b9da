/*
 * Runs as a helper process that a parent starts with launchEvent=, stopEvent= and pipe= arguments.
 * It opens the two named events and a pipe acceptor, then sets the launch event to tell the parent
 * it is running. An LspHandler serves the pipe while the main thread blocks on the stop event. The
 * Disconnected callback, or any process that opens the same stop-event name, sets that event, and
 * Main then closes and disposes the handler.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using log4net;

namespace Com.Jalsarix.VmHelper
{
   static class VmHelper
   {
      private static EventWaitHandle launchEvent;
      private static EventWaitHandle stopEvent;
      private static Com.Jalsarix.Core.Impl.PipeServerAcceptor pipeAcceptor;

      /// <summary>
      /// The main entry point for the application.
      /// </summary>
      [STAThread]
      static void Main(string[] args)
      {
         Application.EnableVisualStyles();
         Application.SetCompatibleTextRenderingDefault(false);

         // Setup logger.
         ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

         // Parse arguments.
         string launchEventName = null;
         string stopEventName = null;
         string pipeName = null;
         foreach (string arg in args)
         {
            // Arguments without '=' are skipped and unknown keys are ignored. If a key repeats,
            // the last value wins.
            if (!arg.Contains("="))
            {
               continue;
            }

            // The value is only the text between the first and second '=', so "pipe=a=b" yields
            // "a".
            string[] parts = arg.Split(new char[] { '=' });

            if (parts[0].Equals("launchEvent"))
            {
               launchEventName = parts[1];
            }
            else if (parts[0].Equals("stopEvent"))
            {
               stopEventName = parts[1];
            }
            else if (parts[0].Equals("pipe"))
            {
               pipeName = parts[1];
            }
         }
         // If any of the three names is missing, the process exits quietly before creating
         // anything.
         if ((launchEventName == null) || 
             (stopEventName == null) ||
             (pipeName == null))
         {
            return;
         }

         // Create events and pipe.
         launchEvent = new EventWaitHandle(false, EventResetMode.ManualReset, launchEventName);
         stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, stopEventName);
         pipeAcceptor = new Com.Jalsarix.Core.Impl.PipeServerAcceptor(log, pipeName);
         
         // Let the parent process know we are alive.
         launchEvent.Set();

         // Handle client connection.
         Com.Jalsarix.VmCore.Impl.Lsp.LspHandler lspHandler = new Com.Jalsarix.VmCore.Impl.Lsp.LspHandler();
         lspHandler.Init(pipeAcceptor, log);
         
         // Implement disconnect handler.
         lspHandler.DisconnectedHandler += new Com.Jalsarix.Core.ConnectionEventHandler.DisconnectedHandler(Disconnected);
         
         // Listen for client connection.
         lspHandler.StartListening(3000);
         
         // Wait for client to disconnect or helper app to shut down.
         stopEvent.WaitOne();
         
         // Stop the handler.
         lspHandler.Close();
         lspHandler.Dispose();
         Application.Exit();
      }
      
      private static void Disconnected(object sender, bool disconnectedlocally, Exception e)
      {
         // The arguments are ignored. Setting stopEvent releases the WaitOne in Main.
         stopEvent.Set();
      }
   }
}
