/*
 * Dialog for creating or editing a scheduled transfer task. A caller either assigns CurrentTask to
 * edit an existing STask, which is changed in place, or calls ResetSessionData to prefill a new
 * one from the main window's directories, active tab selection and active server. Window_Loaded
 * copies the task into the controls, and OKButton_Click validates the fields, writes them back and
 * closes with DialogResult true. Text-change handlers rebuild one path from the other's file name
 * depending on the selected task type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using UploadFTP.Scheduler;
using UploadFTP.Properties;

namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for NewTaskWnd.xaml
    /// </summary>
    public partial class NewTaskWnd : Window
    {
        /// <summary>
        /// Set by ResetSessionData so that Window_Loaded clears the task name after showing it; the
        /// OK check then treats the prefilled name like any new name and rejects it if it is not
        /// unique.
        /// </summary>
        private bool resetFlag = false;

        public NewTaskWnd()
        {
            InitializeComponent();
        }

        private STask currentTask = new STask();
        public STask CurrentTask
        {
            get { return currentTask; }
            set { currentTask = value; }
        }

        public void ResetSessionData()
        {
            currentTask = new STask();
		    // Directory-only defaults; a selection in the active tab below replaces one side and
		    // appends the file name to the other.
		    currentTask.LocalName = App.MainWindowLink.LocalDir;
            currentTask.RemoteName = App.MainWindowLink.RemoteDir;

            FileData local = null, remote = null;

            // A failed selection lookup leaves the value null, so the directory defaults stand.
            try
            {
                local = App.MainWindowLink.LeftFileList.SelectedItem as FileData;
            }
            catch(Exception) { }
            try
            {
                remote = App.MainWindowLink.RightFileList.SelectedItem as FileData;
            }
            catch(Exception) { }

            // The extracted name is appended straight onto the remote directory with no separator
            // inserted; folders get a trailing "/" (and "\\" on the local side below).
            if (local != null && App.MainWindowLink.ActiveFileListTab == (int)FileListType.LOCAL)
            {
                currentTask.LocalName = local.FullName;
    			currentTask.RemoteName += FileData.ExtractFileName(local.FullName, false) + (local.IsFolder ? "/" : "");
                currentTask.IsFolder = local.IsFolder;
                currentTask.Type = SchedulerTask.Upload;
            }
            if (remote != null && App.MainWindowLink.ActiveFileListTab == (int)FileListType.REMOTE)
            {
                currentTask.RemoteName = remote.FullName;
                currentTask.LocalName += FileData.ExtractFileName(remote.FullName, false) + (remote.IsFolder ? "\\" : "");
                currentTask.IsFolder = remote.IsFolder;
                currentTask.Type = SchedulerTask.Download;
            }
            // A negative ActiveServer leaves the new task's default ServerID in place.
            if (App.MainWindowLink.ActiveServer >= 0)
				currentTask.ServerID = ServerList.GetServerLink(App.MainWindowLink.ActiveServer).ID;

            resetFlag = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TaskName.Text = currentTask.Name;
            TaskLocalFileName.Text = currentTask.LocalName;
            TaskRemoteFileName.Text = currentTask.RemoteName;
            // The combo box index is the SchedulerTask value itself, and OKButton_Click casts it
            // back, so the item order must match the enum.
            TaskType.SelectedIndex = (int)currentTask.Type;
            TaskDate.SelectedDate = currentTask.Time;
            TaskHour.Text = currentTask.Time.Hour.ToString();
            // Minutes are padded to two digits, so 5 shows as "05"; the hour is not padded.
            TaskMinute.Text = (currentTask.Time.Minute < 10 ? "0" : "") + currentTask.Time.Minute.ToString();
            TaskIsDirectory.IsChecked = currentTask.IsFolder;

            // fill server list
            Servers.Items.Clear();
            for (int i = 0; i < ServerList.ServersCount; i++)
                Servers.Items.Add(ServerList.GetServerLink(i).ServerInfo.ServerName);
			
            int index = ServerList.IDtoIndex(currentTask.ServerID);
            // An unknown server ID falls back to the first server in the list.
            if (index < 0) index = 0;
            Servers.SelectedIndex = index;

            if (resetFlag)
            {
                currentTask.Name = "";
                resetFlag = false;
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // && binds tighter than ||, so this rejects an empty name, or a name already in use
            // unless it equals the task's current name, which lets an edited task keep its own
            // name.
            if (!Scheduler.Scheduler.IsUnique(TaskName.Text) && TaskName.Text != currentTask.Name ||
                TaskName.Text == "")
            {
                MessageBox.Show(Properties.Resources.NameError, "UploadFTP", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            currentTask.Name = TaskName.Text;
            currentTask.LocalName = TaskLocalFileName.Text;
            currentTask.RemoteName = TaskRemoteFileName.Text;
            currentTask.Type = (SchedulerTask)TaskType.SelectedIndex;
            currentTask.IsFolder = TaskIsDirectory.IsChecked == true;
            // A missing date, non-numeric text, or an out-of-range hour or minute all land in the
            // catch, and the dialog stays open.
            try
            {
                currentTask.Time = new DateTime(TaskDate.SelectedDate.Value.Year,
                                                TaskDate.SelectedDate.Value.Month,
                                                TaskDate.SelectedDate.Value.Day,
                                                int.Parse(TaskHour.Text),
                                                int.Parse(TaskMinute.Text),
                                                0);
            }
            catch(Exception)
            {
                MessageBox.Show(Properties.Resources.DateTimeError, "UploadFTP", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // With no server selected the task stores -1.
            if (Servers.SelectedIndex >= 0)
				currentTask.ServerID = ServerList.GetServerLink(Servers.SelectedIndex).ID;
			else
				currentTask.ServerID = -1;
		
            // Saving always marks the task started and not completed, even when an already
            // completed task is edited.
            currentTask.Started = true;
            currentTask.Completed = false;
            this.DialogResult = true;
            this.Close();
        }

        private void TaskLocalFileName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only while type index 1 is selected does editing the local path regenerate the
            // remote path from the current remote directory; index 0 mirrors this the other way.
            if (TaskType.SelectedIndex == 1)
                TaskRemoteFileName.Text = App.MainWindowLink.RemoteDir + FileData.ExtractFileName(TaskLocalFileName.Text, false);
        }

        private void TaskRemoteFileName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TaskType.SelectedIndex == 0)
                TaskLocalFileName.Text = App.MainWindowLink.LocalDir + FileData.ExtractFileName(TaskRemoteFileName.Text, false);
        }

        private void TaskType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire during InitializeComponent before the text box field is
            // assigned, hence the null check; type index 2 disables the local path.
            if (TaskLocalFileName != null)
                TaskLocalFileName.IsEnabled = TaskType.SelectedIndex != 2;
        }
    }
}
