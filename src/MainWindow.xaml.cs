/*
 * Runs a sequential updater driven by command-line arguments. It reads a listing of download URLs,
 * either freshly downloaded or a cached copy when asked, then downloads the main executable, the
 * requested gauges and the requested modules one at a time, and finally launches an optional
 * command. The constructor parses arguments into flags and work lists and, when gauges are
 * requested, waits for the process owning a window of class FS98Main to exit. Window_Loaded
 * fetches or reads the listing, ProcessXML fills the URL table and calls ProcessUpdate, and each
 * finished download re-enters ProcessUpdate through the completion handler. Because only one
 * transfer runs at a time, the shared temp and target file names belong to the current download.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Used after FindWindow to turn the window handle into the owning process id, so that
        /// process can be asked to close and waited on.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        /// <summary>
        /// Returns the handle as an int; zero means no matching window was found, which the
        /// constructor checks before going on.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int FindWindow(string sClass, string sWindow);

        /// <summary>
        /// updateMVAMS is cleared once its download starts, so ProcessUpdate does it only once;
        /// usecache lets Window_Loaded read an existing mvams.xml instead of downloading it.
        /// </summary>
        private bool updateMVAMS, usecache;
        /// <summary>
        /// Filled by ProcessXML from a Core element named MVAMS; while it stays empty the
        /// executable update is skipped even if requested.
        /// </summary>
        private string MVAMSurl;

        /// <summary>
        /// Can hold the same name twice; updated_modules decides which entries still need a
        /// download.
        /// </summary>
        private List<string> modules_to_update; //module names
        /// <summary>
        /// Each entry comes from one "updategauge:" argument; ObjectName is also the key into
        /// addon_data and updated_gauges.
        /// </summary>
        private List<GaugeUpdateInformation> gauges_to_update;

        /// <summary>
        /// Command handed to Process.Start after the last download; an empty string means nothing
        /// is launched.
        /// </summary>
        private string oncomplete;

        /// <summary>
        /// Carries every executable, gauge and module download, and its completion handler drives
        /// the next step; a WebClient runs one transfer at a time, matching the
        /// one-download-per-call sequencing of ProcessUpdate.
        /// </summary>
        private WebClient downloader;
        /// <summary>
        /// Separate client for the listing; its completion handler is attached in Window_Loaded and
        /// leads to ProcessXML rather than ProcessUpdate.
        /// </summary>
        private WebClient xmldownloader;

        private delegate void del_void();

        /// <summary>
        /// One gauge job: the name looked up in addon_data and the full path the downloaded file is
        /// moved to.
        /// </summary>
        private struct GaugeUpdateInformation
        {
            public string ObjectName;
            public string Path;
        }

        /// <summary>
        /// Keyed by the Addon element's Name attribute; a gauge or module name with no entry throws
        /// in ProcessUpdate, is reported, and is then skipped.
        /// </summary>
        private Dictionary<string, AddonData> addon_data;
        /// <summary>
        /// Either URL may be null when the Addon element had no matching child; ProcessXML stores
        /// an entry only when at least one is set.
        /// </summary>
        private struct AddonData
        {
            public string ModuleURL;
            public string GaugeURL;
        }

        /// <summary>
        /// Per-name done flags, seeded false during argument parsing and set true just before each
        /// download starts, so duplicate and failed items are not retried.
        /// </summary>
        private Dictionary<string, bool> updated_gauges, updated_modules;

        /// <summary>
        /// current_file_name is the temp file the active download writes to; final_file_name is
        /// where post_download moves it on success. Both are overwritten at the start of each
        /// download, including the listing download.
        /// </summary>
        private string current_file_name, final_file_name;

        public MainWindow()
        {
            InitializeComponent();

            string app_dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "MVAMS");

            if (!Directory.Exists(app_dir))
            {
                try
                {
                    Directory.CreateDirectory(app_dir);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("An error occured initializing the working environment of the application." + "\r\n\r\nException Text:\r\n" + ex.ToString(), "File I/O Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    Close();
                    return;
                }
            }

            // From here on, relative names such as mvams.xml, Modules and UnmanagedFunctions.dll
            // resolve inside the MVAMS folder under local application data.
            Directory.SetCurrentDirectory(app_dir);
            
            #region File Control

            current_file_name = "";
            final_file_name = "";

            #endregion

            #region State Control

            updated_gauges = new Dictionary<string, bool>();
            updated_modules = new Dictionary<string, bool>();
        
            #endregion

            #region Web Control

            downloader = new WebClient();
            xmldownloader = new WebClient();

            // Only the main downloader is wired here; the listing client gets its completion
            // handler later, in Window_Loaded.
            downloader.DownloadProgressChanged += new DownloadProgressChangedEventHandler(downloader_DownloadProgressChanged);
            downloader.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(downloader_DownloadFileCompleted);
            #endregion

            #region Presets

            updateMVAMS = false;
            usecache = false;
            modules_to_update = new List<string>();
            gauges_to_update = new List<GaugeUpdateInformation>();
            oncomplete = "";

            MVAMSurl = "";

            #endregion

            #region Additional Information

            addon_data = new Dictionary<string, AddonData>();

            #endregion

            #region Initial Display

            // The bar stays indeterminate until the first file download switches it to a
            // percentage.
            pgb_downloadprogress.IsIndeterminate = true;

            lbl_currentpct.Visibility = System.Windows.Visibility.Hidden;
            lbl_currentlydownloading.Content = "Getting update information.";

            #endregion

            #region Command Line Parsing
            string[] args = System.Environment.GetCommandLineArgs();


            if (args.Length > 1)
            {
                // The loop also visits args[0], the program path, which normally matches none of
                // the keywords.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].Equals("updateMVAMS"))
                    {
                        updateMVAMS = true;
                    }
                    else if (args[i].Equals("usecache"))
                    {
                        usecache = true;
                    }
                    else if (args[i].StartsWith("oncomplete"))
                    {
                        // The prefix and all double quotes are stripped, so oncomplete:"run.exe"
                        // becomes run.exe; an argument starting with oncomplete but lacking the
                        // colon is kept whole.
                        oncomplete = args[i].Replace("oncomplete:", "").Replace("\"", "");
                    }
                    else if (args[i].StartsWith("updategauge"))
                    {
                        // Example: updategauge:"Alt"@"D:\g\alt.gau" splits on @ into Alt and
                        // D:\g\alt.gau once quotes are removed; any part count other than two,
                        // such as a path containing @, drops the argument silently.
                        string[] name_and_path = args[i].Replace("updategauge:", "").Split('@');

                        if (name_and_path.Length == 2)
                        {
                            GaugeUpdateInformation gui;

                            gui.ObjectName = name_and_path[0].Replace("\"", "");
                            gui.Path = name_and_path[1].Replace("\"", "");

                            gauges_to_update.Add(gui);
                            // A repeated gauge name shares one flag, so ProcessUpdate downloads it
                            // only for the first listed path.
                            updated_gauges[gui.ObjectName] = false;
                        }
                    }
                    else if (args[i].StartsWith("updatemodule"))
                    {
                        // Unlike the gauge and oncomplete values, module names keep any double
                        // quotes.
                        string modname = args[i].Replace("updatemodule:", "");
                        updated_modules[modname] = false; //this is needed because if there are 2 gauges claming to need the same module, it will be updated twice during sequenced updating
                        modules_to_update.Add(modname);
                    }
                }
            }
            #endregion

            #region Initial Sim Close
            // Only gauge updates trigger this. The process owning a window of class FS98Main is
            // asked to close its main window and is then waited on; this blocks the constructor,
            // so the updater window does not appear until that process exits. Any failure is
            // swallowed and the update goes on.
            if (gauges_to_update.Count > 0)
            {
                try
                {
                    int sim_window = FindWindow("FS98Main", null);

                    if (sim_window != 0)
                    {
                        IntPtr sim_handle = new IntPtr(sim_window);
                        uint sim_pid = 0;

                        GetWindowThreadProcessId(sim_handle, out sim_pid);

                        if (sim_pid != 0)
                        {
                            var sim_process = Process.GetProcessById((int)sim_pid);
                            
                            // A failed close request is ignored on its own so the wait below still
                            // happens.
                            try
                            {
                                sim_process.CloseMainWindow();
                            }
                            catch { }

                            sim_process.WaitForExit();
                        }
                    }                    
                }
                catch { }
            }

            #endregion
        }

        #region Window Control

        /// <summary>
        /// The active state uses full-opacity title, caption buttons and icon plus a stronger
        /// shadow; Deactivated uses alpha 128 and a lighter shadow.
        /// </summary>
        private void wnd_main_Activated(object sender, EventArgs e)
        {
            shd_window.Opacity = 0.4;
            shd_window.BlurRadius = 12;

            txt_wndtitle.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            lin_x1.Stroke = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            lin_x2.Stroke = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            rct_minimize.Fill = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));

            img_quickaccess_icon.Opacity = 1;
        }

        private void wnd_main_Deactivated(object sender, EventArgs e)
        {
            shd_window.Opacity = 0.3;
            shd_window.BlurRadius = 8;

            txt_wndtitle.Foreground = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            lin_x1.Stroke = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            lin_x2.Stroke = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            rct_minimize.Fill = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));

            img_quickaccess_icon.Opacity = 0.5;
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btn_minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// DragMove must be called from a left-button-down handler; it lets this grip area move the
        /// window.
        /// </summary>
        private void grd_wndgrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        #endregion

        #region Download Control

        /// <summary>
        /// A cancelled download does nothing, which ends the chain after Window_Closing cancels. On
        /// error the temp file is deleted and the error shown, but ProcessUpdate still runs, so the
        /// next pending item is attempted.
        /// </summary>
        private void downloader_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                if (e.Error != null)
                {
                    post_download(true);
                    MessageBox.Show("An error occured during download." + "\r\n\r\nException text:\r\n" + e.Error.ToString(), "Download Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                }
                else
                {
                    post_download(false);
                }

                ProcessUpdate();
            }
        }

        /// <summary>
        /// ProgressPercentage runs 0 to 100 and feeds both the label and the bar.
        /// </summary>
        private void downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            lbl_currentpct.Content = e.ProgressPercentage.ToString() + "%";
            pgb_downloadprogress.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// On success the existing target is deleted first because File.Move fails when the
        /// destination exists; on error only the temp file is removed, leaving the old target in
        /// place. I/O failures are reported, not rethrown, so the caller carries on.
        /// </summary>
        private void post_download(bool error)
        {
            try
            {
                if (!error)
                {
                    if (File.Exists(final_file_name))
                    {
                        File.Delete(final_file_name);
                    }

                    File.Move(current_file_name, final_file_name);
                }
                else
                {
                    if (File.Exists(current_file_name))
                    {
                        File.Delete(current_file_name);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("A file I/O error occured." + "\r\n\r\nException text:\r\n" + ex.ToString(), "File I/O Error", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            #region Show and Return on nothing-2-do

            // Nothing requested means the listing is not fetched at all.
            if (!updateMVAMS && modules_to_update.Count == 0 && gauges_to_update.Count == 0)
            {
                MessageBox.Show("No arguments have been sent to the updater or it was unable to parse them. There is nothing to do.", "Nothing To Do", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Close();
                return;
            }

            #endregion

            #region XML Download

            // The download is skipped only when usecache was given and mvams.xml already exists in
            // the working directory; then ProcessXML reads that copy synchronously.
            if (!usecache || !File.Exists("mvams.xml"))
            {
                xmldownloader.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(xmldownloader_DownloadFileCompleted);
                try
                {
                    // GetTempFileName creates an empty file; the download writes into it and
                    // post_download moves it over mvams.xml.
                    current_file_name = Path.GetTempFileName();
                    final_file_name = Path.Combine(Directory.GetCurrentDirectory(), "mvams.xml");

                    xmldownloader.DownloadFileAsync(new Uri("http://updates.example/flight/mvams.xml", UriKind.Absolute), current_file_name);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("An error occured while attempting to retrieve update information." + "\r\n\r\nException text: " + ex.ToString(), "Update Information Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    Close();
                }
            }
            else
            {
                ProcessXML();
            }
            #endregion
        }

        /// <summary>
        /// An error deletes the temp file and closes the window, because no update can proceed
        /// without the listing; success replaces mvams.xml and parses it.
        /// </summary>
        private void xmldownloader_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                if (e.Error != null)
                {
                    post_download(true);
                    MessageBox.Show("An error occured while attempting to retrieve update information." + "\r\n\r\nException text: " + e.Error.ToString(), "Update Information Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    Close();
                    return;
                }

                post_download(false);
                ProcessXML();
            }
        }

        /// <summary>
        /// Starts at most one download and returns; the completion handler calls back in, and the
        /// done flags make each call pick the next pending item in the order executable, gauges,
        /// modules. Example: with updateMVAMS, gauge A and module M, successive calls download the
        /// executable, A and M, and the fourth call runs oncomplete and closes.
        /// </summary>
        private void ProcessUpdate()
        {
            #region MVAMS Update

            // An empty MVAMSurl, meaning no matching Core element, skips the executable quietly
            // even when requested.
            if (updateMVAMS && MVAMSurl != "")
            {
                updateMVAMS = false;
                try
                {
                        current_file_name = Path.GetTempFileName();
                        final_file_name = Path.Combine(Directory.GetCurrentDirectory(), "MVAMS.exe");

                        downloader.DownloadFileAsync(new Uri(MVAMSurl, UriKind.Absolute), current_file_name);

                        // UnmanagedFunctions.dll in the working directory is removed while the
                        // executable download runs.
                        if (File.Exists("UnmanagedFunctions.dll"))
                        {
                            File.Delete("UnmanagedFunctions.dll");
                        }

                        pgb_downloadprogress.IsIndeterminate = false;
                        pgb_downloadprogress.Value = 0;

                        lbl_currentlydownloading.Content = "Updating the AMS";
                        lbl_currentpct.Content = "0%";
                        lbl_currentpct.Visibility = System.Windows.Visibility.Visible;

                        return;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("An error occured while attempting to update the AMS." + "\r\n\r\nException text:\r\n" + ex.ToString(), "Update Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                }
            }
            #endregion

            #region Gauge Update
            // Each gauge is marked done before its lookup, so a missing addon_data entry or a null
            // GaugeURL throws inside the try, is reported, and the loop moves to the next gauge
            // instead of repeating it.
            foreach (GaugeUpdateInformation gui in gauges_to_update)
            {
                if (!updated_gauges[gui.ObjectName])
                {
                    try
                    {
                        updated_gauges[gui.ObjectName] = true;

                        current_file_name = Path.GetTempFileName();
                        // Gauge files go straight to the path given on the command line, not under
                        // the working directory.
                        final_file_name = gui.Path;

                        downloader.DownloadFileAsync(new Uri(addon_data[gui.ObjectName].GaugeURL, UriKind.Absolute), current_file_name);

                        pgb_downloadprogress.IsIndeterminate = false;
                        pgb_downloadprogress.Value = 0;

                        lbl_currentlydownloading.Content = "Updating the \"" + gui.ObjectName + "\" \"AMSInterop\" gauge";
                        lbl_currentpct.Content = "0%";
                        lbl_currentpct.Visibility = System.Windows.Visibility.Visible;

                        return;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("An error occured while attempting to update the \"" + gui.ObjectName + "\" \"AMSInterop\" gauge." + "\r\n\r\nException text:\r\n" + ex.ToString(), "Update Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                }
            }
            #endregion

            #region Module Update
            foreach (string modname in modules_to_update)
            {
                if (!updated_modules[modname])
                {
                    try
                    {
                        updated_modules[modname] = true;

                        // Relative, so Modules is created inside the working directory set by the
                        // constructor.
                        if (!Directory.Exists("Modules"))
                        {
                            Directory.CreateDirectory("Modules");
                        }


                        current_file_name = Path.GetTempFileName();
                        // Example: module Nav lands at the working directory's Modules\Nav.dll.
                        final_file_name = Path.Combine(Directory.GetCurrentDirectory(), "Modules\\" + modname + ".dll");
                        
                        downloader.DownloadFileAsync(new Uri(addon_data[modname].ModuleURL, UriKind.Absolute), current_file_name);

                        pgb_downloadprogress.IsIndeterminate = false;
                        pgb_downloadprogress.Value = 0;

                        lbl_currentlydownloading.Content = "Updating module \"" + modname + ".dll\"";
                        lbl_currentpct.Content = "0%";
                        lbl_currentpct.Visibility = System.Windows.Visibility.Visible;

                        return;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("An error occured while attempting to update the \"" + modname + "\" module." + "\r\n\r\nException text:\r\n" + ex.ToString(), "Update Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                }
            }
            #endregion

            // Reached only when no executable, gauge or module download is left to start.
            if (oncomplete != "")
            {
                try
                {
                    Process.Start(oncomplete);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("An error occured while starting the oncomplete event." + "\r\n\r\nException text:\r\n" + ex.ToString(), "Process Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                }
            }

            Close();
            return;
        }

        private void ProcessXML()
        {
            // With DTDs prohibited and no resolver, a listing carrying a DOCTYPE raises
            // XmlException and is reported like any other malformed listing.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            settings.IgnoreWhitespace = true;

            XDocument xdoc;
            try
            {
                using (XmlReader reader = XmlReader.Create("mvams.xml", settings))
                {
                    xdoc = XDocument.Load(reader);
                }
            }
            catch (XmlException ex)
            {
                MessageBox.Show("An error occured while attempting to read update information." + "\r\n\r\nException text: " + ex.ToString(), "Update Information Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                Close();
                return;
            }

            // When several Core elements are named MVAMS and have a URL, the last in document
            // order wins.
            IEnumerable<XElement> core_node = xdoc.Descendants("Core");

            foreach (XElement element in core_node)
            {
                XAttribute name = element.Attribute("Name");

                if (name != null)
                {
                    XAttribute url = element.Attribute("URL");

                    if (name.Value == "MVAMS" && url != null)
                    {
                        MVAMSurl = url.Value;
                    }
                }
            }

            IEnumerable<XElement> addon_node = xdoc.Descendants("Addon");

            foreach (XElement element in addon_node)
            {
                XAttribute name = element.Attribute("Name");

                if (name != null)
                {
                    AddonData ad = new AddonData();

                    string addon_name = name.Value;

                    // Descendants covers every nested level, so Module or Gauge elements anywhere
                    // inside the Addon count, and a later one of the same kind overwrites an
                    // earlier one. Example: an Addon named Nav holding only a Module with URL u1
                    // gives ModuleURL u1 and GaugeURL null.
                    foreach (XElement subelement in element.Descendants())
                    {
                        if (subelement.Name != null)
                        {
                            string subelementName = subelement.Name.ToString();
                            XAttribute url = subelement.Attribute("URL");

                            if (url != null)
                            {
                                switch (subelementName)
                                {
                                    case "Module":
                                        ad.ModuleURL = url.Value;
                                        break;
                                    case "Gauge":
                                        ad.GaugeURL = url.Value;
                                        break;
                                }
                            }
                        }
                    }

                    if (ad.GaugeURL != null || ad.ModuleURL != null)
                    {
                        // A repeated addon name replaces the earlier entry.
                        addon_data[addon_name] = ad;
                    }
                }
            }

            // Called whether the listing came from a download or from the cache.
            ProcessUpdate();
        }

        /// <summary>
        /// Cancelling makes both completion handlers see Cancelled and return without touching
        /// files or starting another download.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (xmldownloader.IsBusy)
            {
                xmldownloader.CancelAsync();
            }

            if (downloader.IsBusy)
            {
                downloader.CancelAsync();
            }
        }
    }
}
