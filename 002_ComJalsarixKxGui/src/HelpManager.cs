using System;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using log4net;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// Manages creation and rendering of the Help Window. Resources from the language specific assemblies are read in on demand and creates
    /// an html file that is rendered by the html engine. The created file is deleted on exitting the app.
    /// </summary>
    internal static class HelpManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(HelpManager));

        /// <summary>
        /// Whether the temporary help paths have been set up.
        /// </summary>
        private static bool _initialized = false;

        /// <summary>
        /// Temporary Path to store all the help files.
        /// </summary>
        private static string _tempPath;

        /// <summary>
        /// Temporary Path to store all the help files.
        /// </summary>
        private static string _helpPath;
        /// <summary>
        /// Temporary Path to store all the Image files.
        /// </summary>
        private static string _iconPath;
        /// <summary>
        /// Window that shows help files
        /// </summary>
        private static HelpWindow _helpWindow = null;
        private static IHelpWindowOwner _helpWindowOwner = null;

        /// <summary>
        /// Returns a Temporary Files Folder. Thread UnSafe.
        /// </summary>
        /// <returns>A path that can be used for temporary files</returns>
        private static String GetTempPath()
        {
            // Tries up to five random folder names under the system temp folder and uses the first
            // that does not exist yet. If all five are taken, path stays null and the method
            // returns null.
            String path = null;
            int i = 0;
            while (i++ < 5)
            {
                String uniqueDirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                if (!Directory.Exists(uniqueDirPath))
                {
                    // The culture name is appended as a subfolder, so the returned path is one
                    // level below the random folder. CreateDirectory creates both levels in one
                    // call.
                    uniqueDirPath = Path.Combine(uniqueDirPath,
                            Thread.CurrentThread.CurrentCulture.Name);
                    try
                    {
                        Directory.CreateDirectory(uniqueDirPath);
                    }
                    catch (Exception exc)
                    {
                        Logger.Error("Failed to create " + uniqueDirPath, exc);
                        // A failure to create the folder ends the attempt right away instead of
                        // trying the next random name.
                        return null;
                    }
                    path = uniqueDirPath;
                    break;
                }
            }
            if (path == null)
            {
                Logger.Error("Failed to create a unique Temp Directory to store Help Files");
                return null;
            }
            return path;
        }
        /// <summary>
        /// Returns a Temporary Files Folder for Help Files. Thread UnSafe
        /// </summary>
        /// <returns>A path that can be used for temporary help files, null if creating this folder failed.</returns>
        private static String InitializeHelpPath()
        {
            // This depends on GetTempPath having run first. When _tempPath is null, no help folder
            // is created and null is returned.
            if (_tempPath != null)
            {
                String helpPath = Path.Combine(_tempPath, "help");
                try
                {
                    Directory.CreateDirectory(helpPath);
                    return helpPath;
                }
                catch (Exception exc)
                {
                    Logger.Error("Failed to create " + helpPath, exc);
                }
            }
            return null;
        }
        /// <summary>
        /// Returns a Temporary Files Folder for Help Icons. Thread UnSafe
        /// </summary>
        /// <returns>A path that can be used for temporary help icons, null if creating this folder failed.</returns>
        private static String InitializeIconPath()
        {
            if (_tempPath != null)
            {
                String iconPath = Path.Combine(_tempPath, "icons");
                try
                {
                    Directory.CreateDirectory(iconPath);
                    return iconPath;
                }
                catch (Exception exc)
                {
                    Logger.Error("Failed to create " + iconPath, exc);
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a Help file and a Help window to display needed help file.
        /// The Help window tries to position itself at the center of helpWindowOwner and stays topmost there-after.
        /// </summary>
        /// <param name="link">Place to navigate as part of the total help directory structure. Link is relative to the root directory of help.
        /// Root directory is set as part of the project
        ///</param>
        ///<param name="helpWindowOwner">
        ///Help window owner, the help window attempts to stay visible as long as this window is visible.
        ///</param>       
         
        internal static void ShowHelp(String link, IHelpWindowOwner helpWindowOwner)
        {
            // Setup runs once per process, even if it failed. If any folder could not be created,
            // _initialized is still set, so later calls find a null path and do nothing instead of
            // retrying.
            if (!_initialized)
            {
                _tempPath = GetTempPath();
                _helpPath = InitializeHelpPath();
                _iconPath = InitializeIconPath();
                _initialized = true;
            }
            // Help is only shown when both the help folder and the icon folder exist, because
            // pages and their images are written side by side under the same temp root.
            if (_helpPath != null && _iconPath != null)
            {
                // The link doubles as the file name under the help folder and as the resource
                // name. The page is unpacked only on first use, and later calls reuse the file
                // already on disk.
                String helpFilePath = Path.Combine(_helpPath, link);
                if (!File.Exists(helpFilePath))
                {
                    // write resource content to file and then navigate to file
                    byte[] content = KxGuiResources.ResourceManager.GetObject(link) as byte[];
                    if (content != null)
                    {
                        try
                        {
                            File.WriteAllBytes(helpFilePath, content);
                        }
                        catch (Exception exc)
                        {
                            Logger.Error("Failed to Write HelpFile to " + helpFilePath, exc);
                            return;
                        }
                    }
                    else
                    {
                        Logger.Error("Resource unavailable " + link);
                        return;
                    }

                    // The page is loaded once in a hidden WebBrowser only so that its img tags can
                    // be listed. Each image is written to disk before the help window is shown, so
                    // the window finds the images when it renders.
                    WebBrowser wb = new WebBrowser();
                    wb.DocumentCompleted += (sender, e) =>
                    {
                        WebBrowser b = (WebBrowser)sender;

                        // The browser resolves each src into an absolute file URI, and LocalPath
                        // turns it into the disk path that SaveImageFile writes. One image that
                        // fails is logged and skipped, and the other images are still written.
                        foreach (HtmlElement el in b.Document.GetElementsByTagName("img"))
                        {
                            String imgSrcPath = null;
                            try
                            {
                                imgSrcPath = el.GetAttribute("src");
                                if (!String.IsNullOrEmpty(imgSrcPath))
                                {
                                    Uri imgSrc = new Uri(imgSrcPath);
                                    SaveImageFile(imgSrc.LocalPath);
                                }
                            }
                            catch (Exception exc)
                            {
                                // implicitly, the img file doesn't exist.
                                Logger.Error("Failed to get Image Information for " + imgSrcPath, exc);
                            }
                        }
                        // This runs only after the document has finished loading, so the window is
                        // never shown before the images have been unpacked.
                        ShowHelpWindow(helpFilePath, helpWindowOwner);
                    };

                    wb.Url = new Uri(helpFilePath);
                }
                else
                {
                    // The file already exists from an earlier call, so its images were handled
                    // then and the page is shown directly.
                    ShowHelpWindow(helpFilePath, helpWindowOwner);
                }
            }
        }

        /// <summary>
        /// Creates an file whose name is the same as its resource name.
        /// </summary>
        /// <param name="imagePath">A fully qualified path to the file.
        /// The extension is used to determine the name of the resource.
        /// </param>
        /// <returns>true if the image file was created successfully</returns>
        private static bool SaveImageFile(String imagePath)
        {
            // Strips the extension to build the resource name. For example, "C:\t\icons\arrow.gif"
            // gives "arrow", which is looked up as "img_arrow". IndexOf finds the first match of
            // the extension text, so a name that contains the extension text earlier is cut at
            // that point.
            FileInfo f = new FileInfo(imagePath);
            String fName = f.Name.Substring(0, f.Name.IndexOf(f.Extension));
            String resourceName = "img_" + fName;
            Bitmap b = KxGuiResources.ResourceManager.GetObject(resourceName) as Bitmap;
            if (b != null)
            {
                try
                {
                    // The image is always encoded as GIF, whatever extension the page refers to.
                    b.Save(imagePath, ImageFormat.Gif);
                }
                catch (Exception exc)
                {
                    Logger.Error("Failed to Write Icons to " + imagePath, exc);
                    return false;
                }
            }
            else
            {
                Logger.Error("Resource unavailable " + resourceName);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Creates a help window and displays it. Help window is not shown if the helpWindow cannot be created. This can happen
        /// if the target platform was windows 7 and .Net 4.5 redistributable was not installed.
        /// </summary>
        /// <param name="helpFile">Place to navigate as part of the total help directory structure. Link is relative to the root directory of help.
        /// Root directory is set as part of the project
        ///</param>
        ///<param name="windowOwner">
        ///Help window owner, the help window attempts to stay visible as long as this window is visible.
        ///</param>       
        private static void ShowHelpWindow(String helpFile, IHelpWindowOwner windowOwner)
        {
            // Only one help window exists per process. Later requests reuse it and only change the
            // page, the owner and the window state.
            if (_helpWindow == null)
            {
                _helpWindow = new HelpWindow(new Uri(helpFile), windowOwner.GetControlToPositionRelativeTo());
                // The owner is remembered so that its Disposed and TopMostChanged handlers can be
                // removed when a different owner takes over.
                _helpWindowOwner = windowOwner;
                _helpWindow.TopMost = windowOwner.IsTopMost();
                _helpWindow.Closing += new CancelEventHandler(HelpWindow_Closing);
                // the parent can go away at any time so we need to remove the window.
                windowOwner.Disposed += new EventHandler(WindowOwner_Disposed);
                // We need to know when the owner goes stand alone.
                windowOwner.TopMostChangedEvent += new TopMostChanged(WindowOwner_TopMostChangedEvent);
            }
            else
            {
                // stay with the current window owner window if the requested window owner is the same as the existing owner
                if (_helpWindowOwner != windowOwner)
                {
                    // The old owner can already be null after its Disposed handler ran. In that
                    // case there is nothing to unsubscribe.
                    if (_helpWindowOwner != null)
                    {
                        // Removing handlers through a new delegate works because delegates to the
                        // same static method compare equal.
                        _helpWindowOwner.Disposed -= new EventHandler(WindowOwner_Disposed);
                        _helpWindowOwner.TopMostChangedEvent -= new TopMostChanged(WindowOwner_TopMostChangedEvent);
                    }
                    _helpWindowOwner = windowOwner;
                    _helpWindowOwner.Disposed += new EventHandler(WindowOwner_Disposed);
                    _helpWindowOwner.TopMostChangedEvent += new TopMostChanged(WindowOwner_TopMostChangedEvent);
                    // The window is re-centred only when the owner changes. A repeat request from
                    // the same owner keeps wherever the user moved the window.
                    CenterHelpWindowRelativeTo(_helpWindowOwner.GetControlToPositionRelativeTo());
                }
                _helpWindow.TopMost = _helpWindowOwner.IsTopMost();
                _helpWindow.SetHelpUri(new Uri(helpFile));
                // A minimized window is restored to its last state, maximized or normal, so that
                // Show makes it visible.
                if (_helpWindow.WindowState.Equals(FormWindowState.Minimized))
                {
                    if (UIUtils.IsPreviouslyMaximized(_helpWindow))
                    {
                        _helpWindow.WindowState = FormWindowState.Maximized;
                    }
                    else
                    {
                        _helpWindow.WindowState = FormWindowState.Normal;
                    }
                }
            }
            _helpWindow.Show();
        }

        private static void WindowOwner_TopMostChangedEvent(bool topMost)
        {
            // Only the change to not-topmost is passed on. Becoming topmost again takes effect the
            // next time ShowHelpWindow sets TopMost.
            if (!topMost)
            {
                _helpWindow.TopMost = false;
            }
        }

        private static void WindowOwner_Disposed(object sender, EventArgs e)
        {
            // This assumes the sender is the current _helpWindowOwner. Earlier owners were
            // unsubscribed when they were replaced, so only the current owner can raise this
            // event.
            _helpWindowOwner.Disposed -= new EventHandler(WindowOwner_Disposed);
            _helpWindowOwner.TopMostChangedEvent -= new TopMostChanged(WindowOwner_TopMostChangedEvent);
            _helpWindowOwner = null;
            // The window is hidden rather than disposed, so the next ShowHelp call can reuse it
            // with a new owner.
            _helpWindow.Visible = false;
        }

        private static void HelpWindow_Closing(object sender, CancelEventArgs e)
        {
            // Closing is cancelled and the window is hidden instead, so the single instance
            // outlives user closes and keeps its state.
            e.Cancel = true;
            _helpWindow.Visible = false;
        }

        /// <summary>
        /// Deletes all the files created as part of the helpfile.
        /// </summary>
        internal static void Cleanup()
        {
            if (_helpWindow != null)
            {
                // If this thread is does not own the window then save size should be called in the proper thread.
                if (_helpWindow.InvokeRequired)
                {
                    _helpWindow.Invoke(
                        new MethodInvoker(
                              delegate()
                              {
                                  UIUtils.SaveFormSize("Software\\App\\Jalsarix\\RAKC\\helpwindow", _helpWindow);
                              }
                        ));
                }
                else
                {
                    UIUtils.SaveFormSize("Software\\App\\Jalsarix\\RAKC\\helpwindow", _helpWindow);
                }
            }
            if (_tempPath != null)
            {
                try
                {
                    // Deletes the whole random temp root recursively, including the culture, help
                    // and icon subfolders. A failure, for example a file still held by the
                    // browser, is only logged.
                    Directory.Delete(_tempPath, true);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Unable to delete the temp help directory " + _tempPath, ex);
                }
            }
        }

        /// <summary>
        /// Sets the location of the HelpWindow centered relative to the supplied control. This does not attempt to check
        /// if the window is visible or not or if the window is within the visible desktop area.
        /// </summary>
        /// <param name="control">Control to center the help window with respect to.</param>
        private static void CenterHelpWindowRelativeTo(Control control)
        {
            // This centres the window on the control using the control's Location, which is
            // relative to its parent. The window is placed correctly only when that parent is the
            // screen. For example, a control at X 100 with width 800 and a window width of 400
            // gives x 300.
            int xPos = control.Location.X + (control.Width - _helpWindow.Width) / 2;
            int yPos = control.Location.Y + (control.Height - _helpWindow.Height) / 2;
            _helpWindow.Location = new Point(xPos, yPos);
        }
    }
}
