using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Xml;

namespace Brateria.Enterprise.Core.Settings
{
    /// <summary>
    /// Settings for the logging functionnality
    /// </summary>
    [Serializable]
    public class LoggingSettings : IMigrate, ILoggingSettings
    {
        /// <summary>
        /// Constructor of the Logging Settings class
        /// </summary>
        public LoggingSettings()
        {
            this.LogFolder = "";
            this.StructureLogFolder = "";
            this.Enabled = true;
            // The configuration tool gets no ServiceIndex, so it stays null and its log file names
            // have no index part: "Svc" + null + "_" gives "Svc_<host>_<yyyyMMdd>.txt".
            if (Global.ExecutingAssembly != ExecutingAssembly.Designer)
            {
                // The leading underscore separates the index from the "Svc" prefix. With index 1
                // on host SRV1 the file becomes "Svc_1_SRV1_<yyyyMMdd>.txt".
                this.ServiceIndex = "_" + Global.ResolveServiceIndex(1).ToString();
            }
        }

        /// <summary>
        /// Folder in wich the log files are saved
        /// </summary>
        [ConfigurationHelp("Root folder for service log files.")]
        public string LogFolder { get; set; }

        /// <summary>
        /// Cache for CurrentLogFileName so the directory is not created on every log entry.
        /// </summary>
        private string _lastCheckedLogDirectory = "";
        /// <summary>
        /// Starts at DateTime.MinValue, so the first assignment of CurrentLogFileName always runs
        /// the directory check.
        /// </summary>
        private DateTime _nextLogDirectoryCheckUtc;

        /// <summary>
        /// Folder in wich the structure logs are saved
        /// </summary>
        [ConfigurationHelp("Folder for detailed structure logs when structure logging is enabled.", DependsOn = nameof(StructureLogEnabled))]
        public string StructureLogFolder { get; set; }

