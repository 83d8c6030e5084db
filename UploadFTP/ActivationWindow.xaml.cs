/*
 * Runs an activation check on a background worker and records its outcome in the current user's
 * registry. The worker makes up to three attempts. Each one fetches the supported-version list,
 * requires it to hold the marker entry and the running assembly's version, then requests an
 * activation result for the key and ID. On success the completion handler writes the name, key and
 * returned ID to the registry (or, after the user agrees, passes them to a separate administrator
 * executable), may set a social-ad flag and runs an optional callback. On failure it reports the
 * last error and may shut the application down. Loading fades the window in and starts the work;
 * completion or the button fades it out and closes it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Microsoft.Win32;
using System.Management;
using System.Windows.Media.Animation;
using UploadFTP.Core;
using System.Reflection;
using UploadFTP.Properties;

namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for ActivationWindow.xaml
    /// </summary>
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Runs worker_DoWork off the UI thread; its Result is the activation string on success and
        /// stays null on every failure.
        /// </summary>
        private BackgroundWorker worker = new BackgroundWorker();
        public ServerData ServerInfo { get; set; }
        /// <summary>
        /// Caller-supplied action, run only on the success path and only if no registry step threw.
        /// </summary>
        private Action toDoOnComplete = null;
        /// <summary>
        /// Captured in the constructor: key and id are sent for activation, while name and key are
        /// what gets stored or passed on.
        /// </summary>
        private string name, key, id;
        /// <summary>
        /// Holds the reason for the most recent failed attempt; the completion handler shows it
        /// when Result is null and compares it with UnsupportedVersion.
        /// </summary>
        private string errorMessage = "";
        /// <summary>
        /// When true, a failed activation shuts the application down, except in the
        /// unsupported-version case, which DoWork already handles.
        /// </summary>
        private bool exitIfFails;

        /// <summary>
        /// When true, a successful activation also writes the ShowSocialAd value.
        /// </summary>
        private bool showSocial;

        public BackgroundWorker Worker { get { return worker; } }

        public ActivationWindow(string name, string key, string ID, bool exitIfFails = false, bool showSocialFlag = false)
        {
            InitializeComponent();
            this.name = name;
            this.key = key;
            this.id = ID;
            this.exitIfFails = exitIfFails;
            this.showSocial = showSocialFlag;
        }

        /// <summary>
        /// Starts the work first and then fades opacity from 0 to 1 over 150 ms. Cancellation
        /// support must be on because Button_Click calls CancelAsync, which throws
        /// InvalidOperationException when it is off.
        /// </summary>
        public void ShowEffect()
        {
            SilentWorkStart();
            worker.WorkerSupportsCancellation = true;
            DoubleAnimation opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
            this.BeginAnimation(Window.OpacityProperty, opacityAnimation);
        }

        /// <summary>
        /// Stores the callback, subscribes both handlers and starts the worker; it can run without
        /// the window ever showing, in which case no prompts appear.
        /// </summary>
        public void SilentWorkStart(Action toDoOnComplete = null)
        {
            this.toDoOnComplete = toDoOnComplete;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Fades from the current opacity to 0 over 230 ms; the Completed handler then hides and
        /// closes the window.
        /// </summary>
        public void HideEffect()
        {
            DoubleAnimation opacityAnimation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(230));
            opacityAnimation.Completed += new EventHandler(opacityAnimation_Completed);
            this.BeginAnimation(Window.OpacityProperty, opacityAnimation);
        }

        /// <summary>
        /// Raised on the thread that started the worker, so MessageBox and registry work here run
        /// in the UI context; a non-null Result means activation succeeded.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
                if (e.Result != null)
                {
                    RegistryKey regKey = Registry.CurrentUser;
                    try
                    {
                        // Opens Software for writing, then opens or creates each of the two nested
                        // subkeys, so regKey ends at the product key with write access.
                        regKey = regKey.OpenSubKey("Software", true);
                        if (!regKey.GetSubKeyNames().Contains("Evnevia Software"))
                        {
                            regKey = regKey.CreateSubKey("Evnevia Software", RegistryKeyPermissionCheck.ReadWriteSubTree);
                        }
                        else
                        {
                            regKey = regKey.OpenSubKey("Evnevia Software", true);
                        }
                        if (!regKey.GetSubKeyNames().Contains("UploadFTP"))
                        {
                            regKey = regKey.CreateSubKey("UploadFTP", RegistryKeyPermissionCheck.ReadWriteSubTree);
                        }
                        else
                        {
                            regKey = regKey.OpenSubKey("UploadFTP", true);
                        }
                        // The user is asked where to register only when the window is visible;
                        // otherwise the per-user values are written directly.
                        if (Visibility == Visibility.Visible)
                        {
                            if (MessageBox.Show(Properties.Resources.RegChoice, "UploadFTP Registration", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes)
                                == MessageBoxResult.Yes)
                            {
                                // Passes four quoted arguments (a fixed first token, the name, the
                                // key and the activation result) and blocks until that process
                                // exits. The per-user values are then removed; DeleteValue with
                                // false does not throw when a value is absent.
                                var aproc = System.Diagnostics.Process.Start("bin\\UploadFTP Administrator.exe", string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\"", "hash--15-20", name, key, e.Result as string));
                                aproc.WaitForExit();
                                regKey.DeleteValue("UserName", false);
                                regKey.DeleteValue("UserKey", false);
                                regKey.DeleteValue("UserID", false);
                            }
                            else
                            {
                                // A stored UserID of "localmachine" leaves the per-user values
                                // untouched; the default of String.Empty covers a missing value.
                                if ((string)regKey.GetValue("UserID", String.Empty) != "localmachine")
                                {
                                    regKey.SetValue("UserName", name);
                                    regKey.SetValue("UserKey", key);
                                    regKey.SetValue("UserID", e.Result as string);
                                }
                            }
                        }
                        else
                        {
                            if ((string)regKey.GetValue("UserID", String.Empty) != "localmachine")
                            {
                                regKey.SetValue("UserName", name);
                                regKey.SetValue("UserKey", key);
                                regKey.SetValue("UserID", e.Result as string);
                            }
                        }
                        if (showSocial)
                        {
                            regKey.SetValue("ShowSocialAd", true);
                        }
                        // Any exception in this block is swallowed, which also skips the callback.
                        if (toDoOnComplete != null)
                        {
                            toDoOnComplete();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                if (e.Result == null)
                {
                    if (Visibility == Visibility.Visible)
                    {
                        MessageBox.Show(errorMessage, "UploadFTP", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }

                    // The unsupported-version path is excluded because DoWork has already shown
                    // its own message and scheduled shutdown.
                    if (exitIfFails && errorMessage != Properties.Resources.UnsupportedVersion)
                    {
                        MessageBox.Show(Properties.Resources.CouldntConnectAndSync, "UploadFTP", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        try
                        {
                            // App.DoNotAskToClose is set before every Shutdown call in this file.
                            App.DoNotAskToClose = true;
                            App.Current.Shutdown();
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            // The window closes itself after both success and failure when it is showing.
            if (Visibility == Visibility.Visible)
            {
                HideEffect();
            }
        }

        /// <summary>
        /// Makes up to three attempts, leaving at the first non-null activation result or at a
        /// version mismatch. For example, a null result on attempt 1 followed by a string on
        /// attempt 2 ends with that string as Result.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = null;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    var list = MainWindow.GetSupportedVersions();
                    // An empty list, or one without the marker entry, counts as a failed attempt
                    // and moves on to the next iteration.
                    if (list.Count == 0 || !list.Contains("<content=\"versions\">"))
                    {
                        errorMessage = "Unrecognized data.";
                        continue;
                    }
                    // The four-part version string of the running assembly must be one of the
                    // list's entries.
                    string myVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    if (!list.Contains(myVersion))
                    {
                        // The owner is disabled through the UI dispatcher, the message is shown
                        // from this worker thread, and shutdown is queued on the dispatcher. The
                        // break then ends the retries.
                        if (CoreThread.UIDispatcher != null)
                        {
                            CoreThread.UIDispatcher.BeginInvoke(new Action(() =>
                            {
                                if (Owner != null)
                                {
                                    Owner.IsEnabled = false;
                                }
                            }));
                        }
                        MessageBox.Show(Properties.Resources.UnsupportedVersion, "UploadFTP", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        if (CoreThread.UIDispatcher != null)
                        {
                            CoreThread.UIDispatcher.BeginInvoke(new Action(() =>
                            {
                                App.DoNotAskToClose = true;
                                Application.Current.Shutdown();
                            }));
                        }
                        errorMessage = Properties.Resources.UnsupportedVersion;
                        break;
                    }
                    // Runs only after the version check passes; a null result records an error and
                    // lets the loop retry.
                    e.Result = MainWindow.GetActivationResult(key, id);
                    if (e.Result != null)
                    {
                        break;
                    }
                    else
                    {
                        errorMessage = "Activation script error. Please, contact Evnevia Software.";
                    }
                }
                catch (Exception exc)
                {
                    // An exception consumes the attempt and its message becomes the reported error
                    // if no later attempt succeeds.
                    errorMessage = exc.Message;
                }
            }
        }

        /// <summary>
        /// Hides the window, ignoring any error from that, and closes it in every case.
        /// </summary>
        private void opacityAnimation_Completed(object sender, EventArgs e)
        {
            try
            {
                Visibility = Visibility.Hidden;
            }
            catch (Exception)
            {
            }
            this.Close();
        }

        /// <summary>
        /// Cancels a running check, if any, and fades the window out regardless.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (worker.IsBusy)
            {
                worker.CancelAsync();
            }
            HideEffect();
        }

        /// <summary>
        /// Opacity is set to 0 before ShowEffect so that the fade-in starts from fully transparent.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Opacity = 0;
            ShowEffect();
        }
    }
}
