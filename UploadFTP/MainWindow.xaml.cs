/*
 * The program's start and hub. It starts the request thread and the transfer queue, shows the local
 * folders and the active server's remote folders, opens every other window from its controls,
 * checks the stored registration or the trial at start, and keeps servers, sync sessions and
 * scheduled tasks in Properties.Settings between runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml.Linq;
using Microsoft.Win32;
using UploadFTP.Core;
using UploadFTP.Properties;

namespace UploadFTP
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Length of the trial in days. CheckRegistration passes NagWindow this value minus the
        /// whole days since FirstStart, so on the fourth day it passes 14 - 3 = 11; once the trial
        /// has run out the number reaches zero and then goes below it.
        /// </summary>
        private const int TRIAL_DAYS = 14;
        /// <summary>
        /// Registry subkey, read under both HKCU and HKLM, that holds the stored registration
        /// values UserKey, UserID and UserName, along with the FirstStart and ShowSocialAd values.
        /// </summary>
        private const string REGISTRY_PATH = @"Software\Evnevia Software\UploadFTP";

        /// <summary>
        /// Sort state of the local list: a comparer, the last clicked column and its direction. The
        /// column starts as null, and LoadSettings sets a real one before any list is shown,
        /// because ShowFiles reads its Header.
        /// </summary>
        private ListViewSortItem leftSort = new ListViewSortItem(new FileComparer(), null, ListSortDirection.Ascending);
        /// <summary>
        /// Same sort state for the remote list, kept apart so each list keeps its own column and
        /// direction.
        /// </summary>
        private ListViewSortItem rightSort = new ListViewSortItem(new FileComparer(), null, ListSortDirection.Ascending);
        /// <summary>
        /// A single popup, reused for every hovered item that has a transfer; FileItem_MouseEnter
        /// fills it and places it.
        /// </summary>
        private TransferPopup transferPopup;
        /// <summary>
        /// Shared by both path boxes; Path_MouseLeftButtonUp points its callback at the clicked
        /// side each time it opens it.
        /// </summary>
        private DirectoriesPopup directoriesPopup;

        public MainWindow()
        {
            // The UI culture is set before InitializeComponent so the window's localized resources
            // load in the chosen language. An unknown culture name is ignored, and the system
            // culture stays.
            if (App.CultureName != null)
            {
                try
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(App.CultureName);
                }
                catch (CultureNotFoundException) { }
            }
            InitializeComponent();
            // Closing this window ends the application, even while other windows such as the
            // transfer queue are still open.
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            if (App.StartUpMinimized)
                WindowState = WindowState.Minimized;
            transferPopup = new TransferPopup();
            directoriesPopup = new DirectoriesPopup();

            // The order matters here. ActiveServer is set to -1 before anything reads RemoteDir.
            // CoreThread gets its dispatcher and status setter before Start. The TransferQueue
            // must exist before RefreshLocalList calls AddTransferringFiles.
            App.MainWindowLink = this;
            ActiveServer = -1;
            CoreThread.UIDispatcher = Dispatcher;
            CoreThread.SetStatusText = text => StatusText.Text = text;
            CoreThread.Start();
            App.AppTransferQueue = new TransferQueue();
            App.SetSetSpeedValuesDelegate(SetSpeedValues);

            // LoadSettings fills ServerList first, so RefreshServerBox can select index 0. That
            // raises ServerBox_SelectionChanged, which sets ActiveServer and loads the remote
            // list. With no servers, nothing is selected and ActiveServer stays -1.
            LoadSettings();
            RefreshServerBox(ServerList.ServersCount > 0 ? 0 : -1);
            // LocalDir comes from the settings; an empty value shows the list of drives.
            RefreshLocalList();
        }

        #region Members the other windows use

        /// <summary>
        /// True only once the licence server has confirmed the stored registration in this run;
        /// until then the trial limits hold.
        /// </summary>
        public bool FinalDecision { get; private set; }

        /// <summary>
        /// Index of the chosen server in ServerList, -1 when none.
        /// </summary>
        public int ActiveServer { get; private set; }

        /// <summary>
        /// (int)FileListType.LOCAL or REMOTE, for the list that last had the focus.
        /// </summary>
        public int ActiveFileListTab { get; private set; }

        /// <summary>
        /// The local folder shown, ending with '\'; empty for the list of drives.
        /// </summary>
        public string LocalDir { get; set; }

        /// <summary>
        /// The remote folder shown, ending with '/': the active server's CurrentDirectory.
        /// </summary>
        public string RemoteDir
        {
            get
            {
                // With no active server, or an empty directory, the getter returns "/". A missing
                // trailing slash is added, so "/www" becomes "/www/".
                string dir = ActiveServer < 0 ? null : ServerList.GetServerLink(ActiveServer).CurrentDirectory;
                if (string.IsNullOrEmpty(dir))
                    return "/";
                return dir.EndsWith("/") ? dir : dir + "/";
            }
            set
            {
                // With no active server the value is dropped, and the getter goes on returning
                // "/".
                if (ActiveServer >= 0)
                    ServerList.GetServerLink(ActiveServer).CurrentDirectory = value;
            }
        }

        /// <summary>
        /// The code and message always go to Trace; the message box is shown only when show is
        /// true.
        /// </summary>
        public static void ErrorReport(string code, string message, bool show)
        {
            Trace.WriteLine(code + ": " + message);
            if (show)
                MessageBox.Show(message, "UploadFTP Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void RefreshLocalList()
        {
            // If reading the folder throws, for example because it is gone or access is denied,
            // whatever was gathered before the failure is still shown, and the message goes to the
            // status bar.
            List<FileData> files = new List<FileData>();
            try
            {
                if (LocalDir == "")
                {
                    // For a drive, Name and FullName are both the root, such as "C:\". IsDrive
                    // lets Selected skip drives, while IsFolder lets a double-click open them.
                    foreach (DriveInfo drive in DriveInfo.GetDrives())
                        files.Add(NewFile(drive.Name, drive.Name, true, -1, DateTime.MinValue));
                    files.ForEach(drive => drive.IsDrive = true);
                }
                else
                {
                    // "[..]" leads up one level. At a drive root, GetPathRoot equals LocalDir (for
                    // example "C:\"), so its target is "", which means the drive list. Folders get
                    // a trailing '\' so LocalDir keeps ending with '\' after a double-click.
                    files.Add(NewFile("[..]", Path.GetPathRoot(LocalDir) == LocalDir ? "" : FileData.GetParentDirectory(LocalDir), true, -1, DateTime.MinValue));
                    DirectoryInfo dir = new DirectoryInfo(LocalDir);
                    foreach (DirectoryInfo d in dir.GetDirectories())
                        files.Add(NewFile(d.Name, d.FullName + "\\", true, -1, d.LastWriteTime));
                    foreach (FileInfo f in dir.GetFiles())
                        files.Add(NewFile(f.Name, f.FullName, false, f.Length, f.LastWriteTime));
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
            }
            // The transfer queue marks the items that take part in transfers before the list is
            // shown; true means these are local files.
            App.AppTransferQueue.AddTransferringFiles(files, LocalDir, true);
            ShowFiles(LeftFileList, files, leftSort);
            LocalPath.Text = LocalDir;
        }

        /// <summary>
        /// The listing is copied, since CoreThread keeps the one it returns in its cache.
        /// </summary>
        public void RefreshRemoteList(bool ignoreCache)
        {
            // dir is captured before the asynchronous call, so the callback builds the listing for
            // the folder that was asked for. The path box is updated even when no server is
            // active.
            string dir = RemoteDir;
            RemotePath.Text = dir;
            if (ActiveServer < 0)
            {
                RightFileList.ItemsSource = null;
                return;
            }
            Server server = ServerList.GetServerLink(ActiveServer);
            // The callback copies each entry into a new FileData, adds "[..]" everywhere except
            // "/", and passes server.ID so transfers are matched to this server.
            server.GetDirectoryList(dir, result =>
            {
                List<FileData> files = new List<FileData>();
                if (dir != "/")
                    files.Add(NewFile("[..]", FileData.GetParentDirectory(dir), true, -1, DateTime.MinValue));
                foreach (FileData f in (List<FileData>)result)
                    files.Add(NewFile(f.Name, f.FullName, f.IsFolder, f.Size.Value, f.Date.Time));
                App.AppTransferQueue.AddTransferringFiles(files, dir, false, server.ID);
                ShowFiles(RightFileList, files, rightSort);
            }, ignoreCache);
        }

        #endregion

        #region Registration

        /// <summary>
        /// This machine's ID, made from the models and serial numbers of its hard drives.
        /// </summary>
        public static string GetLocalID()
        {
            // Each drive's model and serial number are joined in the order they are listed, then
            // hashed with MD5. BitConverter gives upper-case hex with dashes, which are removed,
            // leaving 32 characters.
            StringBuilder drives = new StringBuilder();
            foreach (HardDrive hdd in HardDrive.GenerateHDDList())
                drives.Append(hdd.Model).Append(hdd.SerialNo);
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(drives.ToString()))).Replace("-", "");
        }

        public static List<string> GetSupportedVersions()
        {
            // A refusal (null) gives an empty list; otherwise each line of the answer, trimmed, is
            // one version.
            string versions = AskLicenceServer("versions");
            return versions == null ? new List<string>() : versions.Split('\n').Select(line => line.Trim()).ToList();
        }

        /// <summary>
        /// The user ID that the licence server returns for this key and machine, or null when it
        /// refuses.
        /// </summary>
        public static string GetActivationResult(string key, string id)
        {
            // Key and ID are URL-escaped so characters such as '&' or spaces cannot break the
            // query. An empty answer counts as a refusal, just like null.
            string userID = AskLicenceServer("activate?key=" + Uri.EscapeDataString(key) + "&id=" + Uri.EscapeDataString(id));
            return string.IsNullOrEmpty(userID) ? null : userID;
        }

        public static void RebindSendRequest(string key, string reason)
        {
            // Any answer except exactly "OK", including a refusal (null), throws with the
            // localized message. The answer arrives already trimmed.
            if (AskLicenceServer("rebind?key=" + Uri.EscapeDataString(key) + "&id=" + Uri.EscapeDataString(GetLocalID()) +
                    "&reason=" + Uri.EscapeDataString(reason)) != "OK")
                throw new Exception(Properties.Resources.RebindRefused);
        }

        /// <summary>
        /// Returns the licence server's answer, or null when it answers with an error status, which
        /// is its refusal. No answer at all throws.
        /// </summary>
        private static string AskLicenceServer(string query)
        {
            try
            {
                // The query is appended directly to the LicenceServer setting. Trim removes
                // trailing line breaks, so that comparisons such as "OK" match.
                using (WebClient client = new WebClient())
                    return client.DownloadString(Settings.Default.LicenceServer + query).Trim();
            }
            catch (WebException ex)
            {
                // With no HTTP response at all (name lookup, connection or timeout failure) the
                // exception is rethrown. An HTTP error status does carry a response, and becomes
                // null.
                if (ex.Response == null)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// A stored registration, in HKCU or else HKLM, is confirmed silently; without one the
        /// trial, counted from the first start, is shown in NagWindow.
        /// </summary>
        private void CheckRegistration()
        {
            // CreateSubKey opens the HKCU key, or creates it, with write access, so that
            // FirstStart and ShowSocialAd can be written or removed.
            RegistryKey user = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH);
            RegistryKey stored = user;
            // Falls back to HKLM when HKCU has no UserKey or its UserID is "localmachine".
            // OpenSubKey returns null when the key is absent, and the next line handles that case.
            if (user.GetValue("UserKey") == null || (string)user.GetValue("UserID", "") == "localmachine")
                stored = Registry.LocalMachine.OpenSubKey(REGISTRY_PATH);
            string key = stored == null ? null : stored.GetValue("UserKey") as string;
            if (!string.IsNullOrEmpty(key))
            {
                // FinalDecision becomes true only through this callback; when no registration is
                // stored, it stays false for the whole run.
                new ActivationWindow((string)stored.GetValue("UserName", ""), key, GetLocalID(), true).SilentWorkStart(() => FinalDecision = true);
            }
            else
            {
                // FirstStart is stored as ticks in a QWord the first time the app runs without a
                // registration. If it started 20 days ago, NagWindow gets 14 - 20 = -6.
                if (user.GetValue("FirstStart") == null)
                    user.SetValue("FirstStart", DateTime.Now.Ticks, RegistryValueKind.QWord);
                new NagWindow(TRIAL_DAYS - (DateTime.Now - new DateTime((long)user.GetValue("FirstStart"))).Days).ShowEffect();
            }
            // ShowSocialAd is a one-shot flag: it is deleted before its window is shown, so the
            // window appears once.
            if (user.GetValue("ShowSocialAd") != null)
            {
                user.DeleteValue("ShowSocialAd");
                new SocialLinkWindow().ShowEffect();
            }
        }

        #endregion

        #region Settings

        private void LoadSettings()
        {
            Settings settings = Settings.Default;
            // The ID attribute creates the Server. Then every attribute, ID included, is passed by
            // name to ServerData.SetProperty; these names are the ones SaveSettings writes.
            foreach (XElement e in Elements(settings.Servers))
            {
                Server server = new Server((int)e.Attribute("ID"));
                ServerData data = new ServerData();
                foreach (XAttribute a in e.Attributes())
                    data.SetProperty(a.Name.LocalName, a.Value);
                server.ServerInfo = data;
                ServerList.Servers.Add(server);
            }
            foreach (XElement e in Elements(settings.SyncSessions))
            {
                SyncSession session = new SyncSession()
                {
                    Name = (string)e.Attribute("Name"),
                    Direction = (int)e.Attribute("Direction"),
                    Frequency = (int)e.Attribute("Frequency"),
                    AskBeforeSync = Bool(e, "AskBeforeSync"),
                    BackupFiles = Bool(e, "BackupFiles"),
                    IgnoreDateCheck = Bool(e, "IgnoreDateCheck")
                };
                // The session is added before its files, so a file that fails to load still leaves
                // the session and its other files in place.
                SyncSessionsList.Sessions.Add(session);
                foreach (XElement f in e.Elements())
                {
                    // A file whose local folder is gone can't be watched again: it is left out.
                    try
                    {
                        // The casts parse the XML date and number formats that XAttribute wrote in
                        // SaveSettings, so the values round-trip.
                        session.AddFile((string)f.Attribute("LocalName"), (string)f.Attribute("FTPName"), (int)f.Attribute("ServerID"),
                            Bool(f, "IsDirectory"), (DateTime)f.Attribute("LastFileUpdate"), (long)f.Attribute("LastFileSize"),
                            (DateTime)f.Attribute("LastCheckTime"), Bool(f, "ExistsOnBoth"));
                    }
                    catch (Exception ex)
                    {
                        // The error goes to Trace only; no message box is shown while loading.
                        ErrorReport("#07", ex.Message, false);
                    }
                }
            }
            foreach (XElement e in Elements(settings.Tasks))
            {
                // Type is stored as an int and cast back to SchedulerTask.
                Scheduler.Scheduler.Tasks.Add(new STask()
                {
                    Name = (string)e.Attribute("Name"),
                    Time = (DateTime)e.Attribute("Time"),
                    Type = (SchedulerTask)(int)e.Attribute("Type"),
                    LocalName = (string)e.Attribute("LocalName"),
                    RemoteName = (string)e.Attribute("RemoteName"),
                    IsFolder = Bool(e, "IsFolder"),
                    ServerID = (int)e.Attribute("ServerID"),
                    Started = Bool(e, "Started"),
                    Completed = Bool(e, "Completed")
                });
            }
            // Column falls back to the Name column when a saved header is unknown or empty, so
            // both sort states always end up with a column.
            ServerList.ShowUIHint = settings.ShowUIHint;
            LocalDir = settings.LocalDir;
            leftSort.LastColumnClicked = Column(LeftFileList, settings.LeftSortColumn);
            leftSort.LastSortDirection = SettingsConverter.StringToDirection(settings.LeftSortDirection);
            rightSort.LastColumnClicked = Column(RightFileList, settings.RightSortColumn);
            rightSort.LastSortDirection = SettingsConverter.StringToDirection(settings.RightSortDirection);
        }

        /// <summary>
        /// Quick-connect servers are not kept.
        /// </summary>
        private void SaveSettings()
        {
            // Each collection is written as an XML string into a string setting. Nothing is
            // persisted until settings.Save at the end.
            Settings settings = Settings.Default;
            XElement servers = new XElement("Servers");
            foreach (Server server in ServerList.Servers)
            {
                ServerData d = server.ServerInfo;
                // Every ServerData field is written under the same name that SetProperty receives
                // in LoadSettings.
                if (!d.IsQuick)
                    servers.Add(new XElement("Server", new XAttribute("ID", server.ID),
                        new XAttribute("ServerName", d.ServerName), new XAttribute("FTPAddress", d.FTPAddress),
                        new XAttribute("Port", d.Port), new XAttribute("Username", d.Username),
                        new XAttribute("Password", d.Password), new XAttribute("HomeDirectory", d.HomeDirectory),
                        new XAttribute("SecAuth", d.SecAuth), new XAttribute("IsQuick", d.IsQuick)));
            }
            settings.Servers = servers.ToString();

            XElement sessions = new XElement("Sessions");
            foreach (SyncSession session in SyncSessionsList.Sessions)
            {
                XElement e = new XElement("Session", new XAttribute("Name", session.Name),
                    new XAttribute("Direction", session.Direction), new XAttribute("Frequency", session.Frequency),
                    new XAttribute("AskBeforeSync", session.AskBeforeSync), new XAttribute("BackupFiles", session.BackupFiles),
                    new XAttribute("IgnoreDateCheck", session.IgnoreDateCheck));
                foreach (SyncFile f in session.Files)
                    e.Add(new XElement("File", new XAttribute("LocalName", f.LocalName), new XAttribute("FTPName", f.FTPName),
                        new XAttribute("ServerID", f.ServerID), new XAttribute("IsDirectory", f.IsDirectory),
                        new XAttribute("LastFileUpdate", f.LastFileUpdate), new XAttribute("LastFileSize", f.LastFileSize),
                        new XAttribute("LastCheckTime", f.LastCheckTime), new XAttribute("ExistsOnBoth", f.ExistsOnBoth)));
                sessions.Add(e);
            }
            settings.SyncSessions = sessions.ToString();

            XElement tasks = new XElement("Tasks");
            foreach (STask t in Scheduler.Scheduler.Tasks)
                tasks.Add(new XElement("Task", new XAttribute("Name", t.Name), new XAttribute("Time", t.Time),
                    new XAttribute("Type", (int)t.Type), new XAttribute("LocalName", t.LocalName),
                    new XAttribute("RemoteName", t.RemoteName), new XAttribute("IsFolder", t.IsFolder),
                    new XAttribute("ServerID", t.ServerID), new XAttribute("Started", t.Started),
                    new XAttribute("Completed", t.Completed)));
            settings.Tasks = tasks.ToString();

            settings.ShowUIHint = ServerList.ShowUIHint;
            settings.LocalDir = LocalDir;
            // Only columns with string headers can be chosen (see ColumnHeader_Click and Column),
            // so the header can be stored as text and matched again on load.
            settings.LeftSortColumn = (string)leftSort.LastColumnClicked.Header;
            settings.LeftSortDirection = leftSort.LastSortDirection.ToString();
            settings.RightSortColumn = (string)rightSort.LastColumnClicked.Header;
            settings.RightSortDirection = rightSort.LastSortDirection.ToString();
            settings.Save();
        }

        private static IEnumerable<XElement> Elements(string xml)
        {
            // A null or empty setting, as on a first run, yields no elements; otherwise the
            // children of the root element are returned.
            return string.IsNullOrEmpty(xml) ? Enumerable.Empty<XElement>() : XElement.Parse(xml).Elements();
        }

        private static bool Bool(XElement e, string name)
        {
            // The attribute is read as a string, and turning it into a bool is left to
            // SettingsConverter.
            return SettingsConverter.StringToBool((string)e.Attribute(name));
        }

        #endregion

        #region Lists

        private static FileData NewFile(string name, string fullName, bool isFolder, long size, DateTime date)
        {
            // Folders and drives get size -1, and entries without a date get DateTime.MinValue.
            // Both values are wrapped for display and sorting.
            return new FileData() { Name = name, FullName = fullName, IsFolder = isFolder, Size = new FileSize(size, true), Date = new FileDateTime(date) };
        }

        private static void ShowFiles(ListView list, List<FileData> files, ListViewSortItem sort)
        {
            // Sorting is done by the collection view's CustomSort, so the shown order changes
            // while files itself stays unsorted. Assigning CustomSort again re-sorts, which is how
            // ColumnHeader_Click applies a new order without reloading.
            list.ItemsSource = files;
            sort.Comparer.SortBy = (string)sort.LastColumnClicked.Header;
            sort.Comparer.SortDirection = sort.LastSortDirection;
            ((ListCollectionView)CollectionViewSource.GetDefaultView(files)).CustomSort = sort.Comparer;
        }

        /// <summary>
        /// The list's column with this header, or its Name column.
        /// </summary>
        private static GridViewColumn Column(ListView list, string header)
        {
            GridViewColumnCollection columns = ((GridView)list.View).Columns;
            // columns[1] requires the GridView to have at least two columns.
            return columns.FirstOrDefault(c => (string)c.Header == header) ?? columns[1];
        }

        private void OpenFolder(bool local, string folder)
        {
            if (local)
            {
                // Setting the folder and then refreshing is the whole navigation step; a folder
                // that cannot be read shows its error in the status bar.
                LocalDir = folder;
                RefreshLocalList();
            }
            else
            {
                // The remote setter writes into the server's CurrentDirectory, and the refresh may
                // answer from CoreThread's cache.
                RemoteDir = folder;
                RefreshRemoteList(false);
            }
        }

        /// <summary>
        /// A second click on the same header turns the direction.
        /// </summary>
        private void ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            // Clicks on the filler header past the last column (Column null), or on a non-string
            // header, are ignored.
            if (header == null || header.Column == null || !(header.Column.Header is string))
                return;
            ListView list = (ListView)sender;
            ListViewSortItem sort = list == LeftFileList ? leftSort : rightSort;
            // The direction is computed before LastColumnClicked changes, so it is compared with
            // the previous column. If Name is ascending, clicking Name gives descending; clicking
            // Size after that gives ascending.
            sort.LastSortDirection = sort.LastColumnClicked == header.Column && sort.LastSortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending : ListSortDirection.Ascending;
            sort.LastColumnClicked = header.Column;
            // The already loaded list is re-sorted in place, without asking the disk or the server
            // again.
            if (list.ItemsSource != null)
                ShowFiles(list, (List<FileData>)list.ItemsSource, sort);
        }

        private void FileList_GotFocus(object sender, RoutedEventArgs e)
        {
            // PropertiesButton_Click and SyncButton_Click read this to decide which list they act
            // on.
            ActiveFileListTab = (int)(sender == LeftFileList ? FileListType.LOCAL : FileListType.REMOTE);
        }

        private void FileItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            FileData file = ((ListViewItem)sender).Content as FileData;
            // The owning list tells which side to open. "[..]" entries and drives are folders too,
            // so going up and opening a drive both go through here.
            if (file != null && file.IsFolder)
                OpenFolder(ItemsControl.ItemsControlFromItemContainer((ListViewItem)sender) == LeftFileList, file.FullName);
        }

        private void FileItem_MouseEnter(object sender, MouseEventArgs e)
        {
            FileData file = ((ListViewItem)sender).Content as FileData;
            // Items whose TransferID finds no transfer in the queue show no popup.
            TransferQueue.LVTransfer transfer = file == null ? null : App.AppTransferQueue.GetTransferByID(file.TransferID);
            if (transfer == null)
                return;
            transferPopup.BasicTransfer = transfer;
            // The popup is placed 20 px in from the item's left edge, just below it, in screen
            // coordinates.
            Point position = ((ListViewItem)sender).PointToScreen(new Point(20, ((ListViewItem)sender).ActualHeight));
            transferPopup.Left = position.X;
            transferPopup.EffectShow(position.Y);
        }

        private void FileItem_MouseLeave(object sender, MouseEventArgs e)
        {
            // Checking Hidden keeps a popup that is already hidden from being hidden again.
            if (!transferPopup.Hidden)
                transferPopup.EffectHide();
        }

        private void Path_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bool local = sender == LocalPath;
            // The callback is rebound on each click to the side that was clicked, so the folder
            // chosen in the popup opens in that list.
            directoriesPopup.Directory = local ? LocalDir : RemoteDir;
            directoriesPopup.folderSelected = folder => OpenFolder(local, folder);
            Point position = ((TextBlock)sender).PointToScreen(new Point(0, ((TextBlock)sender).ActualHeight));
            directoriesPopup.Left = position.X;
            directoriesPopup.EffectShow(position.Y);
        }

        private void SetSpeedValues(TransferSpeed upload, TransferSpeed download, int commonProgress, bool isInProcess, bool paused)
        {
            // With no transfer in process, the speed text is cleared and the bar is hidden; its
            // value is updated in both cases.
            SpeedText.Text = isInProcess ? "Up: " + upload + "   Down: " + download : "";
            CommonProgress.Value = commonProgress;
            CommonProgress.Visibility = isInProcess ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// The selected items of a list, without "[..]" and drives.
        /// </summary>
        private static List<FileData> Selected(ListView list)
        {
            // Cast assumes every item is a FileData, which ShowFiles guarantees for both lists.
            return list.SelectedItems.Cast<FileData>().Where(f => f.Name != "[..]" && !f.IsDrive).ToList();
        }

        #endregion

        #region Servers

        private void RefreshServerBox(int select)
        {
            // Names are added in ServerList order, so a box index is the same as a ServerList
            // index and as ActiveServer.
            ServerBox.Items.Clear();
            foreach (Server server in ServerList.Servers)
                ServerBox.Items.Add(server.ServerInfo.ServerName);
            ServerBox.SelectedIndex = select;
        }

        private void ServerBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When nothing is selected, -1 makes RemoteDir "/" and clears the remote list.
            ActiveServer = ServerBox.SelectedIndex;
            RefreshRemoteList(false);
        }

        private void AddServer(bool isQuick)
        {
            AddServerWindow wnd = new AddServerWindow() { Owner = this };
            wnd.ResetServerData(isQuick);
            if (wnd.ShowDialog() != true)
                return;
            // The new ID is one above the highest one used by servers, tasks and sync files. With
            // servers 0 and 2 and a task on server 5, the new server gets 6.
            int id = 0;
            foreach (Server s in ServerList.Servers)
                id = Math.Max(id, s.ID + 1);
            // Tasks and sync files keep the IDs of deleted servers, so those are not given out again.
            foreach (STask task in Scheduler.Scheduler.Tasks)
                id = Math.Max(id, task.ServerID + 1);
            foreach (SyncFile f in SyncSessionsList.Sessions.SelectMany(session => session.Files))
                id = Math.Max(id, f.ServerID + 1);
            Server server = new Server(id);
            server.ServerInfo = wnd.currentServer;
            ServerList.Servers.Add(server);
            // Selecting the last index, which is the new server, connects the remote list to it.
            RefreshServerBox(ServerList.ServersCount - 1);
        }

        private void AddServerButton_Click(object sender, RoutedEventArgs e)
        {
            AddServer(false);
        }

        private void QuickConnectButton_Click(object sender, RoutedEventArgs e)
        {
            AddServer(true);
        }

        private void EditServerButton_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveServer < 0)
                return;
            Server server = ServerList.GetServerLink(ActiveServer);
            // The dialog opens prefilled with the current data; on OK the edited data replaces
            // ServerInfo.
            AddServerWindow wnd = new AddServerWindow() { Owner = this, currentServer = server.ServerInfo };
            if (wnd.ShowDialog() != true)
                return;
            server.ServerInfo = wnd.currentServer;
            // Clearing the items drops the selection, and selecting the same index again raises
            // SelectionChanged, so the remote list is loaded again with the edited data.
            RefreshServerBox(ActiveServer);
        }

        private void DeleteServerButton_Click(object sender, RoutedEventArgs e)
        {
            // ServerBox.Text supplies the selected server's name for the question, and No is the
            // default answer.
            if (ActiveServer < 0 || MessageBox.Show(string.Format(Properties.Resources.DeleteQuery, ServerBox.Text), "UploadFTP",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            // Tasks and sync files that use this server keep its ID, which AddServer never gives
            // out again.
            ServerList.Servers.RemoveAt(ActiveServer);
            RefreshServerBox(-1);
        }

        #endregion

        #region Files

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveServer < 0)
                return;
            Server server = ServerList.GetServerLink(ActiveServer);
            foreach (FileData file in Selected(LeftFileList))
            {
                // RemoteDir ends with '/', so appending the name gives the target path. Only
                // folder uploads refresh the remote list when they finish, bypassing the cache.
                if (file.IsFolder)
                    server.UploadDirectory(file.FullName, RemoteDir + file.Name, true, null, done => RefreshRemoteList(true));
                else
                    server.UploadFileTo(file.FullName, RemoteDir + file.Name, true);
            }
            App.ShowEventPopup(EventPopupTypes.Uploading);
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Downloading needs a real local folder, not the drive list; LocalDir ends with '\',
            // so LocalDir plus the name is the target path.
            if (ActiveServer < 0 || LocalDir == "")
                return;
            Server server = ServerList.GetServerLink(ActiveServer);
            foreach (FileData file in Selected(RightFileList))
            {
                if (file.IsFolder)
                    server.DownloadDirectory(file.FullName, LocalDir + file.Name, true, null, done => RefreshLocalList());
                else
                    server.DownloadFileFrom(file.FullName, LocalDir + file.Name, true);
            }
            App.ShowEventPopup(EventPopupTypes.Downloading);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            List<FileData> files = Selected(RightFileList);
            if (ActiveServer < 0 || files.Count == 0 ||
                MessageBox.Show(string.Format(Properties.Resources.DeleteQuery, string.Join(", ", files.Select(f => f.Name))), "UploadFTP",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            Server server = ServerList.GetServerLink(ActiveServer);
            foreach (FileData file in files)
            {
                if (file.IsFolder)
                {
                    // Folder deletion reports back through ComplexOnCompleteMethod, which is set
                    // on the server just before the call rather than passed as an argument.
                    server.ComplexOnCompleteMethod = done => RefreshRemoteList(true);
                    server.DeleteDirectory(file.FullName);
                }
                else
                    server.DeleteFile(file.FullName, done => RefreshRemoteList(true));
            }
        }

        /// <summary>
        /// Asks for one line in SyncWithWnd, prefilled with text; null when cancelled.
        /// </summary>
        private string Ask(string text)
        {
            SyncWithWnd wnd = new SyncWithWnd() { Owner = this };
            wnd.QueryTextBox.Text = text;
            // An empty answer counts the same as cancelling.
            return wnd.ShowDialog() == true && wnd.QueryTextBox.Text != "" ? wnd.QueryTextBox.Text : null;
        }

        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            FileData file = Selected(RightFileList).FirstOrDefault();
            // Only the first selected item is renamed, and the new path stays in the current
            // remote folder.
            string name = ActiveServer < 0 || file == null ? null : Ask(file.Name);
            if (name == null)
                return;
            Server server = ServerList.GetServerLink(ActiveServer);
            if (file.IsFolder)
                server.RenameDirectory(file.FullName, RemoteDir + name, done => RefreshRemoteList(true));
            else
                server.RenameFile(file.FullName, RemoteDir + name, done => RefreshRemoteList(true));
        }

        private void NewFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is prefilled with the localized default folder name.
            string name = ActiveServer < 0 ? null : Ask(Properties.Resources.NewFolderName);
            if (name != null)
                ServerList.GetServerLink(ActiveServer).MakeDirectory(RemoteDir + name, done => RefreshRemoteList(true));
        }

        private void PropertiesButton_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveFileListTab == (int)FileListType.REMOTE)
            {
                FileData file = Selected(RightFileList).FirstOrDefault();
                if (ActiveServer < 0 || file == null)
                    return;
                Server server = ServerList.GetServerLink(ActiveServer);
                RemoteFileProperties wnd = new RemoteFileProperties() { Owner = this, RemoteFileName = file.Name };
                // A folder is asked for silently: its size and date can only come from its parent's
                // listing.
                server.GetFileProperties(file.FullName, file.IsFolder, wnd.ReceiveData, file.IsFolder);
                // The dialog opens while the request is still running, and ReceiveData fills it
                // when the answer arrives. Changes are sent only on OK.
                if (wnd.ShowDialog() == true)
                    server.SetFileProperties(file.FullName, wnd.Properties);
            }
            else
            {
                FileData file = Selected(LeftFileList).FirstOrDefault();
                if (file == null)
                    return;
                // For a folder the size is -1 and the information comes from DirectoryInfo.
                FileSystemInfo info = file.IsFolder ? (FileSystemInfo)new DirectoryInfo(file.FullName) : new FileInfo(file.FullName);
                LocalFileProperties wnd = new LocalFileProperties() { Owner = this, LocalFileName = file.Name };
                wnd.Properties.Size = new FileSize(file.IsFolder ? -1 : ((FileInfo)info).Length, true);
                wnd.Properties.LastWritingTime = new FileDateTime(info.LastWriteTime);
                wnd.Properties.IsHidden = (info.Attributes & FileAttributes.Hidden) != 0;
                wnd.Properties.ReadOnly = (info.Attributes & FileAttributes.ReadOnly) != 0;
                if (wnd.ShowDialog() != true)
                    return;
                // Only Hidden and ReadOnly are cleared and set again from the dialog, so every
                // other attribute is kept: Archive|ReadOnly with ReadOnly unticked becomes
                // Archive.
                FileAttributes attributes = info.Attributes & ~(FileAttributes.Hidden | FileAttributes.ReadOnly);
                if (wnd.Properties.IsHidden)
                    attributes |= FileAttributes.Hidden;
                if (wnd.Properties.ReadOnly)
                    attributes |= FileAttributes.ReadOnly;
                // A failure to write the attributes is shown in the status bar, and the list is
                // refreshed either way.
                try
                {
                    info.Attributes = attributes;
                }
                catch (Exception ex)
                {
                    StatusText.Text = ex.Message;
                }
                RefreshLocalList();
            }
        }

        #endregion

        #region Transfers, sync and tasks

        private void TransfersButton_Click(object sender, RoutedEventArgs e)
        {
            // Activate brings the queue window to the front when it is already open.
            App.AppTransferQueue.Show();
            App.AppTransferQueue.Activate();
        }

        /// <summary>
        /// Puts the selected item into a session, with the path on the other side asked for.
        /// </summary>
        private void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            bool isRemote = ActiveFileListTab == (int)FileListType.REMOTE;
            FileData file = Selected(isRemote ? RightFileList : LeftFileList).FirstOrDefault();
            // Syncing needs an active server and a selected item; for a remote item it also needs
            // a real local folder to pair it with.
            if (ActiveServer < 0 || file == null || isRemote && LocalDir == "")
                return;
            ChooseSyncSessionWindow choose = new ChooseSyncSessionWindow() { Owner = this };
            if (choose.ShowDialog() != true || choose.ChosenSession < 0)
                return;
            // The suggested path is the other side's folder plus the name, with a separator for
            // folders: remote folder "site" with LocalDir "C:\web\" gives "C:\web\site\".
            string otherPath = Ask((isRemote ? LocalDir : RemoteDir) + file.Name + (file.IsFolder ? (isRemote ? "\\" : "/") : ""));
            if (otherPath == null)
                return;
            // AddFile always takes the local path first and the remote path second. SyncAddFolder
            // gets the ActiveServer index, while AddFile gets the server's ID.
            if (file.IsFolder)
                new SyncAddFolder(file.FullName, otherPath, isRemote, choose.ChosenSession, ActiveServer) { Owner = this }.ShowDialog();
            else if (isRemote)
                SyncSessionsList.Sessions[choose.ChosenSession].AddFile(otherPath, file.FullName, ServerList.GetServerLink(ActiveServer).ID, false);
            else
                SyncSessionsList.Sessions[choose.ChosenSession].AddFile(file.FullName, otherPath, ServerList.GetServerLink(ActiveServer).ID, false);
        }

        private void SyncCenterButton_Click(object sender, RoutedEventArgs e)
        {
            new SyncCenter() { Owner = this }.ShowDialog();
        }

        private void NewTaskButton_Click(object sender, RoutedEventArgs e)
        {
            NewTaskWnd wnd = new NewTaskWnd() { Owner = this };
            wnd.ResetSessionData();
            // The task is added only when the dialog ends with OK.
            if (wnd.ShowDialog() == true)
                Scheduler.Scheduler.Tasks.Add(wnd.CurrentTask);
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            new Register() { Owner = this }.ShowDialog();
        }

        private void RebindButton_Click(object sender, RoutedEventArgs e)
        {
            new Rebinding() { Owner = this }.ShowDialog();
        }

        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Registration is checked once the window has loaded, so the trial or registration
            // windows appear over it.
            CheckRegistration();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The question is asked only while transfers remain and asking has not been turned
            // off; cancelling keeps the window open, and nothing is saved.
            if (App.AppTransferQueue.Transfers.Count > 0 && !App.DoNotAskToClose &&
                MessageBox.Show(Properties.Resources.CloseQuery, "UploadFTP", MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Settings are saved first, then ClosingApp is set, and only then is the transfer
            // queue closed.
            SaveSettings();
            App.ClosingApp = true;
            App.AppTransferQueue.Close();
        }
    }
}
