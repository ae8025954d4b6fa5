/*
 * Describes one export: which Dossier Manager operation to run, which authentication profile to
 * use, a manual-validation flag, and an object holding the settings for that operation. The
 * authentication profile is looked up by id through the static GetDossierManagerAuthentication
 * event, so a handler must be attached before AuthenticationSettingsId or AuthenticationSettings
 * is read. Invoking the event with no handler throws. Loading reads the base fields, then the
 * scalar values, then calls SetExportType so the matching type-settings object exists before it
 * reads its own nested element. StoreItems and LinkStoredProfiles carry the chosen authentication
 * profile through StoredComponents.
 */
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using static Brateria.Enterprise.Common.SettingsLoader;

namespace Brateria.Enterprise.Activities.DossierManager.Settings
{
    [Serializable]
    public class ExportSettings : SettingsProfile, IValidate, IMigrate, IExportSettings
    {
        /// <summary>
        /// The values are saved as integers (CreateDossier 0, CreateChildDocuments 1), so the
        /// member order must stay fixed.
        /// </summary>
        public enum ExportTypes
        {
            CreateDossier,
            CreateChildDocuments
        }

        /// <summary>
        /// Guid.Empty means no profile has been chosen yet; the property getter fills it lazily.
        /// </summary>
        private Guid _authenticationSettingsId = Guid.Empty;

        /// <summary>
        /// The event is static and shared by every instance. Each handler gets an id and returns
        /// the matching profile or null. With several handlers, only the last one's return value is
        /// used.
        /// </summary>
        public static event Func<Guid, AuthenticationSettings> GetDossierManagerAuthentication;

        [ConfigurationHelp("Identifier of the non-default Dossier Manager authentication profile used for this export.")]
        public Guid AuthenticationSettingsId
        {
            get
            {
                // When the id is unset, the handler is asked with Guid.Empty and the returned
                // profile's id is cached. If the handler returns null, the id stays empty and the
                // lookup repeats on every later read.
                if (_authenticationSettingsId == Guid.Empty)
                {
                    _authenticationSettingsId = GetDossierManagerAuthentication(_authenticationSettingsId)?.Id ?? Guid.Empty;
                }

                return _authenticationSettingsId;
            }
            set
            {
                _authenticationSettingsId = value;
            }
        }

        public SettingsProfile AuthenticationSettings
        {
            get
            {
                // This passes the raw field, not the property, so no lazy resolution happens here.
                // Every read calls the handler again.
                return GetDossierManagerAuthentication(_authenticationSettingsId);
            }
        }

        [ConfigurationHelp("Operation performed in Dossier Manager: create a dossier or create child documents.")]
        public ExportTypes ExportType { get; set; }

        /// <summary>
        /// Stays null until SetExportType or LoadFromXml runs, and SaveToXml dereferences it.
        /// </summary>
        public IExportTypeSettings ExportTypeSettings { get; set; }

        [ConfigurationHelp("Profile used when a batch of the dossier service is ready for manual validation; the other profile reports anonymized documents.")]
        public bool ManualValidation { get; set; }

        public void SetExportType(ExportTypes value)
        {
            ExportType = value;

            // Always creates fresh defaults, so values already held by an earlier type-settings
            // object are discarded, even when the type is unchanged.
            ExportTypeSettings = value switch
            {
                ExportTypes.CreateDossier => new ExportTypeSettingsCreateDossier(),
                ExportTypes.CreateChildDocuments => new ExportTypeSettingsCreateChildDocuments(),
                _ => throw new Exception("Export type not supported")
            };
        }

        public IExportDestination IDestination { get; set; }
        public ICEContentType DocumentContentType { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = xml.CreateElement(GetType().FullName);

            xnMain = SaveBaseToXml(xml, xnMain);

            var xn = xml.CreateElement(nameof(AuthenticationSettingsId));
            // Reading the property here can trigger the lookup, so the saved id may be the one
            // resolved from Guid.Empty rather than the one explicitly set.
            xn.InnerText = AuthenticationSettingsId.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement(nameof(ExportType));
            xn.InnerText = ((int)ExportType).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement(nameof(ManualValidation));
            xn.InnerText = ManualValidation.ToString();
            xnMain.AppendChild(xn);

            // The type-specific element is nested inside this element, and each type-settings
            // class finds it by its fixed name on load.
            xnMain.AppendChild(ExportTypeSettings.SaveToXml(xml));

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);

            AuthenticationSettingsId = LoadGuid(xnMain, nameof(AuthenticationSettingsId), optional);
            ExportType = (ExportTypes)LoadInteger(xnMain, nameof(ExportType), optional);
            // This is read as optional regardless of the argument, so XML without this element
            // still loads.
            ManualValidation = LoadBoolean(xnMain, nameof(ManualValidation), true);

            // This must run before ExportTypeSettings.LoadFromXml, because it creates the object
            // that reads the nested element.
            SetExportType(ExportType);
            ExportTypeSettings.LoadFromXml(xnMain, optional);

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            var errors = new List<ValidateResult>();

            // Only the authentication profile is checked here; the type-specific settings are not
            // validated by this method.
            if (AuthenticationSettings == null || AuthenticationSettings.IsDefault)
            {
                errors.Add(new ValidateResult("A specific non-default authentication profile must be set"));
            }

            return errors;
        }

        public override void Migrate(ConfigMigration migration)
        {
        }

        public override void LinkStoredProfiles(List<IItemsCopyPaste> storedProfiles)
        {
            // The id is taken from the first stored component if it is a SettingsProfile,
            // otherwise it is reset to Guid.Empty.
            AuthenticationSettingsId = (StoredComponents.FirstOrDefault() is SettingsProfile settings ? settings.Id : Guid.Empty);
        }

        public override void StoreItems()
        {
            // The profile is added at most once, and only when it is set and not the default,
            // which matches the rule in Validate.
            if (AuthenticationSettings != null && !AuthenticationSettings.IsDefault && !StoredComponents.Contains(AuthenticationSettings))
            {
                StoredComponents.Add(AuthenticationSettings);
            }
        }
    }
}
