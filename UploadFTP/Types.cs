/*
 * Shared delegates, enums and sorting types used across the client's windows and transfer code.
 */
namespace UploadFTP {
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using UploadFTP.Core;

    public delegate void ServerDataChangedCallback();
    /// <summary>
    /// Carries the upload and download speeds, an overall progress value, and whether a transfer is
    /// running or paused.
    /// </summary>
    public delegate void SetSpeedValuesDelegate(TransferSpeed upload, TransferSpeed download,
                                                int commonProgress, bool isInProcess, bool paused);
    public delegate void FolderSelectedDelegate(string folder);
    public enum EventPopupTypes {
        Downloading, Uploading, Completed,
        View, Edit, Execute, Synchronizing, Undo
    }
    public enum FileListType {
        LOCAL, REMOTE
    }
    public enum SchedulerTask {
        Download, Upload, Delete
    }

    /// <summary>
    /// Pairs the grid column being sorted with its sort direction.
    /// </summary>
    public struct SortSettings {
        public GridViewColumn Column;
        public ListSortDirection SortDirection;
    }
    /// <summary>
    /// Интерфейс для настройки собственного компаратора ListView
    /// </summary>
    public interface IListViewCustomComparer : System.Collections.IComparer {
        /// <summary>
        /// A comparer receives its sort key and direction through these properties before it is
        /// used as an IComparer.
        /// </summary>
        string SortBy { get; set; }
        ListSortDirection SortDirection { get; set; }
    }    
}
