/*
 * Manages the sync sessions held in the shared SyncSessionsList.Sessions collection and lists
 * their names in SessionsListBox. Every handler relies on list box positions matching collection
 * positions, so one selected index addresses both. Add and delete change both in step, and edit
 * rebuilds the list box. Sync and undo act on the selected session and then show an event popup.
 */
using System.Windows;
using System.Windows.Controls;
using UploadFTP.Properties;

namespace UploadFTP
{
	public partial class SyncCenter : Window
	{
		public SyncCenter()
		{
			this.InitializeComponent();
		}

        /// <summary>
        /// Rebuilds the names from scratch so the list box order matches Sessions again. It runs on
        /// load and after an edit, where a renamed session must be redisplayed.
        /// </summary>
        public void RefreshSessionsList()
        {
            SessionsListBox.Items.Clear();
            foreach (var i in SyncSessionsList.Sessions)
            {
                SessionsListBox.Items.Add(i.Name);
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var wnd = new AddSyncSessionWindow();
            wnd.ResetSessionData();
            if (wnd.ShowDialog().Value)
            {
                SyncSessionsList.Sessions.Add(wnd.CurrentSession);
                SessionsListBox.Items.Add(wnd.CurrentSession.Name);
                // The hint appears once, after the first session is added while
                // ServerList.ShowUIHint is set. Clearing the flag first stops later additions from
                // showing it.
                if (ServerList.ShowUIHint)
                {
                    ServerList.ShowUIHint = false;
                    var hnt = new SyncHint();
                    hnt.ShowEffect();
                }
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshSessionsList();
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            if (SessionsListBox.SelectedIndex < 0)
                return;
            var wnd = new AddSyncSessionWindow();
            wnd.CurrentSession = SyncSessionsList.Sessions[SessionsListBox.SelectedIndex];
            if (wnd.ShowDialog().Value)
            {
                SyncSessionsList.Sessions[SessionsListBox.SelectedIndex] = wnd.CurrentSession;
                RefreshSessionsList();
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (SessionsListBox.SelectedIndex >= 0)
            {
                // The session's files are cleared while it is still reachable by index. The same
                // index then removes it from the collection and the list box; for example,
                // selecting 2 of 3 removes item 2 from both.
                SyncSessionsList.Sessions[SessionsListBox.SelectedIndex].ClearFiles();
                SyncSessionsList.Sessions.RemoveAt(SessionsListBox.SelectedIndex);
                SessionsListBox.Items.RemoveAt(SessionsListBox.SelectedIndex);
            }
        }

        private void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            if (SessionsListBox.SelectedIndex < 0)
                return;
            SyncSessionsList.Sessions[SessionsListBox.SelectedIndex].ForceSynchronize();
            App.ShowEventPopup(EventPopupTypes.Synchronizing);
        }

        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            if (SessionsListBox.SelectedIndex < 0)
                return;
            if (MessageBox.Show(Properties.Resources.UndoQuery, "UploadFTP", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
                return;
            SyncSessionsList.Sessions[SessionsListBox.SelectedIndex].UndoLastSync();
            App.ShowEventPopup(EventPopupTypes.Undo);
        }
	}
}
