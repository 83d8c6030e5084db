/*
 * A modal window with buttons that open App's social links in the shell, then fade out and close.
 * ShowEffect fades it in to 0.9 opacity while showing it modally.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace UploadFTP {
    /// <summary>
    /// Interaction logic for SocialLinkWindow.xaml
    /// </summary>
    public partial class SocialLinkWindow : Window {
        public SocialLinkWindow() {
            InitializeComponent();
        }

        private void FacebookButton_Click(object sender, RoutedEventArgs e) {
            System.Diagnostics.Process.Start(App.FacebookLink);

            HideEffect();
        }

        private void TwitterButton_Click(object sender, RoutedEventArgs e) {
            System.Diagnostics.Process.Start(App.TwitterLink);

            HideEffect();
        }

        public void ShowEffect() {
            // The animation starts before ShowDialog because ShowDialog blocks until the window
            // closes.
            var da = new DoubleAnimation(0, 0.9, TimeSpan.FromMilliseconds(250));
            this.BeginAnimation(OpacityProperty, da);

            ShowDialog();
        }

        public void HideEffect() {
            // With only a target value given, the fade starts from the current opacity.
            var da = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));

            // Closing waits until the fade finishes so that it stays visible.
            da.Completed += (s, o) => {
                Close();
            };

            this.BeginAnimation(OpacityProperty, da);
        }
    }
}
