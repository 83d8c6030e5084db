/*
 * Holds process-wide static state and helpers for the WPF application: startup flags read from the
 * command line, a transfer queue and main window reference shared between windows, and a
 * replaceable callback that forwards speed and progress values. At startup the process kills
 * itself if another process with the same executable name is running, then reads the "-minimized"
 * and "lang=" arguments. DoEvents drains queued dispatcher work by pushing a nested frame that a
 * background-priority callback ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using UploadFTP.Scheduler;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);

        //
        // global access variables
        // 
        public static bool StartUpMinimized = false;
        public static bool DoNotAskToClose = false;
        public static string CultureName = null;

        public static readonly string OrderLink = "http://www.vendor.example/order";
        public static readonly string UpdateLink = "http://www.vendor.example/download";
        public static readonly string FacebookLink = "http://www.vendor.example/facebook";
        public static readonly string TwitterLink = "http://www.vendor.example/twitter";
        public static readonly string HelpFileName = "UploadFTP.pdf";

        public static TransferQueue AppTransferQueue;
        public static MainWindow MainWindowLink;
        public static bool ClosingApp = false;

        private static SetSpeedValuesDelegate setSpeedValues = null;
        /// <summary>
        /// Created once and reused by every DoEvents call; ExitFrame receives the frame as its
        /// state argument.
        /// </summary>
        private static System.Windows.Threading.DispatcherOperationCallback exitFrameCallback = new System.Windows.Threading.DispatcherOperationCallback(ExitFrame);
        static public void ShowEventPopup(EventPopupTypes type)
        {
            EventPopup popup = new EventPopup(type);
            popup.EffectShow();
        }

        static public void SetSpeedValues(TransferSpeed upload, TransferSpeed download, int commonProgress, bool inProcess, bool paused)
        {
            // Does nothing until SetSetSpeedValuesDelegate has registered a handler; registering
            // null turns forwarding off again.
            if (setSpeedValues != null)
                setSpeedValues(upload, download, commonProgress, inProcess, paused);
        }

        static public void SetSetSpeedValuesDelegate(SetSpeedValuesDelegate deleg)
        {
            setSpeedValues = deleg;
        }

        static public string CutString(string str, int maxLen)
        {
            // The result never exceeds maxLen, ellipsis included: "abcdefgh" with maxLen 5 gives
            // "ab...". A maxLen below 3 returns the string unchanged.
            if (str.Length > maxLen && maxLen >= 3)
                return str.Substring(0, maxLen - 3) + "...";
            else
                return str;
        }

        static public void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            // Background priority sits below input and render, so ExitFrame runs only after
            // higher-priority pending work has been handled; PushFrame blocks until ExitFrame sets
            // Continue to false.
            var exitOperation = System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, exitFrameCallback, frame);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            // If the frame ended before the exit callback ran, the queued operation is aborted so
            // it does not fire later against a frame that is gone.
            if (exitOperation.Status != System.Windows.Threading.DispatcherOperationStatus.Completed)
            {
                exitOperation.Abort();
            }
        }

        static private object ExitFrame(object state)
        {
            DispatcherFrame frame = state as DispatcherFrame;
            frame.Continue = false;
            return null;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            //
            // Only 1 instance of program can be run
            //
            string pname = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            // Drops the extension, because GetProcessesByName expects a bare process name.
            pname = pname.Substring(0, pname.LastIndexOf('.'));
            List<Process> pl = new List<Process>();
            pl.AddRange(Process.GetProcessesByName(pname).ToList());
            // The list includes the current process, so a count above one means an older instance
            // exists; the newly started one is the one killed.
            if (pl.Count > 1)
                Process.GetCurrentProcess().Kill();

            // Matches only an argument that is exactly "-minimized".
            StartUpMinimized = e.Args.Contains("-minimized");

            for (int i = 0; i < e.Args.Length; i++)
                if (e.Args[i].Contains("lang="))
                {
                    // Takes everything after the first '=' of the first argument containing
                    // "lang=", so "lang=de-DE" gives "de-DE".
                    CultureName = e.Args[i].Substring(e.Args[i].IndexOf("=") + 1);
                    break;
                }
        }
    }
}
