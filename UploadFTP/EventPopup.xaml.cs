/*
 * Shows a short status notice that fades in and then hides itself. The constructor sets PopupType,
 * whose enum value indexes the parallel images and messages arrays. EffectShow fades to 0.8 over
 * 300 ms and starts a two-second timer. When the timer ticks it stops and calls EffectHide, which
 * fades out and hides the window without closing it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for EventPopup.xaml
    /// </summary>
    public partial class EventPopup : Window
    {
        private const double MAX_OPACITY = 0.8;
        private const int ANIMATION_DURATION = 300;
        private const int SHOW_DURATION_SEC = 2;

        private EventPopupTypes popupType;

        /// <summary>
        /// The enum's integer value indexes both arrays, so the enum order must match them; a value
        /// outside 0–7 throws IndexOutOfRangeException. Completed shows "UploadFTP" in place of the
        /// please-wait text.
        /// </summary>
        public EventPopupTypes PopupType
        {
            get { return popupType; }
            set
            {
                popupType = value;
                BitmapImage bImage = new BitmapImage();
                bImage.BeginInit();
                bImage.UriSource = new System.Uri(images[(int) value], UriKind.Relative);
                bImage.EndInit();
                this.StatusImage.Source = bImage;
                this.StatusText.Text = messages[(int)value];
                this.PleaseWaitText.Text = (value == EventPopupTypes.Completed ? "UploadFTP" : UploadFTP.Properties.Resources.PleaseWait);
            }
        }

        /// <summary>
        /// Relative pack URIs into this assembly's resources, in the same order as messages.
        /// </summary>
        string[] images = new string[]{    
            "/UploadFTP;component/Images/Popup/PopupDownloading.png",
            "/UploadFTP;component/Images/Popup/PopupUploading.png",
            "/UploadFTP;component/Images/Popup/PopupCompleted.png",
            "/UploadFTP;component/Images/Popup/PopupView.png",
            "/UploadFTP;component/Images/Popup/PopupEdit.png",
            "/UploadFTP;component/Images/Popup/PopupExecuting.png",
            "/UploadFTP;component/Images/Popup/PopupSynchronizing.png",
            "/UploadFTP;component/Images/Popup/PopupUndo.png"
        };

        string[] messages = new string[]{
            UploadFTP.Properties.Resources.PopupDownloading,
            UploadFTP.Properties.Resources.PopupUploading,
            UploadFTP.Properties.Resources.PopupCompleted,
            UploadFTP.Properties.Resources.PopupView,
            UploadFTP.Properties.Resources.PopupEdit,
            UploadFTP.Properties.Resources.PopupExecuting,
            UploadFTP.Properties.Resources.PopupSynchronizing,
            UploadFTP.Properties.Resources.PopupUndo
        };

        /// <summary>
        /// One timer per popup, reused by each EffectShow.
        /// </summary>
        System.Windows.Threading.DispatcherTimer hideTimer = new System.Windows.Threading.DispatcherTimer();

        public EventPopup(EventPopupTypes popupType)
        {
            InitializeComponent();
            PopupType = popupType;
        }

        public void EffectShow()
        {
            this.Opacity = 0;

            System.Windows.Media.Animation.DoubleAnimation opacity = new System.Windows.Media.Animation.DoubleAnimation(MAX_OPACITY, new TimeSpan(0,0,0,0,ANIMATION_DURATION));
            
            this.BeginAnimation(Window.OpacityProperty, opacity);
         
            hideTimer.Interval = TimeSpan.FromSeconds(SHOW_DURATION_SEC);
            hideTimer.Tick += new EventHandler(hideTimer_Tick);                      
            hideTimer.Start();

            this.Show();
        }

        void hideTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each show hide once instead of repeating every two seconds.
            hideTimer.Stop();
            EffectHide();
        }

        public void EffectHide()
        {
            System.Windows.Media.Animation.DoubleAnimation opacity = new System.Windows.Media.Animation.DoubleAnimation(0, new TimeSpan(0, 0, 0, 0, ANIMATION_DURATION));

            opacity.Completed += new EventHandler(opacityAnimation_Completed);

            this.BeginAnimation(Window.OpacityProperty, opacity);
        }

        /// <summary>
        /// Hide rather than Close, so the same popup can be shown again.
        /// </summary>
        void opacityAnimation_Completed(object sender, EventArgs e)
        {
            this.Hide();           
        }     
    }
}
