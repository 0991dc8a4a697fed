/*
 * Turns the application settings into bindable properties for the settings page. The constructor
 * takes the configuration from Configuration.LoadValues and adds each missing key from _settings
 * with its default. It copies every value into a backing field, selects the matching entry in the
 * two mode lists, and saves the keys it added. It then reads a Windows service's state to pick the
 * toggle button text. Setters store a changed value and raise a notification. The indexer
 * re-checks the stored fields for bound controls, and SMTP fields are checked only while email is
 * enabled.
 */
using FirstFloor.ModernUI.Presentation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Net.Mail;
using System.ServiceProcess;

namespace HVReplConsole
{
    /// <summary>
    /// Backs the settings page: loads every app setting, filling in defaults for missing keys and
    /// saving them, and validates input through IDataErrorInfo.
    /// </summary>
    class Page2ViewModel : NotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Kept for the object's lifetime. The constructor fills in missing keys on it and then
        /// saves it.
        /// </summary>
        System.Configuration.Configuration config;

        /// <summary>
        /// Stored as text, so non-numeric input still reaches the indexer, which parses it and
        /// reports the error.
        /// </summary>
        string _ReplPoll;
        /// <summary>
        /// Choice lists for the two combo boxes. The constructor fills them, and their entries are
        /// matched by Name against the stored setting strings.
        /// </summary>
        IList<_Mode> _ReplModes;

        bool _SmtpEnableEmail;
        string _SmtpBody;
        string _SmtpFrom;
        string _SmtpHost;
        string _SmtpPort;
        bool _SmtpSSL;
        string _SmtpSubject;
        IList<_Mode> _SmtpOutputModes;

        /// <summary>
        /// Stay null unless the stored mode string equals one of the list entries' names.
        /// </summary>
        _Mode selectedSmtpOutputMode;
        _Mode selectedReplMode;

        string _SmtpTo;
        string _SmtpUsername;
        string _ToggleService;
        /// <summary>
        /// Each key here is ensured to exist in the config file on load; a new setting needs an
        /// entry here and, if not empty, a default below.
        /// </summary>
        string[] _settings = {
            "ReplPoll",
            "ReplMode",
            "SmtpEnableEmail",
            "SmtpBody",
            "SmtpFrom",
            "SmtpHost",
            "SmtpOutputMode",
            "SmtpPassword",
            "SmtpPort",
            "SmtpSSL",
            "SmtpSubject",
            "SmtpTo",
            "SmtpUsername",
        };


        public Page2ViewModel()
        {
            _SmtpOutputModes = new List<_Mode>();
            _ReplModes = new List<_Mode>();

            // Stored SmtpOutputMode values are compared with these names exactly. The default
            // "HTML Table" added below only selects an entry because it matches the first name
            // here character for character.
            _SmtpOutputModes.Add(new _Mode("HTML Table"));
            _SmtpOutputModes.Add(new _Mode("CSV Table"));
            _SmtpOutputModes.Add(new _Mode("Custom HTML"));
            _SmtpOutputModes.Add(new _Mode("Custom Text"));

            // "Replica" must match the ReplMode default written further down, or a fresh
            // configuration would start with no mode selected.
            _ReplModes.Add(new _Mode("Primary"));
            _ReplModes.Add(new _Mode("Replica"));
            _ReplModes.Add(new _Mode("All"));

            config = Configuration.LoadValues;

            // After this loop every key in _settings exists. That is why the reads further down
            // index Settings[...].Value with no null check.
            for (int i = 0; i < _settings.Length; i++)
            {
                try
                {
                    // Indexing a missing key returns null, so reading Value throws and drives the
                    // default-filling branch.
                    var test = config.AppSettings.Settings[_settings[i]].Value;
                }
                catch
                {
                    // Only reached for a key that was absent. Keys already present keep their
                    // stored values, even when those values are empty.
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
                            // SmtpFrom, SmtpHost, SmtpPassword, SmtpPort, SmtpSubject, SmtpTo and
                            // SmtpUsername default to empty.
                            config.AppSettings.Settings.Add(_settings[i], "");
                            break;
                    }
                }
                    
            }
            // If the stored mode matches no entry, no mode is selected.
            foreach (var mode in _ReplModes)
            {
                // The string comparison is exact and case-sensitive. For example, a stored
                // "replica" selects nothing, while "Replica" selects the second entry.
                if (config.AppSettings.Settings["ReplMode"].Value == mode.Name)
                {
                    this.ReplSelectedMode = mode;
                }
            }
            // Loaded as is with no range check. A stored "0" or "abc" is shown unchanged and is
            // then flagged by the indexer.
            _ReplPoll = config.AppSettings.Settings["ReplPoll"].Value;

