/*
 * Supplies the supporting types for keeping sync sessions: a base comparer for sorting ListView
 * rows, converters from saved setting strings, a process-wide list of sessions, the session type
 * itself, a server connection record and a holder for sort state. A SyncSession owns its SyncFile
 * entries and passes itself to each one. Its bulk operations (clear, force sync, undo, refresh)
 * just loop over those entries. CanSynchronize is where a sync can stop: when AskBeforeSync is on,
 * the calling thread waits on the UI dispatcher for the user's answer in a popup. ServerData calls
 * one shared callback after each change to a connection field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;
using System.Diagnostics;
using UploadFTP.Core;

namespace UploadFTP
{
    /// <summary>
    /// Subclasses only implement Compare(T, T). The untyped Compare casts both arguments with `as`,
    /// so a null or an object of another type never throws. It writes a trace message and treats
    /// the pair as equal instead. The base class only stores SortBy and SortDirection and never
    /// reads them itself.
    /// </summary>
    public abstract class ListViewCustomComparer<T> : IListViewCustomComparer, IComparer where T : class
    {
        private string sortBy = string.Empty;

        /// <summary>
        /// Name of the property the ListView will sort by
        /// </summary>
        public string SortBy
        {
            get { return sortBy; }
            set { sortBy = value; }
        }

        /// <summary>
        /// Starts as Ascending, because that is the zero value of ListSortDirection.
        /// </summary>
        private ListSortDirection direction;

        /// <summary>
        /// Direction (Ascending or Descending) of the sorting
        /// </summary>
        public ListSortDirection SortDirection
        {
            get { return direction; }
            set { direction = value; }
        }

        public int Compare(object x, object y)
        {
            T obj1 = x as T;
            T obj2 = y as T;

            // Returning 0 lets mismatched rows sort as ties rather than stopping the sort with an
            // exception.
            if (obj1 == null || obj2 == null)
            {
                Trace.Write("either x or y is null in compare(x,y)");
                return 0;
            }

            return Compare(obj1, obj2);
        }

        /// <summary>
        /// Method that does the actual comparing. The returned value will be
        /// negated if sort direction is descending
        /// </summary>
        /// <param name="x">first object to compare</param>
        /// <param name="y">second object to compare</param>
        /// <returns>An integer indicating whether x precedes y (returns i < 0), 
        /// or x follows y (i > 0), or x and y at the same position (i = 0)</returns>
        public abstract int Compare(T x, T y);
    }

    public class SettingsConverter
    {
        /// <summary>
        /// Matching ignores case through ToLower, so "TRUE" gives true. Any other text, such as
        /// "yes" or "1", falls through to false. A null string throws at ToLower.
        /// </summary>
        public static bool StringToBool(string s)
        {
            switch (s.ToLower())
            {
                case "false":
                    return false;
                case "true":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only "ascending" or "descending" are recognised, in any case. Anything else, for example
        /// "desc", falls back to Ascending, and null throws at ToLower.
        /// </summary>
        public static ListSortDirection StringToDirection(string s)
        {
            switch (s.ToLower())
            {
                case "ascending":
                    return ListSortDirection.Ascending;
                case "descending":
                    return ListSortDirection.Descending;                
            }
            return ListSortDirection.Ascending;
        }

    }

    public static class SyncSessionsList
    {
        /// <summary>
        /// A single static list shared by the whole process. Nothing here locks it.
        /// </summary>
        private static List<SyncSession> sessions = new List<SyncSession>();
        public static List<SyncSession> Sessions { get { return sessions; } }

        /// <summary>
        /// Names are compared with ==, which is ordinal and case-sensitive. So "Session 1" and
        /// "session 1" both count as unique. An empty list returns true.
        /// </summary>
        public static bool IsUnique(string sessionName)
        {
            foreach (SyncSession s in sessions)
                if (s.Name == sessionName)
                    return false;

            return true;
        }
    }

    public class SyncSession
    {
        /// <summary>
        /// Eight intervals in ascending order, from five minutes up to one day.
        /// </summary>
        public static readonly TimeSpan[] CheckPeriod = 
            { TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30), 
             TimeSpan.FromHours(1), TimeSpan.FromHours(3), TimeSpan.FromHours(6), 
             TimeSpan.FromHours(12), TimeSpan.FromDays(1) };

        private List<SyncFile> files = new List<SyncFile>();
        /// <summary>
        /// Every new session starts with this same name. Keeping names distinct is left to callers,
        /// for example through SyncSessionsList.IsUnique.
        /// </summary>
        private string name = "Session 1";
        private int direction;
        private int frequency;
        public string Name { get { return name; } set { name = value; } }
        public List<SyncFile> Files { get { return files; } }
        /// <summary>
        /// Passing this ties each entry back to its owning session.
        /// </summary>
        public void AddFile(string localName, string remoteName, int serverID, bool isDirectory)
        {
            files.Add(new SyncFile(localName, remoteName, serverID, isDirectory, this));
        }
        /// <summary>
        /// Overload that restores a file with its recorded update time, size and check time. The
        /// entry joins the list with its other fields set before LastFileUpdate, whose setter
        /// starts a sync. existsOnBoth defaults to false.
        /// </summary>
        public void AddFile(string localName, string remoteName, int serverID, bool isDirectory,
            DateTime lastFileUpdate, long lastFileSize, DateTime lastCheckTime, bool existsOnBoth = false)
        {
            SyncFile f = new SyncFile(localName, remoteName, serverID, isDirectory, this);
            f.LastFileSize = lastFileSize;
            f.LastCheckTime = lastCheckTime;
            f.ExistsOnBoth = existsOnBoth;
            files.Add(f);            
            f.LastFileUpdate = lastFileUpdate;
        }

        /// <summary>
        /// Calls ClearAll on every entry but leaves the entries in the list, so Files.Count does
        /// not change.
        /// </summary>
        public void ClearFiles()
        {
            foreach (SyncFile f in files)
                f.ClearAll();            
        }

        /// <summary>
        /// Passes false to Synchronize for every entry, in list order, over a copy of the list,
        /// since a sync may add or remove entries.
        /// </summary>
        public void ForceSynchronize()
        {
            foreach (SyncFile f in files.ToArray())
                f.Synchronize(false);
        }

        public void UndoLastSync()
        {
            foreach (SyncFile f in files)
                f.UndoSync();
        }

        public void RefreshAllFiles()
        {
            foreach (SyncFile f in files)
                f.RefreshTimerWatcher();
        }

        /// <summary>
        /// With askBeforeSync off, this returns true at once and never touches the UI. Otherwise it
        /// runs a delegate on the UI dispatcher that builds a SyncPopup, passing deleteAlert to its
        /// constructor. It then returns the popup's ToSync value, unboxed to bool.
        /// </summary>
        public bool CanSynchronize(SyncFile file, bool deleteAlert = false)
        {
            if (askBeforeSync)
            {
                // Dispatcher.Invoke is synchronous: a worker thread blocks here until the delegate
                // on the UI thread finishes. When called from the UI thread itself, the delegate
                // runs directly.
                object canSyncObject = CoreThread.UIDispatcher.Invoke(
                    new System.Windows.Threading.DispatcherOperationCallback
                        (delegate(object syncFile)
                        {
                            SyncFile sf = syncFile as SyncFile;
                            SyncPopup sp = new SyncPopup(deleteAlert);
                            // The session name and file name are cut to 14 characters each before
                            // display.
                            sp.SessionName = App.CutString(name, 14);
                            sp.FileName = App.CutString(FileData.ExtractFileName(sf.LocalName, false), 14);
                            // Places the popup 36 pixels in from the right edge of the primary
                            // screen. For example, a 1920-wide screen and a 300-wide popup give
                            // 1920 − 300 − 36 = 1584. The bottom offset passed to EffectShow uses
                            // the same margin.
                            sp.Left = System.Windows.SystemParameters.PrimaryScreenWidth - sp.Width - 36;
                            sp.EffectShow(System.Windows.SystemParameters.PrimaryScreenHeight - sp.Height - 36);
                            return sp.ToSync;
                        }
                    ), file);     
                return (bool)canSyncObject;                
            }
            return true;
        }

        public int Direction
        {
            get { return direction; }
            set { direction = value; }
        }

        public int Frequency
        {
            get { return frequency; }
            set { frequency = value; }
        }

        private bool askBeforeSync = true;
        public bool AskBeforeSync { get { return askBeforeSync; } set { askBeforeSync = value; } }

        private bool backupFiles = true;
        public bool BackupFiles { get { return backupFiles; } set { backupFiles = value; } }

        private bool ignoreDateCheck;
        public bool IgnoreDateCheck { get { return ignoreDateCheck; } set { ignoreDateCheck = value; } }

        /// <summary>
        /// Matches by substring, so "a.txt" also matches "data.txt". The FTPName test is
        /// case-sensitive, while the LocalName test ignores case. The first entry on currentServer
        /// that matches wins, and -1 means no match.
        /// </summary>
        public int IndexOfFile(string filename, int currentServer)
        {
            for (int i = 0; i < files.Count; i++)
            {
                if ((files[i].FTPName.Contains(filename) || files[i].LocalName.ToLower().Contains(filename.ToLower())) &&
                        files[i].ServerID == currentServer)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Method that determines whether a file is in the filelist of a synchronization session
        /// </summary>
        /// <param name="filename">Name of file to be searched</param>
        /// <param name="currentServer">The ID of the server on which the file has been searched</param>
        /// <returns>True if the file has been found</returns>
        public bool ContainsFile(string filename, int currentServer)
        {
            // Uses the same rule as IndexOfFile, so the result equals IndexOfFile(filename,
            // currentServer) != -1.
            foreach (SyncFile f in files)
                if ((f.FTPName.Contains(filename) || f.LocalName.ToLower().Contains(filename.ToLower())) &&
                        f.ServerID == currentServer)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Because this is a struct, a setter called on a copy changes only that copy, though the copy
    /// carries the same PropertyChanged delegate. Each setter stores the value and then calls the
    /// callback with no arguments, so a listener cannot tell which field changed.
    /// </summary>
    public struct ServerData
    {
        private string serverName;
        private string ftpAddress;
        private int port;
        private string username;
        private string password;
        private string homeDirectory;
        private bool secAuth;

        public string ServerName
        {
            get { return serverName; }
            set
            {
                serverName = value;
                // The null check lets the setter work when no callback is attached.
                if (PropertyChanged != null)
                    PropertyChanged();
            }
        }

        public string FTPAddress
        {
            get { return ftpAddress; }
            set
            {
                ftpAddress = value;
                if (PropertyChanged != null)
                    PropertyChanged();
            }
        }

        public int Port
        {
            get { return port; }
            set
            {
                port = value;
                if (PropertyChanged != null)
                    PropertyChanged();
            }
        }

        public string Username
        {
            get { return username; }
            set
            {
                username = value;
                if (PropertyChanged != null)
                    PropertyChanged();
            }
        }

        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                if (PropertyChanged != null)
                    PropertyChanged();
            }
        }

        public string HomeDirectory
        {
            get { return homeDirectory; }
            set
            {
                homeDirectory = value;
                if (PropertyChanged != null)
                    PropertyChanged();
            }
        }

        public bool SecAuth
        {
            get { return secAuth; }
            set
            {
                secAuth = value;
                if (PropertyChanged != null)
                    PropertyChanged();
            }
        }

        /// <summary>
        /// Unlike the other properties, setting IsQuick never calls PropertyChanged.
        /// </summary>
        public bool IsQuick { get; set; }

        /// <summary>
        /// Event handler for changed properties
        /// </summary>
        public ServerDataChangedCallback PropertyChanged { get; set; }

        /// <summary>
        /// Generic method for setting any property by string
        /// </summary>
        /// <param name="name">The name of the ServerData property as string</param>
        /// <param name="value">The value as string</param>
        public void SetProperty(string name, string value)
        {
            switch (name)
            {
                case "ServerName":
                    ServerName = value;
                    break;
                case "FTPAddress":
                    FTPAddress = value;
                    break;
                case "Port":
                    Port = int.Parse(value);
                    break;
                case "Username":
                    Username = value;
                    break;
                case "Password":
                    Password = value;
                    break;
                case "HomeDirectory":
                    HomeDirectory = value;
                    break;
                case "SecAuth":
                    SecAuth = SettingsConverter.StringToBool(value);
                    break;
                case "IsQuick":
                    IsQuick = SettingsConverter.StringToBool(value);
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Records which comparer sorts a list, plus the last clicked column and direction. The
    /// comparer is fixed once constructed, while the column and direction can be updated with each
    /// click.
    /// </summary>
    public class ListViewSortItem
    {
        public ListViewSortItem(IListViewCustomComparer comparer,
            GridViewColumn lastColumnClicked,
            ListSortDirection lastSortDirection)
        {
            Comparer = comparer;
            LastColumnClicked = lastColumnClicked;
            LastSortDirection = lastSortDirection;
        }

        public IListViewCustomComparer Comparer { get; private set; }
        public GridViewColumn LastColumnClicked { get; set; }
        public ListSortDirection LastSortDirection { get; set; }                
    }
}
