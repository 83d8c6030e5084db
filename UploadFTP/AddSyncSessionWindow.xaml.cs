/*
 * Edits one SyncSession in a dialog: Window_Loaded copies the session into the controls, and
 * OKButton_Click checks the name, writes the control values back and closes with DialogResult
 * true. The Direction selection decides the Frequency list. Direction 0 gets a single entry and
 * stores Frequency 0. Any other direction gets nine entries and stores the selected index plus
 * one. ResetSessionData must run before the window loads, because the flag it sets is read in
 * Window_Loaded. When App.MainWindowLink.FinalDecision is false and SyncSessionsList already holds
 * exactly two sessions, the window shows a message and closes at once.
 */
using System.Windows;
using System.Windows.Controls;

namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for AddSyncSessionWindow.xaml
    /// </summary>
    public partial class AddSyncSessionWindow : Window
    {
        /// <summary>
        /// Set by ResetSessionData and used once in Window_Loaded, which blanks the session name
        /// after the controls have been filled.
        /// </summary>
        private bool resetFlag=false;

        /// <summary>
        /// Session edited when the caller assigns none, with Direction 0 and Frequency 0.
        /// </summary>
        private SyncSession currentSession = new SyncSession { Name = "Session 1", Direction = 0, Frequency = 0 };             
        public SyncSession CurrentSession
        {
            get { return currentSession; }
            set   { currentSession = value; }
        }

        /// <summary>
        /// Replaces the edited session with a new one, so the dialog creates rather than edits;
        /// call it before the window is shown.
        /// </summary>
        public void ResetSessionData()
        {
            currentSession = new SyncSession();
            resetFlag = true;
        }

        public AddSyncSessionWindow()
        {
            InitializeComponent();
            
        }
        
        /// <summary>
        /// Nine entries in a fixed order: OKButton_Click stores SelectedIndex + 1, so the first
        /// entry saves Frequency 1 and the last saves 9, and RefreshVisualSet undoes that offset.
        /// </summary>
        private void SetComboBoxRemoteItems()
        {
            Frequency.Items.Clear();
            Frequency.Items.Add(UploadFTP.Properties.Resources.SyncEvery5Min);
            Frequency.Items.Add(UploadFTP.Properties.Resources.SyncEvery10Min);
            Frequency.Items.Add(UploadFTP.Properties.Resources.SyncEvery30Min);            
            Frequency.Items.Add(UploadFTP.Properties.Resources.SyncEveryHour);
            Frequency.Items.Add(UploadFTP.Properties.Resources.SyncEvery3Hours);
            Frequency.Items.Add(UploadFTP.Properties.Resources.SyncEvery6Hours);
            Frequency.Items.Add(UploadFTP.Properties.Resources.SyncEvery12Hours);
            Frequency.Items.Add(UploadFTP.Properties.Resources.SyncEveryDay);
            Frequency.Items.Add(UploadFTP.Properties.Resources.SyncOnDemand);

        }

        /// <summary>
        /// The single entry used for direction 0; OKButton_Click saves Frequency 0 for it rather
        /// than an index.
        /// </summary>
        private void SetComboBoxLocalItems()
        {
            Frequency.Items.Clear();
            Frequency.Items.Add(UploadFTP.Properties.Resources.SyncInstantly);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Closing here means the controls below are never filled for this instance.
            if (App.MainWindowLink.FinalDecision == false && SyncSessionsList.Sessions.Count == 2)
            {
                MessageBox.Show(UploadFTP.Properties.Resources.LimitSync, "UploadFTP", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this.Close();
                return;
            }

            SessionName.Text = currentSession.Name;
            // Direction is set before RefreshVisualSet so the Frequency list matches it; changing
            // SelectedIndex can also raise Direction_SelectionChanged, which runs the same
            // refresh.
            Direction.SelectedIndex = currentSession.Direction;
            RefreshVisualSet();

            AskBeforeSyncCheckBox.IsChecked = currentSession.AskBeforeSync;
            BackupBeforeSyncCheckBox.IsChecked = currentSession.BackupFiles;
            IgnoreDateCheck.IsChecked = currentSession.IgnoreDateCheck;

            // The name is cleared only after the text box was filled, so the exemption in
            // OKButton_Click for keeping a session's own name applies only to an edited session
            // and not to a new one.
            if (resetFlag == true) // set session to new
            {
                currentSession.Name = "";
                resetFlag = false;
            }
                      
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Rejects an empty name, or a name already in the list unless it equals the session's
            // current name (an edit that keeps its name).
            if ((!SyncSessionsList.IsUnique(SessionName.Text) && SessionName.Text != currentSession.Name) || SessionName.Text == "")
            {
                MessageBox.Show(UploadFTP.Properties.Resources.NameError, "UploadFTP", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            currentSession.Name = SessionName.Text;
            currentSession.Direction = Direction.SelectedIndex;
            // The casts assume each check box holds true or false; a null IsChecked would throw
            // InvalidOperationException.
            currentSession.AskBeforeSync = (bool)AskBeforeSyncCheckBox.IsChecked;
            currentSession.BackupFiles = (bool)BackupBeforeSyncCheckBox.IsChecked;
            currentSession.IgnoreDateCheck = (bool)IgnoreDateCheck.IsChecked;
           

            if (currentSession.Direction == 0)
            {
                currentSession.Frequency = 0;
            }
            else
            {
                // Example: direction 1 with the third entry selected (index 2) saves Frequency 3.
                currentSession.Frequency = Frequency.SelectedIndex+1;
            }

            // Runs only after every field, Frequency included, has been written.
            currentSession.RefreshAllFiles();

            this.DialogResult = true;
            this.Close();

        }

        private void RefreshVisualSet()
        {
            // Frequency is still null while the XAML is loading, when Direction can raise
            // SelectionChanged before that field is assigned.
            if (Frequency == null) { return; }
            if (Direction.SelectedIndex > 0)
            {
                SetComboBoxRemoteItems();
                // Stored 4 selects index 3; a stored 0 (from a direction-0 session) falls back to
                // index 2, the third entry.
                Frequency.SelectedIndex = currentSession.Frequency > 0 ? currentSession.Frequency - 1 : 2;
            }
            else
            {
                SetComboBoxLocalItems();
                Frequency.SelectedIndex = 0;
            }
        }

        private void Direction_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshVisualSet();            
        }
    }   
}
