/*
 * Represents one FTP server for the rest of the program. It turns file and folder operations into
 * FTPRequest objects that CoreThread.ProcessRequest carries out, and it returns each request's ID.
 * Recursive folder delete is driven one request at a time from completion callbacks over an
 * explicit stack, guarded by a lock flag and a queue, so only one such delete runs per server.
 * Folder upload and download fan out into per-file requests that share a wrapping callback, and
 * this callback counts outstanding transfers in FileCounters, keyed by the top remote folder.
 */
using System;
using UploadFTP.Core;
using UploadFTP.Properties;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Attributes of a file, passed to the server through SetFileProperties.
/// </summary>
public struct FileProperties
{
    public bool IsHidden { get; set; }
    public bool ReadOnly { get; set; }
    public UploadFTP.FileSize Size { get; set; }
    public int Permissions { get; set; }
    public UploadFTP.FileDateTime LastWritingTime { get; set; }
}

namespace UploadFTP
{
    public class Server
    {
        ServerData serverInfo;
        public FtpClient Client { get { return client; } } 
        /// <summary>
        /// The embedded client is kept in sync with serverInfo through refreshServerData, which
        /// runs at construction and whenever the data reports a change.
        /// </summary>
        FtpClient client = new FtpClient(); //That's why we don't need to inherit
        string currentDirectory;
        int uniqueID;

        #region ComplexStack Variables

        /// <summary>
        /// Signature that every queued folder operation must match, which is why DeleteDirectory
        /// takes an unused second string.
        /// </summary>
        private delegate void ComplexStackMethod(string param1, string param2);
        private struct ComplexStackMethodElement
        {
            public ComplexStackMethod Method { get; set; }
            public string Param1 { get; set; }
            public string Param2 { get; set; }
        }

        /// <summary>
        /// True while a recursive delete owns ComplexStack. Any other such call made meanwhile is
        /// queued instead of run.
        /// </summary>
        private bool IsComplexStackLocked = false;
        private Stack ComplexStack;
        Queue<ComplexStackMethodElement> ComplexStackMethodsQueue = new Queue<ComplexStackMethodElement>();

        #endregion

        //In UploadDirectory and DownloadDirectory the completeCallback method for the top directory parameters is defined
        //as a call to this anonymous that encloses the completeMethod parameter if the user defined one. if the top directory
        //has a file, it is downloaded first, wait for it to be transfered, and then invoke this completeCallback Method that
        //in turn invokes the user set completeMethod, marking the process as finished. the same happens if the directory only
        //has folders, as folders downloading is a recursive call to this function (wait for it to complete, and then call this
        //transferCompleteDialog). If a directory has a lot of files, this process might take a while, so the user has to
        //be advised somehow. this is solved with the FileCounters class: when a folder is found, the number of files that go
        //directly to this folder is counted, and when every transfer event is to be called, the transferComplete callback first
        //look up in this key collection wether there are still more files to be transferred or not. if there are more transfers
        //to be done, there is no other thing to do. If not (all the transfers were finished), it first removes this counter from
        //the collection and calls the transferCompleteDialog, which puts a visual output that tells the user the directory transfer
        //is finished
        Hashtable FileCounters = new System.Collections.Hashtable(); 

        /// <summary>
        /// Hooks the change callback before the first import, so later edits to the server data
        /// reach the client.
        /// </summary>
        public Server(int ID)
        {
            uniqueID = ID;

            serverInfo = new ServerData();
            serverInfo.PropertyChanged = new ServerDataChangedCallback(refreshServerData);
            refreshServerData();
        }

        private void refreshServerData()
        {
            client.ImportServerData(serverInfo);
        }

        /// <summary>
        /// Rewires the change callback onto the new data object and imports it at once.
        /// </summary>
        public ServerData ServerInfo
        {
            get { return serverInfo; }
            set { 
                serverInfo = value;
                serverInfo.PropertyChanged = new ServerDataChangedCallback(refreshServerData);
                refreshServerData(); 
            }
        }

        public int ID
        {
            get { return uniqueID; }
        }

        /// <summary>
        /// Falls back to the configured home folder while no directory has been set or it was set
        /// empty.
        /// </summary>
        public string CurrentDirectory 
        { 
            get
            {
                if(String.IsNullOrEmpty(currentDirectory))
                    return serverInfo.HomeDirectory;
                return currentDirectory;
            }
            set
            {
                currentDirectory = value;
            } 
        }

