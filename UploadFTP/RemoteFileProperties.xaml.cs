/*
 * Shows a remote file's name, size and modification time, and keeps a three-digit permission value
 * such as 755 in step with nine read, write and execute checkboxes. The caller passes properties
 * to ReceiveData, and RefreshData writes the value into the text box, whose TextChanged handler
 * ticks the boxes; ticking a box rewrites the text instead. The shared doNotEditFlag stops the two
 * handlers from triggering each other. A negative value disables the controls, and OK then stores
 * -1.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace UploadFTP
{
    /// <summary>
    /// Logique d'interaction pour RemoteFileProperties.xaml
    /// </summary>
    public partial class RemoteFileProperties : Window
    {
        public FileProperties Properties = new FileProperties();
        public string RemoteFileName = "";

        /// <summary>
        /// Starts true so text changes made while the window is built are ignored; afterwards it is
        /// raised only while one side is being written from the other.
        /// </summary>
        bool doNotEditFlag = true;
        /// <summary>
        /// Set from the last parsed value; it is false when that value was negative, which makes OK
        /// store -1.
        /// </summary>
        bool permissionSupport = true;

        public RemoteFileProperties()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each digit sums 4 for read, 2 for write and 1 for execute of one row, placed as decimal
        /// hundreds, tens and units: user rwx, group r-x, other r-x gives 700 + 50 + 5 = 755.
        /// </summary>
        int GenerateNumbericValue()
        {
            byte permUser = 0, permGroup = 0, permOther = 0;

            // Generate the UNIX value from checkbox values
            // permUser
            if (PUserRead.IsChecked.Value)
                permUser += 4;
            if (PUserWrite.IsChecked.Value)
                permUser += 2;
            if (PUserExecute.IsChecked.Value)
                permUser += 1;

            // permGroup
            permGroup = 0;
            if (PGroupRead.IsChecked.Value)
                permGroup += 4;
            if (PGroupWrite.IsChecked.Value)
                permGroup += 2;
            if (PGroupExecute.IsChecked.Value)
                permGroup += 1;

            // permOther
            permOther = 0;
            if (POtherRead.IsChecked.Value)
                permOther += 4;
            if (POtherWrite.IsChecked.Value)
                permOther += 2;
            if (POtherExecute.IsChecked.Value)
                permOther += 1;

            // return result
            return permUser * 100 + permGroup * 10 + permOther;
        }

        void RefreshCheckBoxes()
        {
            int value = 0;
            
            try
            {
                value = int.Parse(this.PermissionsNumberic.Text);
            } catch (Exception)
            {
                // Unreadable value: leave the checkboxes as they are
                return;
            }

            permissionSupport = value >= 0;

            // Special case : no permission support
            if (!permissionSupport)
            {
                // Clearing the text fires TextChanged again, and that call's parse of the empty
                // string fails, so it returns without touching the boxes.
                PermissionsNumberic.Text = "";
            }
            
            // Enable or disable the text box and all checkboxes
            PermissionsNumberic.IsEnabled = permissionSupport;
            PUserRead.IsEnabled = permissionSupport;
            PUserWrite.IsEnabled = permissionSupport;
            PUserExecute.IsEnabled = permissionSupport;
            PGroupRead.IsEnabled = permissionSupport;
            PGroupWrite.IsEnabled = permissionSupport;
            PGroupExecute.IsEnabled = permissionSupport;
            POtherRead.IsEnabled = permissionSupport;
            POtherWrite.IsEnabled = permissionSupport;
            POtherExecute.IsEnabled = permissionSupport;

            // Abort if no permission support
            if (!permissionSupport)
                return;
            
            // Generate permissions digits
            int userPerm = value / 100;
            int groupPerm = ((value - userPerm * 100) / 10);
            int otherPerm = value - userPerm * 100 - groupPerm * 10;          

            // Fill checkboxes
            this.doNotEditFlag = true;
            // Reads each digit as bits: 6 gives 6/4 = 1 for read, (6%4)/2 = 1 for write and 6%2 =
            // 0 for no execute. The raised flag keeps each Checked or Unchecked event from
            // rewriting the text being typed.
            PUserRead.IsChecked = ((userPerm / 4) == 1);
            PUserWrite.IsChecked = ((userPerm % 4) / 2 == 1);
            PUserExecute.IsChecked = ((userPerm % 2) == 1);
            PGroupRead.IsChecked = ((groupPerm / 4) == 1);
            PGroupWrite.IsChecked = ((groupPerm % 4) / 2 == 1);
            PGroupExecute.IsChecked = ((groupPerm % 2) == 1);
            POtherRead.IsChecked = ((otherPerm / 4) == 1);
            POtherWrite.IsChecked = ((otherPerm % 4) / 2 == 1);
            POtherExecute.IsChecked = ((otherPerm % 2) == 1);
            this.doNotEditFlag = false;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Prefers the typed digits; if they do not parse, the value is rebuilt from the
            // checkboxes.
            if (this.permissionSupport)
            {
                try
                {
                    this.Properties.Permissions = int.Parse(this.PermissionsNumberic.Text);
                }
                catch (Exception)
                {
                    this.Properties.Permissions = this.GenerateNumbericValue();
                }
            }
            else
            {
                // Uses the same negative marker that RefreshCheckBoxes reads as no permission
                // support.
                this.Properties.Permissions = -1;
            }

            this.DialogResult = true;
            this.Close();
        }

        public void RefreshData()
        {
            this.FileName.Text = this.RemoteFileName;
            // A missing or empty size shows the NotAvailable resource text; a null modification
            // time leaves the date text unchanged.
            if (this.Properties.Size != null && this.Properties.Size.ToString() != "")
                this.FileSize.Text = this.Properties.Size.ToString();
            else
                FileSize.Text = UploadFTP.Properties.Resources.NotAvailable;

            if (this.Properties.LastWritingTime != null)
                this.LastWritingDate.Text = this.Properties.LastWritingTime.ToString();

            // Lowering the flag first lets the next assignment fire TextChanged, which parses the
            // value and ticks the checkboxes.
            this.doNotEditFlag = false;
            this.PermissionsNumberic.Text = this.Properties.Permissions.ToString();
        }

        public void ReceiveData(object attributes)
        {
            // A null argument closes the window without changing Properties.
            if (attributes == null)
            {
                this.Close();
                return;
            }

            this.Properties = (FileProperties)attributes;
            this.RefreshData();
            this.OKButton.IsEnabled = true; // OK starts grayed-out until the data has arrived
        }

        private void PermissionsNumberic_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.doNotEditFlag)
                return;
            
            // Refresh checkboxes
            RefreshCheckBoxes();
        }

        private void PermissionsCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (this.doNotEditFlag)
                return;

            // Raised so that writing the text does not run RefreshCheckBoxes from the new value.
            this.doNotEditFlag = true;

            // Replace value
            this.PermissionsNumberic.Text = this.GenerateNumbericValue().ToString();

            this.doNotEditFlag = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Shows the name as soon as the window loads, before any properties arrive through
            // ReceiveData.
            this.FileName.Text = this.RemoteFileName;
        }
    }
}
