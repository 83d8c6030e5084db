/*
 * Shows a drop-down list of the levels of one path, one item per level indented two spaces per
 * depth, under a "/" root item. Setting Directory picks the separator and rebuilds the list,
 * widening the window to fit. Picking an item rebuilds the path up to that level, passes it to
 * folderSelected and fades the popup out. A 300 ms timer hides the popup after the mouse leaves
 * and is stopped when it comes back. EffectShow arms that timer, so a popup the pointer never
 * enters still hides itself.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;


namespace UploadFTP
{
    /// <summary>
    /// Interaction logic for DirectoriesPopup.xaml
    /// </summary>
    public partial class DirectoriesPopup : Window
    {       
        /// <summary>
        /// Opacity when fully shown, and milliseconds for each fade and 10 px slide.
        /// </summary>
        private const double MAX_OPACITY = 0.85;
        private const int ANIMATION_DURATION = 120;

        string directory = "";
        /// <summary>
        /// Becomes '/' when the path holds any '/', else stays backslash;
        /// DirectoryBox_SelectionChanged joins rebuilt paths with it.
        /// </summary>
        char splitter = '\\';

        public string Directory 
        {
            get { return directory; }
            set 
            { 
                directory = value;
                splitter = directory.Contains('/') ? '/' : '\\';
                ParseDirectory();
            }
        }

        /// <summary>
        /// Callback given the rebuilt path; when null, a selection only hides the popup.
        /// </summary>
        public FolderSelectedDelegate folderSelected;

        /// <summary>
        /// Measures text in DirectoryBox's font so the window can be sized to its items.
        /// </summary>
        private Size GetStringSize(string s)
        {
            FormattedText formattedText = new FormattedText(s,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(DirectoryBox.FontFamily, DirectoryBox.FontStyle, DirectoryBox.FontWeight, DirectoryBox.FontStretch),
                DirectoryBox.FontSize,
                new SolidColorBrush(Colors.Black));
            
            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Example: "C:\Data\Logs" gives the items "/", "  C:", "    Data", "      Logs". Empty
        /// segments from leading, doubled or trailing separators are skipped, so item x always
        /// carries exactly 2x leading spaces.
        /// </summary>
        public void ParseDirectory()
        {
            string[] words = directory.Split('\\', '/');

            DirectoryBox.Items.Clear();
            DirectoryBox.Items.Add("/");
            string spaces="";

            double height = GetStringSize("/").Height;

            foreach (string s in words)
            { 
                if(s!="")
                {
                    spaces += "  ";
                    DirectoryBox.Items.Add(spaces + s);
                    Size size = GetStringSize(spaces + s);
                    // The width only grows, to the widest item plus 80; a shorter later path keeps
                    // the wider window.
                    if(Width < size.Width+80)
                    {
                        Width = size.Width+80;         
                    }
                }          
            }

            // The height of "/" serves as the row height: four items give 4 × row + 4.
            Height = DirectoryBox.Items.Count * height + 4;
        }

        public DirectoriesPopup()
        {
            InitializeComponent();
        }

        System.Windows.Threading.DispatcherTimer toHideTimer;      

        /// <summary>
        /// Fires once: the timer is stopped after the first tick.
        /// </summary>
        private void HideList(object sender, EventArgs e)
        {
            EffectHide();
            toHideTimer.Stop();
        }

        //to hide list
        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            // Each leave stops the previous timer and starts a new one, so only the latest 300 ms
            // countdown can hide the popup.
            if (toHideTimer != null)
                toHideTimer.Stop();
            toHideTimer = new System.Windows.Threading.DispatcherTimer();

            toHideTimer.Tick += new EventHandler(HideList);
            toHideTimer.Interval = new TimeSpan(0,0,0,0,300);
            toHideTimer.Start();
        }

        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            if (toHideTimer != null)
            {
                toHideTimer.Stop();
            }
        }

        /// <summary>
        /// Starts transparent and 10 px below TopPos, then fades to 0.85 while sliding up over 120
        /// ms; arming the hide timer here closes it even without a mouse leave.
        /// </summary>
        public void EffectShow(double TopPos)
        {
            this.Opacity = 0;

            System.Windows.Media.Animation.DoubleAnimation opacity = new System.Windows.Media.Animation.DoubleAnimation(MAX_OPACITY, new TimeSpan(0, 0, 0, 0, ANIMATION_DURATION));
            System.Windows.Media.Animation.DoubleAnimation position = new System.Windows.Media.Animation.DoubleAnimation(TopPos + 10, TopPos, new TimeSpan(0, 0, 0, 0, ANIMATION_DURATION));

            this.BeginAnimation(Window.OpacityProperty, opacity);
            this.BeginAnimation(Window.TopProperty, position);

            Window_MouseLeave(this, null);

            this.Show();
        }

        /// <summary>
        /// Reverses EffectShow by fading out and sliding down 10 px; the window is hidden, not
        /// closed, when the fade completes, so it can be shown again.
        /// </summary>
        public void EffectHide() 
        {
            System.Windows.Media.Animation.DoubleAnimation opacity = new System.Windows.Media.Animation.DoubleAnimation(0, new TimeSpan(0, 0, 0, 0, ANIMATION_DURATION));
            System.Windows.Media.Animation.DoubleAnimation position = new System.Windows.Media.Animation.DoubleAnimation(this.Top, this.Top + 10, new TimeSpan(0, 0, 0, 0, ANIMATION_DURATION));

            opacity.Completed +=new EventHandler(opacityAnimation_Completed);

            this.BeginAnimation(Window.OpacityProperty, opacity);
            this.BeginAnimation(Window.TopProperty, position);
        }

        void opacityAnimation_Completed(object sender, EventArgs e)
        {
            this.Hide();
        }

        //select folder and transfer to main window delegate
        private void DirectoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 after ParseDirectory clears the items or nothing is chosen.
            if (DirectoryBox.SelectedIndex < 0)
            {
                return;
            }

            string result="";
            if (splitter == '/') 
            {
                result = splitter.ToString(); 
            }

            // Substring(x*2) strips the depth indent of item x. Example: for "/home/user",
            // choosing index 2 yields "/" + "home/" + "user/" = "/home/user/"; for "C:\Data",
            // choosing index 1 yields "C:\"; index 0 yields "/" or "".
            for(int x=1; x <=  DirectoryBox.SelectedIndex; x++)
            {
                result+= ((string)DirectoryBox.Items[x]).Substring(x*2)+splitter;
            }
            

            if (folderSelected != null)
            {
                folderSelected(result);
            }
            EffectHide();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
