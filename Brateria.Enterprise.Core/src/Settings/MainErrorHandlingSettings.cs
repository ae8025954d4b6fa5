/*
 * Holds the error-alert configuration for the service: which failures trigger alert mail, the
 * timeouts that define them, the recipient and the outgoing-mail profile. SaveToXml writes each
 * setting as a child element of one MainErrorHandlingSettings element, and LoadFromXml reads the
 * same element names back. Validate checks the mail fields only when at least one alert flag is
 * on. The Body* templates are not serialized; they are read from the Notifications folder beside
 * the assembly each time they are accessed.
 */
using System.IO;
using System.Xml;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Core.Settings {
    [Serializable]
    public class MainErrorHandlingSettings : IValidate {
        /// <summary>
        /// Backing value for OutgoingMailSettingsErrorId; Guid.Empty means no profile has been
        /// chosen yet.
        /// </summary>
        private Guid _outgoingMailSettingsErrorId;

        /// <summary>
        /// The defaults turn all three alerts on with an empty recipient, so Validate reports an
        /// invalid address until OutgoingMailErrorTo is set. ActivityTimeout is 600 s (10 minutes)
        /// and CorruptedProcessTimeout is 7200 s (2 hours). ErrorNotificationInterval keeps 0,
        /// which the help text defines as alerting every time.
        /// </summary>
        public MainErrorHandlingSettings() {
            OutgoingMailErrorTo = "";
            SendAlertMailOnInitialError = true;
            SendAlertMailOnUnfinishedImport = true;
            SendAlertMailOnActivityTimeout = true;
            ActivityTimeout = 600;
            CorruptedProcessTimeout = 7200;
        }

        [ConfigurationHelp("Sends an alert when downloading or initially parsing an input fails.")]
        public bool SendAlertMailOnInitialError { get; set; }

        [ConfigurationHelp("Sends an alert when an activity exceeds ActivityTimeout.", DependsOn = nameof(ActivityTimeout))]
        public bool SendAlertMailOnActivityTimeout { get; set; }

        [ConfigurationHelp("Runtime-loaded HTML template used for activity-timeout notifications.")]
        public string BodyActivityTimeout {
            // The template is read from disk on every access and never cached, so edits to the
            // file take effect on the next read. A missing file raises an exception from
            // File.ReadAllText at that point.
            get {
                string notificationsDirectory = Path.Combine(Importer.GetAssemblyDirectory(), "Notifications");
                return File.ReadAllText(Path.Combine(notificationsDirectory, "BodyActivityTimeout.html"));
            }
        }

        [ConfigurationHelp("Elapsed time after which an unfinished process is considered corrupted.", Unit = "seconds")]
        public int CorruptedProcessTimeout { get; set; }

        [ConfigurationHelp("Maximum expected processing time for one activity before a timeout alert is generated. Processing is not automatically interrupted.", Unit = "seconds")]
        public int ActivityTimeout { get; set; }

        [ConfigurationHelp("Minimum interval before repeating an alert for the same input. Use 0 to alert every time.", Unit = "seconds")]
        public int ErrorNotificationInterval { get; set; }
        
        [ConfigurationHelp("Runtime-loaded HTML template used for initial-error notifications.")]
        public string BodyInitialError {
            get {
                string notificationsDirectory = Path.Combine(Importer.GetAssemblyDirectory(), "Notifications");
                // The initial-error template depends on the loaded plugin: Applications.FileImport reads
                // BodyInitialErrorFile.html, and any other plugin reads BodyInitialErrorMail.html.
                return File.ReadAllText(Path.Combine(notificationsDirectory, "BodyInitialError" + (Global.LoadedPlugin == Applications.FileImport ? "File" : "Mail") + ".html"));
            }
        }

        [ConfigurationHelp("Sends an alert when an unfinished import from a previous service session is detected.")]
        public bool SendAlertMailOnUnfinishedImport { get; set; }

        [ConfigurationHelp("Runtime-loaded HTML template used for unfinished-import notifications.")]
        public string BodyUnfinishedImport {
            get {
                string notificationsDirectory = Path.Combine(Importer.GetAssemblyDirectory(), "Notifications");
                return File.ReadAllText(Path.Combine(notificationsDirectory, "BodyUnfinishedImport.html"));
            }
        }

        [ConfigurationHelp("Runtime-loaded HTML template used when a fatal error stops the service.")]
        public string BodyServiceStop {
            get {
                string notificationsDirectory = Path.Combine(Importer.GetAssemblyDirectory(), "Notifications");
                return File.ReadAllText(Path.Combine(notificationsDirectory, "BodyServiceStop.html"));
            }
        }

        [ConfigurationHelp("Recipient address for service-level error alerts.", Example = "operators@example.com")]
        public string OutgoingMailErrorTo { get; set; }

        [ConfigurationHelp("Identifier of the outgoing-mail profile used for service-level error alerts.")]
        public Guid OutgoingMailSettingsErrorId {
            get {
                // While no profile is chosen, the getter falls back to the Id of the first
                // outgoing-mail profile, or Guid.Empty if that entry is null. The fallback is
                // stored, so later reads return it even if the profile list changes. Assigning
                // Guid.Empty brings the fallback back on the next read.
                if (_outgoingMailSettingsErrorId == Guid.Empty) {
                    _outgoingMailSettingsErrorId = ProfilesCollection.OutgoingMailSettingsProfiles[0]?.Id ?? Guid.Empty;
                }

                return _outgoingMailSettingsErrorId;
            }
            set => _outgoingMailSettingsErrorId = value;
        }

        [ConfigurationHelp("Resolved outgoing-mail profile used for service-level error alerts; select it through OutgoingMailSettingsErrorId.")]
        public OutgoingMailSettings OutgoingMailSettingsError => (OutgoingMailSettings) ProfilesCollection.LoadSettings(OutgoingMailSettingsErrorId, ProfilesCollection.OutgoingMailSettingsProfiles);

        /// <summary>
        /// Returns a detached element; the caller must append it to the document tree.
        /// </summary>
        public XmlElement SaveToXml(XmlDocument xml) {
            var main = xml.CreateElement("MainErrorHandlingSettings");
            var eMailing = xml.CreateElement("OutgoingMailErrorTo");
            eMailing.InnerText = OutgoingMailErrorTo;
            main.AppendChild(eMailing);
            eMailing = xml.CreateElement("OutgoingMailSettingsErrorId");
            // Reads through the getter, so an unset Id is saved as the fallback profile's Id, not
            // as an empty Guid.
            eMailing.InnerText = OutgoingMailSettingsErrorId.ToString();
            main.AppendChild(eMailing);

            eMailing = xml.CreateElement("SendAlertMailOnInitialError");
            // bool.ToString writes "True" or "False".
            eMailing.InnerText = SendAlertMailOnInitialError.ToString();
            main.AppendChild(eMailing);

            eMailing = xml.CreateElement("SendAlertMailOnUnfinishedImport");
            eMailing.InnerText = SendAlertMailOnUnfinishedImport.ToString();
            main.AppendChild(eMailing);
            eMailing = xml.CreateElement("SendAlertMailOnActivityTimeout");
            eMailing.InnerText = SendAlertMailOnActivityTimeout.ToString();
            main.AppendChild(eMailing);
            eMailing = xml.CreateElement("ActivityTimeout");
            eMailing.InnerText = ActivityTimeout.ToString();
            main.AppendChild(eMailing);
            eMailing = xml.CreateElement("CorruptedProcessTimeout");
            eMailing.InnerText = CorruptedProcessTimeout.ToString();
            main.AppendChild(eMailing);
            eMailing = xml.CreateElement("ErrorNotificationInterval");
            eMailing.InnerText = ErrorNotificationInterval.ToString();
            main.AppendChild(eMailing);

            return main;
        }

        /// <summary>
        /// Expects xnMain to contain the element produced by SaveToXml. It overwrites every
        /// serialized property, including the constructor defaults, and returns this so the call
        /// can be chained.
        /// </summary>
        public MainErrorHandlingSettings LoadFromXml(XmlNode xnMain, bool optional = false) {
            // Element names below must stay identical to those written in SaveToXml.
            XmlNode xnTemp = xnMain.SelectSingleNode("MainErrorHandlingSettings");
            SendAlertMailOnInitialError = SettingsLoader.LoadBoolean(xnTemp, "SendAlertMailOnInitialError", optional);
            SendAlertMailOnUnfinishedImport = SettingsLoader.LoadBoolean(xnTemp, "SendAlertMailOnUnfinishedImport", optional);
            SendAlertMailOnActivityTimeout = SettingsLoader.LoadBoolean(xnTemp, "SendAlertMailOnActivityTimeout", optional);

            ActivityTimeout = SettingsLoader.LoadInteger(xnTemp, "ActivityTimeout", optional);
            CorruptedProcessTimeout = SettingsLoader.LoadInteger(xnTemp, "CorruptedProcessTimeout", optional);
            ErrorNotificationInterval = SettingsLoader.LoadInteger(xnTemp, "ErrorNotificationInterval", optional);

            OutgoingMailErrorTo = SettingsLoader.LoadString(xnTemp, "OutgoingMailErrorTo", optional);
            // Assigning Guid.Empty here lets the getter fall back to the first profile on the next
            // read.
            OutgoingMailSettingsErrorId = SettingsLoader.LoadGuid(xnTemp, "OutgoingMailSettingsErrorId", optional);
            return this;
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, so an empty list means valid.
        /// Example: with all three alert flags false, an empty recipient and a zero ActivityTimeout
        /// still produce no errors.
        /// </summary>
        public virtual List<ValidateResult> Validate(List<Guid> parentIds = null) {
            List<ValidateResult> errors = new List<ValidateResult>();


            // The recipient and profile matter only when some alert can actually be sent.
            if (SendAlertMailOnInitialError || SendAlertMailOnUnfinishedImport || SendAlertMailOnActivityTimeout) {
                RegexUtilities regex = new RegexUtilities();
                if (!regex.IsValidEmail(OutgoingMailErrorTo)) {
                    errors.Add(new ValidateResult("Email To '" + OutgoingMailErrorTo + "' does not contain a valid email"));
                }

                // Resolving the profile here can fall back to the first profile when no Id was
                // set, and that fallback is checked like an explicit choice.
                if (OutgoingMailSettingsError.IsDefault) {
                    errors.Add(new ValidateResult("Outgoing Mail profile must be set"));
                }
            }

            // A zero timeout is rejected only when timeout alerts are enabled.
            if (SendAlertMailOnActivityTimeout && ActivityTimeout == 0) {
                errors.Add(new ValidateResult("Activity timeout must be higher then 0 seconds"));
            }

            return errors;
        }

        /// <summary>
        /// OutgoingMailErrorTo is the only setting passed through the migration; all other values
        /// stay as they are.
        /// </summary>
        public void Migrate(ConfigMigration migration) {
            OutgoingMailErrorTo = migration.Migrate(OutgoingMailErrorTo, MigrationProperties.OutgoingMailErrorTo, false);
        }
    }
}
