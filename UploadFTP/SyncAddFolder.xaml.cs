/*
 * Fills a sync session with every file and folder under one tree: either a local tree mirrored to
 * a server or a remote tree mirrored to the local disk. While this runs, a fading progress window
 * is shown. Window_Loaded fades the window in and starts a BackgroundWorker, whose DoWork walks
 * the tree through addLocalFolder or addRemoteFolder. The walkers raise addedFoldersCount for
 * queued folders, and server callbacks raise createdFoldersCount. DoWork polls until the two
 * counts meet or cancellation is requested, and worker completion then fades the window out and
 * closes it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Threading;

namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for SyncAddFolder.xaml
    /// </summary>
    public partial class SyncAddFolder : Window
    {
        BackgroundWorker worker = new BackgroundWorker();
        string folderName, exFolderName;
        bool isRemote;
        /// <summary>
        /// sessionID and serverID index SyncSessionsList.Sessions and ServerList; the -1 default
        /// fails the range check in worker_DoWork. Server callbacks write the two counters, and the
        /// polling loop reads them.
        /// </summary>
        int sessionID = -1, serverID = -1, addedFoldersCount = 0, createdFoldersCount = 0;

        public SyncAddFolder(string folderName, string exFolderName, bool isRemote, int sessionID, int serverID)
        {
            InitializeComponent();

            this.folderName = folderName;
            this.exFolderName = exFolderName;
            this.isRemote = isRemote;
            this.sessionID = sessionID;
            this.serverID = serverID;
        }

        public BackgroundWorker Worker
        {
            get { return worker; }
        }
        public void ShowEffect()
        {
            SilentWorkStart();

            worker.WorkerSupportsCancellation = true;

            DoubleAnimation opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
            this.BeginAnimation(Window.OpacityProperty, opacityAnimation);
        }
        public void SilentWorkStart(Action toDoOnComplete = null)
        {
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.RunWorkerAsync();
        }
        public void HideEffect()
        {
            // Only a target value is given, so the fade runs from the current opacity to 0, and
            // the window closes when it completes.
            DoubleAnimation opacityAnimation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(230));
            opacityAnimation.Completed += new EventHandler(opacityAnimation_Completed);
            this.BeginAnimation(Window.OpacityProperty, opacityAnimation);
        }
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.HideEffect();
        }
        /// <summary>
        /// Walks a local tree depth first. Both names must end in their separator (\\ locally, /
        /// remotely), because child names are appended directly; the recursive call keeps this by
        /// adding the separator. Each subfolder raises addedFoldersCount before it is walked.
        /// </summary>
        private void addLocalFolder(string localName, string remoteName)
        {
            if (!Directory.Exists(localName) || worker.CancellationPending)
                return;

            foreach (string localFullName in Directory.GetFiles(localName))
            {
                SyncSessionsList.Sessions[sessionID].AddFile(localName + FileData.ExtractFileName(localFullName, false), remoteName + FileData.ExtractFileName(localFullName, false), ServerList.GetServerLink(serverID).ID, false);
            }

            // The callback raises createdFoldersCount when the server request finishes, which is
            // what the wait loop in worker_DoWork is waiting on.
            ServerList.GetServerLink(serverID).MakeDirectory(remoteName, (e) => createdFoldersCount++, true);
            SyncSessionsList.Sessions[sessionID].AddFile(localName, remoteName, ServerList.GetServerLink(serverID).ID, true);
            foreach (string localFullName in Directory.GetDirectories(localName))
            {
                addedFoldersCount++;
                addLocalFolder(localFullName + "\\", remoteName + FileData.ExtractFileName(localFullName, false) + "/");
            }
        }
        /// <summary>
        /// Creates the local copy of one remote folder, queues it, then asks the server for its
        /// listing. Files and subfolders are handled in the callback, so the tree grows as listings
        /// arrive rather than in one pass.
        /// </summary>
        private void addRemoteFolder(string remoteName, string localName)
        {
            // create local folder
            try
            {
                // If creating the folder fails, the error is ignored and the entries are still
                // queued.
                Directory.CreateDirectory(localName);
            }
            catch (Exception)
            { }

            // make augmentation of number of adding process
            SyncSessionsList.Sessions[sessionID].AddFile(localName, remoteName, ServerList.GetServerLink(serverID).ID, true);
            addedFoldersCount++;

            // make the sync object for the folder
            ServerList.GetServerLink(serverID).GetDirectoryList(remoteName, (fileList) =>
            {
                // A missing listing or a cancel still counts the folder as finished, so the wait
                // loop can end.
                if (fileList == null || worker.CancellationPending)
                {
                    createdFoldersCount++;
                    return;
                }
                List<FileData> files = fileList as List<FileData>;
                foreach (FileData file in files)
                {
                    if (!file.IsFolder)
                    {
                        SyncSessionsList.Sessions[sessionID].AddFile(localName + FileData.ExtractFileName(file.FullName, false), file.FullName, ServerList.GetServerLink(serverID).ID, file.IsFolder);
                    }
                    else
                    {    // if there are sub folders, recursively do the job
                        addRemoteFolder(file.FullName, localName + FileData.ExtractFileName(file.FullName, false) + '\\');
                    }
                }
                // Counted after its subfolders, so the wait loop cannot find the counts equal before they are added.
                createdFoldersCount++;
            }, true, false);
        }

        /// <summary>
        /// Returns at once when either index is out of range, which completes the worker and closes
        /// the window.
        /// </summary>
        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (this.sessionID < 0 || this.sessionID >= SyncSessionsList.Sessions.Count || this.serverID < 0 ||
                this.serverID >= ServerList.ServersCount)
                return;

            // Controls belong to the UI thread, so every progress update is queued through the
            // Dispatcher instead of being set from the worker thread.
            this.Dispatcher.BeginInvoke(new Action(delegate()
            {
                ProcessProgressBar.Value = 0;
            }));

            if (!this.isRemote)
            {
                addedFoldersCount = 0;
                createdFoldersCount = 0;
                // The local walk queues every folder before it returns, so the total is known and
                // the progress maximum can be set afterwards.
                addLocalFolder(this.folderName, this.exFolderName);
                this.Dispatcher.BeginInvoke(new Action(delegate()
                {
                    ProcessProgressBar.Maximum = addedFoldersCount;
                    ProcessProgressBar.Value = 0;
                }));
                // Polls every 250 ms until as many directory requests have called back as folders
                // were queued, or until the user cancels.
                while (this.createdFoldersCount < this.addedFoldersCount && !worker.CancellationPending)
                {
                    Thread.Sleep(250);

                    this.Dispatcher.BeginInvoke(new Action(delegate()
                    {
                        // The delegate reads the counter when it runs on the UI thread, not when
                        // it is queued.
                        ProcessProgressBar.Value = createdFoldersCount;
                    }));
                }
            }
            else
            {
                addedFoldersCount = 0;
                createdFoldersCount = 0;
                this.Dispatcher.BeginInvoke(new Action(delegate()
                {
                    ProcessProgressBar.Maximum = addedFoldersCount;
                    ProcessProgressBar.Value = 0;
                }));
                addRemoteFolder(this.folderName, this.exFolderName);
                while (this.createdFoldersCount < this.addedFoldersCount && !worker.CancellationPending)
                {
                    Thread.Sleep(250);

                    this.Dispatcher.BeginInvoke(new Action(delegate()
                    {
                        // The remote total keeps rising while listings arrive, so the maximum is
                        // refreshed on each poll.
                        ProcessProgressBar.Maximum = addedFoldersCount;
                        ProcessProgressBar.Value = createdFoldersCount;
                    }));
                }
            }
        }

        void opacityAnimation_Completed(object sender, EventArgs e)
        {
            try
            {
                // Errors while hiding are swallowed so that Close is still reached.
                this.Visibility = System.Windows.Visibility.Hidden;
            }
            catch (Exception)
            { }

            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling only sets a flag that the walkers and loops check; the window fades out
            // without waiting for the worker.
            if (this.worker.IsBusy)
                this.worker.CancelAsync();
            this.HideEffect();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Starting at zero opacity lets the window fade in instead of first appearing fully
            // opaque.
            this.Opacity = 0;
            this.ShowEffect();
        }
    }
}
