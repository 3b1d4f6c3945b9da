using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Com.Jalsarix.Core;
using Microsoft.Win32;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// Helpers of the windows and dialogs: screens, window placement kept in the registry, sizes of
    /// buttons and combo boxes, and the program icon.
    /// </summary>
    public static class UIUtils
    {
        /// <summary>The user's home folder, where file dialogs start.</summary>
        public static readonly string HOMEDIR = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        public static readonly string MYDOCUMENTS = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        /// <summary>Window placements older than this are removed at start-up.</summary>
        public static readonly TimeSpan RegistryCleanup = TimeSpan.FromDays(90);

        /// <summary>
        /// Raises SelectedIndexChanged only when the selection really changes to another item.
        /// </summary>
        public class ComboBoxSelectionTracker
        {
            private object _selected;

            public event EventHandler SelectedIndexChanged;

            public ComboBoxSelectionTracker(ComboBox combo)
            {
                _selected = combo.SelectedItem;
                combo.SelectedIndexChanged += (s, e) =>
                {
                    if (!Equals(_selected, combo.SelectedItem))
                    {
                        _selected = combo.SelectedItem;
                        EventHandler h = SelectedIndexChanged;
                        if (h != null) h(s, e);
                    }
                };
            }
        }

        public static Screen PrimaryScreen { get { return Screen.PrimaryScreen; } }
        public static int ScreenCount { get { return Screen.AllScreens.Length; } }

        public static string GetScreenName(Screen screen)
        {
            return screen == null ? null : screen.DeviceName;
        }

        public static Screen GetScreenByName(string name)
        {
            return Screen.AllScreens.FirstOrDefault(s => s.DeviceName == name) ?? Screen.PrimaryScreen;
        }

        /// <summary>The screen for the monitor index: the index-th screen that is not the primary one.</summary>
        public static Screen GetSecondaryScreen(int monitorIndex)
        {
            Screen[] others = Screen.AllScreens.Where(s => !s.Primary).ToArray();
            return others.Length == 0 ? Screen.PrimaryScreen : others[Math.Max(0, Math.Min(others.Length - 1, monitorIndex - 1))];
        }

        public static Point? GetLocationOfScreen(Screen screen)
        {
            return screen == null ? (Point?)null : screen.WorkingArea.Location;
        }

        /// <summary>The location of the named screen; null for an unknown name.</summary>
        public static Point? GetLocationOfScreen(string screenName)
        {
            Screen s = Screen.AllScreens.FirstOrDefault(x => x.DeviceName == screenName);
            return GetLocationOfScreen(s);
        }

        /// <summary>The screen's location moved by the monitor position, where one is given.</summary>
        public static Point? GetLocationOfScreen(Screen screen, Point? monitorPos)
        {
            Point? location = GetLocationOfScreen(screen);
            if (location != null && monitorPos != null)
            {
                location = new Point(location.Value.X + monitorPos.Value.X, location.Value.Y + monitorPos.Value.Y);
            }
            return location;
        }

        public static string GetOSName()
        {
            return Environment.OSVersion.VersionString;
        }

        public static bool isVistaOrAbove()
        {
            return WindowsVersion.IsVistaOrHigher();
        }

        /// <summary>Frees an icon handle made by Icon.Handle/GetHicon; off Windows there is none.</summary>
        public static void DestroyIcon(IntPtr handle)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                DestroyIconNative(handle);
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIconNative(IntPtr handle);

        public static void SetupIcon(Form form)
        {
            Icon icon = KxGuiResources.icon_Common_Jalsarix_Title;
            if (icon != null)
            {
                form.Icon = icon;
            }
        }

        /// <summary>Restores the form's placement saved under the registry path, or the default bounds.</summary>
        public static void SetFormSize(string regPath, Form form, Rectangle defaultBounds)
        {
            Rectangle bounds = defaultBounds;
            bool maximized = false;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath))
            {
                if (key != null)
                {
                    bounds = new Rectangle((int)key.GetValue("X", bounds.X), (int)key.GetValue("Y", bounds.Y),
                                           (int)key.GetValue("Width", bounds.Width), (int)key.GetValue("Height", bounds.Height));
                    maximized = (int)key.GetValue("Maximized", 0) != 0;
                }
            }
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = bounds;
            if (maximized)
            {
                form.WindowState = FormWindowState.Maximized;
            }
        }

        public static void SaveFormSize(string regPath, Form form)
        {
            Rectangle bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regPath))
            {
                key.SetValue("X", bounds.X);
                key.SetValue("Y", bounds.Y);
                key.SetValue("Width", bounds.Width);
                key.SetValue("Height", bounds.Height);
                key.SetValue("Maximized", form.WindowState == FormWindowState.Maximized ? 1 : 0);
                key.SetValue("Saved", DateTime.UtcNow.Ticks.ToString());
            }
        }

        /// <summary>
        /// Whether a minimized window is restored maximized: its placement says so on Windows; elsewhere
        /// its current state answers.
        /// </summary>
        public static bool IsPreviouslyMaximized(Form form)
        {
            Win32.WINDOWPLACEMENT placement = new Win32.WINDOWPLACEMENT();
            placement.length = System.Runtime.InteropServices.Marshal.SizeOf(placement);
            if (Win32.GetWindowPlacement(form.Handle, ref placement))
            {
                return (placement.flags & Win32.WPF_RESTORETOMAXIMIZED) != 0;
            }
            return form.WindowState == FormWindowState.Maximized;
        }

        /// <summary>Removes the placements under the path that were saved longer ago than maxAge.</summary>
        public static void DeleteUnusedPlacementEntries(string regPath, TimeSpan maxAge)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath, true))
            {
                if (key == null)
                {
                    return;
                }
                foreach (string name in key.GetSubKeyNames())
                {
                    long saved;
                    using (RegistryKey sub = key.OpenSubKey(name))
                    {
                        long.TryParse(sub.GetValue("Saved", "0").ToString(), out saved);
                    }
                    if (DateTime.UtcNow.Ticks - saved > maxAge.Ticks)
                    {
                        key.DeleteSubKeyTree(name);
                    }
                }
            }
        }

        /// <summary>Widens the combo box to its widest item.</summary>
        public static void SizeTheCombo(ComboBox combo)
        {
            combo.Width = Math.Max(combo.Width, ItemsWidth(combo) + SystemInformation.VerticalScrollBarWidth + 8);
        }

        /// <summary>Widens the combo box's list to its widest item.</summary>
        public static void SizeTheComboDropDown(ComboBox combo)
        {
            combo.DropDownWidth = Math.Max(combo.Width, ItemsWidth(combo) + SystemInformation.VerticalScrollBarWidth);
        }

        private static int ItemsWidth(ComboBox combo)
        {
            int width = 0;
            foreach (object item in combo.Items)
            {
                width = Math.Max(width, TextRenderer.MeasureText(combo.GetItemText(item), combo.Font).Width);
            }
            return width;
        }

        /// <summary>Makes each tab as wide as its widest title needs.</summary>
        public static void SizeTabControl(TabControl tabControl)
        {
            int width = 0;
            foreach (TabPage page in tabControl.TabPages)
            {
                width = Math.Max(width, TextRenderer.MeasureText(page.Text, tabControl.Font).Width + 12);
            }
            tabControl.SizeMode = TabSizeMode.Fixed;
            tabControl.ItemSize = new Size(width, tabControl.ItemSize.Height);
        }

        public static int getMaxWidth(params Control[] controls)
        {
            return controls.Max(c => c.PreferredSize.Width);
        }

        /// <summary>Gives the controls (buttons) the size of the largest.</summary>
        public static void equalizeControls(params Control[] controls)
        {
            int width = controls.Max(c => Math.Max(c.Width, c.PreferredSize.Width));
            int height = controls.Max(c => Math.Max(c.Height, c.PreferredSize.Height));
            foreach (Control c in controls)
            {
                c.Size = new Size(width, height);
            }
        }

        /// <summary>Lets the labels wrap within the width of the parent.</summary>
        public static void fitControls(Control parent, Control[] controls)
        {
            foreach (Control c in controls)
            {
                c.MaximumSize = new Size(Math.Max(1, parent.ClientSize.Width - c.Left), 0);
            }
        }
    }
}
