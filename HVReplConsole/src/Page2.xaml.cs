/*
 * Backs a settings page that edits replication polling and SMTP notification options and writes
 * them to a configuration file. On Apply, values flow from the form controls into key/value arrays
 * paired by index. The SMTP password goes through the Encryption helper before it is stored, and
 * is decrypted back into the password box on load and on import. Token buttons insert ^Name^
 * placeholders into the subject or body, whichever of those two boxes last had focus. Other
 * handlers send a test mail from the current, unsaved form values, toggle a Windows service, open
 * the day's log in Notepad, and copy the config file out or in.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Mail;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using FirstFloor.ModernUI.Presentation;
using HVReplConsole.Properties;

namespace HVReplConsole
{
    /// <summary>
    /// Interaction logic for Page2.xaml
    /// </summary>
    public partial class Page2 : UserControl
    {
        /// <summary>
        /// Filled only once the page has loaded; before that it is empty, and a test mail would
        /// replace ^hostname^ with an empty string.
        /// </summary>
        private string hostname = "";
        private System.Configuration.Configuration config;
        /// <summary>
        /// The subject or body box that most recently had focus; token buttons insert into it, and
        /// it defaults to the body box when neither has been focused yet.
        /// </summary>
        private TextBox LastFocus;
        private string _defaultSubject = "^HostName^: ^OverAllHlthState^ ";
        private string _defaultBody = "^VMName^ ^ReplState^ ^ReplHlth^ ^PendReplSzMB^ ^AvgReplSzMB^ ^ReplMode^ ^VMId^";
        /// <summary>
        /// Setting keys, in the same order as the values array built in ApplySettings_Click; the
        /// two arrays are paired by index, so reordering one without the other stores values under
        /// the wrong keys.
        /// </summary>
        private string[] _settings = { "ReplPoll", "ReplMode", "SmtpEnableEmail", "SmtpBody", "SmtpFrom", "SmtpHost", "SmtpOutputMode", "SmtpPassword", "SmtpPort", "SmtpSSL", "SmtpSubject", "SmtpTo", "SmtpUsername" };

        public Page2()
        {
            InitializeComponent();
            this.Form.DataContext = new Page2ViewModel();
            // Kept as a field so the password can be read here; Apply, export and import each
            // reload it before use.
            config = Configuration.LoadValues;

            // This prevent a user from cut/pasting invalid input.
            DataObject.AddPastingHandler(TextReplPoll, new DataObjectPastingEventHandler(PasteHandler));

            // Decrypt and populate password box
            try
            {
                // A missing key, a value that fails to decrypt or any other error leaves the
                // password box empty rather than stopping the page from opening.
                TextSmtpPassword.Password = Encryption.ToInsecureString(Encryption.DecryptString(config.AppSettings.Settings["SmtpPassword"].Value));
            }
            catch
            {
                TextSmtpPassword.Password = null;
            }

            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Asks WMI on the local machine for the computer name; if several rows came back, the
            // last one would win.
            ManagementScope scope = new ManagementScope("\\\\.\\root\\cimv2");
            scope.Connect();
            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_ComputerSystem"));
            foreach (ManagementObject mo in moSearcher.Get())
            {
                hostname = mo.Properties["Name"].Value.ToString();
            }

            // Puts the cursor in the poll interval box so the user can type straight away.
            Keyboard.Focus(TextReplPoll);
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Matches any run of non-digits, so marking the event handled drops a typed "a" while
            // a "7" passes through.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Set the Handled property to true to have the event considered handled and prevent spaces from being typed.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private void PasteHandler(object sender, DataObjectPastingEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            string text = e.DataObject.GetData(typeof(string)) as string;
            // The whole paste is rejected if any character is not a digit: "120" pastes, "12a" is
            // cancelled.
            if (regex.IsMatch(text))
            {
                e.CancelCommand();
            }
        }

        private void ApplySettings_Click(object sender, RoutedEventArgs e)
        {
            config = Configuration.LoadValues;
            // IsChecked is a nullable bool, so the check boxes store "True", "False" or an empty
            // string.
            string[] _values = { TextReplPoll.Text, EnumReplMode.Text, BoolSmtpEnableEmail.IsChecked.ToString(), TextSmtpBody.Text, TextSmtpFrom.Text, TextSmtpHost.Text, EnumSmtpOutputMode.Text, TextSmtpPassword.Password, TextSmtpPort.Text, BoolSmtpSSL.IsChecked.ToString(), TextSmtpSubject.Text, TextSmtpTo.Text, TextSmtpUsername.Text };

            // Cycle through our setting array and store our values by key.
            for (int i = 0; i < _settings.Length; i++)
            {
                // Removing first means the Add that follows sets one fresh value for the key,
                // whether or not the file already had it.
                config.AppSettings.Settings.Remove(_settings[i]);
                if (_settings[i] == "SmtpPassword")
                {
                    // If its password encrypt it first!
                    config.AppSettings.Settings.Add(_settings[i], Encryption.EncryptString(Encryption.ToSecureString(_values[i])));
                }
                else
                {
                    config.AppSettings.Settings.Add(_settings[i], _values[i]);
                }
            }

            // Modified mode writes only the changed settings back to the file.
            config.Save(ConfigurationSaveMode.Modified);
        }

        private void Default_Click(object sender, RoutedEventArgs e)
        {
            // Restores the placeholder templates in the form only; nothing is stored until Apply.
            TextSmtpSubject.Text = _defaultSubject;
            TextSmtpBody.Text = _defaultBody;
        }

        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            // When we expand the Script area we want to set up for input!
            if (LastFocus == null)
            {
                LastFocus = TextSmtpBody;
            }
            LastFocus.Focus();

            // Scrolls so the Apply button is visible below the expanded area.
            BtnApply.BringIntoView();
        }

        private void Properties_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;

            if (LastFocus == null)
            {
                LastFocus = TextSmtpBody;
            }
            LastFocus.Focus();

            // No recursive properties in Subject, except hostname.
            if (LastFocus.Name.ToLower() == "TextSmtpSubject".ToLower() && (button.Name.ToLower() != "HostName".ToLower() && button.Name.ToLower() != "OverAllHlthState".ToLower()))
            {
                return;
            }

            // The caret moves past the button's name plus two carets and a trailing space: for a
            // button named VMName at caret 10, it moves to 10 + 6 + 3 = 19, just past "^VMName^ ".
            int pos = LastFocus.CaretIndex + button.Name.Length + 3;

            // Inject ^CMD^ wherever the cursor last was.
            LastFocus.Text = LastFocus.Text.Insert(LastFocus.SelectionStart, "^" + button.Name + "^ ");

            // Preserve Position
            LastFocus.CaretIndex = pos;
        }

        private async void SendTestMail_Click(object sender, RoutedEventArgs e)
        {
            // Builds the message entirely from what is on screen, so a test can be run before the
            // settings are applied.
            SmtpClient client = new SmtpClient();
            MailMessage mailMessage = null;
            try
            {
                // A non-numeric or empty port throws here and ends up in the message box below.
                client.Port = Convert.ToInt32(TextSmtpPort.Text);
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.UseDefaultCredentials = false;
                client.EnableSsl = Convert.ToBoolean(BoolSmtpSSL.IsChecked);
                client.Host = TextSmtpHost.Text;
                client.Credentials = new System.Net.NetworkCredential(TextSmtpUsername.Text, TextSmtpPassword.Password);
            
                string subject = TextSmtpSubject.Text;
                // Only ^hostname^ is replaced, in any letter case; other placeholders and the
                // whole body are sent as literal text.
                Regex rgx = new Regex(@"\^hostname\^", RegexOptions.IgnoreCase);
                subject = rgx.Replace(subject, hostname);

                bool UseHTML;
                // Any output mode whose text contains "HTML" sends an HTML body; everything else
                // is sent as plain text.
                if (EnumSmtpOutputMode.Text.Contains("HTML"))
                {
                    UseHTML = true;
                }
                else
                {
                    UseHTML = false;
                }

                mailMessage = new MailMessage()
                {
                    Body = TextSmtpBody.Text,
                    From = new MailAddress(TextSmtpFrom.Text),
                    IsBodyHtml = UseHTML,
                    Subject = subject,
                };

                // Recipients are separated by commas and empty entries are dropped, so a doubled
                // or trailing comma adds no recipient; To.Add parses each remaining entry as an
                // address.
                string[] _tmp = TextSmtpTo.Text.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in _tmp)
                {
                    mailMessage.To.Add(item);
                }

                // Awaited so the window stays responsive while the server is contacted; a failure
                // comes back through the catch below.
                await client.SendMailAsync(mailMessage);
            }
            catch (Exception ex)
            {
                // A bad setting or a refused send is shown, not lost.
                MessageBox.Show(ex.Message, "Send Test Mail");
            }
            finally
            {
                // mailMessage is still null if an error came before it was built, hence the null
                // check.
                mailMessage?.Dispose();
                client.Dispose();
            }
        }

        private void ServiceToggle_Click(object sender, RoutedEventArgs e)
        {
            // Targets the Windows service by the name given here; Status and Start/Stop below
            // query and control that service.
            ServiceController sc = new ServiceController("IQ Spiral HV Replication Monitor");
            string toggleButtonLabel = ToggleService.Content.ToString();

            try
            {
                // The button's current label, not the service's state, picks the action; the label
                // flips even when the service was already in the requested state, but not when
                // Start or Stop throws, since the exception skips the assignment.
                switch (toggleButtonLabel)
                {
                    case "Start Service":
                        if (sc.Status != ServiceControllerStatus.Running)
                        {
                            sc.Start();
                        }

                        ToggleService.Content = "Stop Service";
                        break;
                    case "Stop Service":
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            sc.Stop();
                        }

                        ToggleService.Content = "Start Service";
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, toggleButtonLabel);
            }
            sc.Dispose();
        }

        private void TextSmtpSubject_GotFocus(object sender, RoutedEventArgs e)
        {
            // Both focus handlers record the box so that later token clicks and expander opens
            // return to it.
            LastFocus = sender as TextBox;
        }

        private void TextSmtpBody_GotFocus(object sender, RoutedEventArgs e)
        {
            LastFocus = sender as TextBox;
        }

        private void Button_OpenLog_Click(object sender, RoutedEventArgs e)
        {
            string Pattern = "yyyyMMdd";
            string Path = Configuration.AssemblyDirectory + "\\Logs" + "\\Service.Log";
            string Directory = System.IO.Path.GetDirectoryName(Path);
            string Filename = System.IO.Path.GetFileNameWithoutExtension(Path);
            string Extension = System.IO.Path.GetExtension(Path);
            string TimeStamp = DateTime.Now.ToString(Pattern);
            // Builds Logs\Service-yyyyMMdd.Log under the assembly directory, so the file opened is
            // the one stamped with today's local date.
            string Output = Directory + "\\" + Filename + "-" + TimeStamp + Extension;

            Process.Start("notepad.exe", Output);
        }

        private void Button_ExportConfig_Click(object sender, RoutedEventArgs e)
        {
            config = Configuration.LoadValues;
            var saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "config file (*.config)|*.config";
            saveFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            saveFileDialog1.FileName = "Service.config";
            if (saveFileDialog1.ShowDialog() == true)
            {
                // Copies the live config file to the chosen path, overwriting any file already
                // there.
                System.IO.File.Copy(Configuration.ConfigFilePath, saveFileDialog1.FileName, true);
            }
        }

        private void Button_ImportConfig_Click(object sender, RoutedEventArgs e)
        {
            var importFileDialog1 = new OpenFileDialog();
            importFileDialog1.Filter = "config file (*.config)|*.config";
            importFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            importFileDialog1.FileName = "Service.config";
            if (importFileDialog1.ShowDialog() == true)
            {
                // Overwrites the live config with the chosen file, then clears and replaces the
                // view model so the bindings re-read the imported values.
                System.IO.File.Copy(importFileDialog1.FileName, Configuration.ConfigFilePath, true);
                this.Form.DataContext = null;
                this.Form.DataContext = new Page2ViewModel();
            }

            // Decrypt and populate password box
            try
            {
                // Runs whether or not a file was imported, so cancelling the dialog just reloads
                // the current password.
                config = Configuration.LoadValues;
                TextSmtpPassword.Password = Encryption.ToInsecureString(Encryption.DecryptString(config.AppSettings.Settings["SmtpPassword"].Value));
            }
            catch
            {
                TextSmtpPassword.Password = null;
            }
        }
    }
}
