/*
 * Collects a licence key and a reason, and sends both to MainWindow.RebindSendRequest. The outcome
 * is reported in a message box, and the window closes after either success or failure.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using UploadFTP.Properties;

namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for Rebinding.xaml
    /// </summary>
    public partial class Rebinding : Window
    {
        public Rebinding()
        {
            InitializeComponent();
        }

        private void RebindButton_Click(object sender, RoutedEventArgs e)
        {
            // If either field is empty, the click does nothing and the window stays open.
            if (string.IsNullOrEmpty(KeyField.Text) || string.IsNullOrEmpty(ReasonField.Text))
                return;
            try
            {
                MainWindow.RebindSendRequest(KeyField.Text, ReasonField.Text);
            }
            catch(Exception ex)
            {
                // Any exception is shown by its message, and the window closes without the success
                // notice.
                System.Windows.MessageBox.Show(ex.Message, "UploadFTP Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }
            System.Windows.MessageBox.Show(Properties.Resources.RebindSuccess, "UploadFTP", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
    }
}
