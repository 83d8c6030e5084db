/*
 * Keeps one local file or folder in step with its remote copy on a server, for one sync session.
 * When the session uploads or syncs both ways, each instance watches the local path with a
 * FileSystemWatcher. When it downloads or syncs both ways, it polls on a one-minute timer. Both
 * routes end in Synchronize, which picks the upload, download or two-way routine from the
 * session's Direction. The isSynchronizing flag is shared by every routine and server callback: it
 * is set on entry and has to be cleared on each exit, often inside an asynchronous callback, or
 * the entry stops syncing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Effects;
using System.Windows;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using UploadFTP.Core;
using System.Management;
using UploadFTP.Properties;

namespace UploadFTP
{
    /// <summary>
    /// One entry of a SyncSession, pairing a local path with a remote path on the server whose ID
    /// is serverID. Folder entries register their children with the owner as new entries instead of
    /// transferring files themselves.
    /// </summary>
    public class SyncFile
    {
        /// <summary>
        /// Appended to the whole path, so "a.txt" is backed up as "a.txt_backup", both locally and
        /// on the server; UndoSync relies on the same name to restore.
        /// </summary>
        const string TEMPFILESUFFIX = "_backup";

        string localName;
        string ftpName;
        int serverID;
        bool isDirectory;
        /// <summary>
        /// Set after a successful upload or download; deletions are only mirrored to the other side
        /// when this is true.
        /// </summary>
        bool existsOnBoth; //check that file exists on both FTP and local machine

        SyncSession owner;
        /// <summary>
        /// Guard against overlapping runs from the watcher thread, the timer thread and manual
        /// calls; it stays true while server requests are pending.
        /// </summary>
        bool isSynchronizing;
        /// <summary>
        /// While true, watcher events are dropped, so the file writes a sync itself causes do not
        /// start another sync straight away.
        /// </summary>
        bool watcherIgnoreStep;
        Timer watcherIgnoreStepTimer;
        FileSystemWatcher watcher;
        Timer syncTimer;
        DateTime lastFileUpdate;
        /// <summary>
        /// Compared with the remote size in ftpToLocalSync; -1 never equals a real size, so the
        /// size test cannot skip a download.
        /// </summary>
        long lastFileSize; //-1 won't be checked for changes
        /// <summary>
        /// Time of the last timer-driven Synchronize, read by CheckTimeToSync against the session's
        /// check period.
        /// </summary>
        DateTime lastCheckTime;

        #region Private Methods
        /// <summary>
        /// Opens a 500 ms window in which watcher events are ignored; the timer clears the flag
        /// when the window ends.
        /// </summary>
        private void WatcherIgnoreNextStep()
        {
            this.watcherIgnoreStep = true;
            this.watcherIgnoreStepTimer = new Timer((e) =>
            {
                this.watcherIgnoreStep = false;
            }, null, 500, Timeout.Infinite);
        }
        /// <summary>
        /// Cancels any pending window first, so an older timer cannot clear the flag while a newer
        /// window is still open.
        /// </summary>
        private void StopIgnoreNextStep()
        {
            this.watcherIgnoreStep = false;
            if(this.watcherIgnoreStepTimer != null)
            {
                this.watcherIgnoreStepTimer.Change(Timeout.Infinite, Timeout.Infinite);
                this.watcherIgnoreStepTimer = null;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Registers the watcher and timer at once, so the entry begins reacting to changes as soon
        /// as it is built; owner must already be set, since RefreshTimerWatcher reads its Direction
        /// and Frequency.
        /// </summary>
        public SyncFile(string localName, string remoteName, int serverID, bool isDirectory, SyncSession owner)
        {
            this.localName = localName;
            this.ftpName = remoteName;
            this.serverID = serverID;
            this.isDirectory = isDirectory;
            this.owner = owner;

            // MinValue for the time and -1 for the size mean "never synced", so the first time
            // check in either direction never skips.
            this.lastFileUpdate = DateTime.MinValue;
            this.lastFileSize = -1;
            this.lastCheckTime = DateTime.MinValue;

            RefreshTimerWatcher();
        }
        ~SyncFile()
        {
            this.ClearAll();
        }

        /// <summary>
        /// stop timer and watcher
        /// </summary>
        public void ClearAll()
        {
            // stop watch
            if (this.watcher != null)
            {
                // Events are switched off before the reference is dropped, so a watcher that has
                // not yet been collected fires no further callbacks.
                this.watcher.EnableRaisingEvents = false;
                this.watcher = null;
            }
            // stop timer
            if (this.syncTimer != null)
            {
                this.syncTimer.Change(Timeout.Infinite, Timeout.Infinite);
                this.syncTimer = null;
            }
        }
        /// <summary>
        /// start watching and local data checking
        /// </summary>
        public void RefreshTimerWatcher()
        {
            // Clears any previous watcher and timer first, so calling this again after the
            // session's Direction or Frequency changes does not leave duplicates running.
            ClearAll();
            //watcher
            if (this.owner.Direction != 1)
            {   // for Upward or Sync direction, this object should be watched to detect local changes
                // The watcher is set on the parent folder, with the file name as its filter, so
                // only this entry's name raises events.
                this.watcher = new FileSystemWatcher(FileData.GetParentDirectory(this.localName), FileData.ExtractFileName(this.localName, false));
                FileSystemEventHandler eventDelegate = (e, o) =>
                {
                    // Events that arrive during the ignore window, or while the transfer queue is
                    // already moving this file, are dropped.
                    if (this.watcherIgnoreStep || App.AppTransferQueue.IsFileTransferring(this.localName, -1))
                    {    // disable : checked just one time
                        return;
                    }
                    // Synchronize is called first and the ignore window is restarted afterwards,
                    // so follow-up events caused by the upload it starts are skipped for the next
                    // 500 ms.
                    this.Synchronize(false);
                    this.StopIgnoreNextStep();
                    this.WatcherIgnoreNextStep();
                };
                this.watcher.Changed += eventDelegate;
                this.watcher.Created += eventDelegate;
                this.watcher.Deleted += eventDelegate;
                // Renamed has its own event-args type, so it is wrapped; the handler never reads
                // its arguments.
                this.watcher.Renamed += (e, o) => eventDelegate(this, null);
                this.watcher.EnableRaisingEvents = true;
            }

            // timer for down sync and sync
            if (this.owner.Direction != 0 && this.owner.Frequency < 9)
            {   // for Downward or Sync direction, this object should be checked periodically to be synchronized
                // Starts after 1 s and fires every 60 s. CheckTimeToSync decides whether enough
                // time has passed, so the real interval is the session's period rounded up to
                // whole minutes.
                this.syncTimer = new Timer(CheckTimeToSync, null, 1000, 60 * 1000);
            }
        }
        /// <summary>
        /// forceSync skips the date and size comparisons. It is also switched on when the session
        /// sets IgnoreDateCheck, so such sessions always transfer.
        /// </summary>
        public void Synchronize(bool forceSync = false)
        {
            // Only the test-and-set is locked; callers that find a run in progress return at once
            // and are not queued.
            lock (this)
            {
                if (this.isSynchronizing)
                    return;
                this.isSynchronizing = true;
            }

            // The server is looked up by ID on every run, so an entry whose server has been
            // removed from ServerList quietly does nothing.
            Server server = ServerList.byID(this.serverID);
            if (server == null)
            {
                this.isSynchronizing = false;
                return;
            }

            // Both the local and the remote name are checked, since a queued upload or download of
            // either would collide with this run.
            if (App.AppTransferQueue.IsFileTransferring(this.localName, -1) || App.AppTransferQueue.IsFileTransferring(this.ftpName, -1))
            {   // prevent from collision with uploading or downloading
                this.isSynchronizing = false;
                return;
            }

            if (forceSync)
                CoreThread.SetStatus(UploadFTP.Properties.Resources.CheckingFiles);

            if (this.owner.IgnoreDateCheck)
            {
                forceSync = true;
            }
            switch (this.owner.Direction)
            {
                case 0: // Upward
                    // Uploading to Server
                    if (!this.isDirectory)
                        this.localtoFTPSync(server, this.localName, this.ftpName, false, this.owner.BackupFiles, forceSync);
                    else
                    {
                        this.localtoFTP_folderSync(server);
                        this.isSynchronizing = false;
                    }
                    break;

                case 1: // Downward
                    // Downloading from server
                    if (!this.isDirectory)
                        this.ftpToLocalSync(server, this.localName, this.ftpName, this.owner.BackupFiles, null, forceSync);
                    else
                    {
                        this.ftpToLocal_folderSync(server);
                        this.isSynchronizing = false;
                    }
                    break;

                // Two-way file sync: localtoFTPSync runs first with checkOnly set, to learn
                // whether the local file changed since lastFileUpdate. If it did, the remote side
                // is checked next; if the remote file also changed, the remote copy wins,
                // otherwise the local one is uploaded. If the local file did not change, a plain
                // download check runs.
                case 2: // Sync : Compare, if different, select the newer one to really sync
                    if (this.isDirectory)
                    {   // folder : sync both sides
                        this.localtoFTP_folderSync(server);
                        this.ftpToLocal_folderSync(server);
                        this.isSynchronizing = false;
                    }
                    else
                    {
                        if (this.localtoFTPSync(server, this.localName, this.ftpName, true, this.owner.BackupFiles, forceSync))
                            this.ftpToLocalSync(server, this.localName, this.ftpName, true, (needToSync) =>
                            {
                                if (needToSync)
                                {
                                    // proceed sync FTP to Local
                                    try
                                    {
                                        if (!this.isDirectory)
                                        {
                                            // File.Move throws when the destination exists, so an
                                            // older local backup is deleted before the current
                                            // file is moved onto the backup name.
                                            if (File.Exists(this.localName + TEMPFILESUFFIX))
                                            {    // delete with warning!
                                                File.Delete(this.localName + TEMPFILESUFFIX);
                                            }
                                            // After the move the local name no longer exists, so
                                            // the download that follows writes a fresh file
                                            // instead of overwriting in place.
                                            File.Move(this.localName, this.localName + TEMPFILESUFFIX);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // If the local backup fails, nothing is downloaded and the
                                        // current local file stays where it is.
                                        this.isSynchronizing = false;
                                        return;
                                    }
                                    // Runs once the old remote backup is deleted; it starts the
                                    // download and stamps lastFileUpdate with the local clock.
                                    OnRequestComplete onBackupOk = (e) =>
                                    {
                                        CoreThread.SetStatus(String.Format(UploadFTP.Properties.Resources.SyncingNotify, FileData.ExtractFileName(this.localName, false), this.ftpName));
                                        if (!this.isDirectory)
                                            server.DownloadFileFrom(this.ftpName, this.localName, true, null);
                                        this.lastFileUpdate = DateTime.Now;
                                        this.isSynchronizing = false;
                                    };
                                    // The newer remote file stays as it is; only an older remote backup
                                    // is removed, so that undo leaves the remote side alone.
                                    if (!this.isDirectory)
                                        server.DeleteFile(this.ftpName + TEMPFILESUFFIX, onBackupOk, true);
                                }
                                else
                                {
                                    // no need of sync FTP to Local, upload local changes
                                    this.localtoFTPSync(server, this.localName, this.ftpName, false, this.owner.BackupFiles, forceSync);
                                }
                            }, forceSync);
                        else
                            this.ftpToLocalSync(server, this.localName, this.ftpName, this.owner.BackupFiles, null, forceSync);
                    }
                    break;
            }
        }
        /// <summary>
        /// Restore files in backup folder
        /// </summary>
        public void UndoSync()
        {
            // UndoSync uses the same flag as Synchronize, so an undo is refused while a sync is
            // running, and the other way round.
            if (this.isSynchronizing)
                return;
            this.isSynchronizing = true;

            Server server = ServerList.byID(this.serverID);
            if (server == null)
            {
                this.isSynchronizing = false;
                return;
            }

            // Sync FTP
            if (this.owner.Direction != 1)
            {
                // Remote restore is done in three steps: read the backup's properties, delete the
                // current remote file, then rename the backup onto the remote name.
                OnRequestComplete onRestoreOk = (attr) =>
                {
                    FileProperties fileProp = (FileProperties)attr;
                    // A backup with no size, no write time or a size of 0 is treated as missing,
                    // and the current remote file is left alone.
                    if (fileProp.Size == null || fileProp.LastWritingTime == null || fileProp.Size.Value == 0)
                    {    // restoring file doesn't exist
                        CoreThread.SetStatus(String.Format(UploadFTP.Properties.Resources.CouldntRestore, this.ftpName));
                        this.isSynchronizing = false;
                    }
                    else
                    {
                        OnRequestComplete onDeleteOk = (e) =>
                        {
                            if (!this.isDirectory)
                                server.RenameFile(this.ftpName + TEMPFILESUFFIX, this.ftpName, (s) =>
                                    CoreThread.SetStatusText(String.Format(UploadFTP.Properties.Resources.RestoreFileOK, this.ftpName)), true);
                            this.isSynchronizing = false;
                        };
                        if (!this.isDirectory)
                            server.DeleteFile(this.ftpName, onDeleteOk, true);
                        else
                            onDeleteOk(null);
                    }
                };
                // The properties request is asynchronous, so the local restore below runs without
                // waiting for the remote steps to finish.
                server.GetFileProperties(this.ftpName + TEMPFILESUFFIX, this.isDirectory, onRestoreOk, true);
            }

            // Sync Local
            if (this.owner.Direction != 0)
            {
                // For folders there is no local backup, so this check and the moves below are
                // skipped and only the status is set.
                if (!File.Exists(this.localName + TEMPFILESUFFIX) && !this.isDirectory)
                {    // no file
                    CoreThread.SetStatus(String.Format(UploadFTP.Properties.Resources.CouldntRestore, FileData.ExtractFileName(this.localName, false)));
                    this.isSynchronizing = false;
                    return;
                }
                try
                {
                    // The current local file is deleted first because File.Move will not overwrite
                    // the destination.
                    if (File.Exists(this.localName) && !this.isDirectory)
                    {    // delete with warning!
                        File.Delete(this.localName);
                    }

                    if (!this.isDirectory)
                        File.Move(this.localName + TEMPFILESUFFIX, this.localName);
                }
                catch (Exception)
                {
                    CoreThread.SetStatus(String.Format(UploadFTP.Properties.Resources.CouldntRestore, FileData.ExtractFileName(this.localName, false)));
                    this.isSynchronizing = false;
                    return;
                }
                CoreThread.SetStatus(String.Format(UploadFTP.Properties.Resources.RestoreFileOK, this.ftpName));
                this.isSynchronizing = false;
            }
        }

        #endregion

        #region Properties
        public string LocalName
        {
            get { return this.localName; }
            set { this.localName = value; }
        }
        public string FTPName
        {
            get { return this.ftpName; }
            set { this.ftpName = value; }
        }
        public int ServerID
        {
            get { return this.serverID; }
            set { this.serverID = value; }
        }
        public bool IsDirectory
        {
            get { return this.isDirectory; }
            set { this.isDirectory = value; }
        }
        /// <summary>
        /// LastFileUpdate is the reference point both directions compare against.
        /// </summary>
        public DateTime LastFileUpdate
        {
            get { return this.lastFileUpdate; }
            set
            {
                this.lastFileUpdate = value;
                // Any real time starts a Synchronize, so assigning this property triggers a sync;
                // only MinValue resets the time without one.
                if (value != DateTime.MinValue)
                    this.Synchronize();
            }
        }

        public long LastFileSize
        {
            get { return lastFileSize; }
            set { this.lastFileSize = value; }
        }

        public DateTime LastCheckTime
        {
            get { return lastCheckTime; }
            set { this.lastCheckTime = value; }
        }
        public bool ExistsOnBoth
        {
            get { return this.existsOnBoth; }
            set { this.existsOnBoth = value; }
        }
        #endregion
        #region Sync Methods

        /// <summary>
        /// this main synchronization method uploads file to server if file changes made
        /// </summary>
        /// <param name="server">Server Object to sync</param>
        /// <param name="localName">local path to sync</param>
        /// <param name="ftpName">remote path to sync</param>
        /// <param name="checkOnly">to check this file needs to be synched only</param>
        /// <returns>true if sync was needed (and started unless 'checkOnly' is set), otherwise false</returns>
        private bool localtoFTPSync(Server server, string localName, string ftpName, bool checkOnly, bool backupOld, bool forced)
        {
            // A missing local file, for a file entry, counts as a local deletion.
            if (!File.Exists(localName) && !this.isDirectory)
            {    // this file is deleted from local

                // delete on the server
                if (this.existsOnBoth && this.owner.CanSynchronize(this, true))
                {
                    // Only runs when the file was once on both sides and the owner allows
                    // deletions, so a file that was never uploaded is not removed from the server.
                    server.DeleteFile(ftpName, null, true);
                }

                // we don't need this file anymore
                this.owner.Files.Remove(this);
                // The entry removes itself from the session and stops its watcher and timer, so no
                // later event revives it.
                this.ClearAll();
                this.isSynchronizing = false;

                return false;
            }
            // Write times are read from the local file system, in local time, and compared with
            // lastFileUpdate.
            DateTime localUpdateTime = File.GetLastWriteTime(localName);
            if (!forced)
            {    // precision to second
                // Changes within 2 seconds are treated as no change. For example, with
                // lastFileUpdate at 10:00:00, a write time of 10:00:02 is skipped and one of
                // 10:00:03 is synced. A write time older than lastFileUpdate gives a negative
                // difference and is skipped as well.
                if ((localUpdateTime - this.lastFileUpdate).TotalSeconds <= 2)
                {    // same last update time
                    this.isSynchronizing = false;
                    return false;
                }
            }

            // valid local modification for this file
            if (!forced && !this.owner.CanSynchronize(this, false))
            {
                this.isSynchronizing = false;
                return false;
            }

            // In check-only mode isSynchronizing stays true, because the caller carries on with
            // ftpToLocalSync, which then owns clearing it.
            if (checkOnly)
                return true;

            // The status is shown before the transfer is queued, not after it finishes.
            CoreThread.SetStatus(String.Format(UploadFTP.Properties.Resources.SyncingNotify, FileData.ExtractFileName(localName, false), ftpName));
            // if file already exists on FTP, we rename(backup) this file to '_backup'
            OnRequestComplete onRenameOk = (e) =>
            {
                // For folders nothing is uploaded here; folder contents go through
                // localtoFTP_folderSync.
                if (!this.isDirectory)
                {
                    // The upload is handed to the server and runs on its own, so existsOnBoth is
                    // set as soon as it is queued.
                    server.UploadFileTo(localName, ftpName, true, null);
                    this.existsOnBoth = true;
                }
                this.isSynchronizing = false;
            };
            // lastFileUpdate is set before the backup and upload requests complete, so a watcher
            // event fired in the meantime is seen as no change.
            this.lastFileUpdate = localUpdateTime;
            // With backups on, the order is: delete the old remote backup, rename the current
            // remote file to the backup name, then upload. Each step starts in the previous step's
            // callback.
            if (backupOld)
            {
                if (!this.isDirectory)
                    server.DeleteFile(ftpName + TEMPFILESUFFIX, (e) =>
                        server.RenameFile(ftpName, ftpName + TEMPFILESUFFIX, onRenameOk, true), true);
            }
            else
            {
                // Without a backup the upload starts at once, in this thread.
                onRenameOk(null);
            }

            // True means a transfer was started (or would be, in check-only mode), not that it
            // finished.
            return true;
        }

        /// <summary>
        /// this main synchronization method downloads file from server if file changes made (not only processes after ret function is done)
        /// </summary>
        /// <param name="server">Server Object to sync</param>
        /// <param name="localName">local path to sync</param>
        /// <param name="ftpName">remote path to sync</param>
        /// <param name="action">Action to do after check (it can be download if file is different)</param>
        private void ftpToLocalSync(Server server, string localName, string ftpName, bool backupOld, doAfterCheck action = null, bool forced = false)
        {
            // Everything below runs in the server's callback, so this method returns before the
            // remote check is done.
            server.GetFileProperties(ftpName, this.isDirectory, (attr) =>
            {
                FileProperties fileProp = (FileProperties)attr;
                // A missing or MinValue write time means the remote file no longer exists, which
                // counts as a remote deletion.
                if (fileProp.LastWritingTime == null || fileProp.LastWritingTime.Time == DateTime.MinValue)
                {    // if nothing exists

                    // delete from local
                    if (this.existsOnBoth && this.owner.CanSynchronize(this, true))
                    {
                        try
                        {
                            File.Delete(localName);
                        }
                        catch (Exception)
                        { }
                    }

                    // we don't need this file anymore
                    this.owner.Files.Remove(this);
                    // The entry leaves the session and stops its watcher and timer, just as for a
                    // local deletion.
                    this.ClearAll();

                    // When a caller passed an action, the action is told nothing needs syncing and
                    // becomes responsible for clearing isSynchronizing.
                    if (action != null)
                        action.Invoke(false);
                    else
                        this.isSynchronizing = false;
                }
                else
                {
                    // The remote file is treated as unchanged when its write time is within 1
                    // second of lastFileUpdate either way, or when its size matches lastFileSize.
                    // For example, 10:00:01 against 10:00:00 is skipped, while 10:00:02 is
                    // downloaded.
                    if (!forced && (Math.Abs((fileProp.LastWritingTime.Time - this.lastFileUpdate).TotalSeconds) <= 1 ||
                        (fileProp.Size.Value >= 0 && this.lastFileSize == fileProp.Size.Value)
                    ))
                    {    // same last update time
                        if (action != null)
                            action.Invoke(false);
                        else
                            this.isSynchronizing = false;
                        return;
                    }

                    // valid ftp modification for this file
                    if (!forced && !this.owner.CanSynchronize(this, false))
                    {
                        if (action != null)
                            action.Invoke(false);
                        else
                            this.isSynchronizing = false;
                        return;
                    }

                    // With an action, the download decision is handed back to the caller, as in
                    // the two-way case of Synchronize.
                    if (action != null)
                        action.Invoke(true);
                    else
                    {
                        // The backup uses the backupOld argument, not the session setting, so
                        // callers decide whether the current local copy is kept.
                        if (backupOld)
                        {
                            try
                            {
                                // If the local file does not exist yet, no backup is made and the
                                // download simply creates it.
                                if (!this.isDirectory && File.Exists(localName))
                                {
                                    if (File.Exists(localName + TEMPFILESUFFIX))
                                        File.Delete(localName + TEMPFILESUFFIX);
                                    File.Move(localName, localName + TEMPFILESUFFIX);
                                }
                            }
                            catch (Exception)
                            {
                                // When the local backup fails, no download starts, so the existing
                                // local copy is not overwritten without a backup.
                                this.isSynchronizing = false;
                                return;
                            }
                        }

                        if (!this.isDirectory)
                            server.DownloadFileFrom(ftpName, localName, true, null);

                        this.existsOnBoth = true;
                        this.isSynchronizing = false;
                        // The remote write time becomes the new reference, so the next timer check
                        // compares the remote file with its own last state, not with the local
                        // clock.
                        this.lastFileUpdate = fileProp.LastWritingTime.Time;
                        CoreThread.SetStatus(String.Format(UploadFTP.Properties.Resources.SyncingNotify, FileData.ExtractFileName(localName, false), ftpName));
                    }
                }
            }, true);
        }
        /// <summary>
        /// Registers the direct files and subfolders of the local folder that the session does not
        /// yet contain. New files are uploaded at once; new subfolders are created on the server,
        /// and their own Synchronize repeats this one level deeper.
        /// </summary>
        private void localtoFTP_folderSync(Server server)
        {
            // A missing local folder counts as a local deletion, and the remote folder is removed.
            if (!Directory.Exists(this.localName))
            {    // this folder is deleted from local
                server.DeleteDirectory(this.ftpName, "");
                return;
            }

            // upload all (new) files
            try
            {
                // Directory.GetFiles lists only the direct children; deeper levels are reached
                // through the subfolder entries.
                foreach (string localFullName in Directory.GetFiles(this.localName))
                {
                    if (!this.owner.ContainsFile(localFullName, server.ID))
                    {
                        // new file
                        this.owner.AddFile(localFullName, this.ftpName + FileData.ExtractFileName(localFullName, false), server.ID, false);
                        // This relies on AddFile appending, so the last element is the entry just
                        // added.
                        this.owner.Files[this.owner.Files.Count - 1].Synchronize();
                    }
                }
                foreach (string localFullName in Directory.GetDirectories(this.localName))
                {
                    if (!this.owner.ContainsFile(localFullName, server.ID))
                    {
                        // new folder
                        this.owner.AddFile(localFullName + "\\", this.ftpName + FileData.ExtractFileName(localFullName, false) + "/", server.ID, true);
                        // The remote folder is created before the new entry syncs, so its files
                        // have a folder to upload into.
                        server.MakeDirectory(this.ftpName + FileData.ExtractFileName(localFullName, false) + "/", null, true);

                        // Any exception ends the loop for the rest of this folder and is
                        // swallowed; later runs pick up the entries that were not yet added.
                        this.owner.Files[this.owner.Files.Count - 1].Synchronize();
                    }
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Mirrors the remote listing into the session. Subfolders are created locally, and each
        /// unknown remote entry is added to the session without being synced here.
        /// </summary>
        private void ftpToLocal_folderSync(Server server)
        {
            server.GetDirectoryList(this.ftpName, (fileList) =>
            {
                // An empty or missing listing could be an empty folder or a deleted one, so the
                // folder's properties are asked for before anything local is deleted.
                if (fileList == null || (fileList as List<FileData>).Count == 0)
                {    // folder is deleted on FTP...
                    server.GetFileProperties(ftpName, true, (attr) =>
                    {
                        FileProperties fileProp = (FileProperties)attr;
                        if (fileProp.LastWritingTime == null || fileProp.LastWritingTime.Time == DateTime.MinValue)
                        {
                            if (Directory.Exists(this.localName))
                            {
                                // The local folder is deleted recursively, including any files
                                // that were never on the server.
                                Directory.Delete(this.localName, true);
                            }
                        }
                    }, true);
                    return;
                }

                // Local names are built as localName plus the remote entry's name, so folder
                // entries need localName to end in a backslash and ftpName to end in "/".
                List<FileData> files = fileList as List<FileData>;
                foreach (FileData file in files)
                {
                    if (file.IsFolder && !Directory.Exists(this.localName + FileData.ExtractFileName(file.FullName, false)))
                    {
                        Directory.CreateDirectory(this.localName + FileData.ExtractFileName(file.FullName, false));
                    }

                    if (!this.owner.ContainsFile(file.FullName, server.ID))
                    {
                        // Membership is checked with the remote full name, and new folder entries
                        // get a trailing backslash so their own children can be joined onto them.
                        this.owner.AddFile(this.localName + FileData.ExtractFileName(file.FullName, false) + (file.IsFolder ? "\\" : ""), file.FullName, server.ID, file.IsFolder);
                    }
                }
            }, true, true);
        }

        #endregion
        /// <summary>
        /// Callback for ftpToLocalSync: true means the remote file changed and should replace the
        /// local one, and false means it did not.
        /// </summary>
        private delegate void doAfterCheck(bool needToSync);
        /// <summary>
        /// Timer callback, run on a thread-pool thread every 60 s. Frequency 0 never syncs;
        /// frequencies 1 to 8 select CheckPeriod[Frequency - 1]; 9 means manual sync, for which no
        /// timer is created. For example, Frequency 1 syncs once at least CheckPeriod[0] has passed
        /// since lastCheckTime.
        /// </summary>
        void CheckTimeToSync(object obj = null)
        {
            // check the date
            if (this.owner.Frequency > 0 &&
                this.owner.Frequency < 9 && // 9 is for manual Dir sync
                DateTime.Now - this.LastCheckTime >= SyncSession.CheckPeriod[this.owner.Frequency - 1])
            {    // check if the synchronized time is over the standard
                // lastCheckTime is updated after Synchronize returns, including when that run
                // returned early because another one was in progress.
                this.Synchronize();

                // update the last sync. time
                this.lastCheckTime = DateTime.Now;
            }
        }
    }
}
