/*
 * FileData is one list row for a file, folder or drive. Plain fields hold the name, path and
 * flags, and dependency properties carry the values the view displays: icon, sync mark, transfer
 * id, size and date. The Size and Date setters write both the backing field and the displayed
 * property, while SizeForLV and DateForLV change only what is displayed. While a transfer runs,
 * the icon comes from the App.AppTransferQueue entry found by TransferID, and IsTransferring and
 * TransferID keep each other in step. FileSize and FileDateTime are comparable wrappers that
 * format for display, where a negative size or DateTime.MinValue shows blank.
 */
using System;
using System.Linq;
using System.Windows;

namespace UploadFTP
{
    public class FileData : DependencyObject
    {
        /// <summary>
        /// Holds the last icon assigned through Icon even while a transfer icon is displayed, so
        /// getIcon can fall back to it.
        /// </summary>
        private string iconName; //not for getter and seter
        private string name;
        private string fullName;
        private FileDateTime date;
        private bool isTransferring = false;
        private bool isFolder = false;
        private bool isDrive = false;
        private bool isEmpty = false;
        private FileSize size = new FileSize(0);
        /// <summary>
        /// Defaults: not marked, TransferID -1 (none), size 0.
        /// </summary>
        public FileData()
        {
            this.SetValue(MarkedToSyncProperty,false);
            this.SetValue(TransferIDProperty, -1);
            this.SetValue(SizeProperty, new FileSize(0));
        }

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(string), typeof(FileData));

        public static readonly DependencyProperty MarkedToSyncProperty =
            DependencyProperty.Register("MarkedToSync", typeof(bool), typeof(FileData));

        public static readonly DependencyProperty TransferIDProperty =
            DependencyProperty.Register("TransferID", typeof(int), typeof(FileData));

        /// <summary>
        /// Registered as "SizeForLV" and "DateForLV", the names bindings must use; Size and Date
        /// keep separate backing fields.
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register("SizeForLV", typeof(FileSize), typeof(FileData));

        public static readonly DependencyProperty DateProperty =
            DependencyProperty.Register("DateForLV", typeof(FileDateTime), typeof(FileData));

        public bool MarkedToSync
        {
            get { return (bool)GetValue(MarkedToSyncProperty); }
            set { 
                this.SetValue(MarkedToSyncProperty, value); 
            }
        }

        public string Icon
        {
            get
            {
                return (string)GetValue(IconProperty);
            }
            // While transferring, the new icon is only remembered; it appears once IsTransferring
            // turns false and RefreshIcon runs.
            set 
            {
                this.iconName = value;
                if (isTransferring == false)
                {
                    this.SetValue(IconProperty, iconName);
                }
            }
        }

        public void RefreshIcon()
        {
            this.SetValue(IconProperty, getIcon());
        }

        /// <summary>
        /// Falls back to iconName when no queue entry has this TransferID.
        /// </summary>
        private string getIcon()
        {
            if (isTransferring == false)
            {
                return iconName;
            }
            else
            {
                TransferQueue.LVTransfer transfer = App.AppTransferQueue.GetTransferByID(TransferID);
                if (transfer != null)
                {
                    return transfer.Icon;
                }
                else 
                {
                    return iconName;                
                }
            }
        }
        
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public string FullName
        {
            get { return this.fullName; }
            set { this.fullName = value; }
        }

        public FileDateTime DateForLV
        {
            get
            {
                return (FileDateTime)GetValue(DateProperty);
            }
            // Changes only the displayed date; the date field read by Date stays as it was.
            set
            {
                this.SetValue(DateProperty, value);
            }
        }

        public FileDateTime Date //for getter and setter
        {
            get { return this.date; }
            set 
            {
                this.SetValue(DateProperty, value);
                this.date = value;
            }
        }

        public FileSize SizeForLV //for getter and setter
        {
            get
            {
                return (FileSize)GetValue(SizeProperty);
            }
            set
            {
                this.SetValue(SizeProperty, value);
            }
        }

        public FileSize Size //for getter and setter
        {
            get { return this.size; }
            // Updates both the displayed size and the size field read by this getter.
            set 
            {
                this.SetValue(SizeProperty, value);
                this.size = value;
            }
        }

        public bool IsTransferring
        {
            get { return this.isTransferring; }
            // Setting false also resets TransferID to -1; the -1 does not set IsTransferring back,
            // so there is no recursion. The icon is refreshed either way.
            set
            {
                this.isTransferring = value;
                if (this.isTransferring == false)
                {
                    this.TransferID = -1;
                }
                RefreshIcon();
            }
        }

        public int TransferID
        {
            // Reports -1 whenever no transfer is marked, whatever value is stored.
            get 
            {
                if (isTransferring == false) return -1;
                return (int)GetValue(TransferIDProperty); 
            }
            set 
            {
                this.SetValue(TransferIDProperty, value);
                // Any id of 0 or more marks the row as transferring and refreshes the icon, so the
                // matching queue entry should already exist for its icon to show.
                if (value >= 0)
                {
                    this.IsTransferring = true;
                }
            }
        }

        public bool IsFolder
        {
            get { return this.isFolder; }
            set { this.isFolder = value; }
        }

        public bool IsDrive
        {
            get { return this.isDrive; }
            set { this.isDrive = value; }
        }

