/*
 * Keeps the window that lists running FTP uploads and downloads, with one LVTransfer row per
 * TransferThread, matched by TransferID. AddTransfer creates a thread with the smallest free ID. A
 * 100 ms DispatcherTimer then copies each visible thread's data into its row, sums speeds and
 * overall progress for App, and removes finished transfers. On every 40th tick it also sorts rows
 * by priority, starts unstarted transfers among the first five, and hands out per-row speed limits
 * that the next sync pushes back into the threads. File listings can register FileData items with
 * a row so that their size, date and icon follow the transfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using UploadFTP.Core;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.ComponentModel;

namespace UploadFTP
{
  public partial class TransferQueue : Window
  {
    #region comparator

    // Klasa enkapsuluje dane pojedynczego transferu wyświetlane na liście
    public class LVTransfer : DependencyObject
    {
      /// <summary>
      /// Pack URIs of the icons a row shows; SyncWithTransferThread and FromTransferThread switch
      /// between them as the thread starts, pauses and resumes.
      /// </summary>
      public static readonly string DownloadIcon = "/UploadFTP;component/Images/DownloadIcon.png";
      public static readonly string UploadIcon = "/UploadFTP;component/Images/UploadIcon.png";
      public static readonly string PausedIcon = "/UploadFTP;component/Images/PausedIcon.png";
      public static readonly string WaitingIcon = "/UploadFTP;component/Images/WaitingIcon.png";

      public delegate void OnDataRefreshedDelegate();
      public event OnDataRefreshedDelegate OnDataRefreshed;

      /// <summary>
      /// Raised at the end of every SyncWithTransferThread call.
      /// </summary>
      protected virtual void DataRefreshed()
      {
        if (OnDataRefreshed != null)
          OnDataRefreshed();
      }

      public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register("Icon", typeof(string), typeof(LVTransfer), new UIPropertyMetadata(null));
      public string Icon
      {
        get { return (string)GetValue(IconProperty); }
        set { SetValue(IconProperty, value); }
      }

      public static readonly DependencyProperty NameProperty =
        DependencyProperty.Register("Name", typeof(string), typeof(LVTransfer), new UIPropertyMetadata(null));
      public string Name
      {
        get { return (string)GetValue(NameProperty); }
        set { SetValue(NameProperty, value); }
      }

      public string FullRemoteName
      {
        get;
        set;
      }
      public int Progress
      {
        get { return (int)GetValue(ProgressProperty); }
        set { SetValue(ProgressProperty, value); }
      }

      public TransferSpeed Speed
      {
        get { return (TransferSpeed)GetValue(SpeedProperty); }
        set { SetValue(SpeedProperty, value); }
      }

      public TransferSpeed SpeedLimit
      {
        get { return (TransferSpeed)GetValue(SpeedLimitProperty); }
        set { SetValue(SpeedLimitProperty, value); }
      }

      /// <summary>
      /// Setting a size above zero also clears NotTransferring, which is only ever set to true in
      /// the constructor.
      /// </summary>
      public FileSize Size
      {
        get { return (FileSize)GetValue(SizeProperty); }
        set 
        {
          SetValue(SizeProperty, value);
          if (value.Value > 0)
            SetValue(NotTransferringProperty, false);
          
        }
      }

      public string TimeLeft
      {
        get { return (string)GetValue(TimeLeftProperty); }
        set { SetValue(TimeLeftProperty, value); }
      }

      public int TransferID
      {
        get;
        set;
      }

      public double Priority
      {
        get;
        set;
      }

      public bool IsUploading
      {
        get;
        set;
      }

      private bool isPaused;
      /// <summary>
      /// Pausing a row whose size is still zero clears NotTransferring as well, so the row leaves
      /// that state even though no size is known.
      /// </summary>
      public bool IsPaused
      {
        get
        {
          return isPaused;
        }
        set
        {
          if ((value) && (Size.Value == 0))
            SetValue(NotTransferringProperty, false);

          isPaused = value;
        }
      }

      public bool IsStarted
      {
        get;
        set;
      }

      public string ServerName
      {
        get;
        set;
      }

      /// <summary>
      /// Read-only to callers; it is true from construction until the Size or IsPaused setter
      /// clears it.
      /// </summary>
      public bool NotTransferring
      {
        get { return (bool)GetValue(NotTransferringProperty); }
      }

      public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register("Progress", typeof(int), typeof(LVTransfer), new UIPropertyMetadata(null));
      public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register("Size", typeof(FileSize), typeof(LVTransfer), new UIPropertyMetadata(null));
      public static readonly DependencyProperty SpeedProperty =
        DependencyProperty.Register("Speed", typeof(TransferSpeed), typeof(LVTransfer), new UIPropertyMetadata(null));
      public static readonly DependencyProperty SpeedLimitProperty =
        DependencyProperty.Register("SpeedLimit", typeof(TransferSpeed), typeof(LVTransfer), new UIPropertyMetadata(null));
      public static readonly DependencyProperty TimeLeftProperty =
        DependencyProperty.Register("TimeLeft", typeof(string), typeof(LVTransfer), new UIPropertyMetadata(null));
      public static readonly DependencyProperty NotTransferringProperty =
        DependencyProperty.Register("NotTransferring", typeof(bool), typeof(LVTransfer), new UIPropertyMetadata(null));

      public LVTransfer()
      {
        SetValue(NotTransferringProperty, true);
      }

      // Aktualizowanie informacji o stanie transferu
      public void SyncWithTransferThread(TransferThread thread, bool importNameID = false)
      {
        // Called on every timer tick for an existing row; importNameID also refreshes the
        // identifying fields. Icon changes are found by comparing the row's IsPaused and IsStarted
        // with the thread's flags before they are copied, so each transition refreshes the
        // attached files' icons once.
        TransferData data = thread.Data;

        // Aktualizacja ID wątku
        if (importNameID)
        {
          Name = (data.IsUploading) ? FileData.ExtractFileName(thread.LocalName, false) : FileData.ExtractFileName(thread.RemoteName, false);
          TransferID = thread.TransferID;
          IsUploading = thread.Uploading;
          ServerName = thread.Server.ServerInfo.ServerName;
          FullRemoteName = thread.RemoteName;
        }

        // Aktualizacja stanu, pauza/ wstrzymanie
        if ((!thread.Paused) && (IsPaused) && (IsStarted))
        {
          // Resumed after a pause. This applies only to a row that has already started; otherwise
          // the start branch below sets the icon.
          Icon = (thread.Uploading) ? UploadIcon : DownloadIcon;
          DoModifyFiles(false, true);
        }
        else if (thread.Paused && !IsPaused)
        {
          // Newly paused: a thread that never started shows the waiting icon instead of the paused
          // one.
          Icon = (thread.Started) ? PausedIcon : WaitingIcon;
          DoModifyFiles(false, true);
        }
        // Copied only after both checks above, because they need the previous value.
        IsPaused = thread.Paused;

        // Runs once per row, because IsStarted is only ever set to true here.
        if (thread.Started && !IsStarted)
        {
          Icon = (thread.Uploading) ? UploadIcon : DownloadIcon;
          DoModifyFiles(false, true);
          IsStarted = true;
        }

        // Aktualizacji procentu transferu
        Progress = ValueSmooth(Progress, data.Percentage, 100);

        // Aktualizacja rozmiaru pliku
        if (NotTransferring)
        {
          // The size is taken while NotTransferring holds. Once a positive value arrives the flag
          // clears and this block stops running; that first positive size is also pushed into the
          // attached files.
          Size = new FileSize(data.FileSize, true);

          if (Size.Value > 0)
            DoModifyFiles(); //próbujemy zaktualizować ewentualne pliki
        }

        // Aktualizacja predkości transferu
        Speed = new TransferSpeed((int)data.CurrentSpeed, false);

        // Pushes into the thread the limit that the management pass in refreshTimer_Tick stored in
        // SpeedLimit.
        thread.SpeedLimit = (int)SpeedLimit.Value;

        // Aktualizacja czasu do zakończenia pobierania
        string rtLeft = data.TimeLeft.ToString("g");
        // TimeSpan "g" output such as 0:01:30.5 (or 0:01:30,5 where the culture uses a comma) is
        // cut at the first '.' or ',', giving 0:01:30; with neither present the whole string is
        // kept.
        int len = rtLeft.Length;
        int secIdx = rtLeft.IndexOf('.');
        if (secIdx < 0) secIdx = len;
        int milIdx = rtLeft.IndexOf(',');
        if (milIdx < 0) milIdx = len;
        TimeLeft = rtLeft.Substring(0, (secIdx < milIdx) ? secIdx : milIdx);

        Priority = thread.Priority;

        // Aktualizacja zakończonego transferu
        if (thread.Finished)
        {
          // Marks the attached files as no longer transferring, then drops them so later calls
          // cannot touch them.
          DoModifyFiles(true);
          ModifyFiles.Clear();
        }

        DataRefreshed();
      }
      
      /// <summary>
      /// FileData items that mirror this transfer in a file listing; adding an item already present
      /// does nothing.
      /// </summary>
      private List<FileData> ModifyFiles = new List<FileData>();
      public void AddOnCompleteFile(FileData file)
      {
        if (!ModifyFiles.Contains(file))
          ModifyFiles.Add(file);
      }

      public void RemoveOnCompleteFile(FileData file)
      {
        if (ModifyFiles.Contains(file))
          ModifyFiles.Remove(file);
      }

      /// <summary>
      /// Copies the row's size and the current time into each attached file. finished clears their
      /// transferring flag and putToPauseOrBack refreshes their icons.
      /// </summary>
      public void DoModifyFiles(bool finished = false, bool putToPauseOrBack = false)
      {
        foreach (FileData fd in ModifyFiles)
        {
          fd.Size = Size;
          fd.Date = new FileDateTime(DateTime.Now);
          fd.IsTransferring = !finished;

          if (putToPauseOrBack)
            fd.RefreshIcon();
        }

        // wyczyść informację o folderze z cache direcory, żeby lista została przeładowana od nowa
        if ((finished) && (IsUploading))
        {
          // After a finished upload, the cache entry for the remote parent directory on that
          // server is dropped so the listing is reloaded; nothing happens if no server has that
          // name.
          Server s = ServerList.byName(ServerName);
          if (s != null)
            CoreThread.RemoveFromCache(s.ID, FileData.GetParentDirectory(FullRemoteName));
        }
      }
      
      /// <summary>
      /// Halves the gap to the new value for a smoother progress bar, but jumps straight to the
      /// maximum: 40 and 60 give 50, while 40 and 100 give 100.
      /// </summary>
      private int ValueSmooth(int currentValue, int newValue, int maxValue)
      {
        if (newValue == maxValue)
          return maxValue;
        else
          return (currentValue + newValue) / 2;
      }
      /// <summary>
      /// Builds a new row from the thread's current data. IsStarted is left false even for a
      /// started thread, so the first sync sets the transfer icon and refreshes the files.
      /// </summary>
      public static LVTransfer FromTransferThread(TransferThread thread)
      {
        TransferData data = thread.Data;
        LVTransfer t = new LVTransfer();
        
        if (!thread.Started)
          t.Icon = WaitingIcon;
        else
          t.Icon = (thread.Uploading) ? UploadIcon : DownloadIcon;
        t.Name = (data.IsUploading) ? FileData.ExtractFileName(thread.LocalName, false) : FileData.ExtractFileName(thread.RemoteName, false);
        t.Progress = data.Percentage;
        t.Size = new FileSize(data.FileSize, true);
        t.IsUploading = thread.Uploading;
        t.Speed = new TransferSpeed((int)data.CurrentSpeed, false);
        t.SpeedLimit = new TransferSpeed(thread.SpeedLimit, false);
        t.ServerName = thread.Server.ServerInfo.ServerName;
        t.FullRemoteName = thread.RemoteName;
        t.IsPaused = false;
        t.IsStarted = false;

        // Same truncation of fractional seconds as in SyncWithTransferThread.
        string rtLeft = data.TimeLeft.ToString("g");
        int len = rtLeft.Length;
        int secIdx = rtLeft.IndexOf('.');
        if (secIdx < 0) secIdx = len;
        int milIdx = rtLeft.IndexOf(',');
        if (milIdx < 0) milIdx = len;
        t.TimeLeft = rtLeft.Substring(0, (secIdx < milIdx) ? secIdx : milIdx);

        t.TransferID = thread.TransferID;
        t.Priority = thread.Priority;

        return t;
      }
    }

    /// <summary>
    /// Overall speed estimate in KB/s: total kilobytes over total seconds of every sample added. It
    /// reads 100 until a sample with bytes arrives.
    /// </summary>
    public class AverageSpeed
    {
      private static readonly int START_SPEED_VALUE_KB_S = 100;

      private double commonKB = 0, commonSec = 0;

      public void AddNewData(double bytes, TimeSpan duration)
      {
        // Zero-byte samples are skipped so their duration does not pull the average down.
        if (bytes == 0)
          return;

        commonKB += bytes / 1024;
        commonSec += duration.TotalSeconds;
      }

      public int Value
      {
        get
        {
          if (commonSec == 0)
            return START_SPEED_VALUE_KB_S;

          // Rounded up. Example: 204800 bytes in 2 s gives 200/2 = 100; adding 409600 bytes in 3 s
          // then gives 600/5 = 120.
          return (int)(Math.Ceiling(commonKB / commonSec));
        }
      }
    }

    #endregion comparator

    #region private

    private ObservableCollection<LVTransfer> lvTransfers = new ObservableCollection<LVTransfer>();
    /// <summary>
    /// -1 means no user limit; the management pass then uses the measured average speed when it
    /// scales shared limits.
    /// </summary>
    private int uploadLimit = -1;
    private int downloadLimit = -1;
    private AverageSpeed commonDownloadSpeed = new AverageSpeed();
    private AverageSpeed commonUploadSpeed = new AverageSpeed();
    /// <summary>
    /// The running threads; rows in lvTransfers are matched to these by TransferID.
    /// </summary>
    private List<TransferThread> transfers = new List<TransferThread>();
    private DispatcherTimer refreshTimer = new DispatcherTimer();

    #endregion private

    public TransferQueue()
    {
      try
      {
        InitializeComponent();

        // Refreshes info every 100 ms; the Tag counter makes the management part run on every 40th
        // tick, about every 4 s.
        refreshTimer.Interval = TimeSpan.FromMilliseconds(100);
        refreshTimer.Tick += new EventHandler(refreshTimer_Tick);
        refreshTimer.Tag = 0;
        refreshTimer.Start();
      }
      catch (Exception)
      {
      }
    }

    #region public

    // kolekcja z informacjami o transferach
    public ObservableCollection<LVTransfer> LVTransfers
    {
      get
      {
        return lvTransfers;
      }

      set
      {
        lvTransfers = value;
      }
    }

    /// <summary>
    /// Bytes of transfers that finished or were stopped while others remain. The value is added to
    /// both sides of the overall progress so the percentage does not fall back when a done file
    /// leaves the totals, and it is reset to 0 once no rows remain.
    /// </summary>
    private long commonAmendment = 0;

    public int UploadLimit
    {
      get { return uploadLimit; }
      set { uploadLimit = value; }
    }

    public int DownloadLimit
    {
      get { return downloadLimit; }
      set { downloadLimit = value; }
    }

    // lista wątków transferów
    public List<TransferThread> Transfers
    {
      get { return transfers; }
    }
    #endregion public

    
    // dodanie nowego transferu
    public void AddTransfer(Server server, string localName, string remoteName, bool toUpload,
			bool canReplace = false, bool forceResume = false, OnRequestComplete onComplete = null, bool pauseBeforeStarting = false, bool calledByUser = true, bool isVisible = true)
    {
      // The thread gets the current user limit for its direction.
      TransferThread t = new TransferThread(server, localName, remoteName, toUpload, 
				canReplace, (toUpload) ? uploadLimit : downloadLimit, onComplete);
      t.ForceResume = forceResume;
      // Finds the smallest positive ID not used by any thread: with IDs 1, 2 and 4 in use, the
      // loop stops at 3.
      int id = 0;
      bool found;
      do
      {
        id++;
        found = false;
        for (int x = 0; x < transfers.Count; x++)
          if (transfers[x].TransferID == id)
          {
            found = true;
            break;
          }
      } while (found == true);

      t.TransferID = id;
			t.IsVisible = isVisible;
      t.CalledByUser = calledByUser;
      transfers.Add(t);
      // Starts at once while fewer than five rows are shown. Otherwise the transfer waits for the
      // management pass, which starts unstarted rows among the first five after sorting.
      if (lvTransfers.Count < 5)
        t.Start(pauseBeforeStarting);

      // Runs one refresh right away on the UI dispatcher so the new row appears without waiting
      // for the timer.
      if (CoreThread.UIDispatcher != null)
      {
        CoreThread.UIDispatcher.Invoke(new Action(() =>
          {
            refreshTimer_Tick(this, null);
          }));
      }
    }

    // zatrzymuje wątku uploadującego lub downloadującego
    public void StopUploadTransfer(string serverName, string remoteName)
    {
      // Stops the first transfer that matches both the remote name and the server name, whichever
      // direction it runs in. The loop ends after that match, which also keeps the foreach from
      // going on over the list it just changed.
      foreach (TransferThread t in transfers)
      {
        if (t.RemoteName == remoteName)
          if (t.Server.ServerInfo.ServerName == serverName)
          {
            t.Stop();

            foreach (LVTransfer lvt in lvTransfers)
              if (lvt.TransferID == t.TransferID)
              {
                lvt.DoModifyFiles(true, false);
                lvTransfers.Remove(lvt);
                break;
              }

            transfers.Remove(t);

            if (lvTransfers.Count > 0) //jak jakieś pozostaną to będą miały uwzględnione przesunięcie
              commonAmendment += t.Data.FileSize;
            else //jak nie będzie żadnych to resetujemy przesunięcie 
              commonAmendment = 0;
            
            break;
          }
      }
    }

    // sprawdź, czy plik jest w trakcie transferu
    public bool IsFileTransferring(string name, int serverID = -1)
    {
      // Downloads are matched by local path, ignoring case; uploads are matched by exact remote
      // path on the given server.
      foreach (TransferThread t in transfers)
      {
        if (((t.LocalName.ToLower() == name.ToLower()) && !t.Uploading) ||
          ((t.RemoteName == name) && t.Uploading && (t.Server.ID == serverID)))
          return true;
      }

      return false;
    }

    // dodaj pliki istniejące w transferze do listy plików. 
    // Musi tu być ServerID, gdyż w wypadku wgrywania pliku, lokalna
    // scieżka nie odpowiada ścieżce zdalnej.
    public void AddTransferringFiles(List<FileData> files, string path, bool local, int serverID = -1)
    {
      // Local listings are compared in lower case; remote paths are compared as they are.
      if (files == null)
        return;

      if (local)
        path = path.ToLower();

      string fileName;
      string parentName;
      int index;
      foreach (TransferThread t in transfers)
      {
        // A local listing takes downloads and a remote one takes uploads. A remote listing needs a
        // server ID, so with -1 nothing is added.
        if (t.Uploading ^ local)
        {
          if (local || ((serverID != -1) && (t.Server.ID == serverID)))
          {
            fileName = ((local) ? t.LocalName.ToLower() : t.RemoteName);
            parentName = (local) ? FileData.GetParentDirectory(fileName).ToLower() : FileData.GetParentDirectory(fileName);
            if (parentName == path)
            {
              // Finds the file in the listing, or appends a placeholder with the minimum date for
              // a file not yet there.
              index = -1;
              for (int y = 0; y < files.Count; y++)
                if ((((local) ? files[y].FullName.ToLower() : files[y].FullName) == fileName))
                {
                  index = y;
                  break;
                }

              if (index < 0) // nie znaleziono pliku, należy dodać
              {
                index = files.Count;
                files.Add(new FileData()
                {
                  Name = FileData.ExtractFileName(fileName, false),
                  FullName = fileName,
                  Date = new FileDateTime(DateTime.MinValue),
                  IsFolder = false
                });
              }

              // Tags the entry with the transfer and registers it with the matching row, so the
              // row's later syncs update its size, date and icon.
              files[index].TransferID = t.TransferID;
              files[index].Size = new FileSize(t.Data.FileSize, true);

              int lvtIdx = -1;
              for (int i = 0; i < lvTransfers.Count; i++)
                if (lvTransfers[i].TransferID == t.TransferID)
                {
                  lvtIdx = i;
                  break;
                }

              if (lvtIdx >= 0)
                lvTransfers[lvtIdx].AddOnCompleteFile(files[index]);
            }
          }
        }
      }
    }

    /// <summary>
    /// Linear search over the rows; returns null when no row has that ID.
    /// </summary>
    public LVTransfer GetTransferByID(int id)
    {
      foreach (LVTransfer t in lvTransfers)
        if (t.TransferID == id)
          return t;

      return null;
    }

    // odświeża informacje o transferze. Listy transferów i informacji o transferze
    void refreshTimer_Tick(object sender, EventArgs e)
    {
      #region Odświeżanie informacji

      // Counter for the management interval; other code resets it to 0 or -1 to make management
      // run sooner.
      refreshTimer.Tag = (int)refreshTimer.Tag + 1;

      // uśredniona suma prędkości pobierania i wysyłania
      double sumUpload = 0;
      int sumUploadCount = 0;

      double sumDownload = 0;
      int sumDownloadCount = 0;

      // Starts true only when there are transfers, and turns false on any visible unpaused one;
      // the result is passed to App.SetSpeedValues.
      bool canClose = transfers.Count > 0;

      // sumy rozmiarów plików do przesłania i pobrania
      long totalTransfer = 0;
      long totalSize = 0;

      // Walks backwards so that RemoveAt(i) for a finished transfer leaves the lower indices still
      // to visit valid.
      for (int i = transfers.Count - 1; i >= 0; i--)
      {
        TransferThread t = transfers[i];
        // Hidden transfers are left out of the list, the speeds, the totals and canClose.
        if (!t.IsVisible)
          continue;

        if (!t.Paused)
          canClose = false;

        // uśrednianie prędkości
        if (t.Uploading)
        {
          sumUpload += t.Data.CurrentSpeed;
          sumUploadCount++;

          // Only threads with a negative limit feed the upload average. Each tick adds the bytes
          // moved since Offset and the time since TimeOffset.
          if (t.SpeedLimit < 0) // wtedy będzie uśrednianie całkowitej szybkości
            commonUploadSpeed.AddNewData(t.Data.Transferred - t.Data.Offset, DateTime.Now - t.Data.TimeOffset);
        }
        else
        {
          sumDownload += t.Data.CurrentSpeed;
          sumDownloadCount++;

          if (t.SpeedLimit < 0) // wtedy będzie uśrednianie całkowitej szybkości
            commonDownloadSpeed.AddNewData(t.Data.Transferred - t.Data.Offset, DateTime.Now - t.Data.TimeOffset);
        }

        // aktualizowanie sum
        if ((t.Data.FileSize > 0) && (!t.Finished))
        {
          // Only sized, unfinished transfers count towards the overall percentage.
          totalTransfer += t.Data.Transferred;
          totalSize += t.Data.FileSize;
        }

        // odświeżanie listy
        int idxLVT = -1;
        for (int ii = 0; ii < lvTransfers.Count; ii++)
        {
          if (lvTransfers[ii].TransferID == t.TransferID)
          {
            idxLVT = ii;
            break;
          }
        }

        // A thread without a row gets one here; it is synced only from the next tick on.
        if (idxLVT < 0)
        {
          LVTransfer lvt = LVTransfer.FromTransferThread(t);
          idxLVT = lvTransfers.Count;
          lvTransfers.Add(lvt);
        }
        else
        {
          // When a row first gets a positive size, the Tag reset makes the management pass run
          // later in this same tick, because the modulo check comes after this loop.
          if (lvTransfers[idxLVT].NotTransferring)
            if (t.Data.FileSize > 0)
              refreshTimer.Tag = 0; // upewniamy się, że odświeżenie wykona się natychmiast
          lvTransfers[idxLVT].SyncWithTransferThread(t);

          if (t.Finished)
          {
            // Thread and row are removed together; i stays valid because the loop runs downwards.
            transfers.RemoveAt(i);
            lvTransfers.RemoveAt(idxLVT);
            refreshTimer.Tag = 0; // upewniamy się, że odświeżenie wykona się natychmiast

            // dodajemy do sumy przesunięć
            commonAmendment += t.Data.FileSize;

            if (lvTransfers.Count == 0) // jeśli nie ma innych transferów i wszystkie są wykonane, to zresetuj przesunięcie
              commonAmendment = 0;

            // The completion popup shows only when no other user-started transfer remains.
            if (t.CalledByUser)
            {
              bool showEvent = true;
              foreach (TransferThread tt in transfers)
              {
                if (tt.CalledByUser)
                {
                  showEvent = false;
                  break;
                }
              }
              if (showEvent)
                App.ShowEventPopup(EventPopupTypes.Completed);

            }
          }
        }
      }

			// Summed current speeds of the visible transfers, shown in this window and passed to
			// App.
			TransferSpeed upSpeed = new TransferSpeed((int)sumUpload, false);
      TransferSpeed downSpeed = new TransferSpeed((int)sumDownload, false);

      UploadSpeed.Text = upSpeed.ToString();
      DownloadSpeed.Text = downSpeed.ToString();

      // validacja przesunięcia
      totalTransfer += commonAmendment;
      totalSize += commonAmendment;

      // Jeżeli nie ma plików wymagających przesłania, to rzutujemy 0
      int taskbarVal = 0;
      // Example: with two 100 MB files, one finished, the amendment is 100 MB. Having 50 MB of the
      // second file done then shows (50+100)/(100+100) = 75% rather than 50%.
      if (totalSize > 0) 
        taskbarVal = (int)((double)totalTransfer / totalSize * 100);

      // update okna app
			App.SetSpeedValues(upSpeed, downSpeed,
        taskbarVal, (lvTransfers.Count > 0), canClose);

      #endregion Odświeżanie informacji

      // Everything below runs only on ticks where the counter is a multiple of 40.
      if ((int)refreshTimer.Tag % 40 != 0)
        return;

      #region Zarządzanie

      // sortowanie
      if (lvTransfers.Count == 0) return;
      // Selection sort by descending Priority. Items are swapped in place in the
      // ObservableCollection so the list view reorders.
      for (int i = 0; i < lvTransfers.Count - 1; i++)
      {
        int idxMax = i;
        for (int j = idxMax + 1; j < lvTransfers.Count; j++)
          if (lvTransfers[j].Priority > lvTransfers[idxMax].Priority)
            idxMax = j;
        
          LVTransfer t = lvTransfers[idxMax];
          lvTransfers[idxMax] = lvTransfers[i];
          lvTransfers[i] = t;
        }
        // zakolejkowane transfery startują

        int fLimit = (uploadLimit == -1) ? commonUploadSpeed.Value : uploadLimit;
        // With no user limit, the measured average in KB/s serves as the cap used to scale lower
        // priorities.
        int dLimit = (downloadLimit == -1) ? commonDownloadSpeed.Value : downloadLimit;
        
        // -1 marks that no transferring row of that direction has been seen yet.
        double maxUploadPriority = -1, maxDownloadPriority = -1;
        for (int i = 0; i < lvTransfers.Count; i++)
        {
          //uruchom transfery, które nie zostały uruchomione i mieszczą się w 5
          if (!lvTransfers[i].IsStarted && (i < 5))
          {
            TransferThread tt = null;
            foreach (TransferThread t in transfers)
              if (t.TransferID == lvTransfers[i].TransferID)
              {
                tt = t;
                break;
              }

            // Only the first five rows after sorting are started here.
            tt.Start(false);
          }

          // wyszukuj najwyzszy
          if ((maxUploadPriority == -1) && lvTransfers[i].IsUploading && !lvTransfers[i].NotTransferring)
          {
            // Rows are sorted, so the first transferring upload has the highest upload priority
            // and gets the full user limit, which may be -1.
            maxUploadPriority = lvTransfers[i].Priority;
            lvTransfers[i].SpeedLimit = new TransferSpeed(uploadLimit, false);
          }
          else if ((maxDownloadPriority == -1) && !lvTransfers[i].IsUploading  && !lvTransfers[i].NotTransferring )
          {
            maxDownloadPriority = lvTransfers[i].Priority;
            lvTransfers[i].SpeedLimit = new TransferSpeed(downloadLimit, false);
          }
          else if (lvTransfers[i].NotTransferring)
          {
            lvTransfers[i].SpeedLimit = new TransferSpeed(-1, true); //Nie ma pliku do pobrania, priorytet, żeby nie zabierało czasu
          }
          else //w pozostałych przypadkach
          {
            // Other rows get 55% to 100% of the cap, linear in their share of the top priority:
            // equal to the top gives 1, half of it gives 1 - 0.45 × 0.5 = 0.775, and zero gives
            // 0.55. The thread picks the limit up at its next sync.
            double speedPart = 1 - 0.45 * (1 - (lvTransfers[i].Priority / ((lvTransfers[i].IsUploading) ? maxUploadPriority : maxDownloadPriority)));
            lvTransfers[i].SpeedLimit = new TransferSpeed((long)Math.Ceiling(speedPart * ((lvTransfers[i].IsUploading) ? fLimit : dLimit)), false);
          }
        }

      #endregion  Zarządzanie
    }

    #region Obsługa interfeksu

    /// <summary>
    /// Pauses the thread behind each selected row, found by TransferID.
    /// </summary>
    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
      foreach (LVTransfer tr in TransferListView.SelectedItems)
      {
        TransferThread thread = null;
        foreach (TransferThread t in transfers)
          if (t.TransferID == tr.TransferID)
          {
            thread = t;
            break;
          }

        thread.Pause();
      }
    }

    /// <summary>
    /// Resumes the thread behind each selected row, found by TransferID.
    /// </summary>
    private void ResumeButton_Click(object sender, RoutedEventArgs e)
    {
      foreach (LVTransfer tr in TransferListView.SelectedItems)
      {
        TransferThread thread = null;
        foreach (TransferThread t in transfers)
          if (t.TransferID == tr.TransferID)
          {
            thread = t;
            break;
          }

        thread.Resume();
      }
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
      // Asks first; No is the default and cancels.
      if (MessageBox.Show(
        global::UploadFTP.Properties.Resources.StopTransferQuery,
        "UploadFTP", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
        return;

      // Walks the selection from the end, so removing rows, which also drops them from the
      // selection, does not shift the items still to visit.
      for (int i = TransferListView.SelectedItems.Count - 1; i >= 0; i--)
      {
        LVTransfer lvt = (LVTransfer)TransferListView.SelectedItems[i];

        TransferThread thread = null;
        foreach (TransferThread t in transfers)
        {
          if (t.TransferID == lvt.TransferID)
          {
            thread = t;
            break;
          }
        }
        if (thread != null)
        {
          // The attached files are marked as no longer transferring before the row goes away.
          thread.Stop();
          lvt.DoModifyFiles(true);

          lvTransfers.Remove(lvt);
          transfers.Remove(thread);

          if (lvTransfers.Count > 0) //jak jakieś pozostaną to będą miały uwzględnione przesunięcie
            commonAmendment += thread.Data.FileSize;
          else //jak nie będzie żadnych to resetujemy przesunięcie
            commonAmendment = 0;
          
        }
      }
    }

    private void SpeedLimitButton_Click(object sender, RoutedEventArgs e)
    {
      // Topmost is dropped while the dialog is open and restored afterwards. The Tag of -1 then
      // becomes 0 on the next tick, so the new limits are handed out on that tick.
      this.Topmost = false;
      var spe = new SpeedLimits(uploadLimit, downloadLimit);
      if (spe.ShowDialog().Value)
      {
        uploadLimit = spe.UploadLimitSpeed;
        downloadLimit = spe.DownloadLimitSpeed;
      }
      this.Topmost = true;
      
      //Odśwież nowo ustawiony limit prędkości
      refreshTimer.Tag = -1;
    }

    /// <summary>
    /// Unless the app is shutting down, closing only hides the window, so the transfers and the
    /// timer keep running.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
			if (!App.ClosingApp)
			{
				e.Cancel = true;
				this.Hide();
			}
			else
				e.Cancel = false;
    }

    #endregion
  }
}
