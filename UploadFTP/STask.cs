/*
 * Holds one scheduled upload, download or delete, and a timer that checks the clock every 30
 * seconds after a 1 second delay. Once Started is set and the due time has passed, the task marks
 * itself completed, finds its server by ID and hands the job to that Server. It always allows
 * overwriting, marks the request as not user-made, and reports finishing through a status text
 * callback.
 */
using System;
using System.Threading;
using UploadFTP.Core;
using UploadFTP.Properties;

namespace UploadFTP
{
    public class STask
    {
        string name;
        DateTime time;
        SchedulerTask type;
        string localName;
        string remoteName;
        bool isFolder;
        int serverID;
        bool started;
        bool completed;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public DateTime Time
        {
            get { return time; }
            set { time = value; }
        }

        public SchedulerTask Type
        {
            get { return type; }
            set { type = value; }
        }

        public string LocalName
        {
            get { return localName; }
            set { localName = value; }
        }

        public string RemoteName
        {
            get { return remoteName; }
            set { remoteName = value; }
        }

        public bool IsFolder
        {
            get { return isFolder; }
            set { isFolder = value; }
        }

        public int ServerID
        {
            get { return serverID; }
            set { serverID = value; }
        }

        public bool Started
        {
            get { return started; }
            set { started = value; }
        }

        public bool Completed
        {
            get { return completed; }
            set { completed = value; }
        }


        Timer timer;
        public STask()
        {
            name = "Task 1";
            time = DateTime.Now;
            type = SchedulerTask.Download;
            localName = @"C:\";
            remoteName = @"/";
            isFolder = false;
            serverID = -1;

            // The timer begins at construction, but nothing runs until Started is set to true.
            timer = new Timer(CheckDateTime, null, 1000, 30000); //	30 000 miliseconds = 30 seconds = 0.5 minutes
        }

        /// <summary>
        /// Stops and disposes the timer. It can be called more than once, because the timer field
        /// is nulled.
        /// </summary>
        public void CleanUp()
        {
            if (timer != null)
            {
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                timer.Dispose();
                timer = null;
            }
        }

        ~STask()
        {
            CleanUp();
        }

        /// <summary>
        /// Runs on a timer thread every 30 seconds.
        /// </summary>
        private void CheckDateTime(object obj)
        {
            if (started && !completed)
            {
                if (DateTime.Now >= time)
                {
                    // Set before anything else, so that later ticks never run the task again, even
                    // when the server lookup below fails.
                    completed = true;
                    Server server = ServerList.byID(serverID);
                    if (server == null) //Server deleted before task started.
                        return; //I don't want to add a cancel logic if there is nothing to cancel yet. -_-

                    // Passed as the completion callback for transfers, file deletes and folder
                    // deletes, so it fires when the work itself ends, not when it is queued.
                    OnRequestComplete onComp = delegate {
                        CoreThread.SetStatusText(String.Format(Resources.TaskCompletedHint, name));
                    };

                    switch (type)
                    {
                        case SchedulerTask.Download:
                            if (!isFolder)
                                server.DownloadFileFrom(remoteName, localName, true, null, onComp, false);
                            else
                                server.DownloadDirectory(remoteName, localName, true, null, onComp, false);
                            break;
                        case SchedulerTask.Upload:
                            if (!isFolder)
                                server.UploadFileTo(localName, remoteName, true, null, onComp, false);
                            else
                                server.UploadDirectory(localName, remoteName, true, null, onComp, false);
                            break;
                        case SchedulerTask.Delete:
                            if (!isFolder)
                                server.DeleteFile(remoteName, onComp, false);
                            else
                            {
                                // A recursive delete has no callback parameter, so the callback is
                                // placed on the server first, and DeleteDirectory calls it once
                                // when its stack empties.
                                server.ComplexOnCompleteMethod = onComp; 
                                server.DeleteDirectory(remoteName);
                            }

                            break;
                    }
                }
            }
        }
    }
}