        /// <summary>
        /// Determines if the service logging functionnality is enabled.
        /// </summary>
        [ConfigurationHelp("Enables normal Brateria service logging.")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Determines if the structure logging functionnality is enabled.
        /// </summary>
        [ConfigurationHelp("Enables detailed logging of batch and document structures. This can generate substantial output.")]
        public bool StructureLogEnabled { get; set; }

        private ProgressTypes _progressType;

        /// <summary>
        /// The type of progress information to store in the log files
        /// </summary>
        [ConfigurationHelp("Minimum category of progress information written to the log.")]
        public ProgressTypes ProgressType
        {
            get
            {
                return this._progressType;
            }
            set
            {
                // Choosing Logging switches on all three IsStoreInfo flags. Choosing another type
                // later does not switch them off again.
                this._progressType = value;
                // In case of debug, set all values true to prevent debug info check
                if (value == ProgressTypes.Obsolete)
                {
                    this.IsStoreInfoFrom = true;
                    this.IsStoreInfoSubject = true;
                    this.IsStoreInfoAttachments = true;
                }
            }
        }

        /// <summary>
        /// Specifies the maximum time that the log files will be saved 
        /// </summary>
        [ConfigurationHelp("Retention period after which old log files are removed.")]
        public LogRemovalTypes LogRemovalType { get; set; }
        private string ServiceIndex { get; set; }
        private string _currentLogFileName = "";
        /// <summary>
        /// The name of the log file in which log entries are placed
        /// </summary>
        [ConfigurationHelp("Runtime-computed path of the current service log file; not a persisted setting.")]
        public string CurrentLogFileName
        {
            // The assigned value is ignored. Any assignment rebuilds the name from the current
            // time, LogFolder and host name.
            get
            {
                return this._currentLogFileName;
            }
            set
            {
                // Local time decides the folder and file date. UTC drives the 10 minute recheck,
                // so a clock change for daylight saving does not stretch or shorten the interval.
                DateTime now = DateTime.Now;
                // Determine open log file name
                string hostName = Dns.GetHostName();
                // Layout is LogFolder\<host>\<yyyyMM>\. A new month gives a new directory, which
                // triggers the check below.
                string logDirectory = Path.Combine(this.LogFolder, hostName, now.ToString("yyyyMM"));
                this._currentLogFileName = Path.Combine(logDirectory, "Svc" + this.ServiceIndex + "_" + hostName + "_" + now.ToString("yyyyMMdd") + ".txt");

                // Check existence directory - checking every logging event creates too much overhead
                // Check after 10 minutes again to create the new logging directory for a new month
                // OR for situations when the directory is temporarily unavailable
                // OR if we switched to another log directory
                DateTime utcNow = DateTime.UtcNow;
                // The check runs when the directory differs from the last one checked (new month,
                // or LogFolder changed) or 10 minutes have passed. The timed check recreates a
                // directory that was deleted or was unreachable.
                if (logDirectory != this._lastCheckedLogDirectory || utcNow >= this._nextLogDirectoryCheckUtc)
                {
                    // The cache is updated before CreateDirectory. If creation throws, the next
                    // attempt comes only after 10 minutes, unless the directory path changes
                    // first.
                    this._lastCheckedLogDirectory = logDirectory;
                    this._nextLogDirectoryCheckUtc = utcNow.AddMinutes(10);
                    // Does nothing when the directory already exists.
                    Directory.CreateDirectory(logDirectory);
                }
            }
        }

        /// <summary>
        /// Determines if the sender information of the message is included in informational log entries.
        /// </summary>
        [ConfigurationHelp("Includes message sender information in informational log entries.")]
        public bool IsStoreInfoFrom { get; set; }

        /// <summary>
        /// Determines if the subject information of the message is included in informational log entries.
        /// </summary>
        [ConfigurationHelp("Includes message subject information in informational log entries.")]
        public bool IsStoreInfoSubject { get; set; }

        /// <summary>
        /// Determines if the attachment file names of the message are included in informational log entries.
        /// </summary>
        [ConfigurationHelp("Includes attachment information in informational log entries.")]
        public bool IsStoreInfoAttachments { get; set; }

        /// <summary>
        /// Save the settings to xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xe = xml.CreateElement("LoggingSettings");
            XmlElement xeSub = xml.CreateElement("Enabled");
            xeSub.InnerText = this.Enabled.ToString();
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("StructureLogEnabled");
            xeSub.InnerText = this.StructureLogEnabled.ToString();
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("LogFolder");
            xeSub.InnerText = this.LogFolder;
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("StructureLogFolder");
            xeSub.InnerText = this.StructureLogFolder;
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("ProgressType");
            // Enums are stored as integers, so renumbering ProgressTypes or LogRemovalTypes
            // changes the meaning of saved files.
            xeSub.InnerText = ((int)this.ProgressType).ToString();
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("LogRemovalType");
            xeSub.InnerText = ((int)this.LogRemovalType).ToString();
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("IsStoreInfoFrom");
            xeSub.InnerText = this.IsStoreInfoFrom.ToString();
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("IsStoreInfoSubject");
            xeSub.InnerText = this.IsStoreInfoSubject.ToString();
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("IsStoreInfoAttachments");
            xeSub.InnerText = this.IsStoreInfoAttachments.ToString();
            xe.AppendChild(xeSub);
            return xe;
        }
        /// <summary>
        /// Load the settings from xml
        /// </summary>
        /// <param name="xnMain"></param>
        /// <param name="optional"></param>
        /// <returns></returns>
        public LoggingSettings LoadFromXml(XmlNode xnMain, bool optional = false)
        {
            XmlNode xn = xnMain.SelectSingleNode("LoggingSettings");
            this.LogFolder = SettingsLoader.LoadString(xn, "LogFolder", optional);
            this.StructureLogFolder = SettingsLoader.LoadString(xn, "StructureLogFolder", optional);
            this.Enabled = SettingsLoader.LoadBoolean(xn, "Enabled", optional);
            this.StructureLogEnabled = SettingsLoader.LoadBoolean(xn, "StructureLogEnabled", optional);
            // An integer with no matching member is cast without a check and keeps its raw value.
            this.LogRemovalType = (LogRemovalTypes) SettingsLoader.LoadInteger(xn, "LogRemovalType", optional);
            this.IsStoreInfoFrom = SettingsLoader.LoadBoolean(xn, "IsStoreInfoFrom", optional);
            this.IsStoreInfoSubject = SettingsLoader.LoadBoolean(xn, "IsStoreInfoSubject", optional);
            this.IsStoreInfoAttachments = SettingsLoader.LoadBoolean(xn, "IsStoreInfoAttachments", optional);
            // Loaded after the IsStoreInfo flags on purpose. When the type is Logging, its setter
            // overrides whatever flags the XML held.
            this.ProgressType = (ProgressTypes) SettingsLoader.LoadInteger(xn, "ProgressType", optional);

            // Loading also publishes the structure log folder process-wide. It is null when
            // structure logging is off.
            Global.StructureLogFolder = this.StructureLogEnabled ? this.StructureLogFolder : null;
            return this;
        }
        /// <summary>
        /// Validates the settings
        /// </summary>
        /// <param name="parentIds"></param>
        /// <returns></returns>
        public virtual List<ValidateResult> Validate(List<Guid> parentIds = null)
        {
            List<ValidateResult> results = new List<ValidateResult>();
            if (this.Enabled)
            {
                if (String.IsNullOrWhiteSpace(this.LogFolder) || !Directory.Exists(this.LogFolder))
                {
                    // A whitespace-only folder is not empty, so it reaches the "does not exist"
                    // message with the blank value quoted.
                    if (String.IsNullOrEmpty(this.LogFolder))
                    {
                        results.Add(new ValidateResult("Logging is enabled but the log folder is not set"));
                    }
                    else
                    {
                        results.Add(new ValidateResult("Logging is enabled but the log folder '" + this.LogFolder + "' does not exist"));
                    }
                }
            }
            if (this.StructureLogEnabled)
            {
                if (String.IsNullOrWhiteSpace(this.StructureLogFolder) || !Directory.Exists(this.StructureLogFolder))
                {
                    if (String.IsNullOrEmpty(this.StructureLogFolder))
                    {
                        results.Add(new ValidateResult("Structure Logging is enabled but the log folder is not set"));
                    }
                    else
                    {
                        results.Add(new ValidateResult("Structure Logging is enabled but the log folder '" + this.StructureLogFolder + "' does not exist"));
                    }
                }
            }

            return results;
        }
        /// <summary>
        /// Used for configuration migration between versions
        /// </summary>
        /// <param name="migration"></param>
        public void Migrate(ConfigMigration migration)
        {
            // Only the two folder paths are migrated. The other settings carry over unchanged.
            this.LogFolder = migration.Migrate(this.LogFolder, MigrationProperties.LogFolder, false);
            this.StructureLogFolder = migration.Migrate(this.StructureLogFolder, MigrationProperties.StructureLogFolder, false);
        }

        #region Inner Classes

        /// <summary>
        /// Enum to determined the lifetime of the log files
        /// </summary>
        public enum LogRemovalTypes
        {
            /// <summary>
            /// The numbers are persisted in XML and must stay fixed. Add new retention periods with
            /// new numbers.
            /// </summary>
            [Description("Never")]
            Never = 0,
            [Description("1 day")]
            OneDay = 1,
            [Description("1 week")]
            OneWeek = 2,
            [Description("2 weeks")]
            TwoWeeks = 3,
            [Description("1 month")]
            OneMonth = 4,
            [Description("2 months")]
            TwoMonths = 5,
            [Description("3 months")]
            ThreeMonths = 6,
            [Description("6 months")]
            SixMonths = 7,
            [Description("1 year")]
            OneYear = 8
        }

        #endregion
    }
}
