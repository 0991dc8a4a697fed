/*
 * Starts the service by calling its protected OnStart through reflection, with the machine's facts
 * given through WMI_DATA_DIR as a Win32_ComputerSystem file, and learns which check refused the
 * start from the message of the exception thrown. Each test begins from a cleared folder. Config
 * files are written from a set of valid email settings with one key changed, so a refusal can be
 * tied to that key. The licence test signs a licence with a freshly made RSA key and expects the
 * service's and the console's License both to reject it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using SelviTo;
using Xunit;

namespace HVReplMonitor.Tests
{
    /// <summary>
    /// Starts the service as its host does, by calling OnStart. No valid licence exists here, so
    /// every start that passes the other checks ends at the licence check.
    /// </summary>
    public class ServiceStartTests
    {
        /// <summary>
        /// The comparison is exact, so this must match the service's text character for character,
        /// both spaces and all four dots included.
        /// </summary>
        private const string NotLicensed = "The server is not properly licensed.  Service Stopping....";

        public ServiceStartTests()
        {
            Folder.Clear();
        }

        /// <summary>
        /// The default values pass both platform checks, as the tests below show.
        /// </summary>
        private static string Start(string domainRole = "3", string hypervisorPresent = "True")
        {
            // A new folder for each call keeps one start's WMI data from reaching another.
            string wmi = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(wmi);
            // Name=Value lines with no blank line between them, so all three properties belong to
            // one object of the class.
            File.WriteAllText(Path.Combine(wmi, "Win32_ComputerSystem.txt"),
                "Name=HV-HOST01\nDomainRole=" + domainRole + "\nHypervisorPresent=" + hypervisorPresent + "\n");
            Environment.SetEnvironmentVariable("WMI_DATA_DIR", wmi);

            // OnStart is not public, so it is found by reflection; Invoke wraps what it throws in
            // TargetInvocationException, and the inner exception carries the refusal text.
            MethodInfo onStart = typeof(Service1).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance);
            var refused = Assert.Throws<TargetInvocationException>(() => onStart.Invoke(new Service1(), new object[] { new string[0] }));
            return refused.InnerException.Message;
        }

        private static Dictionary<string, string> GoodEmailSettings()
        {
            // The password is encrypted by the console's Encryption, so a start must decrypt what
            // the console stores; with no key changed, these settings reach the licence check.
            return new Dictionary<string, string>
            {
                { "ReplPoll", "5" }, { "ReplMode", "All" }, { "SmtpEnableEmail", "True" }, { "SmtpOutputMode", "CSV Table" },
                { "SmtpBody", "^VMName^ ^ReplHlth^" }, { "SmtpUsername", "monitor" }, { "SmtpHost", "127.0.0.1" },
                { "SmtpFrom", "monitor@example.com" }, { "SmtpTo", "ops@example.com,admin@example.com" },
                { "SmtpSSL", "False" }, { "SmtpPort", "2525" }, { "SmtpSubject", "^HostName^: ^OverAllHlthState^" },
                { "SmtpPassword", HVReplConsole.Encryption.EncryptString(HVReplConsole.Encryption.ToSecureString("s3cret")) }
            };
        }

        [Theory]
        [InlineData("1", "True", "Operating System is not a SERVER operating system.  Service Stopping...")]
        [InlineData("3", "False", "Hypervisor not detected.  Service Stopping...")]
        public void RefusesAMachineThatIsNotAHyperVServer(string domainRole, string hypervisorPresent, string reason)
        {
            Assert.Equal(reason, Start(domainRole, hypervisorPresent));
            // The refusal is the fourth line of today's log, so three lines are written before the
            // platform check fails.
            Assert.EndsWith(reason, File.ReadAllLines(Folder.TodaysLog)[3]);
            // The start is refused before any settings are saved, so no Service.config exists.
            Assert.False(File.Exists(Folder.ConfigFile));
        }

        [Fact]
        public void FreshStartSavesEveryDefaultAndEndsAtTheLicenceCheck()
        {
            Assert.Equal(NotLicensed, Start());

            var settings = SelviTo.Configuration.LoadValues.AppSettings.Settings;
            // Fourteen keys make up the full default set; adding a setting changes this count.
            Assert.Equal(14, settings.Count);
            Assert.Equal("15", settings["ReplPoll"].Value);
            Assert.Equal("Replica", settings["ReplMode"].Value);
            Assert.Equal("False", settings["SmtpEnableEmail"].Value);
            Assert.Equal("False", settings["SmtpSSL"].Value);
            Assert.Equal("HTML Table", settings["SmtpOutputMode"].Value);
            Assert.Equal("^VMName^ ^ReplState^ ^ReplHlth^ ^PendReplSzMB^ ^AvgReplSzMB^ ^ReplMode^ ^VMId^", settings["SmtpBody"].Value);
            Assert.Equal("", settings["SmtpTo"].Value);
            string log = File.ReadAllText(Folder.TodaysLog);
            Assert.Contains("Replication Poll Interval: 15 Minute(s)", log);
            // VMId is the last token of the default body, so its line shows that every token was
            // logged.
            Assert.Contains("Body token: VMId", log);
            Assert.Contains("Sending Email is disabled.", log);
        }

        /// <summary>
        /// Each case changes one key of the good settings; the last two share a general message, so
        /// the exception alone does not tell which setting failed, and "fifteen" gets the same
        /// range message as 0.
        /// </summary>
        [Theory]
        [InlineData("ReplPoll", "0", "Invalid Replication Poll value, out of valid range 1 - 1440.")]
        [InlineData("ReplPoll", "fifteen", "Invalid Replication Poll value, out of valid range 1 - 1440.")]
        [InlineData("ReplMode", "Both", "Unable to set the correct Replication Mode, must be Primary or All")]
        [InlineData("SmtpEnableEmail", "Yes", "Unable to read SmtpEnableEmail value")]
        [InlineData("SmtpTo", "ops@example.com,not an address", "Invalid Configuration, stopping service.")]
        [InlineData("SmtpPort", "65536", "Invalid Configuration, stopping service.")]
        public void RefusesAnInvalidSetting(string key, string value, string reason)
        {
            var settings = GoodEmailSettings();
            settings[key] = value;
            Folder.WriteConfig(settings);

            Assert.Equal(reason, Start());
        }

        [Fact]
        public void EmailSettingsStoredByTheConsolePassToTheLicenceCheck()
        {
            Folder.WriteConfig(GoodEmailSettings());

            Assert.Equal(NotLicensed, Start());
            string log = File.ReadAllText(Folder.TodaysLog);
            // The recipients are logged as stored, commas included, while the password appears
            // neither in plain text nor as a failure to read it.
            Assert.Contains("To: ops@example.com,admin@example.com", log);
            Assert.DoesNotContain("Unable to read the password.", log);
            Assert.DoesNotContain("s3cret", log);
        }

        [Fact]
        public void LicenceThatIsMissingOrNotSignedByTheMakerIsRefused()
        {
            // With no licence file the service's License reads as invalid rather than throwing.
            Assert.False(new SelviTo.Service.Helpers.License().Valid);

            WriteLicenceSignedByAnotherKey();
            var license = new SelviTo.Service.Helpers.License();
            Assert.False(license.Valid);
            // The company name is read although the signature fails, so reading the licence and
            // verifying it are separate steps.
            Assert.Equal("Contoso", license.CompanyName);
            // The console's License rejects the same file, so both parts refuse a signature made
            // with another key.
            Assert.False(new HVReplConsole.License().Valid);
            Assert.Equal(NotLicensed, Start());
        }

        private static void WriteLicenceSignedByAnotherKey()
        {
            // Whitespace is preserved so the text stays as signed; the Server entry uses this
            // machine's upper-cased name, so the machine name is not the reason for rejecting it.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml("<Licenses><ProductName>HV Replication Monitor</ProductName><CompanyName>Contoso</CompanyName>" +
                "<Servers><Server Name=\"" + Environment.MachineName.ToUpper() + "\" Key=\"KEY-1\" /></Servers></Licenses>");
            // A newly made 2048-bit key gives a signature that is well formed but not made by the
            // maker's key.
            var signedXml = new SignedXml(document) { SigningKey = new RSACryptoServiceProvider(2048) };
            // An empty Uri signs the whole document, and the enveloped transform leaves the
            // Signature element out of the digest, so appending it afterwards keeps the signature
            // itself valid.
            var reference = new Reference { Uri = "" };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            document.Save(Folder.LicenseFile);
        }
    }
}