        /// <summary>
        /// Tag carries the overwrite flag here and in DownloadFileFrom, and the folder flag in
        /// GetFileProperties, where ByUser carries the opposite of silent. In the other request
        /// methods Tag carries the silent flag. completeMethod and completeTransfer are stored
        /// separately on the request.
        /// </summary>
        public int UploadFileTo(string filename, string address, bool canOverwrite, OnRequestComplete completeMethod = null, OnRequestComplete completeTransfer = null, bool byUser = true)
        {
            FTPRequest req = new FTPRequest();
            req.Type = RequestType.Upload;
            req.Sender = this;
            req.LocalName = filename;
            req.RemoteName = address;
            req.Tag = canOverwrite;
            req.OnComplete = completeMethod;
            req.OnCompleteTransfer = completeTransfer;
            req.ByUser = byUser;

            CoreThread.ProcessRequest(req);
            return req.ID;
        }

        public int DownloadFileFrom(string address, string filename, bool canOverwrite, OnRequestComplete completeMethod = null, OnRequestComplete completeTransfer = null, bool byUser = true)
        {
            FTPRequest req = new FTPRequest();
            req.Sender = this;
            req.Type = RequestType.Download;
            req.LocalName = filename;
            req.RemoteName = address;
            req.Tag = canOverwrite;
            req.OnComplete = completeMethod;
            req.OnCompleteTransfer = completeTransfer;
            req.ByUser = byUser;

            CoreThread.ProcessRequest(req);
            return req.ID;
        }

        public int DeleteFile(string address, OnRequestComplete completeMethod, bool silent = false)
        {
            FTPRequest req = new FTPRequest();
            req.Sender = this;
            req.Type = RequestType.DeleteFile;
            req.RemoteName = address;
            req.OnComplete = completeMethod;
            req.Tag = silent;
            CoreThread.ProcessRequest(req);

            return req.ID;
        }

        public int RenameFile(string address, string newname, OnRequestComplete completeMethod, bool silent = false)
        {
            FTPRequest req = new FTPRequest();
            req.Sender = this;
            req.Type = RequestType.RenameFile;
            req.RemoteName = address;
            req.NewName = newname;
            req.OnComplete = completeMethod;
            req.Tag = silent;
            CoreThread.ProcessRequest(req);

            return req.ID;
        }

        public int MakeDirectory(string address, OnRequestComplete completeMethod, bool silent = false)
        {
            FTPRequest req = new FTPRequest();
            req.Sender = this;
            req.Type = RequestType.MakeDirectory;
            req.RemoteName = address;
            req.OnComplete = completeMethod;
            req.Tag = silent;
            CoreThread.ProcessRequest(req);

            return req.ID;
        }

        public int DeleteEmptyDirectory(string address, OnRequestComplete completeMethod, bool silent = false)
        {
            FTPRequest req = new FTPRequest();
            req.Sender = this;
            req.Type = RequestType.DeleteEmptyDirectory;
            req.RemoteName = address;
            req.OnComplete = completeMethod;
            req.Tag = silent;
            CoreThread.ProcessRequest(req);

            return req.ID;
        }

        public int RenameDirectory(string address, string newname, OnRequestComplete completeMethod, bool silent = false)
        {
            FTPRequest req = new FTPRequest();
            req.Sender = this;
            req.Type = RequestType.RenameDirectory;
            req.RemoteName = address;
            req.NewName = newname;
            req.OnComplete = completeMethod;
            req.Tag = silent;
            CoreThread.ProcessRequest(req);

            return req.ID;
        }

        /// <summary>
        /// ignoreCache asks for a fresh listing. The recursive delete always sets it, so that it
        /// sees what the server holds after its own deletions.
        /// </summary>
        public int GetDirectoryList(string directory, OnRequestComplete completeMethod, bool ignoreCache = false, bool isSilent = false)
        {
            FTPRequest req = new FTPRequest();
            req.Sender = this;
            req.Type = RequestType.GetDirectoryList;
            req.RemoteName = directory;
            req.OnComplete = completeMethod;
            req.IgnoreCache = ignoreCache;
            req.Tag = isSilent;
            CoreThread.ProcessRequest(req);

            return req.ID;
        }

