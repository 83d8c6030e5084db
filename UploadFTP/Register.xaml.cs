/*
 * Collects a name and key, hides itself, and passes both with a local identifier to a modal
 * ActivationWindow. It then shows a completion message, starts a new process from this assembly's
 * location and shuts the current application down. Each step is wrapped so a failure goes to
 * MainWindow.ErrorReport with its own code.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for Register.xaml
    /// </summary>
    public partial class Register : Window
    {
        public Register()
        {
            InitializeComponent();
        }

        void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Only exactly empty text is rejected; whitespace-only input passes.
            if (NameField.Text == "" || KeyField.Text == "")
            {
                MessageBox.Show(Properties.Resources.RegEnterData, "UploadFTP", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            try
            {
                // A failure to hide is reported, and the flow still continues to activation.
                this.Hide();
            }
            catch (Exception ex)
            { MainWindow.ErrorReport("#01", ex.Message, false); }
            try
            {
                ActivationWindow ActivationWindow1 = new ActivationWindow(NameField.Text, KeyField.Text, MainWindow.GetLocalID(), false, true);
                ActivationWindow1.ShowDialog();
            }
            catch (Exception ex)
            {
                MainWindow.ErrorReport("#02", ex.Message, true);
            }
            System.Windows.MessageBox.Show(Properties.Resources.RegistrationComplete, "UploadFTP Registration", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            try
            {
                // Set before Shutdown, and the new process starts before the current one exits.
                App.DoNotAskToClose = true;
                System.Diagnostics.Process.Start(Application.ResourceAssembly.Location);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            { MainWindow.ErrorReport("#03", ex.Message, true); }
        }

        private void GetKeyButton_Click(object sender, RoutedEventArgs e)
        {
            // Hands App.OrderLink to Process.Start.
            System.Diagnostics.Process.Start(App.OrderLink);
        }
    }
}
