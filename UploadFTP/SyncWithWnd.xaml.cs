/*
 * A one-field query dialog: the text box gets focus on load, and OK sets DialogResult to true
 * before closing.
 */
using System.Windows;

namespace UploadFTP
{
	public partial class SyncWithWnd : Window
	{
		public SyncWithWnd()
		{
			this.InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            QueryTextBox.Focus();
        }
	}
}
