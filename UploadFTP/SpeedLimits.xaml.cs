/*
 * Dialog for editing upload and download speed limits, where -1 means unlimited and is shown as
 * "∞". Each checkbox turns its limit on or off; OK parses the text, falls back to -1 on bad input,
 * and closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for SpeedLimits.xaml
    /// </summary>
    public partial class SpeedLimits : Window
    {
        /// <summary>
        /// Any value of zero or more is a limit; -1 means none.
        /// </summary>
        public int UploadLimitSpeed { get; set; }
        public int DownloadLimitSpeed { get; set; }

        public SpeedLimits(int upLim = -1, int dwLim = -1)
        {
            InitializeComponent();
            this.UploadLimitSpeed = upLim;
            this.DownloadLimitSpeed = dwLim;
        }

        /// <summary>
        /// Each checkbox is checked exactly when its limit is zero or more; for example, 0 shows
        /// checked with the text "0", and -1 shows unchecked with "∞".
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UploadLimitCheckBox.IsChecked = UploadLimitSpeed >= 0;
            UploadLimit.Text = UploadLimitSpeed >= 0 ? UploadLimitSpeed.ToString() : "∞";
            DownloadLimitCheckBox.IsChecked = DownloadLimitSpeed >= 0;
            DownloadLimit.Text = DownloadLimitSpeed >= 0 ? DownloadLimitSpeed.ToString() : "∞";
        }

        /// <summary>
        /// A parse failure, such as the text "abc", sets that limit to -1 rather than keeping the
        /// old value.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UploadLimitSpeed = UploadLimitCheckBox.IsChecked.Value ? int.Parse(UploadLimit.Text) : -1;
            }
            catch (Exception)
            {
                UploadLimitSpeed = -1;
            }
            try
            {
                DownloadLimitSpeed = DownloadLimitCheckBox.IsChecked.Value ? int.Parse(DownloadLimit.Text) : -1;
            }
            catch (Exception)
            {
                DownloadLimitSpeed = -1;
            }
            // Setting DialogResult to true is what tells a ShowDialog caller that OK was chosen.
            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Clears the box and focuses it for typing when checked; when unchecked, restores "∞",
        /// which OK never parses.
        /// </summary>
        private void UploadLimitCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            UploadLimit.Text = (UploadLimitCheckBox.IsChecked.Value ? "" : "∞");
            if ((UploadLimitCheckBox.IsChecked.Value))
            {
                UploadLimit.Focus();
            }
        }

        private void DownloadLimitCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            DownloadLimit.Text = (DownloadLimitCheckBox.IsChecked.Value ? "" : "∞");
            if ((DownloadLimitCheckBox.IsChecked.Value))
            {
                DownloadLimit.Focus();
            }
        }
    }
}
