/*
 * Shows a fading dialog while a background worker tries up to three times to log in to the
 * configured server. Loading the window starts the worker and a 150 ms fade-in. A successful login
 * makes the result true, while a failed one asks the user, showing the last error, whether to keep
 * the settings. Either way the window then fades out over 230 ms, and when the fade ends it sets
 * DialogResult and closes. The button ends the check early with a true result.
 */
namespace UploadFTP
{
    using System;
    using System.ComponentModel;

    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using UploadFTP.Core;

    public partial class ServerCheckConnection : Window
    {
        private BackgroundWorker worker = new BackgroundWorker();

        private FtpClient testClient;

        private string errorMessage = "";

        /// <summary>
        /// Value handed to DialogResult when the fade-out ends; it is set by the completion handler
        /// or by the button.
        /// </summary>
        private bool dResult;

        public ServerCheckConnection()
        {
            InitializeComponent();
        }

        public ServerData ServerInfo
        {
            get;
            set;
        }

        /// <summary>
        /// ServerInfo must be set before the window loads, because the client is built from it
        /// here.
        /// </summary>
        public void ShowEffect()
        {
            testClient = new FtpClient(ServerInfo);
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.WorkerSupportsCancellation = true;
            worker.RunWorkerAsync();

            DoubleAnimation buttonAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
            this.BeginAnimation(OpacityProperty, buttonAnimation);
        }

        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Once the button has cancelled the check, or a finished fade-out has hidden the window,
            // no question is asked and the stored result stands.
            if (this.Visibility == Visibility.Visible && !worker.CancellationPending)
            {
                if ((bool)e.Result)
                {
                    dResult = true;
                }
                else
                {
                    dResult = (MessageBox.Show(String.Format(Properties.Resources.ConnectionTestFail, errorMessage), "UploadFTP", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes);
                }
            }
            HideEffect();
        }

        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = false;
            if (testClient == null)
                return;
            // Each failed attempt overwrites the message, so the prompt shows the last error. The
            // loop stops at the first login that does not throw.
            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    testClient.Login();
                }
                catch(Exception ex)
                {
                    errorMessage = ex.Message;
                    continue;
                }
                break;
            }
            if(testClient.LoggedIn)
            {
                e.Result = true;
                testClient.Close();
            }
        }

        public void HideEffect()
        {
            DoubleAnimation buttonAnimation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(230));
            buttonAnimation.Completed += opacityAnimation_Completed;
            this.BeginAnimation(OpacityProperty, buttonAnimation);
        }


        private void opacityAnimation_Completed(object sender, EventArgs e)
        {
            // Setting DialogResult throws when the window was not opened with ShowDialog; the
            // catch lets Close still run.
            try
            {
                DialogResult = dResult;
                this.Visibility = Visibility.Hidden;
            }
            catch (Exception) { 
            }
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            testClient.Close();
            if(worker.IsBusy)
                worker.CancelAsync();
            dResult = true;
            HideEffect();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Opacity = 0;
            ShowEffect();
        }
    }
}
