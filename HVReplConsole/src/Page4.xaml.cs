/*
 * Shows the installed license on a page and lets the user replace it. The constructor and both
 * buttons all end in Update_LicenseInfo, which builds a new License, so each call re-reads and
 * re-verifies the file on disk. Importing copies the chosen file over iqshvreplmon.lic in the
 * binary's folder, which is where License reads it.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HVReplConsole
{
    /// <summary>
    /// Interaction logic for Page4.xaml
    /// </summary>
    public partial class Page4 : UserControl
    {

        public Page4()
        {
            InitializeComponent();
            Update_LicenseInfo();
        }

        private void Button_ImportLicense_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog testFile = new Microsoft.Win32.OpenFileDialog();
            testFile.Filter = "config file (*.lic)|*.lic";
            testFile.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            testFile.FileName = "iqshvreplmon.lic";
            // ShowDialog returns a nullable bool; only an explicit true goes on, and a cancel
            // gives false.
            var result = testFile.ShowDialog();
            
            if (result == true)
            {
                // The overwrite flag lets a new license replace an existing one; any copy error
                // goes up to the caller.
                System.IO.File.Copy(testFile.FileName, Configuration.AssemblyDirectory + "\\iqshvreplmon.lic", true);
                Update_LicenseInfo();
            }
        }

        private void Button_RefreshLicense_Click(object sender, RoutedEventArgs e)
        {
            Update_LicenseInfo();
        }

        private void Update_LicenseInfo()
        {
            License license = new License();

            // For an invalid license these values may be null, which leaves the fields blank.
            TxtCompanyName.Text = license.CompanyName;
            TxtKey.Text = license.Key;
            TxtServerName.Text = license.Server;
            if (license.Valid)
            {
                TxtValid.Text = "Yes";
                Color color = (Color)ColorConverter.ConvertFromString("#ffbd33");
                TxtValid.Foreground = new SolidColorBrush(color);
            }
            else
            {
                TxtValid.Text = "No";
                TxtValid.Foreground = new SolidColorBrush(Colors.Firebrick);
            }
        }
    }
}
