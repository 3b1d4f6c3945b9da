using Com.Jalsarix.Core;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.ComponentModel;
using System.Security.Principal;

namespace Com.Jalsarix.Core
{
    // from web: http://www.codeproject.com/Articles/15090/How-to-Add-UAC-Shield-Icon-to-Your-Button-or-Menu
    // from web: http://stackoverflow.com/questions/158642/changes-to-c-sharp-application-when-using-uac-on-vista
    public static class VistaSecurity
    {
        // Member variables
        static IntPtr iconLargePtr = IntPtr.Zero;
        /// <summary>
        /// Handles are cached for the process lifetime and loaded together on first use.
        /// </summary>
        static IntPtr iconSmallPtr = IntPtr.Zero;

        public static bool IsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Does nothing when already elevated or before Vista, because the shield only signals that
        /// elevation will be requested.
        /// </summary>
        public static void AddShield(Button b)
        {
            if (VistaSecurity.IsAdmin() || !WindowsVersion.IsVistaOrHigher())
            {
                return;
            }

            // Set the button to the system style
            b.FlatStyle = FlatStyle.System;
            // Add a shield icon
            Win32.SendMessage(b.Handle,
                Win32.BCM_SETSHIELD, IntPtr.Zero, new IntPtr(-1));
        }

        /// <summary>
        /// Menu items cannot draw the shield themselves, so a bitmap of the system icon is
        /// assigned; if the icon cannot be loaded the image is left unchanged.
        /// </summary>
        public static void AddShield(ToolStripMenuItem m)
        {
            if (VistaSecurity.IsAdmin() || !WindowsVersion.IsVistaOrHigher())
            {
                return;
            }

            Image img = GetVistaShield(true);
            if (img != null)
            {
                m.Image = img;
            }
        }

        static Image GetVistaShield(bool smallIcon)
        {
            Icon ico = null;

            // Reloads both handles if either is missing, so a partial earlier result is retried.
            if (iconLargePtr == IntPtr.Zero || iconSmallPtr == IntPtr.Zero)
            {
                // Icon not already loaded; load them both now.
                // Get the user32.dll filename.

                string path = Environment.GetFolderPath(Environment.SpecialFolder.System);
                // The Shield icon is index #6 in user32.dll.
                string moduleName = path + Path.DirectorySeparatorChar + "user32.dll";

                // Extract the hIcons
                try
                {
                    // Asks for one icon; a return below 1 means nothing was extracted and the
                    // caller gets no image.
                    if (Win32.ExtractIconEx(moduleName, 6,
                        ref iconLargePtr, ref iconSmallPtr, 1) < 1)
                    {
                        return null;
                    }
                }
                catch (Win32Exception)
                {
                    return null;
                }
            }

            // Falls back to the large icon when the small one is unavailable.
            if (smallIcon && iconSmallPtr != IntPtr.Zero)
            {
                ico = Icon.FromHandle(iconSmallPtr);
            }
            else if (iconLargePtr != IntPtr.Zero)
            {
                ico = Icon.FromHandle(iconLargePtr);
            }
            else
            {
                return null;
            }

            // ToBitmap copies the image, so the shared cached handle is not handed to callers.
            return ico.ToBitmap();
        }

        // Start a Process with elevated permissions.
        // This method is to be used for apps that attempt to write
        // to Program Files
        public static System.Diagnostics.Process StartElevated(string executable, string directory, string arguments)
        {
            // The following properties run the new process as administrator
            // (although not with the CreateProcessAsUser, CreateProcessWithLogonW, or
            // WinExec Windows functions)
            ProcessStartInfo si = new ProcessStartInfo();
            si.UseShellExecute = true;
            si.WorkingDirectory = directory;
            si.FileName = executable;
            si.Arguments = arguments;
            // The runas verb requires UseShellExecute and triggers the UAC consent prompt.
            si.Verb = "runas";
            System.Diagnostics.Process p = System.Diagnostics.Process.Start(si);

            return p;
        }

        /// <summary>
        /// Uses the current working directory of this process for the new one.
        /// </summary>
        public static System.Diagnostics.Process StartElevated(string executable, string arguments)
        {
            return StartElevated(executable, Environment.CurrentDirectory, arguments);
        }

        public static System.Diagnostics.Process StartElevated(string executable)
        {
            return StartElevated(executable, (string)null);
        }

        // Restart the current process with Administrator credentials
        public static void RestartElevated()
        {
            try
            {
                StartElevated(Application.ExecutablePath, Environment.CurrentDirectory, null);
                Application.Exit();
            }
            catch (Win32Exception)
            {
            }
        }
    }

}
