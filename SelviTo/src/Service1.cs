/*
 * Runs as a Windows service that refuses to start unless the WMI domain role is a server role and
 * a hypervisor is present, then loads app settings, adding and saving defaults for any missing
 * keys, and validates them into private fields. A one-shot timer drives monitoring: each tick
 * rechecks the license, prunes dated log files, queries replication info through
 * GetReplicationInfo, and turns each VM into a table row or text line. Per-VM health and state are
 * kept in two dictionaries across ticks. A change sets a flag that logs the table and, if email is
 * enabled, mails it through the Mail helper. OnStart must finish before the first tick, because
 * the handler relies on the tokens, columns and helpers it builds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Management;
using System.Management.Automation;
using System.Net.Mail;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using SelviTo.Service.Helpers;

namespace SelviTo
{
    /// <summary>
    /// Keeps all configuration and monitoring state in instance fields; OnStart fills them once and
    /// myTimer_Elapsed reads and updates them on every tick.
    /// </summary>
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Milliseconds in one minute; the configured poll count in minutes is multiplied by it to
        /// get the timer interval, e.g. 15 becomes 900000 ms.
        /// </summary>
        private int _Minutes = 60000;
        /// <summary>
        /// Poll interval in milliseconds, between 60000 (1 minute) and 86400000 (1440 minutes) once
        /// OnStart has validated it.
        /// </summary>
        private int _ReplPoll;
        /// <summary>
        /// Lower-cased to all, primary or replica before being passed to GetReplicationInfo.Update.
        /// </summary>
        private string _ReplMode;
        private bool _SmtpEnableEmail;
        private string _SmtpBody;
        private string _SmtpFrom;
        private string _SmtpHost;
        private string _SmtpOutputMode;
        private string _SmtpPassword;
        private int _SmtpPort;
        private bool _SmtpSSL;
        /// <summary>
        /// True when the output mode contains html; chooses between the HTML and CSV table builders
        /// and is passed to SendMail.
        /// </summary>
        private bool _SmtpHTML;
        private string _SmtpSubject;
        private string[] _SmtpTo;
        private string _SmtpUsername;

        /// <summary>
        /// Log folder beside the assembly; pruning scans it for dated Service-*.log files.
        /// </summary>
        private string _ServiceLogDir;
        private string _ServiceLogFullPath;

        private System.Configuration.Configuration config;
        /// <summary>
        /// Holds one string column per body token in table modes; cleared and refilled with one row
        /// per VM on every tick.
        /// </summary>
        private DataTable _dtReplData = new DataTable();
        private HTML _makeHTML;
        private CSV _makeCSV;
        private string _hostName = Environment.MachineName;
        /// <summary>
        /// Reset to Normal each tick and set to Degraded if any VM reports a health other than
        /// Normal; substituted into the subject.
        /// </summary>
        private string _overAllHealthState;
        /// <summary>
        /// Last seen replication health per VMId, kept across ticks so that only changes trigger a
        /// report.
        /// </summary>
        private Dictionary<string, string> _replHealthDictionary = new Dictionary<string, string>();
        /// <summary>
        /// Last recorded replication state per VMId; always updated together with the health entry.
        /// </summary>
        private Dictionary<string, string> _replStateDictionary = new Dictionary<string, string>();
        private Collection<ReplicationInfo> _replicationInfo;
        /// <summary>
        /// Set during a tick when any VM's health, or a non-Normal VM's state, differs from what
        /// was stored; gates logging of the table and the email.
        /// </summary>
        private bool _stateChange;
        private Log _svcLog;
        private Mail _svcMail;
        private System.Timers.Timer _svcTimer;
        /// <summary>
        /// Property names taken from between caret pairs in SmtpBody, in order; they name the table
        /// columns in table modes and are looked up on ReplicationInfo by reflection.
        /// </summary>
        private List<string> _SmtpBodyTokens = new List<string>();
        private string[] _validProperties = new string[]{
                         "AvgReplLatency"
                        ,"AvgReplSzMB"
                        ,"CurrReplicaSvrName"
                        ,"CurrTaskName"
                        ,"CurrTaskPctComplete"
                        ,"FailedOverReplType"
                        ,"HostName"
                        ,"InitReplSzMB"
                        ,"LastAppliedLogTime"
                        ,"LastReplTime"
                        ,"LastReplType"
                        ,"LastTestFailoverInitTime"
                        ,"LastVSSSnapTime"
                        ,"MaxReplLatency"
                        ,"MaxReplSzMB"
                        ,"MissedReplCount"
                        ,"MonEndTime"
                        ,"MonStartTime"
                        ,"OverAllHlthState"
                        ,"PendReplSzMB"
                        ,"PrimSvrName"
                        ,"ReplicaSvrName"
                        ,"ReplDisks"
                        ,"ReplErrors"
                        ,"ReplHlth"
                        ,"ReplHlthDetails"
                        ,"ReplMode"
                        ,"ReplRelationship"
                        ,"ReplState"
                        ,"SuccessReplCount"
                        ,"TestVM"
                        ,"VMId"
                        ,"VMName"
                        ,"VMSnapId"
                        ,"VMSnapName"};

        /// <summary>
        /// Only these two tokens are substituted in the subject, and only when written with this
        /// exact case.
        /// </summary>
        private string[] _validSubProperties = new string[] {"HostName","OverAllHlthState"};
        /// <summary>
        /// Keys that OnStart makes sure exist in appSettings, adding a default for each one that is
        /// missing.
        /// </summary>
        private string[] _settings = new string[] { "ReplPoll", "ReplMode", "SmtpEnableEmail","SmtpHTML", "SmtpBody", "SmtpFrom", "SmtpHost", "SmtpOutputMode", "SmtpPassword", "SmtpPort","SmtpSSL","SmtpSubject","SmtpTo","SmtpUsername" };
        private string version;
        private System.ComponentModel.IContainer components;

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            //Setup the Service Logging configuration
            _ServiceLogDir = Configuration.AssemblyDirectory + "\\Logs";
            _ServiceLogFullPath = _ServiceLogDir + "\\Service.Log";
            _svcLog = new Log(_ServiceLogFullPath);
            _svcLog.Write("Initializing...");
            _svcLog.Write("Using Hyper-V HostName: " + _hostName);

            //Get version number
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            version = executingAssembly.GetName().Version.ToString();
            _svcLog.Write("v. " + version);

            //Check OperatingSystem to see if this is not a server SKU, if so stop the service
            ManagementScope _machineScope = new ManagementScope(@"\\.\root\cimv2");
            _machineScope.Connect();
            ManagementObjectSearcher oMachineObject = new ManagementObjectSearcher(_machineScope, new ObjectQuery("SELECT * FROM Win32_ComputerSystem"));
            int domainRole = 0;
            bool hyperVisorPresent = false;
            foreach (ManagementObject m in oMachineObject.Get())
            {
                // DomainRole 0 and 1 are workstation roles and 2 to 5 are server roles, so
                // anything below 2 is rejected.
                domainRole = Convert.ToInt32(m.Properties["DomainRole"].Value);
                hyperVisorPresent = Convert.ToBoolean(m.Properties["HypervisorPresent"].Value);
            }

            if (domainRole < 2)
            {
                _svcLog.Write("Operating System is not a SERVER operating system.  Service Stopping...");
                // Throwing from OnStart makes the service fail to start, so the reason is written
                // to the service log first.
                throw new Exception("Operating System is not a SERVER operating system.  Service Stopping...");
            }

            //Check to see if HyperVisor is running on this node
            if (!hyperVisorPresent)
            {
                _svcLog.Write("Hypervisor not detected.  Service Stopping...");
                throw new Exception("Hypervisor not detected.  Service Stopping...");
            }

            //Read the configuration file
            _svcLog.Write("Reading Configuration Settings");
            // Loaded before the loop so that missing keys can be added to it and saved.
            config = Configuration.LoadValues;
            for (int i = 0; i < _settings.Length; i++)
            {
                try
                {
                    // A missing key returns null, so reading Value throws and the catch adds a
                    // default; the value read here is not used.
                    string temp = config.AppSettings.Settings[_settings[i]].Value;

                }
                catch
                {
                    // Defaults are a 15 minute poll, Replica mode, a token body, email and SSL
                    // off, and HTML table output; every other key is added empty.
                    switch (_settings[i])
                    {
                        case "ReplPoll":
                            config.AppSettings.Settings.Add(_settings[i], "15");
                            break;
                        case "ReplMode":
                            config.AppSettings.Settings.Add(_settings[i], "Replica");
                            break;
                        case "SmtpBody":
                            config.AppSettings.Settings.Add(_settings[i], "^VMName^ ^ReplState^ ^ReplHlth^ ^PendReplSzMB^ ^AvgReplSzMB^ ^ReplMode^ ^VMId^");
                            break;
                        case "SmtpEnableEmail":
                        case "SmtpSSL":
                            config.AppSettings.Settings.Add(_settings[i], "False");
                            break;
                        case "SmtpOutputMode":
                            config.AppSettings.Settings.Add(_settings[i], "HTML Table");
                            break;
                        default:
                            config.AppSettings.Settings.Add(_settings[i], "");
                            break;
                    }

                }
            }

            // Writes the added defaults back to the configuration file, so later reads and the
            // console see every key.
            config.Save(System.Configuration.ConfigurationSaveMode.Modified);

            //Get Poll Replication Frequency within valid range 1 - 1440
            try
            {
                // Non-numeric text throws in Convert and lands in the same catch as an
                // out-of-range value; e.g. 0 gives 0 ms, which is below 60000 and is rejected.
                _ReplPoll = Convert.ToInt32(config.AppSettings.Settings["ReplPoll"].Value) * _Minutes;
                _svcLog.Write("Replication Poll Interval: " + _ReplPoll / _Minutes + " Minute(s)");
                if (_ReplPoll > (_Minutes * 1440) || _ReplPoll < _Minutes)
                    throw new Exception("Replication Poll Frequency is out of valid range 1 - 1440.");
            }
            catch
            {
                _svcLog.Write("Invalid Replication Poll Frequency value, out of valid range 1 - 1440.  Use the HV Replication Monitor Console to correct invalid entries.");
                throw new Exception("Invalid Replication Poll value, out of valid range 1 - 1440.");
            }

            //Get Replication Mode
            try
            {
                _ReplMode = config.AppSettings.Settings["ReplMode"].Value;
                _svcLog.Write("Replication Mode: " + _ReplMode);
                if (String.IsNullOrWhiteSpace(_ReplMode)) throw new Exception("Invalid Replicatoin Mode, cannot be empty");
                // Lower-cased so the check accepts any capitalization and the helper always
                // receives all, primary or replica.
                _ReplMode = _ReplMode.ToLower();
                switch (_ReplMode)
                {
                    case "all":
                    case "primary":
                    case "replica":
                        break;
                    default:
                        throw new Exception("Invalid Replication Mode");
                }
            }
            catch
            {
                _svcLog.Write("Replication Mode is invalid, choose Primary, Replic, All");
                throw new Exception("Unable to set the correct Replication Mode, must be Primary or All");
            }

            //Get Smtp Output_Mode and determine whether it is custom text, custom html, html table, or csv table
            try
            {
                _SmtpOutputMode = config.AppSettings.Settings["SmtpOutputMode"].Value;
                _svcLog.Write("Email Configuration: " + _SmtpOutputMode);
                if (String.IsNullOrWhiteSpace(_SmtpOutputMode))
                {
                    throw new Exception("SmtpFrom cannot be null or empty.");
                }
                // Only four modes are accepted; an empty or unknown value is logged by the catch
                // but does not stop the service.
                switch (_SmtpOutputMode.ToLower())
                {
                    case "html table":
                    case "csv table":
                    case "custom html":
                    case "custom text":
                        break;
                    default:
                        throw new Exception("Unable to read the SmtpOutputMode.");
                }

                // Both html table and custom html set the HTML flag; csv table and custom text
                // leave it false.
                if (_SmtpOutputMode.ToLower().Contains("html"))
                {
                    _svcLog.Write("HTML mode is: " + true);
                    _SmtpHTML = true;
                }
            }
            catch
            {              
                _svcLog.Write("Unable to read determine the type of Email body");
            }

            //Get the Smtp Body and determine whether the tokens are valid
            try
            {
                _SmtpBody = config.AppSettings.Settings["SmtpBody"].Value;
                _svcLog.Write("Body:" + _SmtpBody);
            }
            catch
            {
                _svcLog.Write("Unable to read settings in Subject");
            }

            // The lazy match pairs carets left to right: ^VMName^ ^ReplState^ yields the tokens
            // VMName and ReplState, and the space between them is not captured.
            string pattern = @"\^(.*?)\^";
            MatchCollection matches = Regex.Matches(_SmtpBody, pattern);
           
            bool foundValidTokens = false;
            
            foreach (Match match in matches)
            {
                _SmtpBodyTokens.Add(match.Groups[1].Value);
                _svcLog.Write("Body token: "+match.Groups[1].Value);
                foundValidTokens = true;
            }

            // Only warns; with no tokens a table has no columns, and a text body is sent unchanged
            // once for each VM.
            if (!foundValidTokens)
            {
                _svcLog.Write("Warning, no valid tokens found in the body, there must be at least 1.");
            }



            //Determine whether emailing is enabled or disabled, true = enabled, false = disabled
            try
            {
                // Convert.ToBoolean accepts True or False in any case; any other text throws and
                // stops the service.
                _SmtpEnableEmail = Convert.ToBoolean(config.AppSettings.Settings["SmtpEnableEmail"].Value);
                _svcLog.Write("Enable Email Alerts: " + _SmtpEnableEmail);
            }
            catch
            {
                _svcLog.Write("Unable read whether, or not, sending email is enabled, stopping service.  Use the HV Replication Monitor Console to correct invalid entries.");
                throw new Exception("Unable to read SmtpEnableEmail value");
            }

            // Collects failures so that every invalid SMTP setting is logged before the service
            // stops once.
            bool badConfig = false;

            //
            // If Email is enabled, then read in the remaining smtp settings.
            //
            if (_SmtpEnableEmail)
            {

                //Get Smtp Username
                try
                {

                    _SmtpUsername = config.AppSettings.Settings["SmtpUsername"].Value;
                    _svcLog.Write("Username: " + _SmtpUsername);

                    if (String.IsNullOrWhiteSpace(_SmtpUsername))
                    {
                        throw new Exception("SmtpUsername cannot be null or empty.");
                    }
                }
                catch
                {

                    _svcLog.Write("Invalid Username: <blank>.");
                    badConfig = true;
                }
                //Get Smtp Password
                try
                {
                    // The stored value is decrypted through the Encryption helper; any failure,
                    // including a missing key, marks the configuration bad, and the password is
                    // never written to the log.
                    _SmtpPassword = Encryption.ToInsecureString(Encryption.DecryptString(config.AppSettings.Settings["SmtpPassword"].Value));
                }
                catch
                {
                    
                    _svcLog.Write("Unable to read the password.");
                    badConfig = true;
                }

                //Get Smtp Host
                try
                {

                    _SmtpHost = config.AppSettings.Settings["SmtpHost"].Value;
                    _svcLog.Write("SMTP Host: " + _SmtpHost);

                    if (String.IsNullOrWhiteSpace(_SmtpHost))
                    {
                        throw new Exception("SmtpHost cannot be null or empty.");
                    }
                }
                catch
                {
                    _svcLog.Write("Unable to read the SmtpHost.");
                    badConfig = true;
                }
                //Get Smtp From
                try
                {

                    _SmtpFrom = config.AppSettings.Settings["SmtpFrom"].Value;
                    _svcLog.Write("From: " + _SmtpFrom);

                    if (String.IsNullOrWhiteSpace(_SmtpFrom))
                    {
                        throw new Exception("SmtpFrom cannot be null or empty.");
                    }
                    else
                    {
                        // Constructing MailAddress serves only as a format check; an invalid
                        // address throws and the catch counts it as bad configuration.
                        MailAddress f = new MailAddress(_SmtpFrom);
                    }
                }
                catch
                {
                    _svcLog.Write("Invalid SmtpFrom Address(es).");
                    badConfig = true;
                }
                //Get Smtp To
                try
                {
                    string temp = config.AppSettings.Settings["SmtpTo"].Value;
                    _svcLog.Write("To: " + temp);
                    if (String.IsNullOrWhiteSpace(temp))
                    {
                        throw new Exception("SmtpTo cannot be null or empty.");
                    }
                    else
                    {
                        // Splits on commas and drops empty entries, so a doubled or trailing comma
                        // adds no recipient; each remaining entry is then format-checked.
                        _SmtpTo = temp.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        foreach (string to in _SmtpTo)
                        {
                            MailAddress t = new MailAddress(to);
                        }
                    }
                }
                catch
                {
                    _svcLog.Write("Invalid SmtpTo Address(es).");
                    badConfig = true;
                }
                //Get Smtp SSL/TLS Usage
                try
                {
                    _SmtpSSL = Convert.ToBoolean(config.AppSettings.Settings["SmtpSSL"].Value);
                    _svcLog.Write("Use SSL/TLS: " + _SmtpSSL);
                }
                catch
                {
                    _svcLog.Write("Unable to determine the value of SSL / TLS usage.");
                    badConfig = true;
                }
                //Get Smtp Port
                try
                {

                    _SmtpPort = Convert.ToInt32(config.AppSettings.Settings["SmtpPort"].Value);
                    _svcLog.Write("Port: " + _SmtpPort);

                    // Ports outside 1 to 65535 are rejected the same way as unparsable text.
                    if (_SmtpPort > 65535 || _SmtpPort < 1)
                        throw new Exception("SmtpPort is out of valid range 1-65535.");
                }
                catch
                {
                    _svcLog.Write("Invalid SmtpPort, out of valid range 1 - 65535.");
                    badConfig = true;
                }

                //Get Smtp Subject
                try
                {

                    _SmtpSubject = config.AppSettings.Settings["SmtpSubject"].Value;
                    _svcLog.Write("Subject: " + _SmtpSubject);
                }
                catch
                {
                    // A missing subject is only logged and does not count as bad configuration.
                    _svcLog.Write("Unable to read settings in the Subject.");
                }

                if (badConfig)
                {
                   
                    _svcLog.Write("Invalid Configuration, stopping service.  Use the HV Replication Monitor Console to correct invalid entries.");
                    throw new Exception("Invalid Configuration, stopping service.");
                }

                // Built only when email is enabled; the tick handler uses it only under the same
                // flag.
                _svcMail = new Mail(_SmtpFrom, _SmtpPassword, _SmtpHost, _SmtpSSL, _SmtpPort, _SmtpTo);

            }
            else
            {
                _svcLog.Write("Sending Email is disabled.");
            }


            // In the two table modes, picks the builder and creates one column per token; in
            // custom modes the table gets no columns.
            if (_SmtpOutputMode.ToLower().Contains("table"))
            {
                if (_SmtpHTML)
                {
                    _makeHTML = new HTML();
                }
                else
                {
                    _makeCSV = new CSV();
                }

                foreach (string _SmtpBodyToken in _SmtpBodyTokens)
                {
                    // Column names must be unique in a DataTable, so a repeated token gets a
                    // numbered suffix: a second VMName becomes VMName(1) and a third VMName(2).
                    // Rows are filled by position, so column order must follow token order.
                    int inc = 0;
                    string cn = _SmtpBodyToken;
                    while (_dtReplData.Columns.Contains(cn))
                    {
                        inc = inc + 1;
                        cn = _SmtpBodyToken + "(" + inc + ")";
                    }
                    _dtReplData.Columns.Add(cn, typeof(string));
                }
            }

            // Checked after configuration so the license details appear in the log; an invalid
            // license makes the start fail.
            Check_LicenseInfo(true);

            _svcLog.Write("Begin Monitoring...");
            // AutoReset false makes the timer fire once. The first tick comes after one second and
            // the handler re-arms the timer itself, so checks never overlap.
            _svcTimer = new System.Timers.Timer();
            _svcTimer.AutoReset = false;
            _svcTimer.Enabled = true;
            _svcTimer.Interval = 1000;
            _svcTimer.Elapsed += myTimer_Elapsed;
            _svcTimer.Start();
        }

        protected override void OnStop()
        {
            // Stopping the timer prevents further scheduled ticks.
            _svcTimer.Stop();
            _svcLog.Write("Service Stopped.");

            base.OnStop();
        }

        private void myTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Rechecks the license on every tick without logging its details; an invalid license
            // throws before any other work is done.
            Check_LicenseInfo(false);

            string[] files = Directory.GetFiles(_ServiceLogDir, "Service-*.log");

            // Pruning runs only when more than 30 dated log files exist, and then deletes those
            // whose name date is more than 15 days old.
            if (files.Length > 30)
            {
                //Prune the log path for each file then check
                foreach (string file in files)
                {
                    string fileCreatedDate = Path.GetFileNameWithoutExtension(file);

                    // Names have the form Service-yyyyMMdd, so the part after the dash gives year,
                    // month and day at fixed positions.
                    string[] date = fileCreatedDate.Split("-".ToCharArray());
                    string y = date[1].Substring(0, 4);
                    string m = date[1].Substring(4, 2);
                    string d = date[1].Substring(6, 2);

                    DateTime testDate = new DateTime(Convert.ToInt32(y), Convert.ToInt32(m), Convert.ToInt32(d));
                    if (testDate < DateTime.Now.AddDays(-15))
                    {
                        File.Delete(file);
                        _svcLog.Write("Pruning" + file);
                        _svcLog.Write("v. " + version);
                    }
                }
            }

            //
            // 1. Query replication information 
            //
            _svcLog.Write("Querying replication information");

            try
            {
                // Any failure here stops the service, and the return keeps the timer from being
                // re-armed.
                _replicationInfo = GetReplicationInfo.Update(_ReplMode);
            }
            catch (Exception ex)
            {
                _svcLog.Write("Unable to query replication information, service stopping...");
                _svcLog.Write(ex.ToString());
                this.Stop();
                return;
            }
            //
            // 2. Cycle through each Replica and check status
            //
            _dtReplData.Clear();

            _stateChange = false;
            _overAllHealthState = "Normal";
            StringBuilder sb = new StringBuilder();

            _svcLog.Write("Cycle through the replication information, count: " + _replicationInfo.Count);
            foreach (ReplicationInfo ri in _replicationInfo)
            {
                if (_SmtpOutputMode.ToLower().Contains("table"))
                {
                    List<string> _valRow = new List<string>();
                    foreach (string _SmtpBodyToken in _SmtpBodyTokens)
                    {
                        try
                        {
                            // Property names are matched exactly by reflection; an unknown token
                            // or a null value throws and is recorded as Unknown Token, so the row
                            // keeps its column count.
                            string v = ri.GetType().GetProperty(_SmtpBodyToken).GetValue(ri, null).ToString();
                            _valRow.Add(v);
                        }
                        catch
                        {
                            _valRow.Add("Unknown Token");
                        }

                    }
                    _dtReplData.Rows.Add(_valRow.ToArray());


                }
                else { 
                
                    // Custom modes copy the whole template for each VM and replace every ^Token^
                    // with that VM's property value, giving one line per VM.
                    string _tempSmtpBody = _SmtpBody;
                    foreach (string _SmtpBodyToken in _SmtpBodyTokens)
                    {
                        // As in the table modes, an unknown token or a null value gives Unknown Token.
                        string o = ri.GetType().GetProperty(_SmtpBodyToken)?.GetValue(ri, null)?.ToString() ?? "Unknown Token";
                        _tempSmtpBody = _tempSmtpBody.Replace("^" + _SmtpBodyToken + "^", o);
                    }
                    
                    sb.Append(_tempSmtpBody);
                    sb.Append(Environment.NewLine);
                }

                // A VM seen for the first time is seeded as Normal and Replicating, so on first
                // sight it triggers a report only if it is already unhealthy.
                if (!_replHealthDictionary.ContainsKey(ri.VMId))
                {
                    _replHealthDictionary[ri.VMId] = "Normal";
                }

                if (!_replStateDictionary.ContainsKey(ri.VMId))
                {
                    _replStateDictionary[ri.VMId] = "Replicating";
                }

                // The health comparison is exact and case-sensitive; a change records both health
                // and state and flags the tick. Example: stored Normal and any other reported
                // value logs Normal --> that value and leads to a report.
                if (ri.ReplHlth != _replHealthDictionary[ri.VMId])
                {
                    _svcLog.Write("Replication Health has changed: " + ri.VMName + ", " + ri.VMId + ", " + ri.ReplMode + ", " + _replHealthDictionary[ri.VMId] + " --> " + ri.ReplHlth + ", " + ri.ReplState);

                    _replHealthDictionary[ri.VMId] = ri.ReplHlth;
                    _replStateDictionary[ri.VMId] = ri.ReplState;
                    _stateChange = true;
                }
                else
                {
                    _svcLog.Write("Replication Health has not changed: " + ri.VMName + ", " + ri.VMId + ", " + ri.ReplMode + ", " + ri.ReplHlth + ", " + ri.ReplState);
                    // When health is unchanged, a state change is reported only while health is
                    // not Normal; for a Normal VM the stored state is left as it was.
                    if (ri.ReplHlth.ToLower() != "Normal".ToLower() && ri.ReplState != _replStateDictionary[ri.VMId])
                    {
                        _svcLog.Write("Replication State has changed " + ri.VMName + ", " + ri.VMId + ", " + ri.ReplMode + ", " + ri.ReplHlth + ", " + _replStateDictionary[ri.VMId] + " --> " + ri.ReplState);

                        _replHealthDictionary[ri.VMId] = ri.ReplHlth;
                        _replStateDictionary[ri.VMId] = ri.ReplState;
                        _stateChange = true;
                    }
                }

                // One unhealthy VM is enough to mark the overall state Degraded for this tick.
                if (ri.ReplHlth.ToLower() != "Normal".ToLower())
                {
                    _overAllHealthState = "Degraded";
                }
            }

            _svcLog.Write("Overall Health State: " + _overAllHealthState);


            //
            // 3. Check if state changed and send an email
            //
            if (_stateChange)
            {
                // Table contents go to the log as pipe-separated rows under a dashed rule as long
                // as the header; in custom modes the table has no columns or rows, so only empty
                // header and rule lines are written.
                string _headerRow = "";
                foreach (Object _colName in _dtReplData.Columns)
                {
                    _headerRow = _headerRow + _colName.ToString() + " | ";
                }
                string breakRow = new string('-', _headerRow.Length);
                _svcLog.Write(_headerRow);
                _svcLog.Write(breakRow);
                foreach (DataRow dr in _dtReplData.Rows)
                {
                    string _dataRow = "";
                    foreach (Object _colVal in dr.ItemArray)
                    {
                        _dataRow = _dataRow + _colVal.ToString() + " | ";
                    }
                    _svcLog.Write(_dataRow);
                }

                if (_SmtpEnableEmail)
                {

                    string MailSubject = _SmtpSubject;
                    // Replaces ^HostName^ with the machine name and ^OverAllHlthState^ with Normal
                    // or Degraded; any other carets in the subject stay as written.
                    foreach (string prop in _validSubProperties)
                    {
                        if (prop.ToLower() == "hostname".ToLower())
                        {
                            MailSubject = MailSubject.Replace("^" + prop + "^", _hostName);
                        }

                        if (prop.ToLower() == "OverAllHlthState".ToLower())
                        {
                            MailSubject = MailSubject.Replace("^" + prop + "^", _overAllHealthState);
                        }


                    }
                    
                    string mailBody = "";
                    _svcLog.Write("Replication state change detected, sending email...");
                    // The body is the HTML or CSV table in table modes, otherwise the joined
                    // per-VM lines; _SmtpHTML tells SendMail how to treat it.
                    if (_SmtpOutputMode.ToLower().Contains("table"))
                    {
                        if (_SmtpHTML)
                        {
                            mailBody = _makeHTML.MakeHtmlTable(_dtReplData);
                        }
                        else
                        {
                            mailBody = _makeCSV.MakeCSVTable(_dtReplData);
                        }
                    }
                    else {
                        mailBody = sb.ToString();
                    }

                    _svcMail.SendMail(mailBody, MailSubject, _SmtpHTML);
                }
                else
                {
                    _svcLog.Write("Replication state change detected, email disabled, log only");
                }
            }


            // The one-shot timer is re-armed with the poll interval, so the next check starts that
            // long after this one ends; the logged time is computed the same way.
            var t = DateTime.Now;
            t = t.AddMilliseconds(_ReplPoll);
            string NextInterval = t.ToString();
            _svcLog.Write("Next System Check: " + NextInterval);
            _svcTimer.Interval = _ReplPoll;
            _svcTimer.Start();
        }

        /// <summary>
        /// Builds a fresh License on each call, and when SvcStart is true logs the product,
        /// company, server and key once at startup. An invalid license throws, which makes OnStart
        /// fail when called from there.
        /// </summary>
        private void Check_LicenseInfo(bool SvcStart)
        {

            Service.Helpers.License _license = new Service.Helpers.License();
            if (_license.Valid)
            {
                if(SvcStart)
                {
                    _svcLog.Write("Product Name: " + _license.ProductName);
                    _svcLog.Write("Company Name: " + _license.CompanyName);
                    _svcLog.Write("Server Name: " + _license.Server);
                    _svcLog.Write("Product Key: " + _license.Key);
                }
            }
            else 
            {
                _svcLog.Write("The server is not properly licensed.  Service Stopping....");
                throw new Exception("The server is not properly licensed.  Service Stopping....");
            }
        }

        /// <summary>
        /// Disposes the designer container before the ServiceBase cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The ServiceName set here is the name the service control manager uses to address this
        /// service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "IQ Spiral HV Replication Monitor";
        }
    }
}
