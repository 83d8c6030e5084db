/*
 * Edits the server entry held in currentServer. Window_Loaded copies its values into the fields,
 * and OKButton_Click checks them, writes them back and sets DialogResult only after a
 * ServerCheckConnection dialog succeeds. ResetServerData, called before showing, fills defaults
 * for a new entry and sets resetFlag so that loading clears the stored name afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for AddServerWindow.xaml
    /// </summary>
    public partial class AddServerWindow : Window
    {
        /// <summary>
        /// Must be set or reset before the window is shown; the caller reads the edited values from
        /// it once ShowDialog returns true.
        /// </summary>
        public ServerData currentServer;
        private bool resetFlag;

        public void ResetServerData(bool isQuick = false)
        {
            currentServer.FTPAddress = "ftp..com";
            currentServer.Port = 21;
            currentServer.HomeDirectory = "/";
            currentServer.Username = "anonymous";
            currentServer.Password = "";
            currentServer.ServerName = "Server 1";
            currentServer.SecAuth = false;
            currentServer.IsQuick = isQuick;
            resetFlag = true;
        }


        public AddServerWindow()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // && binds tighter than ||, so the name is refused when it is empty, or when IsUnique
            // is false and it differs from the stored name; keeping "Server 1" while editing that
            // same entry therefore passes.
            if (!ServerList.IsUnique(ServerName.Text) && ServerName.Text != currentServer.ServerName || ServerName.Text == "")
            {
                MessageBox.Show(Properties.Resources.NameError, "UploadFTP", MessageBoxButton.OK,  MessageBoxImage.Asterisk);
                return;
            }
            if (FTPAddress.Text == "")
            {
                MessageBox.Show(Properties.Resources.EmptyFTPAddress, "UploadFTP", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            currentServer.FTPAddress = FTPAddress.Text;
            try
            {
                currentServer.Port = Int32.Parse(Port.Text);
            }
            catch (Exception)
            {
                // Any parse failure, such as "abc", an empty box or a value beyond Int32, falls
                // back to 21.
                currentServer.Port = 21;
            }
            currentServer.HomeDirectory = HomeDirectory.Text;
            currentServer.Username = Username.Text;
            currentServer.Password = Password.Password;
            currentServer.ServerName = ServerName.Text;
            currentServer.SecAuth = UseSecAuth.IsChecked.Value;

            var serverCheckWindow = new ServerCheckConnection() { ServerInfo = currentServer };
            // If the check fails or is cancelled, the window stays open with currentServer already
            // holding the typed values.
            if (!serverCheckWindow.ShowDialog().Value)
                return;

            DialogResult = true;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs before the fields are filled, so a refused window closes without touching
            // currentServer.
            if (!App.MainWindowLink.FinalDecision && ServerList.ServersCount >= 2)
            {
                MessageBox.Show(Properties.Resources.LimitSync, "UploadFTP", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                Close();
                return;
            }

            FTPAddress.Text = currentServer.FTPAddress;
            Port.Text = currentServer.Port.ToString();
            HomeDirectory.Text = currentServer.HomeDirectory;
            Username.Text = currentServer.Username;
            Password.Password = currentServer.Password;
            ServerName.Text = currentServer.ServerName;
            UseSecAuth.IsChecked = currentServer.SecAuth;
            // The text box still shows "Server 1", but clearing the stored name removes the
            // exemption in OKButton_Click, so a new entry that keeps a name already in the list is
            // rejected.
            if (resetFlag)
            {
                currentServer.ServerName = "";
                resetFlag = false;
            }
        }
    }
}
