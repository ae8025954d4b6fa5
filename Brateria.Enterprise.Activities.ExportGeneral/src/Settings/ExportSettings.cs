/*
 * Holds the configuration of the general export: output format, destination, file naming,
 * encoding, the content type whose field links are exported, and the format-specific settings
 * object. Changing GeneralExportType swaps ExportTypeSettings for a fresh object of the matching
 * kind. For that reason LoadFromXml sets the type before it loads the format settings. SaveToXml
 * and LoadFromXml use the same element names, with enums stored as integers. Validate checks the
 * destination fields, the format settings and, for XML, the field names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.ExportGeneral.Settings
{
    [Serializable]
    public class ExportSettings : SettingsProfile, IValidate, IExportSettings, IMigrate
    {
        public enum GeneralExportFormats
        {
            [Description("Text file")]
            TextFile = 0,
            [Description("Xml document")]
            Xml
        }

        public enum ExportContentTypes
        {
            [Description("One file per message or file")]
            Combined = 0,

            [Description("One file per document")]
            Separate
        }

        [ConfigurationHelp("Determines whether the export produces one file for the complete input or one file per document.")]
        public ExportContentTypes ExportContentType { get; set; }

        /// <summary>
        /// The defaults agree with each other: GeneralExportType starts at TextFile and the format
        /// settings start as text settings; FileEncoding holds the encoding's display name, such as
        /// Unicode (UTF-8).
        /// </summary>
        public ExportSettings()
        {
            Name = "General Export Settings";
            DocumentContentType = new CeContentType();
            FileEncoding = Encoding.UTF8.EncodingName;
            ExportTypeSettings = new ExportTypeSettingsText();
        }

        private IExportSettingsGeneralType _exportTypeSettings;
        public IExportSettingsGeneralType ExportTypeSettings
        {
            // Never returns null: a cleared value is replaced with new text settings on the next
            // read.
            get => _exportTypeSettings ?? (_exportTypeSettings = new ExportTypeSettingsText());
            set => _exportTypeSettings = value;
        }

        #region Settings

        private GeneralExportFormats _generalExportType;
        [ConfigurationHelp("Output format of the general export: text or XML.")]
        public GeneralExportFormats GeneralExportType
        {
            get => _generalExportType;
            set
            {
                // Setting the same value keeps the current format settings; a different value
                // discards them for defaults of the new kind, and a value outside the enum keeps
                // the current object.
                if (_generalExportType != value)
                {
                    _generalExportType = value;

                    ExportTypeSettings = value switch
                    {
                        GeneralExportFormats.TextFile => new ExportTypeSettingsText(),
                        GeneralExportFormats.Xml => new ExportTypeSettingsXml(),
                        _ => ExportTypeSettings
                    };
                }
            }
        }

        [ConfigurationHelp("Character encoding used for the generated text or XML file.", Example = "Unicode (UTF-8)")]
        public string FileEncoding { get; set; }

        [ConfigurationHelp("When enabled, an existing output file with the same name is overwritten.")]
        public bool IsOverwrite { get; set; }

        [ConfigurationHelp("File-name expression used for the generated export file.", Example = "{CEOriginalFileName}.xml")]
        public string ExportFileName { get; set; }

        [ConfigurationHelp("Destination folder for file-system exports.", RequiredWhen = "ExportDestination is FileSystem")]
        public string ExportFolder { get; set; }

        [ConfigurationHelp("When enabled, parsed values remain unchanged; otherwise characters that are illegal in paths are removed.")]
        public bool ParseValuesAsText { get; set; }

        [ConfigurationHelp("When enabled, exporting fails if the destination folder does not already exist; otherwise it is created.", DependsOn = "ExportDestination")]
        public bool IsRequireFolderExists { get; set; }

        public enum ExportDestinations
        {
            [Description("File System")]
            FileSystem = 0,

            [Description("Document collection")]
            Documents
        }

        [ConfigurationHelp("Destination of the generated export: the file system or the in-memory document collection.")]
        public ExportDestinations ExportDestination { get; set; }

        public IExportDestination IDestination { get; set; }

        public ICEContentType DocumentContentType { get; set; }

        /// <summary>
        /// Always Guid.Empty; assigning it throws NotSupportedException, as does reading
        /// AuthenticationSettings.
        /// </summary>
        public Guid AuthenticationSettingsId
        {
            get => Guid.Empty;
            set => throw new NotSupportedException();
        }

        public SettingsProfile AuthenticationSettings => throw new NotSupportedException();
        #endregion Settings

        #region Interface IObject

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the runtime type's full name.
            var root = xml.CreateElement(GetType().FullName);
            root = SaveBaseToXml(xml, root);
            
            var el = xml.CreateElement("FileEncoding");
            el.InnerText = FileEncoding;
            root.AppendChild(el);

            el = xml.CreateElement("IsOverwrite");
            el.InnerText = IsOverwrite.ToString();
            root.AppendChild(el);

            el = xml.CreateElement("IsRequireFolderExists");
            el.InnerText = IsRequireFolderExists.ToString();
            root.AppendChild(el);

            el = xml.CreateElement("ParseValuesAsText");
            el.InnerText = ParseValuesAsText.ToString();
            root.AppendChild(el);

            el = xml.CreateElement("ExportFileName");
            el.InnerText = ExportFileName;
            root.AppendChild(el);

            el = xml.CreateElement("ExportFolder");
            el.InnerText = ExportFolder;
            root.AppendChild(el);

            // The content type is nested as ContentType_DocumentContentType, the name LoadFromXml
            // asks for.
            root.AppendChild(DocumentContentType.SaveToXml(xml, "DocumentContentType"));

            el = xml.CreateElement("GeneralExportType");
            // Enums are written as integers, for example Xml as 1, and cast back on load.
            el.InnerText = ((int)GeneralExportType).ToString();
            root.AppendChild(el);

            el = xml.CreateElement("ExportDestination");
            el.InnerText = ((int)ExportDestination).ToString();
            root.AppendChild(el);

            el = xml.CreateElement("ExportContentType");
            el.InnerText = ((int)ExportContentType).ToString();
            root.AppendChild(el);

            root.AppendChild(ExportTypeSettings.SaveToXml(xml));

            return root;
        }
        
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);
            FileEncoding = SettingsLoader.LoadString(xnMain, "FileEncoding", optional);
            IsOverwrite = SettingsLoader.LoadBoolean(xnMain, "IsOverwrite", optional);
            IsRequireFolderExists = SettingsLoader.LoadBoolean(xnMain, "IsRequireFolderExists", optional);
            ParseValuesAsText = SettingsLoader.LoadBoolean(xnMain, "ParseValuesAsText", optional);
            ExportFileName = SettingsLoader.LoadString(xnMain, "ExportFileName", optional);
            ExportFolder = SettingsLoader.LoadString(xnMain, "ExportFolder", optional);
            // Links load onto the existing DocumentContentType and are appended to any it already
            // holds.
            DocumentContentType.LoadFromXml(xnMain, optional, "DocumentContentType");
            // Set before the format settings load, because a change of type replaces
            // ExportTypeSettings: loading 1 into a fresh instance creates XML settings, which the
            // later call then fills.
            GeneralExportType = (GeneralExportFormats)SettingsLoader.LoadInteger(xnMain, "GeneralExportType", optional);
            ExportDestination = (ExportDestinations)SettingsLoader.LoadInteger(xnMain, "ExportDestination", optional);
            ExportContentType = (ExportContentTypes)SettingsLoader.LoadInteger(xnMain, "ExportContentType", optional);
            ExportTypeSettings.LoadFromXml(xnMain, optional);

            return this;
        }

        public override void Migrate(ConfigMigration migration)
        {
            // Only the folder and the format settings are migrated; the format settings must
            // implement IMigrate or the cast throws.
            ExportFolder = migration.Migrate(ExportFolder);
            ((IMigrate)ExportTypeSettings).Migrate(migration);
        }

        public override List<ValidateResult> Validate()
        {
            var res = new List<ValidateResult>();

            // Folder and file name are required only for file-system output, and whitespace counts
            // as empty.
            if (ExportDestination == ExportDestinations.FileSystem)
            {
                if (string.IsNullOrWhiteSpace(ExportFolder))
                {
                    res.Add(new ValidateResult("Exportfolder cannot be empty"));
                }

                if (string.IsNullOrWhiteSpace(ExportFileName))
                {
                    res.Add(new ValidateResult("ExportFileName cannot be empty"));
                }
            }

            // The format settings are validated with a null parent list.
            res.AddRange(((IValidate)ExportTypeSettings).Validate(null));

            if (GeneralExportType == GeneralExportFormats.Xml)
            {
                // Each field-link name must be a legal XML name: Amount passes, while Invoice No
                // (space) or 2Total (leading digit) is reported with the exception message, and
                // all failures are collected.
                foreach (var fl in DocumentContentType.FieldLinks)
                {
                    try
                    {
                        XmlConvert.VerifyName(fl.Name);
                    }
                    catch(Exception ex)
                    {                        
                        res.Add(new ValidateResult("Field " + fl.Name + " is not a valid xml name: " + ex.Message));
                    }
                }
            }

            return res;
        }
        #endregion Interface IObject
    }
}
