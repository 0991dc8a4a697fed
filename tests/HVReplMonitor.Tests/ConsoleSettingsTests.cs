/*
 * Checks the console's settings view model, its licence check and its password encryption without
 * showing any window. Each test starts from a folder with no config, licence or logs, so building
 * the view model meets a fresh install. Saved values are read back through the service's
 * configuration loader, which ties what the console writes to what the service reads. The last
 * test encrypts with the console's Encryption and decrypts with the service's, so the two must
 * agree on the stored form.
 */
using System.Collections.Generic;
using System.IO;
using HVReplConsole;
using Xunit;

namespace HVReplMonitor.Tests
{
    /// <summary>
    /// The settings page's view model, licence and password store, which run without WPF.
    /// </summary>
    public class ConsoleSettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so clearing here runs before each one;
        /// without it a config saved by an earlier test would replace the defaults that the first
        /// test expects.
        /// </summary>
        public ConsoleSettingsTests()
        {
            Folder.Clear();
        }

        [Fact]
        public void OpeningTheSettingsSavesAndShowsTheDefaults()
        {
            var model = new Page2ViewModel();

            Assert.Equal("15", model.ReplPoll);
            Assert.Equal("Replica", model.ReplSelectedMode.Name);
            Assert.Equal("HTML Table", model.SMTPSelectedMode.Name);
            Assert.Equal("^VMName^ ^ReplState^ ^ReplHlth^ ^PendReplSzMB^ ^AvgReplSzMB^ ^ReplMode^ ^VMId^", model.SmtpBody);
            Assert.False(model.SmtpEnableEmail);
            Assert.Equal("Missing Service", model.ToggleService);
            // Read from Service.config through the service's loader, so constructing the view
            // model alone must have written the file; the boolean and the password are stored as
            // the strings "False" and empty.
            var saved = SelviTo.Configuration.LoadValues.AppSettings.Settings;
            Assert.Equal("Replica", saved["ReplMode"].Value);
            Assert.Equal("False", saved["SmtpSSL"].Value);
            Assert.Equal("", saved["SmtpPassword"].Value);
        }

        [Fact]
        public void ChangingASettingNotifiesItsBinding()
        {
            var model = new Page2ViewModel();
            var changed = new List<string>();
            // The handler is attached after construction, so only the three sets below count; the
            // assertion needs exactly one event per set, in the order they were made.
            model.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            model.ReplPoll = "30";
            model.SmtpEnableEmail = true;
            model.SmtpTo = "ops@example.com";

            Assert.Equal(new[] { "ReplPoll", "SmtpEnableEmail", "SmtpTo" }, changed);
        }

        [Fact]
        public void ReplPollIsRequiredAndBetweenOneAndADay()
        {
            var model = new Page2ViewModel();

            // The indexer returns null for a valid value and the message text otherwise; the
            // default of 15 passes.
            Assert.Null(model["ReplPoll"]);
            model.ReplPoll = "";
            Assert.Equal("Required value", model["ReplPoll"]);
            model.ReplPoll = "0";
            Assert.Equal("Minutes: 1 to 1440", model["ReplPoll"]);
            model.ReplPoll = "1441";
            Assert.Equal("Minutes: 1 to 1440", model["ReplPoll"]);
            // Text that is not a number gets the range message, not "Required value", so only the
            // empty string counts as missing.
            model.ReplPoll = "ten";
            Assert.Equal("Minutes: 1 to 1440", model["ReplPoll"]);
            // 1440 minutes is one day; the upper bound is inclusive, while 1441 fails.
            model.ReplPoll = "1440";
            Assert.Null(model["ReplPoll"]);
        }

        [Fact]
        public void SmtpSettingsAreCheckedOnlyWhileEmailIsOn()
        {
            // Set while email is off, so none of these faults shows yet; an empty SmtpHost is
            // reported only once SmtpEnableEmail turns true.
            var model = new Page2ViewModel { SmtpPort = "65536", SmtpFrom = "nobody", SmtpTo = "ops@example.com,,not an address" };
            Assert.Null(model["SmtpHost"]);
            Assert.Null(model["SmtpPort"]);
            Assert.Null(model["SmtpTo"]);

            model.SmtpEnableEmail = true;
            Assert.Equal("Required", model["SmtpHost"]);
            Assert.Equal("Max 65535", model["SmtpPort"]);
            Assert.Equal("Invalid Email Address", model["SmtpFrom"]);
            Assert.Equal("Invalid Email Address", model["SmtpTo"]);
            // A port that is not a number gets the same "Max 65535" message as one that is too
            // large.
            model.SmtpPort = "smtp";
            Assert.Equal("Max 65535", model["SmtpPort"]);

            model.SmtpHost = "127.0.0.1";
            model.SmtpPort = "25";
            model.SmtpFrom = "monitor@example.com";
            // The empty item between the two commas is not counted as an invalid address, so the
            // list passes.
            model.SmtpTo = "ops@example.com,,admin@example.com";
            Assert.Null(model["SmtpHost"]);
            Assert.Null(model["SmtpPort"]);
            Assert.Null(model["SmtpFrom"]);
            Assert.Null(model["SmtpTo"]);
        }

        [Fact]
        public void ThePageRefusesAMissingLicence()
        {
            // With the folder cleared there is no licence file; the licence reads as invalid with
            // no company name rather than throwing.
            var license = new License();

            Assert.False(license.Valid);
            Assert.Null(license.CompanyName);
        }

        [Fact]
        public void APasswordStoredByTheConsoleIsReadByTheService()
        {
            string stored = Encryption.EncryptString(Encryption.ToSecureString("s3cret"));

            // The stored form must differ from the plain text, and only the service's decryption
            // turns it back.
            Assert.NotEqual("s3cret", stored);
            Assert.Equal("s3cret", SelviTo.Encryption.ToInsecureString(SelviTo.Encryption.DecryptString(stored)));
        }
    }
}