        public bool IsEmpty
        {
            get { return this.isEmpty; }
            set { this.isEmpty = value; }
        }

        public string Extension
        {
            // Keeps the dot and only the last suffix: "a.tar.gz" gives ".gz"; a name without a dot
            // gives "".
            get
            {
                int pos = name.LastIndexOf('.');
                if (pos < 0) { return ""; }
                return name.Substring(pos);
            }
        }

        /// <summary>
        /// Keeps the trailing separator. Examples: "/pub/docs/" → "/pub/", "C:\a\b.txt" → "C:\a\",
        /// "/" → "/", "C:\" → "C:", and a name without a separator comes back unchanged. A path
        /// that contains any '/' is split on '/'.
        /// </summary>
        public static string GetParentDirectory(string fullName)
        {
            // File.GetParentDirectory
            if (string.IsNullOrEmpty(fullName)) { return fullName; }
            char splitsymbol = '\\';
            if (fullName.Contains('/')) { splitsymbol = '/'; }

            string name = fullName;

            if (name.Contains(splitsymbol) && name != splitsymbol.ToString())
            {
                if (name[name.Length - 1] == splitsymbol)
                {
                    name = name.Substring(0, name.Length - 1);
                }

                if (name.Contains(splitsymbol))
                {
                    name = name.Substring(0, name.LastIndexOf(splitsymbol) + 1);
                }
            }

            return name;
        }

        /// <summary>
        /// Examples: "/pub/docs/" → "docs", "/" → "", "C:\a\report.tar.gz" with removeExt →
        /// "report.tar" (only the last extension goes).
        /// </summary>
        public static string ExtractFileName(string fullName, bool removeExt = false)
        {
            //File.ExtractFilename
            if (string.IsNullOrEmpty(fullName)) { return fullName; }
            char splitsymbol = '\\';
            if (fullName.Contains('/')) { splitsymbol = '/'; }

            string name = fullName;

            if (name.Contains(splitsymbol))
            {
                if (name[name.Length - 1] == splitsymbol)
                {
                    name = name.Substring(0, name.Length - 1);
                }

                if (name.Contains(splitsymbol))
                {
                    name = name.Substring(name.LastIndexOf(splitsymbol) + 1);
                }
            }
            if (removeExt && name.Contains('.'))
            {
                name = name.Substring(0, name.LastIndexOf('.'));
            }
            return name;
        }

    }

    /// <summary>
    /// Holds a count in KB, or in bytes when inBytes is set; a negative value prints as blank.
    /// </summary>
    public class FileSize : IComparable<FileSize>
    {

        private long size;
        private bool inBytes;

        public bool InBytes { get { return this.inBytes; } set { inBytes = value; } }

        /// <summary>
        /// Steps up one unit each time the value exceeds 1024, so exactly 1024 stays "1024 KB".
        /// Example: 1536 KB → 1.5 → "1.50 MB"; 2048 bytes → "2 KB", because values within 0.01 of a
        /// whole number drop the decimals.
        /// </summary>
        public override string ToString()
        {
            if (size < 0) { return ""; }
            double rsize = size;
            string units = inBytes ? "b" : "KB";
            if (rsize > 1024) { rsize /= 1024; units = inBytes ? "KB" : "MB"; }
            if (rsize > 1024) { rsize /= 1024; units = inBytes ? "MB" : "GB"; }
            if (rsize > 1024) { rsize /= 1024; units =inBytes ? "GB" : "TB"; }

            string output = Math.Abs((int)rsize - rsize) < 0.01 ? ((int)rsize).ToString() : String.Format("{0, 4:f2}", rsize);
            return output + " " + units;
        }

        /// <summary>
        /// Compares raw values only, so the inBytes unit is not taken into account.
        /// </summary>
        public int CompareTo(FileSize obj)
        {
            if (this.size > obj.size)
            {
                return 1;
            }
            if (this.size == obj.size)
            {
                return 0;
            }
            return -1;
        }

        public FileSize(long size, bool inBytes = false)
        {
            this.size = size;
            this.inBytes = inBytes;
        }

        public long Value { get { return size; } set { size = value; } }
    }

    /// <summary>
    /// Wraps a date that may be absent, so the list can sort and show rows without one.
    /// </summary>
    public class FileDateTime : IComparable<FileDateTime>
    {
        public bool IsShown { get; set; }
        public DateTime Time { get; set; }

        /// <summary>
        /// Rows with a date sort before rows without one; dated rows compare by Time, ascending.
        /// </summary>
        public int CompareTo(FileDateTime time)
        {
            if (this.IsShown && !time.IsShown)
            {
                return -1;
            }
            if (time.IsShown && !this.IsShown)
            {
                return 1;
            }
            if (!this.IsShown && !time.IsShown)
            {
                return 0;
            }
            return this.Time.CompareTo(time.Time);
        }

        public override string ToString()
        {
            if (IsShown)
            {
                return Time.ToString();
            }
            return "";
        }

        /// <summary>
        /// DateTime.MinValue means no date: IsShown stays false and Time keeps its default.
        /// </summary>
        public FileDateTime(DateTime time) 
        { 
            if(time == DateTime.MinValue)
            {
                IsShown = false;
                return;
            }
            IsShown = true;
            Time = time;           
        }
    }
}