        public int GetFileProperties(string address, bool isFolder, OnRequestComplete completeMethod, bool silent = false)
        {
            FTPRequest req = new FTPRequest();
            req.Sender = this;
            req.Type = RequestType.GetFileProperties;
            req.RemoteName = address;
            req.Tag = isFolder;
            req.OnComplete = completeMethod;
            req.ByUser = !silent;
            CoreThread.ProcessRequest(req);

            return req.ID;
        }

        public int SetFileProperties(string address, FileProperties properties, bool silent = false)
        {
            FTPRequest req = new FTPRequest();
            req.Sender = this;
            req.Type = RequestType.SetFileProperties;
            req.RemoteName = address;
            req.Properties = properties;
            req.Tag = silent;
            CoreThread.ProcessRequest(req);

            return req.ID;
        }

        /// <summary>
        /// One-shot callback for the next recursive delete. It is called with null when the stack
        /// empties and no queued delete follows, and then cleared, so it must be set before
        /// DeleteDirectory is called.
        /// </summary>
        public OnRequestComplete ComplexOnCompleteMethod { get; set; }

        /// <summary>
        /// When the stack is free, takes it and starts with an empty stack. Otherwise it queues the
        /// given method and its parameters for ReleaseComplexStack to run, and returns false.
        /// </summary>
        private bool TryLockComplexStack(ComplexStackMethod IfLockedMethod = null, string param1 = "", string param2 = "")
        {
            if (!IsComplexStackLocked)
            {
                IsComplexStackLocked = true;
                ComplexStack = new Stack();

                return true;
            }
            else
            {
                if(IfLockedMethod != null)
                    ComplexStackMethodsQueue.Enqueue(new ComplexStackMethodElement() { Method = IfLockedMethod, Param1 = param1, Param2 = param2 });
                return false;
            }
        }

        /// <summary>
        /// Unlocks first, then runs at most one queued operation. That operation takes the lock
        /// again itself, and the ones queued after it wait for the following release.
        /// </summary>
        private void ReleaseComplexStack()
        {
            //It should always be locked
            if (IsComplexStackLocked)
            {
                ComplexStack.Clear();
                IsComplexStackLocked = false;

                //We have to call Complex-Methods from a queue, not recursively from a "Wait" method. 
                //That way we call a new attempt only after this delete.

                if (ComplexStackMethodsQueue.Count > 0)
                {
                    ComplexStackMethodElement complexStackMethodToCall = ComplexStackMethodsQueue.Dequeue();
                    if (complexStackMethodToCall.Method != null)
                        complexStackMethodToCall.Method(complexStackMethodToCall.Param1, complexStackMethodToCall.Param2);
                }
            }
        }

        #region Complex-Methods

        /// <summary>
        /// Starts a recursive delete of a remote folder. If another one is running, the call is
        /// queued and this one returns at once.
        /// </summary>
        public void DeleteDirectory(string address, string dummy = "")
        {
            if (!TryLockComplexStack(new ComplexStackMethod(DeleteDirectory), address))
                return;

            //we do it this way because this initial data will never repeat, so there will be no infinite loops
            //(because the directory that contains this directory inside will always be set empty with this first step)
            ComplexStack.Push(new FileData() { FullName = address, IsFolder = true, IsEmpty = true });
            // The listing's completion starts the step loop in DeleteDirectoryStep. From here on,
            // every request's completion calls that method again.
            GetDirectoryList(address, new OnRequestComplete(DeleteDirectoryStep), true);
        }

