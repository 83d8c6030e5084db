/*
 * Processes queued FTP requests one at a time on a single background loop and passes results back
 * to the UI thread. Callers enqueue through ProcessRequest, which counts attempts and refuses a
 * request after three. The loop polls the queue every 50 ms, drops cancelled requests, and runs
 * the operation on the sending server's FtpClient. On failure it closes the client and re-enqueues
 * through ProcessRequest; once attempts run out it reports a status and usually still fires the
 * callback. CheckAndCall sends callbacks and the optional animation through UIDispatcher.
 * Directory listings are cached per server and path. UIDispatcher must be set before Start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Windows.Threading;
using UploadFTP.Core;

namespace UploadFTP.Core
{
    public static class CoreThread
    {
        /// <summary>
        /// Delegate types for UI hooks; both are always invoked through UIDispatcher, never called
        /// directly from the loop.
        /// </summary>
        public delegate void ShowAnimationMethod();
        public delegate void SetStatusTextMethod(string status);

        /// <summary>
        /// Shared between callers and the loop; every access locks the queue itself.
        /// </summary>
        private static Queue<FTPRequest> Requests = new Queue<FTPRequest>();
        /// <summary>
        /// ProcessRequest increments the try count before comparing, so a request is queued while
        /// its count is at most 3 and refused at 4.
        /// </summary>
        private static readonly int MAX_TRY_NUMBER_FOR_REQUEST = 3;

        /// <summary>
        /// Maps server ID concatenated with path to a List&lt;FileData&gt;; for example, server 5
        /// and path "/pub/" give the key "5/pub/".
        /// </summary>
        private static Hashtable FileListCache = new Hashtable();
        /// <summary>
        /// IDs marked for cancellation; each IsCanceled match removes one occurrence, so one mark
        /// suppresses one check.
        /// </summary>
        private static List<int> CancelIDs = new List<int>();

        public static ShowAnimationMethod ShowAnimation { get; set; }
        public static SetStatusTextMethod SetStatusText { get; set; }
        /// <summary>
        /// Required by Start; status text, callbacks and animation are all marshalled through it
        /// with BeginInvoke.
        /// </summary>
        public static Dispatcher UIDispatcher { get; set; }

        private static BackgroundWorker worker;

        /// <summary>
        /// Throws if UIDispatcher is unset, then starts a BackgroundWorker whose DoWork loops
        /// forever.
        /// </summary>
        public static void Start()
        {
            if (UIDispatcher == null)
            {
                throw new Exception("UIDIspatcher property mush be set.");
            }
            worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(DoWork);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Used both for new requests and by the loop to retry failures. A false return means the
        /// attempt limit was reached and the request was not queued.
        /// </summary>
        public static bool ProcessRequest(FTPRequest request)
        {
            request.IncreaseTry();
            if (request.TryNumber > MAX_TRY_NUMBER_FOR_REQUEST)
            {
                return false;
            }
            else
            {
                lock (Requests)
                    Requests.Enqueue(request);
                return true;
            }
        }

        /// <summary>
        /// The mark is consumed by whichever IsCanceled check sees it first: at dequeue, between
        /// the directory change and a listing, or just before the callback.
        /// </summary>
        public static void CancelRequest(int id)
        {
            lock (CancelIDs)
                CancelIDs.Add(id);
        }

        /// <summary>
        /// The key is built exactly as in the listing case, so the path must match character for
        /// character, trailing slash included.
        /// </summary>
        public static void RemoveFromCache(int serverID, string path)
        {
            var cachePath = serverID.ToString() + path;
            if (FileListCache.ContainsKey(cachePath))
            {
                FileListCache.Remove(cachePath);
            }
        }

        /// <summary>
        /// Does nothing when no handler is set; otherwise it queues the text on the UI thread
        /// without waiting.
        /// </summary>
        public static void SetStatus(string text)
        {
            if (SetStatusText != null)
            {
                UIDispatcher.BeginInvoke(SetStatusText, text);
            }
        }

        /// <summary>
        /// Skips ChangeDir when the client is already in the target directory; a null client
        /// returns without action.
        /// </summary>
        private static void SetDirectory(FtpClient client, string directory)
        {
            if (client == null)
            {
                return;
            }
            if (client.CurrentDirectory != directory)
            {
                client.ChangeDir(directory);
            }
        }

        /// <summary>
        /// Removes one occurrence of the ID on a match, so a second check for the same request
        /// returns false.
        /// </summary>
        private static bool IsCanceled(FTPRequest request)
        {
            lock (CancelIDs)
            {
                if (CancelIDs.Contains(request.ID))
                {
                    CancelIDs.RemoveAt(CancelIDs.IndexOf(request.ID));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When the request has not been cancelled, sends OnComplete its parameters on the UI
        /// thread. An empty parameter array becomes a single null so that a one-argument callback
        /// still gets an argument. Cache hits pass usedServer as false so they trigger no
        /// animation.
        /// </summary>
        private static void CheckAndCall(FTPRequest request, bool usedServer, params object[] parameters)
        {
            if (!IsCanceled(request))
            {
                if (request.OnComplete != null)
                {
                    if (parameters.Length == 0)
                    {
                        parameters = new object[] { null };
                    }
                    UIDispatcher.BeginInvoke(request.OnComplete, parameters);
                }
                if (CoreThread.ShowAnimation != null && usedServer)
                {
                    UIDispatcher.BeginInvoke(CoreThread.ShowAnimation);
                }
            }
        }

        /// <summary>
        /// Never returns; sleeps 50 ms whenever the queue is empty and otherwise handles one
        /// request per iteration.
        /// </summary>
        private static void DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                FTPRequest request;
                lock (Requests)
                    request = Requests.Count == 0 ? null : Requests.Dequeue();
                if (request == null)
                {
                    Thread.Sleep(50);
                    continue;
                }
                // Requests with a null or empty RemoteName are dropped with no callback or status.
                if (IsCanceled(request) || string.IsNullOrEmpty(request.RemoteName)) continue;
                FtpClient client = request.Sender.Client;
                switch (request.Type)
                {
                    //Get files list
                    case RequestType.GetDirectoryList:
                        // With IgnoreCache set, the cached entry is removed so that the listing
                        // below repopulates it.
                        var cachePath = request.Sender.ID.ToString() + request.RemoteName;
                        if (FileListCache.ContainsKey(cachePath))
                        {
                            if (!request.IgnoreCache)
                            {
                                var fileList = FileListCache[cachePath] as List<FileData>;
                                CheckAndCall(request, false, fileList);
                                continue;
                            }
                            else
                            {
                                FileListCache.Remove(cachePath);
                            }
                        }
                        List<FileData> _fileList = new List<FileData>();
                        List<FtpFileData> files = null;
                        // Exceptions from the directory change or the listing are swallowed and
                        // leave files null, which the block below treats as a failure.
                        try
                        {
                            SetDirectory(client, request.RemoteName);
                            if (IsCanceled(request)) continue;
                            files = client.GetFileListEx();
                        }
                        catch (Exception) { }
                        // On failure the client is closed and the request re-queued. Once attempts
                        // run out, the status is shown unless Tag is true, and the callback still
                        // receives an empty list.
                        if (files == null)
                        {
                            client.Close();
                            if (IsCanceled(request)) continue;
                            if (!ProcessRequest(request))
                            {
                                if (request.Tag == null || !(bool)request.Tag)
                                {
                                    SetStatus(Properties.Resources.GetFileListError);
                                }
                                CheckAndCall(request, true, _fileList);
                            }
                            continue;
                        }
                        // FullName is the client's current directory plus the name, with "/"
                        // appended for folders; for example, "/pub/" and folder "docs" give
                        // "/pub/docs/". Folders get size -1.
                        foreach (FtpFileData file in files)
                        {
                            _fileList.Add(new FileData()
                            {
                                Name = file.Name,
                                FullName = client.CurrentDirectory + (file.IsDirectory ? (file.Name + "/") : file.Name),
                                Date = new FileDateTime(file.Date),
                                Size = new FileSize(file.IsDirectory ? -1 : file.Size, true),
                                IsTransferring = false,
                                IsFolder = file.IsDirectory
                            });
                        }
                        // Stores the fresh list for the next non-IgnoreCache request on the same
                        // server and path.
                        if (!FileListCache.ContainsKey(cachePath))
                        {
                            FileListCache.Add(cachePath, _fileList);
                        }
                        CheckAndCall(request, true, _fileList);
                        break;
                    //Delete file
                    case RequestType.DeleteFile:
                        // A file being transferred on this server is left alone; the status is
                        // shown unless Tag is true, and no callback fires.
                        if (App.AppTransferQueue.IsFileTransferring(request.RemoteName, request.Sender.ID))
                        {
                            if (request.Tag == null || !(bool)request.Tag)
                            { 
                                SetStatus(string.Format(Properties.Resources.ModifytransferringFile, FileData.ExtractFileName(request.RemoteName)));
                            }
                            continue;
                        }
                        // Changes to the parent directory and deletes by bare file name.
                        try
                        {
                            SetDirectory(client, FileData.GetParentDirectory(request.RemoteName));
                            client.DeleteFile(FileData.ExtractFileName(request.RemoteName));
                        }
                        catch (Exception)
                        {
                            // If ProcessRequest re-queued the request, the loop moves on with no
                            // callback yet. If attempts ran out, it reports the error and falls
                            // through to CheckAndCall so the callback still fires.
                            client.Close();
                            if (!ProcessRequest(request))
                            {
                                if (request.Tag == null || !(bool)request.Tag)
                                {
                                    SetStatus(string.Format(Properties.Resources.DeleteError, FileData.ExtractFileName(request.RemoteName)));
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        CheckAndCall(request, true);
                        break;
                    //Delete directory
                    case RequestType.DeleteEmptyDirectory:
                        // Same retry pattern as DeleteFile, but without the transfer check.
                        try
                        {
                            SetDirectory(client, FileData.GetParentDirectory(request.RemoteName));
                            client.RemoveDir(FileData.ExtractFileName(request.RemoteName));
                        }
                        catch (Exception) 
                        {
                            client.Close();
                            if (!ProcessRequest(request))
                            {
                                if (request.Tag == null || !(bool)request.Tag)
                                {
                                    SetStatus(string.Format(Properties.Resources.DeleteError, FileData.ExtractFileName(request.RemoteName)));
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        CheckAndCall(request, true);
                        break;
                    //Rename file
                    case RequestType.RenameFile:
                        // The new name is reduced to its file name, so the rename stays inside the
                        // original parent directory.
                        if (App.AppTransferQueue.IsFileTransferring(request.RemoteName, request.Sender.ID))
                        {
                            if (request.Tag == null || !(bool)request.Tag)
                            {
                                SetStatus(string.Format(Properties.Resources.ModifytransferringFile, FileData.ExtractFileName(request.RemoteName)));
                            }
                            continue;
                        }
                        try
                        {
                            SetDirectory(client, FileData.GetParentDirectory(request.RemoteName));
                            client.RenameFile(FileData.ExtractFileName(request.RemoteName), FileData.ExtractFileName(request.NewName));
                        }
                        catch (Exception)
                        {
                            client.Close();
                            if (!ProcessRequest(request))
                            {
                                if (request.Tag == null || !(bool)request.Tag)
                                {
                                    SetStatus(string.Format(Properties.Resources.RenameError, FileData.ExtractFileName(request.RemoteName)));
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        CheckAndCall(request, true);
                        break;
                    //Rename dir
                    case RequestType.RenameDirectory:
                        // Uses the same RenameFile call as files, without the transfer check.
                        try
                        {
                            SetDirectory(client, FileData.GetParentDirectory(request.RemoteName));
                            client.RenameFile(FileData.ExtractFileName(request.RemoteName), FileData.ExtractFileName(request.NewName));
                        }
                        catch (Exception) 
                        {
                            client.Close();
                            if (!ProcessRequest(request))
                            {
                                if (request.Tag == null || !(bool)request.Tag)
                                {
                                    SetStatus(string.Format(Properties.Resources.RenameError, FileData.ExtractFileName(request.RemoteName)));
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        CheckAndCall(request, true);
                        break;
                    //Making dir
                    case RequestType.MakeDirectory:
                        // Creates the last path segment inside its parent directory, with the same
                        // retry pattern.
                        try
                        {
                            SetDirectory(client, FileData.GetParentDirectory(request.RemoteName));
                            client.MakeDir(FileData.ExtractFileName(request.RemoteName));
                        }
                        catch (Exception) 
                        {
                            client.Close();
                            if (!ProcessRequest(request))
                            {
                                if (request.Tag == null || !(bool)request.Tag)
                                {
                                    SetStatus(Properties.Resources.ErrorCreateDir);
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        CheckAndCall(request, true);
                        break;
                    //Getting file properties
                    case RequestType.GetFileProperties:
                        // Tag must be a bool here. With false, the date comes from GetFileDate and
                        // the size from GetFileSize; with true, the size is -1 and the date comes
                        // from the matching listing entry. Permissions stay -1 when no entry
                        // matches.
                        FileProperties props = new FileProperties();
                        try
                        {
                            SetDirectory(client, FileData.GetParentDirectory(request.RemoteName));
                            if (request.Tag.GetType() == typeof(bool) && !(bool)request.Tag)
                            {
                                props.LastWritingTime = new FileDateTime(client.GetFileDate(FileData.ExtractFileName(request.RemoteName)));
                            }
                            props.Size = new FileSize((bool)request.Tag ? -1 : client.GetFileSize(FileData.ExtractFileName(request.RemoteName)), true);
                            props.Permissions = -1;
                            var filesList = client.GetFileListEx();
                            if (filesList != null)
                            {
                                foreach (var file in filesList)
                                {
                                    if (file.Name == FileData.ExtractFileName(request.RemoteName))
                                    {
                                        props.Permissions = file.Permissions;
                                        if (request.Tag.GetType() == typeof(bool) && (bool)request.Tag)
                                        {
                                            props.LastWritingTime = new FileDateTime(file.Date);
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception ex) 
                        {
                            // Once attempts run out, the status is shown only for user-made
                            // requests, and LastWritingTime is set to DateTime.MinValue before the
                            // callback.
                            client.Close();
                            if (!ProcessRequest(request))
                            {
                                if (request.ByUser)
                                {
                                    SetStatus(string.Format(Properties.Resources.RequestError, ex.Message));
                                }
                                props.LastWritingTime = new FileDateTime(DateTime.MinValue);
                            }
                            else
                            {
                                continue;
                            }
                        }
                        CheckAndCall(request, true, props);
                        break;
                    //Setting file properties
                    case RequestType.SetFileProperties:
                        // Permissions of -1 mean there is nothing to set, so the request is
                        // dropped with no callback.
                        FileProperties p = request.Properties;
                        if (p.Permissions == -1) continue;
                        if (App.AppTransferQueue.IsFileTransferring(request.RemoteName, request.Sender.ID))
                        {
                            if (request.Tag == null || !(bool)request.Tag)
                            {
                                SetStatus(string.Format(Properties.Resources.ModifytransferringFile, FileData.ExtractFileName(request.RemoteName)));
                            }
                            continue;
                        }
                        try
                        {
                            SetDirectory(client, FileData.GetParentDirectory(request.RemoteName));
                            // Applies only the permissions from request.Properties; other fields
                            // of that object are not sent.
                            client.SetFilePermissions(FileData.ExtractFileName(request.RemoteName), request.Properties.Permissions);
                        }
                        catch (Exception ex) 
                        {
                            client.Close();
                            if (!ProcessRequest(request))
                            {
                                if (request.Tag == null || !(bool)request.Tag)
                                {
                                    SetStatus(string.Format(Properties.Resources.RequestError, ex.Message));
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        CheckAndCall(request, true);
                        break;
                    //make upload
                    case RequestType.Upload:
                        // The transfer is handed to the transfer queue rather than run here. It is
                        // skipped silently when Tag is not a bool, or when the local file (server
                        // -1) or the remote file is already transferring.
                        if (request.Tag.GetType() != typeof(bool) || App.AppTransferQueue.IsFileTransferring(request.LocalName, -1) || App.AppTransferQueue.IsFileTransferring(request.RemoteName, request.Sender.ID))
                        {
                            continue;
                        }
                        App.AppTransferQueue.AddTransfer(request.Sender, request.LocalName, request.RemoteName, true, (bool)request.Tag, false, request.OnCompleteTransfer, false, request.ByUser);
                        // Refreshes the remote list when the main window shows the upload's parent
                        // directory, comparing paths without regard to case.
                        if (App.MainWindowLink != null 
                            && UIDispatcher != null
                            && App.MainWindowLink.RemoteDir.ToLower() == FileData.GetParentDirectory(request.RemoteName).ToLower())
                        {
                            UIDispatcher.BeginInvoke(new Action(() => App.MainWindowLink.RefreshRemoteList(false)));
                        }
                        // The callback fires once the transfer is queued; OnCompleteTransfer goes
                        // to the transfer queue instead.
                        CheckAndCall(request, true);
                        break;
                    //make download
                    case RequestType.Download:
                        // Mirrors Upload with the direction flag false, and refreshes the local
                        // list when the main window shows the destination's parent directory.
                        if (request.Tag.GetType() != typeof(bool) || App.AppTransferQueue.IsFileTransferring(request.LocalName, -1) || App.AppTransferQueue.IsFileTransferring(request.RemoteName, request.Sender.ID))
                        {
                            continue;
                        }
                        App.AppTransferQueue.AddTransfer(request.Sender, request.LocalName, request.RemoteName, false, (bool)request.Tag, false, request.OnCompleteTransfer, false, request.ByUser);
                        if (App.MainWindowLink != null 
                            && App.MainWindowLink.LocalDir.ToLower() == FileData.GetParentDirectory(request.LocalName).ToLower())
                        {
                            UIDispatcher.BeginInvoke(new Action(() => App.MainWindowLink.RefreshLocalList()));
                        }
                        CheckAndCall(request, true);
                        break;
                }
            }
        }
    }
}
