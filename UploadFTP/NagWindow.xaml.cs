/*
 * Shows how many trial days remain, or that the trial is over, in a dialog that fades in and out.
 * The Register button opens the registration dialog modally and then fades this window away.
 * Continue only fades it away. Both paths close the window from the fade's Completed handler.
 */
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for NagWindow.xaml
    /// </summary>
    public partial class NagWindow : Window
    {
        int daysLeft = 14;

        public NagWindow(int trialDaysLeft)
        {
            InitializeComponent();
            daysLeft = trialDaysLeft;
        }

        private void GetButton_Click(object sender, RoutedEventArgs e)
        {
            Register reg = new Register();
            reg.ShowDialog();
            HideEffect();
        }

        /// <summary>
        /// The fade starts before ShowDialog, which blocks the caller until HideEffect closes the
        /// window.
        /// </summary>
        public void ShowEffect()
        {
            DoubleAnimation opacity = new DoubleAnimation(0, 0.9, System.TimeSpan.FromMilliseconds(250));
            BeginAnimation(OpacityProperty, opacity);

            ShowDialog();
        }

        public void HideEffect()
        {
            // Fades from the current opacity to 0 and closes only once the animation has
            // completed.
            DoubleAnimation opacity = new DoubleAnimation(0, System.TimeSpan.FromMilliseconds(150));
            opacity.Completed += delegate { Close(); };
            BeginAnimation(OpacityProperty, opacity);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            HideEffect();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Any value of zero or less shows the expiry text instead of a count.
            if (daysLeft > 0)
                DaysLeftTextBlock.Text = string.Format(Properties.Resources.NagDaysLeft, daysLeft);
            else
                DaysLeftTextBlock.Text = Properties.Resources.NagTimeOut;
        }
    }
}