        /// <summary>
        /// One step per completed request. Example: /a holds file f and folder b, and b holds file
        /// g. Listing /a pushes f and then b. b is not yet empty, so it is marked, pushed back and
        /// listed, which pushes g. g is deleted, then b as an empty folder, then f, then /a. The
        /// stack is then empty and the lock is released.
        /// </summary>
        private void DeleteDirectoryStep(object fileList)
        {
            //If it's not the first call
            if (fileList != null)
            {
                // Only a List<FileData> result, from a directory listing, adds items to the stack.
                List<FileData> files = fileList as List<FileData>;
                foreach (FileData file in files)
                {
                    ComplexStack.Push(file);
                }
            }

            if (ComplexStack.Count > 0)
            {
                FileData topItem = ComplexStack.Pop() as FileData;

                //report progress
                if (CoreThread.SetStatusText != null)
                    CoreThread.SetStatusText(String.Format(Resources.Deleting, FileData.ExtractFileName(topItem.FullName, false)));

                // Every branch issues exactly one request with this method as its callback, so the
                // loop carries on until the stack is empty.
                if (!topItem.IsFolder)
                    DeleteFile(topItem.FullName, new OnRequestComplete(DeleteDirectoryStep), false);
                else if (!topItem.IsEmpty) //only refill the stack if the folder is not empty (directory items are only marked as empty in the next stack cycle)
                {
                    // The folder is pushed back under its own contents, so it is only removed
                    // after them, with the empty-folder delete.
                    topItem.IsEmpty = true;
                    ComplexStack.Push(topItem);
                    GetDirectoryList(topItem.FullName, new OnRequestComplete(DeleteDirectoryStep), true);
                }
                else //the folder is empty (we already have deleted its items)
                    DeleteEmptyDirectory(topItem.FullName, new OnRequestComplete(DeleteDirectoryStep), false);
            }
            else
            {
                //Unlock and release data for other operation
                ReleaseComplexStack();

                //End
                if (CoreThread.SetStatusText != null)
                    CoreThread.SetStatusText(Resources.FinishedDeleting);

                // Skipped while a queued delete has taken the lock again, so after a delete of
                // several folders it is called once the last one is gone.
                if (ComplexOnCompleteMethod != null && !IsComplexStackLocked)
                {
                    ComplexOnCompleteMethod(null);
                    ComplexOnCompleteMethod = null;
                }
            }
        }

        /// <summary>
        /// Queues a request to create the remote folder, then queues one upload per local file and
        /// recurses into subfolders. Nested calls pass isNotFirstCall and basicDir, so that every
        /// transfer reports to the top call's counter.
        /// </summary>
        public void UploadDirectory(string dirname, string remote, bool canOverwrite, OnRequestComplete completeMethod = null, OnRequestComplete completeTransfer = null, bool byUser = true, bool isNotFirstCall = false, string basicDir = null)
        {
            MakeDirectory(remote, null);
            if (remote[remote.Length - 1] != '/')
                remote += '/';

            OnRequestComplete completeCallback = completeTransfer;
            // Only the top call builds the counting wrapper. Nested calls receive that wrapper as
            // completeTransfer and pass it on unchanged.
            if (!isNotFirstCall)
            {
                basicDir = remote;
                if (FileCounters.ContainsKey(remote))
                    FileCounters.Remove(remote);
                // The counter starts at 1 as a guard, so it cannot reach zero while requests are
                // still being queued. Any old counter for the same path is replaced. Example with
                // two files: 1, then 2, then 3; the guard brings it to 2, and the two completions
                // bring it to 0, which fires the callback.
                FileCounters.Add(remote, 1);

                string counterKey = (string)remote.Clone();
                OnRequestComplete fullyCompletedCallback = null;
                if (completeTransfer != null)
                    fullyCompletedCallback = (OnRequestComplete)completeTransfer.Clone();
                // Each finished transfer lowers the counter. At zero the entry is removed and the
                // caller's completeTransfer is called once, with null.
                completeCallback = (object e) =>
                {
                    if (FileCounters.ContainsKey(counterKey))
                    {
                        FileCounters[counterKey] = (int)FileCounters[counterKey] - 1;
                        if ((int)FileCounters[counterKey] == 0)
                        {
                            FileCounters.Remove(counterKey);
                            if (fullyCompletedCallback != null)
                                fullyCompletedCallback(null);
                        }
                    }
                };
            }


            string[] files = null;
            string[] dirs = null;
            try
            {
                files = System.IO.Directory.GetFiles(dirname);
                dirs = System.IO.Directory.GetDirectories(dirname);
            }
            catch (Exception)
            {
                // A folder that cannot be read is reported in the status bar and then skipped. The
                // loops below test for null, so nothing is queued from it.
                if (CoreThread.SetStatusText != null)
                    CoreThread.SetStatusText(Resources.RequestError);
            }

            if (files != null)
                foreach (string file in files)
                {
                    // The count is raised for each file before its upload is queued, so that no
                    // completion can arrive before it was counted.
                    if (FileCounters.ContainsKey(basicDir))
                        FileCounters[basicDir] = (int)FileCounters[basicDir] + 1;
                    UploadFileTo(file, remote + FileData.ExtractFileName(file, false), canOverwrite, null, completeCallback, byUser);
                }

            if (dirs != null)
                foreach (string dir in dirs)
                {
                    UploadDirectory(dir, remote + FileData.ExtractFileName(dir, false), canOverwrite, null, completeCallback, byUser, true, basicDir);
                }
            // Removes the top call's guard unit once everything below it is queued, through the
            // wrapper, so a tree with no files completes here.
            if (!isNotFirstCall)
                completeCallback(null);

            // Runs as soon as the requests are queued, not when they finish. Nested calls pass
            // null here.
            if (completeMethod != null)
                completeMethod(null);
        }

