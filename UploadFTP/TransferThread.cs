/*
 * Runs one FTP upload or download on a BackgroundWorker, with pause, resume, stop, a speed limit
 * and automatic restarts. Each worker run makes its own FtpClient, logs in, changes to the remote
 * parent folder and transfers with resume enabled when the transfer was paused or forced. The
 * client reports progress through refreshData, which stores the latest TransferData, rearms an 8.5
 * second watchdog and returns either the speed limit or -3 when a cancel was asked for. Pause and
 * Stop only raise flags and arm a 1.5 second timer that calls CancelAsync if the worker is still
 * busy. The watchdog, or an incomplete finish, leads to restartTransfering, which waits for the
 * worker to stop and runs it again.
 */
using System;
using System.Threading;
using System.ComponentModel;
using UploadFTP.Core;

namespace UploadFTP
{
    public class TransferThread
    {
        /// <summary>
        /// Ranks transfers. Any transfer not started yet is negative, so every started one ranks
        /// above it: ID 1 gives -1 and ID 4 gives -0.25. A started one with 900 units left gives
        /// 1/(9+1) = 0.1, and with none left it gives 1. TransferID 0 gives negative infinity,
        /// because the division is done in double.
        /// </summary>
        public double Priority
        {
            get
            {
                if (!started) //If not started then it has the lowest priority.
                    return (double)-1 / TransferID; //The first ones will have the highest priority.
                else
                  return (double)1/((tData.FileSize - tData.Transferred) / 100 + 1); //The closer to completed a transfer is the higher its priority.
            }
        }
        /// <summary>
        /// Called on the UI dispatcher with the argument false whenever a worker run ends while
        /// finished is set, and Stop also sets finished.
        /// </summary>
        public OnRequestComplete OnTransferComplete { get; set; }
        public int TransferID { get; set; } //It's set internally. It is just for display purposes.
        bool isVisible = true;

        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; }
        }

        private int speedLimit = -1; //Unlimited transfer speed

        public bool Started { get{ return started;} }
        public bool Finished { get{ return finished;} }
        public bool Paused { get{ return paused;} }
        public TransferData Data { get { return tData; } }

        public int SpeedLimit
        {
            get { return speedLimit; }
            set { speedLimit = value; }
        }

        public Server Server
        {
            get { return server; }
            set { server = value; }
        }
        /// <summary>
        /// This setter, and those of LocalName, RemoteName and Overwrite, quietly ignore writes
        /// once Start has run, so one worker never sees its target change in the middle of a
        /// transfer.
        /// </summary>
        public bool Uploading
        {
            get { return uploading; }
            set
            {
                if (!started)
                    uploading = value;
            }
        }

        /// <summary>
        /// Read at the start of every worker run. When true, the client is asked to resume even if
        /// the transfer was never paused.
        /// </summary>
        public bool ForceResume
        {
            get { return forceResume; }
            set { forceResume = value; }
        }

        public bool CalledByUser
        {
            get { return calledByUser && isVisible; } //If not visible, it's not worth making a log. And we don't want the recordsForm tooltip to start timing this transfer.
            set { calledByUser = value; }
        }

        public string LocalName
        {
            get { return localName; }
            set
            {
                if (!started)
                    localName = value;
            }
        }

        public string RemoteName
        {
            get { return remoteName; }
            set
            {
                if (!started)
                    remoteName = value;
            }
        }

        public bool Overwrite
        {
            get { return overwrite; }
            set
            {
                if (!started)
                    overwrite = value;
            }
        }

        /// <summary>
        /// These flags are read and written by the caller's thread, by the worker thread and by
        /// timer callbacks. finished is only set by Stop, by restartTransfering, or by a worker run
        /// that ends with neither a pause nor a cancel pending.
        /// </summary>
        bool started;
        bool finished;
        bool paused;
        bool uploading;
        bool overwrite;
        bool forceResume;
        bool calledByUser = true;

        Server server;
        /// <summary>
        /// A single worker is reused for every run: the first in Start, and later ones in Resume
        /// and restartTransfering. So a new run may only begin while IsBusy is false.
        /// </summary>
        BackgroundWorker worker = new BackgroundWorker();

        string localName = "";
        string remoteName = "";

        /// <summary>
        /// The latest snapshot passed in by the client's progress callback. Priority and the
        /// restart checks read its FileSize and Transferred.
        /// </summary>
        TransferData tData;

        /// <summary>
        /// Grace period in milliseconds between a Pause or Stop request and the forced CancelAsync.
        /// </summary>
        static readonly int CANCEL_TIMEOUT_TIME = 1500;
        Timer cancelTimeOut;

        /// <summary>
        /// Watchdog period in milliseconds. If the client makes no progress callback for this long,
        /// restartTransfering cancels the worker and runs it again.
        /// </summary>
        static readonly int PROCESS_TIMEOUT_TIME = 8500;
        Timer processTimeOut;

        bool toCancel; //used to know when we got a Cancel signal while waiting for the Transfer to be complete.

        public TransferThread()
        {
        }

        public TransferThread(Server server, string localName, string remoteName, bool uploading, bool overwrite = false, int speedLimit = -1, OnRequestComplete onComplete = null)
        {
            this.server = server;
            this.localName = localName;
            this.remoteName = remoteName;
            this.uploading = uploading;
            this.overwrite = overwrite;
            this.speedLimit = speedLimit;
            this.OnTransferComplete = onComplete;
        }

        /// <summary>
        /// Does anything only on the first call. Because of this guard the worker's handlers are
        /// attached exactly once.
        /// </summary>
        public void Start(bool startPaused)
        {
            if (!started)
            {
                started = true;

                worker.DoWork += new DoWorkEventHandler(worker_DoWork);
                worker.WorkerSupportsCancellation = true;

                // Fires after every worker run, but the completion callback only goes out when
                // finished is set and a UI dispatcher exists.
                worker.RunWorkerCompleted += delegate (object e, RunWorkerCompletedEventArgs o)
                {
                    if (CoreThread.UIDispatcher != null && finished && OnTransferComplete != null)
                        CoreThread.UIDispatcher.BeginInvoke(OnTransferComplete, false);
                };

                // startPaused is passed to DoWork as its argument. When it is true, DoWork leaves
                // paused as it is, and the Pause call below raises toCancel, so the first progress
                // callback returns -3.
                worker.RunWorkerAsync(startPaused);
                
                if (startPaused)
                    Pause();
            }
        }

        /// <summary>
        /// Marks the transfer finished at once. The watchdog is stopped so it will not restart the
        /// transfer, and the worker gets 1.5 seconds to stop on its own before CancelAsync is
        /// called.
        /// </summary>
        public void Stop()
        {
            if (started && !finished)
            {
                toCancel = true;
                finished = true;
                stopProcessTimer();
                startCancellationTimer();
            }
        }

        /// <summary>
        /// Same signal as Stop, but finished stays false, so Resume or restartTransfering can start
        /// the worker again.
        /// </summary>
        public void Pause()
        {
            if (started && !finished)
            {
                toCancel = true;
                paused = true;
                stopProcessTimer();
                startCancellationTimer();
            }
        }

        /// <summary>
        /// Runs the worker without an argument, so DoWork clears paused, but only after it has read
        /// paused to decide that the client should resume. The pause's pending cancel is dropped
        /// first, so it cannot cancel the new run.
        /// </summary>
        public void Resume()
        {
            if (started && !finished && !worker.IsBusy && paused)
            {
                stopCancellationTimer();
                toCancel = false;
                worker.RunWorkerAsync();
            }
        }
        #region Timers
        /// <summary>
        /// One-shot timer. It is only created while the worker is busy and no cancel timer is
        /// pending, so repeated Pause or Stop calls do not stack timers.
        /// </summary>
        private void startCancellationTimer()
        {
            if (cancelTimeOut == null && worker != null && worker.IsBusy)
                cancelTimeOut = new Timer(cancelTimeOutCallBack, null,
                        CANCEL_TIMEOUT_TIME, Timeout.Infinite);
        }

        private void stopCancellationTimer()
        {
            if (cancelTimeOut != null)
            {
                cancelTimeOut.Change(Timeout.Infinite, Timeout.Infinite);
                cancelTimeOut.Dispose();
                cancelTimeOut = null;
            }
        }

        /// <summary>
        /// Runs on a timer thread. It cancels only if the worker has not already ended, then
        /// disposes itself.
        /// </summary>
        private void cancelTimeOutCallBack(object arg)
        {
            if (worker.IsBusy)
                worker.CancelAsync();
            stopCancellationTimer();
        }


        private void startProcessTimer()
        {
            if (processTimeOut == null && worker != null && worker.IsBusy)
                processTimeOut = new Timer(restartTransfering, null,
                        PROCESS_TIMEOUT_TIME, Timeout.Infinite);
        }

        private void stopProcessTimer()
        {
            if (processTimeOut != null)
            {
                processTimeOut.Change(Timeout.Infinite, Timeout.Infinite);
                processTimeOut.Dispose();
                processTimeOut = null;
            }
        }

        /// <summary>
        /// Called on every progress callback, which pushes the watchdog deadline back to 8.5
        /// seconds from now. A period of 0 makes it fire only once.
        /// </summary>
        private void restartProcessTimer()
        {
            if(processTimeOut == null)
            {
                startProcessTimer();
                return;
            }
            processTimeOut.Change(PROCESS_TIMEOUT_TIME, 0);
        }

        #endregion

        /// <summary>
        /// Runs from the watchdog timer, or from a fresh thread when a run ends unfinished. It
        /// blocks its thread for up to ten seconds while it waits for the worker to stop.
        /// </summary>
        private void restartTransfering(object arg)
        {
            if (started && !finished && worker != null)
            {
                stopProcessTimer();
                if(worker.IsBusy)
                    worker.CancelAsync();
                //max time = 10 000 miliseconds = 10 seconds
                for (int i = 0; i < 10 && worker.IsBusy; i++)
                    Thread.Sleep(1000);
                // Restarts when bytes remain, or when FileSize is 0, meaning the size was not
                // known yet. If everything arrived, it only marks the transfer finished, without a
                // new run.
                if (!finished && !worker.IsBusy && (Data.Transferred < Data.FileSize || Data.FileSize == 0))
                    worker.RunWorkerAsync(); // so this passes null; meaning "resume not paused"
                else if (Data.Transferred == Data.FileSize && Data.FileSize > 0 && !finished)
                    finished = true;
            }
        }

        /// <summary>
        /// Progress callback given to the FtpClient. Its return value goes back to the client as
        /// the speed limit, with -1 meaning unlimited, or as -3 to signal cancellation.
        /// </summary>
        private int refreshData(TransferData tData)
        {
            restartProcessTimer();
            this.tData = tData; //Data

            // toCancel is cleared after one -3, but CancellationPending stays set, so later calls
            // in the same run still return -3 once CancelAsync has happened.
            if (toCancel || worker.CancellationPending)
            {
                toCancel = false;
                return -3;
            }
            else
                return speedLimit; //Speed limit
        }

        /// <summary>
        /// Worker body. Each run builds a new client from the server's current data, port and
        /// security included, so a changed password takes effect on the next run or restart.
        /// </summary>
        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            FtpClient client = new FtpClient(server.ServerInfo);
            client.TransferCall = new TransferCallBack(refreshData);

            //This resumes the download if it was overwritten by us when the transfer got cancelled before finishing.
            bool resume = paused || forceResume; //forceResume==true if the user decides to resume the transfer o it's a task that might have been previously stopped.

            // A null argument, from Resume or a restart, or false, from Start(false), clears
            // paused. This comes after resume was computed, so a paused transfer continues from
            // where it stopped.
            if (e.Argument == null || !(bool)e.Argument) //It has to be started paused or not
                paused = false;


            //If Complex transfer is cancelled it has to be continued. the only way is "resume = true".
            //It happens if the client class doesn't get to finish to write the local file or just closes the connection,
            //it's not the case with the server as it will try to download the file in several tries.

            bool success;

            // The worker is busy here, so the watchdog can be armed. A hung login also leads to a
            // restart after 8.5 seconds.
            startProcessTimer();
            //IMPORTANT::::::::::::::::::::::::://
            //You should note that Login can fail after the fifth time and the thread will end without Log-ging in and a File Transfering Error will ensue.
            //5 times is not enough for checking if the server is up, it is just trying to log in different times for different failures.
            success = false; //Exceptions happen a lot and we don't want to break the whole thing because we couldn't connect to an FTP server.
            // Up to five login attempts. Exceptions are swallowed, and cancellation is checked
            // before each try so that Pause or Stop can end the run early.
            for (int i = 0; i < 5; i++)
            {
                if (worker.CancellationPending)
                {
                    client.Close();
                    stopProcessTimer();
                    return;
                }

                try
                {
                    client.Login();
                    success = true;
                }
                catch (Exception) { }

                if (success)
                    break;
            }

            // After five failures the transfer is paused instead of finished, so the user can
            // resume it later. Pause also arms the cancel timer, since the worker is still busy.
            if (!success)
            {
                CoreThread.SetStatus(Properties.Resources.TransferError);
                Pause();
                client.Close();
                return;
            }

            restartProcessTimer();
            success = false; //Exceptions happen a lot and we don't want to break the whole thing because we couldn't connect to an FTP server.
            // Up to five transfer attempts. Any exception moves on to the next try, and a success
            // breaks out of the loop.
            for (int i = 0; i < 5; i++)
            {
                if (worker.CancellationPending)
                {
                    client.Close();
                    stopProcessTimer();
                    return;
                }
                try
                {
                    // The client's current folder survives between attempts, so the folder is only
                    // changed when it is not already the parent of remoteName.
                    string parentDir = FileData.GetParentDirectory(remoteName);
                    if (client.CurrentDirectory != parentDir)
                        client.ChangeDir(parentDir);

                    restartProcessTimer();

                    string fileName = FileData.ExtractFileName(remoteName, false);
                    // The client is given only the file name, because the working folder is
                    // already the remote parent.
                    if (uploading)
                        client.Upload(localName, fileName, overwrite, resume);
                    else
                        client.Download(fileName, localName, overwrite, resume);

                    success = true;
                }
                catch (Exception) { continue; }
                break;
            }

            if (!success)
            {
                CoreThread.SetStatus(Properties.Resources.TransferError);
                Pause();
            }

            // The client returned with bytes still missing and nobody asked to stop; a cancel from
            // restartTransfering means it runs the worker again itself. A separate thread is used
            // because restartTransfering must wait for this worker to end, which happens only after
            // this return.
            if (Data.Transferred < Data.FileSize && !toCancel && !paused && !worker.CancellationPending)
            {
                ThreadStart newTask = new ThreadStart(delegate () { restartTransfering(null); });
                new Thread(newTask).Start();

                client.Close();
                return; //The thread is finished, we might forget about it now and set it free. We haven't finished and it called this function to resume the transfer.
            }

            //toCancel turns true from other Thread.
            if (!paused && !worker.CancellationPending)
            {
                finished = true; //This should only happen when the thread finishes downloading the file.
                stopCancellationTimer();
            }

            // The client is closed on every exit path of this method. The watchdog is stopped
            // last, so a finished or paused transfer is not restarted.
            client.Close();

            stopProcessTimer();
        }
    }
}
