/*
 * Lets the user pick a synchronization session from the shared static list or add a new one. On
 * load the list box gets each session's name in list order, so a list box index is also an index
 * into SyncSessionsList.Sessions. OK stores that index for the caller to read through
 * ChosenSession once the dialog returns true.
 */
namespace UploadFTP {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    
    
    public partial class ChooseSyncSessionWindow : System.Windows.Window {
        /// <summary>
        /// Stays -1 when the dialog is cancelled, and OK with nothing selected also yields -1.
        /// </summary>
        private int chosenSession = -1;
        public ChooseSyncSessionWindow() {
            this.InitializeComponent();
        }
        public int ChosenSession {
            get {
                return chosenSession;
            }
        }
        private void OKButton_Click(object sender, RoutedEventArgs e) {
            chosenSession = this.SessionsListBox.SelectedIndex;
            this.DialogResult = true;
            Close();
        }
        public void RefreshSessionsList() {
            this.SessionsListBox.Items.Clear();
            foreach (SyncSession i in SyncSessionsList.Sessions) this.SessionsListBox.Items.Add(i.Name);
        }
        private void AddButton_Click(object sender, RoutedEventArgs e) {
            AddSyncSessionWindow wnd = new AddSyncSessionWindow();
            wnd.ResetSessionData();
            if (wnd.ShowDialog().Value) {
                // Adds to the shared list and the list box together, so their indexes keep
                // matching.
                SyncSessionsList.Sessions.Add(wnd.CurrentSession);
                this.SessionsListBox.Items.Add(wnd.CurrentSession.Name);
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            RefreshSessionsList();
        }
    }
}
