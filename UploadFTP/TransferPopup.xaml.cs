/*
 * Shows a floating panel with live speed, time left and progress for one transfer. EffectShow
 * fades the panel in, fills the fields and subscribes RefreshData to the transfer's
 * OnDataRefreshed. EffectHide unsubscribes and fades out. BasicTransfer must be set before either
 * call. The hidden flag lets a show that starts during a fade-out stop the pending Hide.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for TransferPopup.xaml
    /// </summary>
    public partial class TransferPopup : Window
    {
        private const double MAX_OPACITY = 0.9;
        private const int ANIMATION_DURATION = 120;

        /// <summary>
        /// Read by the fade-out completion handler, so a later EffectShow can cancel the Hide.
        /// </summary>
        private bool hidden = true;

        //visualized transfer
        public TransferQueue.LVTransfer BasicTransfer
        { get; set; }

        //Fills fields with data like speed, left time, etc.
        private void RefreshData()
        {
            // Returns early when no transfer is assigned, leaving the fields as they were.
            if (BasicTransfer == null) { return; }

            SpeedTextBlock.Text = BasicTransfer.Speed.ToString();
            TimeLeftTextBlock.Text = BasicTransfer.TimeLeft;
            ProgressTextBlock.Text = BasicTransfer.Progress.ToString();

            // Shows a moving bar while the transfer is not actually moving data.
            TransferProgressBar.IsIndeterminate = BasicTransfer.NotTransferring;
            TransferProgressBar.Value = BasicTransfer.Progress;
        }

        public bool Hidden
        {
            get { return hidden; }
        }

        //Show with fade-in animation
        public void EffectShow(double TopPos)
        {
            this.Opacity = 0;

            System.Windows.Media.Animation.DoubleAnimation opacity = new System.Windows.Media.Animation.DoubleAnimation(MAX_OPACITY, new TimeSpan(0, 0, 0, 0, ANIMATION_DURATION));
            System.Windows.Media.Animation.DoubleAnimation position = new System.Windows.Media.Animation.DoubleAnimation(TopPos + 10, TopPos, new TimeSpan(0, 0, 0, 0, ANIMATION_DURATION));

            this.BeginAnimation(Window.OpacityProperty, opacity);
            this.BeginAnimation(Window.TopProperty, position);

            RefreshData();
            hidden = false;
            // Skips Show when the window is still visible, such as in the middle of a fade-out.
            if (Visibility != Visibility.Visible)
            {
                this.Show();
            }
            // Each EffectShow adds one handler and each EffectHide removes one; removing a newly
            // built delegate works because delegate equality compares target and method.
            BasicTransfer.OnDataRefreshed += new TransferQueue.LVTransfer.OnDataRefreshedDelegate(this.RefreshData);
        }

        //Hide with fade-out animation
        public void EffectHide()
        {           
            System.Windows.Media.Animation.DoubleAnimation opacity = new System.Windows.Media.Animation.DoubleAnimation(0, new TimeSpan(0, 0, 0, 0, ANIMATION_DURATION));
            System.Windows.Media.Animation.DoubleAnimation position = new System.Windows.Media.Animation.DoubleAnimation(this.Top, this.Top + 10, new TimeSpan(0, 0, 0, 0, ANIMATION_DURATION));

            opacity.Completed +=new EventHandler(opacityAnimation_Completed);

            this.BeginAnimation(Window.OpacityProperty, opacity);
            this.BeginAnimation(Window.TopProperty, position);
            BasicTransfer.OnDataRefreshed -= new TransferQueue.LVTransfer.OnDataRefreshedDelegate(this.RefreshData);
            hidden = true;
        }

        void opacityAnimation_Completed(object sender, EventArgs e) 
        {
            // EffectShow may have run during the fade-out and set hidden back to false, in which
            // case the window stays up.
            if (hidden == true) { this.Hide(); }            
        }

        public TransferPopup()
        {
            InitializeComponent();
        }
    }
}
