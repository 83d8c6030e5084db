/*
 * Runs a borderless, always-on-top popup that asks whether to synchronize a file now or later. The
 * caller sets SessionName and FileName, then EffectShow fades and slides the window in and shows
 * it modally. Yes or Later stores the answer in ToSync, and EffectHide fades the window out before
 * hiding it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace UploadFTP
{
    /// <summary>
    /// Logique d'interaction pour SyncPopup.xaml
    /// </summary>
    public partial class SyncPopup : Window
    {
        const double MAX_OPACITY = 1.0;
        const int ANIMATION_DURATION = 200; // ms
        /// <summary>
        /// Holds true after Yes and false after Later, for the caller to read once the popup is
        /// hidden.
        /// </summary>
        public bool ToSync;

        public SyncPopup(bool deleteAlert = false)
        {
            InitializeComponent();

            // Shlould we delete desynchronized files ?
            if (deleteAlert)
            {
                // The delete alert only recolors the frame red; the buttons and ToSync work the
                // same way.
                TopGradientPoint.Color = Color.FromRgb(255, 90, 90);
                MainRectangle.Stroke = new SolidColorBrush(Color.FromRgb(200, 40, 40));
            }
        }

        #region Properties for view

        public string SessionName
        {
            set { this.SessionNameTextBlock.Text = value; }
        }

        public string FileName
        {
            set { this.FileNameTextBlock.Text = value; }
        }

        #endregion

        public void EffectShow(double TopPos)
        {
            this.Opacity = 0;
            DoubleAnimation opacityAnimation = new DoubleAnimation(MAX_OPACITY, TimeSpan.FromMilliseconds(ANIMATION_DURATION));
            // Slides from 10 pixels below TopPos up to TopPos while opacity rises from 0 to 1,
            // both over 200 ms. Both animations start before ShowDialog because that call blocks.
            DoubleAnimation topSlideAnimation = new DoubleAnimation(TopPos + 10, TopPos, TimeSpan.FromMilliseconds(ANIMATION_DURATION));
            BeginAnimation(Window.OpacityProperty, opacityAnimation);
            BeginAnimation(Window.TopProperty, topSlideAnimation);
            this.ShowDialog();
        }

        public void EffectHide()
        {
            // Fades out in half the show time, 100 ms, and hides the window only when the fade
            // completes.
            DoubleAnimation opacityAnimation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(ANIMATION_DURATION / 2));
            opacityAnimation.Completed += this.opacityAnimation_Completed;
            BeginAnimation(Window.OpacityProperty, opacityAnimation);
        }

        private void opacityAnimation_Completed(object sender, EventArgs e)
        {
            this.Hide();
        }

        #region Events

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            this.ToSync = false;
            this.EffectHide();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            this.ToSync = true;
            this.EffectHide();
        }

        #endregion
    }
}
