/*
 * Shows a local file's name, size and last-write time, and lets the user change its hidden and
 * read-only flags. The caller fills Properties and LocalFileName before showing the dialog.
 * Window_Loaded copies them into the controls, and OK writes the two checkbox states back into the
 * same Properties object before closing with a true result.
 */
namespace UploadFTP {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    
    
    public partial class LocalFileProperties : System.Windows.Window {
        public FileProperties Properties = new FileProperties();
        public string LocalFileName = "";
        public LocalFileProperties() {
            this.InitializeComponent();
        }
        private void OKButton_Click(object sender, RoutedEventArgs e) {
            this.Properties.IsHidden = IsHidden.IsChecked.Value;
            this.Properties.ReadOnly = IsReadOnly.IsChecked.Value;
            this.DialogResult = true;
            this.Close();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            this.FileName.Text = LocalFileName;
            // Falls back to the NotAvailable resource text when the size renders as an empty
            // string.
            if (this.Properties.Size.ToString() != "") this.FileSize.Text = this.Properties.Size.ToString(); else this.FileSize.Text = UploadFTP.Properties.Resources.NotAvailable;
            this.LastWritingDate.Text = this.Properties.LastWritingTime.ToString();
            this.IsHidden.IsChecked = this.Properties.IsHidden;
            this.IsReadOnly.IsChecked = this.Properties.ReadOnly;
        }
    }
}
