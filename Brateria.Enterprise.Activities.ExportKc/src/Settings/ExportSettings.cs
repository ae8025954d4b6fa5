/*
 * Export profile for sending documents to Kofax Capture: the chosen batch, document, folder and
 * form-type classes, batch naming, priority, timeout and the link to an AuthenticationSettings
 * profile. The three sentinel strings mark choices where nothing is selected. SaveToXml omits a
 * class whose name is a sentinel, and LoadFromXml turns a loaded sentinel into null, so after
 * loading, null means not used. The authentication profile is not held directly; it is resolved by
 * Guid through the static GetKcAuthentication event, and StoreItems and LinkStoredProfiles carry
 * it through StoredComponents.
 */
using Newtonsoft.Json;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Brateria.Enterprise.Activities.ExportKc.Settings
{
    [Serializable()]
    public class ExportSettings : SettingsProfile, IExportSettings, IValidate, IMigrate
    {
        /// <summary>
        /// Backing field for AuthenticationSettingsId; Guid.Empty means not yet resolved, and the
        /// getter fills it lazily.
        /// </summary>
        Guid _authenticationsettingsId;
        /// <summary>
        /// Static, so one handler serves every ExportSettings instance and maps a profile Id to its
        /// AuthenticationSettings. AuthenticationSettings invokes it on every read, and
        /// AuthenticationSettingsId invokes it whenever the Id is empty, so a handler must be
        /// attached first.
        /// </summary>
        public static event Func<Guid, AuthenticationSettings> GetKcAuthentication;

        /// <summary>
        /// Display names for the entries where nothing is selected. They are matched by exact,
        /// case-sensitive equality against a content type's Name in SaveToXml, LoadFromXml and
        /// Validate.
        /// </summary>
        public static string CLoosePagesString = "(Loose pages - No documents will be created)";
        public static string CNoFormType = "(Undefined - No formtype will be used)";
        public static string CNoFolderClass = "(Undefined - No folders will be created)";

        public ExportSettings()
        {
            // The default template uses the current date and time tokens; Validate rejects an
            // empty format.
            BatchNameFormat = "{CECurrentDate} {CECurrentTime}";
            BatchDescription = "";
        }

        public enum ImportTypes
        {
            FileSystemFolder = 0,
            SingleFile,
            XmlDataSet,
            CsvFile
        }

        public ICEContentType BatchClass { get; set; }

        public ICEContentType DocumentClass { get; set; }

        public ICEContentType FolderClass { get; set; }

        public ICEContentType FormType { get; set; }

        public DestinationTypes Type { get; set; }

        public IExportDestination IDestination { get; set; }

        public ICEContentType DocumentContentType { get; set; }

        [ConfigurationHelpAttribute("Maximum time to wait for a response from Kofax Capture. A value of zero disables the response timer.", Unit = "seconds")]
        public int ResponseTimeout { get; set; }

        [ConfigurationHelpAttribute("Template for the Kofax Capture batch name. Brateria text-population tokens are supported.", Example = "{CECurrentDate} {CECurrentTime}", ValidationHint = "A batch-name format is required.")]
        public string BatchNameFormat { get; set; }

        [ConfigurationHelpAttribute("Description assigned to the exported Kofax Capture batch. Brateria text-population tokens are supported.")]
        public string BatchDescription { get; set; }

        [ConfigurationHelpAttribute("Batch priority sent to Kofax Capture, overriding the batch class's default priority.")]
        public int BatchPriority { get; set; }

        [ConfigurationHelpAttribute("Runs the separation and form-identification profile configured on the Kofax batch class. This requires loose-page export.", ValidationHint = "Can only be enabled when no document class is selected (loose pages).")]
        public bool EnableAutomaticSeparationAndFormId { get; set; }

        [ConfigurationHelpAttribute("Identifier of the Kofax Capture authentication profile used for export.")]
        public Guid AuthenticationSettingsId
        {
            get
            {
                // When no Id is stored, the handler is asked for Guid.Empty and the Id of whatever
                // profile it returns is cached. A null result leaves the Id empty, so the handler
                // is asked again on the next read.
                if (_authenticationsettingsId == Guid.Empty)
                {
                    _authenticationsettingsId = GetKcAuthentication(_authenticationsettingsId)?.Id ?? Guid.Empty;
                }
                return _authenticationsettingsId;
            }
            set
            {
                _authenticationsettingsId = value;
            }
        }

        /// <summary>
        /// Reads the backing field rather than the property, so until AuthenticationSettingsId has
        /// resolved an empty Id, the handler receives Guid.Empty. It returns whatever the handler
        /// gives, which may be null.
        /// </summary>
        public SettingsProfile AuthenticationSettings { get => GetKcAuthentication(_authenticationsettingsId); }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xe;
            XmlElement xec;

            // The root element is named after the runtime type's full name, so a subclass writes a
            // different element name; SaveBaseToXml then adds the base profile fields.
            xe = xml.CreateElement(GetType().FullName);
            xe = SaveBaseToXml(xml, xe);

            // store the guid
            xec = xml.CreateElement(nameof(AuthenticationSettingsId));
            // Reading the property here can trigger the lazy lookup, so an unset Id is saved as
            // the Id of the resolved profile.
            xec.InnerText = AuthenticationSettingsId.ToString();
            xe.AppendChild(xec);
            
            // <BatchSettings>
            if (BatchClass != null)
            {
                xe.AppendChild(BatchClass.SaveToXml(xml, "BatchClass"));
            }
            // Sentinel choices are not written, so loading the saved profile leaves these slots
            // null.
            if (DocumentClass != null && !DocumentClass.Name.Equals(CLoosePagesString))
            {
                xe.AppendChild(DocumentClass.SaveToXml(xml, "DocumentClass"));
            }

            if (FolderClass != null && !FolderClass.Name.Equals(CNoFolderClass))
            {
                xe.AppendChild(FolderClass.SaveToXml(xml, "FolderClass"));
            }
            if (FormType != null && !FormType.Name.Equals(CNoFormType))
            {
                xe.AppendChild(FormType.SaveToXml(xml, "FormType"));
            }

            // ResponseTimeout
            xec = xml.CreateElement("ResponseTimeout");
            xec.InnerText = ResponseTimeout.ToString();
            xe.AppendChild(xec);

            // BatchNameFormat
            xec = xml.CreateElement("BatchNameFormat");
            xec.InnerText = BatchNameFormat;
            xe.AppendChild(xec);

            xec = xml.CreateElement("BatchDescription");
            xec.InnerText = BatchDescription;
            xe.AppendChild(xec);

            xec = xml.CreateElement("BatchPriority");
            xec.InnerText = BatchPriority.ToString();
            xe.AppendChild(xec);

            xec = xml.CreateElement("EnableAutomaticSeparationAndFormId");
            // bool.ToString writes "True" or "False".
            xec.InnerText = EnableAutomaticSeparationAndFormId.ToString();
            xe.AppendChild(xec);

            return xe;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The base profile fields are read before the class-specific ones.
            LoadBaseToXml(xnMain);

            // <BatchSettings>
            BatchClass = new CeContentType().LoadFromXml(xnMain, optional, "BatchClass");
            DocumentClass = new CeContentType().LoadFromXml(xnMain, optional, "DocumentClass");
            // A sentinel name found in the XML becomes null, so the rest of the code sees a single
            // state for "not used".
            if (DocumentClass != null && DocumentClass.Name.Equals(CLoosePagesString))
                DocumentClass = null;
            FolderClass = new CeContentType().LoadFromXml(xnMain, optional, "FolderClass");
            if (FolderClass != null && FolderClass.Name.Equals(CNoFolderClass))
                FolderClass = null;
            FormType = new CeContentType().LoadFromXml(xnMain, optional, "FormType");
            if (FormType != null && FormType.Name.Equals(CNoFormType))
                FormType = null;

            ResponseTimeout = SettingsLoader.LoadInteger(xnMain, "ResponseTimeout", optional);
            BatchNameFormat = SettingsLoader.LoadString(xnMain, "BatchNameFormat", optional);
            BatchDescription = SettingsLoader.LoadString(xnMain, "BatchDescription", optional);
            BatchPriority = SettingsLoader.LoadInteger(xnMain, "BatchPriority", optional);
            EnableAutomaticSeparationAndFormId = SettingsLoader.LoadBoolean(xnMain, "EnableAutomaticSeparationAndFormId", optional);

            // Loaded last and assigned to the backing field; an empty Guid here leaves resolution
            // to the lazy lookup in the getter.
            AuthenticationSettingsId = SettingsLoader.LoadGuid(xnMain, nameof(AuthenticationSettingsId), optional);

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> result = new List<ValidateResult>();

            if (BatchClass == null)
            {
                result.Add(new ValidateResult("BatchClass not set"));
            }

            // Automatic separation and form identification is allowed only with loose pages,
            // meaning no document class or the loose-pages sentinel. For example, a DocumentClass
            // named "Invoice" with the flag on adds one error.
            if (DocumentClass != null && !DocumentClass.Name.Equals(CLoosePagesString) && EnableAutomaticSeparationAndFormId)
            {
                result.Add(new ValidateResult("EnableAutomaticSeparationAndFormId requires the use of loose pages"));
            }

            if (string.IsNullOrEmpty(BatchNameFormat))
            {
                result.Add(new ValidateResult("BatchNameFormat not set"));
            }

            return result;
        }

        public override void Migrate(ConfigMigration migration)
        {
            // Only the Name of each configured content type is migrated; field links are left
            // unchanged.
            if (BatchClass != null)
                BatchClass.Name = migration.Migrate(BatchClass.Name, MigrationProperties.None);
            if (DocumentClass != null)
                DocumentClass.Name = migration.Migrate(DocumentClass.Name, MigrationProperties.None);
            if (FolderClass != null)
                FolderClass.Name = migration.Migrate(FolderClass.Name, MigrationProperties.None);
            if (FormType != null)
                FormType.Name = migration.Migrate(FormType.Name, MigrationProperties.None);
        }

        public override void LinkStoredProfiles(List<IItemsCopyPaste> storedProfiles)
        {
            // Reads StoredComponents, not the storedProfiles argument. It takes the Id of the
            // first entry if that entry is a SettingsProfile, otherwise Guid.Empty. For example,
            // with StoredComponents empty the Id becomes Empty, so the next read of
            // AuthenticationSettingsId asks the handler again.
            AuthenticationSettingsId = StoredComponents.FirstOrDefault() is SettingsProfile ip ? ip.Id : Guid.Empty;
        }

        public override void StoreItems()
        {
            // Only a non-default authentication profile is stored, and the Contains check keeps it
            // from being added twice.
            if (AuthenticationSettings != null && !AuthenticationSettings.IsDefault)
            {
                if (!StoredComponents.Contains(AuthenticationSettings))
                    StoredComponents.Add(AuthenticationSettings);
            }
        }
    }
}