            _SmtpBody = config.AppSettings.Settings["SmtpBody"].Value;
            // A stored value that is not "True" or "False" (any case) falls back to false.
            try
            {
                _SmtpEnableEmail = System.Convert.ToBoolean(config.AppSettings.Settings["SmtpEnableEmail"].Value);
            }
            catch
            {
                _SmtpEnableEmail = false;
            }
            _SmtpFrom = config.AppSettings.Settings["SmtpFrom"].Value;
            _SmtpHost = config.AppSettings.Settings["SmtpHost"].Value;
            foreach (var mode in _SmtpOutputModes)
            {
                // Same exact, case-sensitive match as the ReplMode loop above. A stored "csv
                // table" leaves SMTPSelectedMode null.
                if (config.AppSettings.Settings["SmtpOutputMode"].Value == mode.Name)
                {
                    this.SMTPSelectedMode = mode;
                }
            }
            _SmtpPort = config.AppSettings.Settings["SmtpPort"].Value;
            try
            {
                _SmtpSSL = System.Convert.ToBoolean(config.AppSettings.Settings["SmtpSSL"].Value);
            }
            catch
            {
                _SmtpSSL = false;
            }
            _SmtpSubject = config.AppSettings.Settings["SmtpSubject"].Value;
            _SmtpTo = config.AppSettings.Settings["SmtpTo"].Value;
            _SmtpUsername = config.AppSettings.Settings["SmtpUsername"].Value;
            // Saves only the defaults just added; edits made on this page are not written by this
            // constructor.
            config.Save(ConfigurationSaveMode.Modified);
            // The service name must match the installed service exactly or the status check
            // throws.
            ServiceController sc = new ServiceController("IQ Spiral HV Replication Monitor");
            // Status is read twice, once per comparison. The state could change between the two
            // reads.
            try
            {
                // Any state other than Running or Stopped, such as pending, leaves the label null.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    _ToggleService = "Stop Service";
                }
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    _ToggleService = "Start Service";
                }
            }
            catch
            {
                // Reading Status throws when the service is not installed.
                _ToggleService = "Missing Service";
            }
            // Always reached, because the catch above swallows every exception thrown while
            // reading Status.
            sc.Dispose();
        }

        /// <summary>
        /// Holds the service button's label. The setter accepts the label strings plus "Disabled",
        /// and it notifies even when the text does not change.
        /// </summary>
        public string ToggleService
        {
            get
            {
                return _ToggleService;
            }
            set
            {
                switch (value)
                {
                    case "Stop Service":
                        _ToggleService = "Stop Service";
                        break;
                    case "Start Service":
                        _ToggleService = "Start Service";
                        break;
                    // "Disabled" is shown as "Missing Service"; any other value keeps the current
                    // text but still raises the notification.
                    case "Disabled":
                        _ToggleService = "Missing Service";
                        break;
                }
                OnPropertyChanged("ToggleService");
            }
        }

        /// <summary>
        /// Like the other scalar setters, this one raises the notification only when the new value
        /// differs from the stored one.
        /// </summary>
        public string ReplPoll
        {
            get
            {
                return _ReplPoll;
            }
            set
            {
                if (_ReplPoll != value)
                {
                    _ReplPoll = value;
                    OnPropertyChanged("ReplPoll");
                }
            }
        }

        /// <summary>
        /// Replacing the list does not re-run the name matching. The previously selected mode is
        /// kept even if it is not in the new list.
        /// </summary>
        public IList<_Mode> ReplModes { get { return _ReplModes; } set { _ReplModes = value; OnPropertyChanged("ReplModes"); } }
        public _Mode ReplSelectedMode
        {
            get
            {
                return this.selectedReplMode;
            }
            set
            {
                if (this.selectedReplMode != value)
                {
                    this.selectedReplMode = value;
                    OnPropertyChanged("ReplSelectedMode");

                }
            }
        }

        /// <summary>
        /// The indexer reads this flag. While it is false, SmtpHost, SmtpPort, SmtpFrom and SmtpTo
        /// always validate as null.
        /// </summary>
        public bool SmtpEnableEmail
        {
            get
            {
                return _SmtpEnableEmail;
            }
            set
            {
                if (_SmtpEnableEmail != value)
                {
                    _SmtpEnableEmail = value;
                    OnPropertyChanged("SmtpEnableEmail");
                }
            }
        }

        public string SmtpBody
        {
            get
            {
                return _SmtpBody;
            }
            set
            {
                if (_SmtpBody != value)
                {
                    _SmtpBody = value;
                    OnPropertyChanged("SmtpBody");
                }
            }
        }

        public string SmtpFrom
        {
            get
            {
                return _SmtpFrom;
            }
            set
            {
                if (_SmtpFrom != value)
                {
                    _SmtpFrom = value;
                    OnPropertyChanged("SmtpFrom");
                }
            }
        }

        public string SmtpHost
        {
            get
            {
                return _SmtpHost;
            }
            set
            {
                if (_SmtpHost != value)
                {
                    _SmtpHost = value;
                    OnPropertyChanged("SmtpHost");
                }
            }
        }

        /// <summary>
        /// As with ReplModes, assigning a new list leaves SMTPSelectedMode unchanged.
        /// </summary>
        public IList<_Mode> SMTPModes { get { return _SmtpOutputModes; } set { _SmtpOutputModes = value; OnPropertyChanged("SMTPModes"); } }
        public _Mode SMTPSelectedMode
        {
            get
            {
                return this.selectedSmtpOutputMode;
            }
            set
            {
                if (this.selectedSmtpOutputMode != value)
                {
                    this.selectedSmtpOutputMode = value;
                    OnPropertyChanged("SMTPSelectedMode");

                }
            }
        }

        public string SmtpPort
        {
            get
            {
                return _SmtpPort;
            }
            set
            {
                if (_SmtpPort != value)
                {
                    _SmtpPort = value;
                    OnPropertyChanged("SmtpPort");
                }
            }
        }

        public bool SmtpSSL
        {
            get
            {
                return _SmtpSSL;
            }
            set
            {
                if (_SmtpSSL != value)
                {
                    _SmtpSSL = value;
                    OnPropertyChanged("SmtpSSL");
                }
            }
        }

        public string SmtpSubject
        {
            get
            {
                return _SmtpSubject;
            }
            set
            {
                if (_SmtpSubject != value)
                {
                    _SmtpSubject = value;
                    OnPropertyChanged("SmtpSubject");
                }
            }
        }

        public string SmtpTo
        {
            get
            {
                return _SmtpTo;
            }
            set
            {
                if (_SmtpTo != value)
                {
                    _SmtpTo = value;
                    OnPropertyChanged("SmtpTo");
                }
            }
        }

        public string SmtpUsername
        {
            get
            {
                return _SmtpUsername;
            }
            set
            {
                if (_SmtpUsername != value)
                {
                    _SmtpUsername = value;
                    OnPropertyChanged("SmtpUsername");
                }
            }
        }

        // IDataErrorInfo members

        public string Error
        {
            // Returning null reports no object-level error. All messages come from the
            // per-property indexer below.
            get { return null; }
        }

        /// <summary>
        /// Returns the error for one bound property, or null when it is valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                // Each branch matches one property name, so any other property, including
                // SmtpSubject, SmtpBody and SmtpUsername, returns null.
                string result = null;
                int converted = 0;

                if (columnName == "ReplPoll")
                {
                    // A value is required, and it must be a whole number of minutes.
                    result = string.IsNullOrEmpty(_ReplPoll) ? "Required value" : null;
                    // Trace of the checks: "" keeps "Required value" because TryParse fails and
                    // result is not null. "12" parses and is in range, so the result stays null.
                    // "0" and "1441" get the range message, and so does "abc", because result was
                    // null when TryParse failed.
                    if (Int32.TryParse(_ReplPoll, out converted))
                    {
                        // Accepted range is 1 to 1440 minutes, one minute to one day.
                        if(converted > 1440 || converted < 1)
                        {
                            result = "Minutes: 1 to 1440";
                        }
                    }
                    else if (result == null)
                    {
                        result = "Minutes: 1 to 1440";
                    }
                }
                // SMTP
                if (_SmtpEnableEmail)
                {
                    // Host only needs to be non-empty. Its value is not checked against any host
                    // name format.
                    if (columnName == "SmtpHost")
                    {
                        result = string.IsNullOrEmpty(_SmtpHost) ? "Required" : null;
                    }
                    if (columnName == "SmtpPort")
                    {
                        result = string.IsNullOrEmpty(_SmtpPort) ? "Required" : null;
                        
                        // Trace of the checks: "" gives "Required". "587" parses and is in range,
                        // so the result is null. "70000" gives "Max 65535", and so does "25a",
                        // because parsing fails while the result is still null.
                        if (Int32.TryParse(_SmtpPort, out converted))
                        {
                            // Valid TCP ports are 1 to 65535; 0 also gets this message.
                            if (converted > 65535 || converted < 1)
                            {
                                result = "Max 65535";
                            }
                        }
                        else if (result == null)
                        {
                            result = "Max 65535";
                        }
                    }
                    if (columnName == "SmtpFrom")
                    {
                        try
                        {
                            // MailAddress throws on a null, empty or malformed string, so a blank
                            // From address shows "Invalid Email Address" rather than "Required".
                            MailAddress addr = new MailAddress(_SmtpFrom);
                            result = null;
                        }
                        catch
                        {
                            result = "Invalid Email Address";
                        }
                    }
                    if (columnName == "SmtpTo")
                    {
                        try
                        {
                            // SmtpTo is a comma-separated list; empty entries are dropped and each
                            // remaining address is parsed, the first failure giving the error.
                            var emails = _SmtpTo.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                            foreach (string email in emails)
                            {
                                MailAddress addr = new MailAddress(email);
                            }
                            // An empty SmtpTo splits into no entries, so no address is parsed and
                            // the field passes. A null SmtpTo makes Split throw, which lands in
                            // the catch.
                            result = null;
                        }
                        catch
                        {
                            result = "Invalid Email Address";
                        }
                    }
                }
                // Null means the property is valid. Any non-null string is the message shown next
                // to the bound control.
                return result;
            }
        }
    }
}