        /// <summary>
        /// Creates the local folder, lists the remote one and, inside the listing callback, queues
        /// one download per file and recurses into subfolders with the same shared counting wrapper
        /// as UploadDirectory.
        /// </summary>
        public void DownloadDirectory(string remote, string dirname, bool canOverwrite, OnRequestComplete completeMethod = null, OnRequestComplete completeTransfer = null, bool byUser = true, bool isNotFirstCall = false, string basicDir = null)
        {
            // Creation errors are ignored. A folder that could not be created only shows up later,
            // as failed downloads.
            try
            {
                System.IO.Directory.CreateDirectory(dirname);
            }
            catch (Exception)
            {
            }

            // Guarantees a trailing separator so that file names can be appended directly.
            if (dirname[dirname.Length - 1] != '\\')
                dirname += '\\';

            OnRequestComplete completeCallback = completeTransfer;
            if (!isNotFirstCall)
            {
                basicDir = remote;
                if (FileCounters.ContainsKey(remote))
                    FileCounters.Remove(remote);
                // Keyed by the remote path as given, without a trailing slash being added, unlike
                // UploadDirectory.
                FileCounters.Add(remote, 1);

                string counterKey = (string)remote.Clone();
                OnRequestComplete fullyCompletedCallback = null;
                if (completeTransfer != null)
                    fullyCompletedCallback = (OnRequestComplete)completeTransfer.Clone();
                completeCallback = (object e) =>
                {
                    if (FileCounters.ContainsKey(counterKey))
                    {
                        FileCounters[counterKey] = (int)FileCounters[counterKey] - 1;
                        if ((int)FileCounters[counterKey] == 0)
                        {
                            FileCounters.Remove(counterKey);
                            if (fullyCompletedCallback != null)
                                fullyCompletedCallback(null);
                        }
                    }
                };
            }
            string dirnameClone = (string)dirname.Clone();
            // Listing is asynchronous, so everything below runs later, from the request's
            // completion. dirnameClone pins the local target path for that later call.
            GetDirectoryList(remote, new OnRequestComplete(delegate(object FileDataList)
            {
                // A failed or unexpected listing ends the work for this folder without touching
                // the counter.
                if (FileDataList == null)
                    return;
                List<FileData> files = FileDataList as List<FileData>;
                if (files == null)
                    return;
                foreach (FileData file in files)
                {
                    if (!file.IsFolder)
                        DownloadFileFrom(file.FullName, dirnameClone + FileData.ExtractFileName(file.FullName, false), canOverwrite, null, completeCallback, byUser);
                    else
                        DownloadDirectory(file.FullName, dirnameClone + FileData.ExtractFileName(file.FullName, false), canOverwrite, null, completeCallback, byUser, true, basicDir);

                    // Each listed item adds one to the shared counter, whether it is a file or a
                    // folder.
                    if (FileCounters.ContainsKey(basicDir))
                        FileCounters[basicDir] = (int)FileCounters[basicDir] + 1;
                }
                // Each completed listing takes its folder's unit (the guard for the top one) back
                // off the counter, through the wrapper that fires at zero.
                completeCallback(null);

                // Only the top call runs completeMethod, which happens once the top listing is
                // queued.
                if (!isNotFirstCall)
                {
                    if (completeMethod != null)
                        completeMethod(null);
                }

            }));
        }

        #endregion
    }
}
