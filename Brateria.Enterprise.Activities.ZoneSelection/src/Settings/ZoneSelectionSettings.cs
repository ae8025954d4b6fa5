using System.Xml;
using Brateria.Enterprise.Common.ConfigurationMetadata;

namespace Brateria.Enterprise.Activities.ZoneSelection.Settings
{
    /// <summary>
    /// The settings for the Zone selection activity
    /// </summary>
    [Serializable]
    public class ZoneSelectionSettings : Common.Settings.SettingsProfile, Common.Interfaces.IScriptObject
    {
        /// <summary>
        /// Process this setting has been assigned to.
        /// This value is stored in the scripts directory under a folder with this name
        /// </summary>
        public const string FolderName = "ZoneSelection";

        /// <summary>
        /// The default name for this settings
        /// </summary>
        public const string DefaultName = "SampleZoneSelection";

        private Guid _xlsExportSettingsId;
        private Guid _resourceDatabaseId;
        private Guid _descriptionValueDictionaryId;
        private Guid _documentTagValueDictionaryId;
        #region Events 
        /// <summary>
        /// Occurs when the database with the specified id is requested
        /// </summary>
        public new static event Func<Guid, Common.Structures.BaseDataset> GetDatabase;

        /// <summary>
        /// Occurs when we want to get the Excel File Configuration settings
        /// </summary>
        public static event Func<Guid, ExtInfoExport.Settings.ExtInfoExportSettings> GetXlsExportSettings;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public ZoneSelectionSettings()
        {
            // Both lists are used without null checks in SaveToXml, LoadFromXml and Validate, so
            // they must be non-null from construction on.
            DocumentValFields = new List<ZoneSelectionField>();
            ActionButtons = new List<ZoneSelectionActionButton>();
        }

        /// <summary>
        /// Gets or sets the confirm mode.
        /// </summary>
        /// <value>
        /// The confirm mode.
        /// </value>
        [ConfigurationHelp("Determines when the operator must confirm a document, page or field. Each stricter level also includes the preceding confirmation requirements.")]
        public ValidationConfirmTypes ConfirmType { get; set; }

        /// <summary>
        /// Gets or sets the document value fields.
        /// </summary>
        /// <value>
        /// The document value fields.
        /// </value>
        [ConfigurationHelp("Zone-selection fields shown to the operator, including confidence limits and field-specific behaviour.")]
        public List<ZoneSelectionField> DocumentValFields { get; set; }

        /// <summary>
        /// Gets or sets the path of the list folder.
        /// </summary>
        /// <value>
        /// The path of the list folder.
        /// </value>
        [ConfigurationHelp("Root folder in which dossier-specific and workflow-specific black/white lists are stored. Field tokens are supported.")]
        public string BwListsPath { get; set; }

        /// <summary>
        /// Gets or sets the general black list folder.
        /// </summary>
        /// <value>
        /// The general black list folder.
        /// </value>
        [ConfigurationHelp("Folder containing the general blacklist files. Field tokens are supported.")]
        public string BlacklistGeneralFolder { get; set; }

        /// <summary>
        /// Gets or sets the general black list file names. (; delimited)
        /// </summary>
        /// <value>
        /// The general file name. (; delimited)
        /// </value>
        [ConfigurationHelp("Semicolon-separated filenames of the general blacklist files to use.", Example = "names.txt;organisations.txt")]
        public string BlacklistGeneralFileNames { get; set; }

        /// <summary>
        /// Gets or sets the general lower conf list folder.
        /// </summary>
        /// <value>
        /// The general lower conf list folder.
        /// </value>
        [ConfigurationHelp("Folder containing the general low-confidence marking lists. Field tokens are supported.")]
        public string LowConfGeneralFolder { get; set; }

        /// <summary>
        /// Gets or sets the general lower conf file names. (; delimited)
        /// </summary>
        /// <value>
        /// The general file name. (; delimited)
        /// </value>
        [ConfigurationHelp("Semicolon-separated filenames of the low-confidence marking files to use.", Example = "review.txt;uncertain.txt")]
        public string LowConfGeneralFileNames { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the settings allow for batch editing
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance allow for batch editing otherwise, <c>false</c>.
        /// </value>
        [ConfigurationHelp("Allows operators to edit the batch structure in the zone-selection module.")]
        public bool AllowBatchEditing { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to store extended info
        /// </summary>
        [ConfigurationHelp("Stores additional process information for every document handled by zone selection.")]
        public bool IsStoreExtInfoUsers { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to encrypt the binary files
        /// </summary>
        [ConfigurationHelp("Encrypts the binary validation export file. This improves security but can slow batch loading.")]
        public bool IsEncryptBinFile { get; set; }

        /// <summary>
        /// Gets or sets the tag of the validation profile
        /// </summary>
        /// <value>
        /// The tag.
        /// </value>
        [ConfigurationHelp("Optional profile tag displayed during batch selection and in the monitor. The profile name is used when this is empty.")]
        public string ProfileTag { get; set; }

        /// <summary>
        /// Gets or sets the extra tag of the validation profile (next to tag field)
        /// </summary>
        /// <value>
        /// The tag extra.
        /// </value>
        [ConfigurationHelp("Optional second profile tag displayed alongside the primary profile tag.")]
        public string ProfileTagExtra { get; set; }

        /// <summary>
        /// Gets or sets the document caption template.
        /// </summary>
        /// <value>
        /// The document caption template.
        /// </value>
        [ConfigurationHelp("Template for the first document caption. When empty it defaults to DocumentIndex_DocumentType.")]
        public string DocumentCaption1 { get; set; }

        /// <summary>
        /// Gets or sets the document caption template.
        /// </summary>
        /// <value>
        /// The document caption template.
        /// </value>
        [ConfigurationHelp("Template for the second document caption. No second caption is shown when this is empty.")]
        public string DocumentCaption2 { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the validation process is instructed to merge zones where applicable
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is merge zones otherwise, <c>false</c>.
        /// </value>
        [ConfigurationHelp("Legacy, non-persisted merge flag. Configure MergeZonesLogic for saved configurations.")]
        public bool IsMergeZones { get; set; }

        /// <summary>
        /// Gets or sets the merge zones logic.
        /// </summary>
        /// <value>
        /// The merge zones logic.
        /// </value>
        [ConfigurationHelp("Controls whether overlapping zones are merged and whether blacklist rules run before and/or after merging.")]
        public MergeZonesLogic MergeZonesLogic { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is training mode.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is training mode; otherwise, <c>false</c>.
        /// </value>
        [ConfigurationHelp("Runs the zone-selection module in training mode.")]
        public bool IsTrainingMode { get; set; }

        /// <summary>
        /// Gets or sets the export quality of the exporting of images.
        /// </summary>
        /// <value>
        /// The export quality.
        /// </value>
        [ConfigurationHelp("Image quality used by the zone-selection client.")]
        public Common.ValidationExportQuality ExportQuality { get; set; }

        /// <summary>
        /// Gets or sets a confidence restriction level for 2 zones overlapping.
        /// When overlapping 2 zones and this level is surpassed, the zones can't overlap
        /// </summary>
        /// <value>
        /// The zone overlap level.
        /// </value>
        [ConfigurationHelp("Determines which confidence levels are prohibited from overlapping other zones.")]
        public ZoneOverlapRestrictionLevels ZoneOverlapRestrictionLevel { get; set; }

        /// <summary>
        /// Gets or sets the valid confidence level. This is the confidence level before which a zone will be deleted after zone selection
        /// This value SHOULD never be higher than the zone overlap restriction level
        /// </summary>
        /// <value>
        /// The valid confidence level.
        /// </value>
        [ConfigurationHelp("Minimum confidence level for a valid zone. Zones below this level are removed after zone selection.")]
        public ValidConfidenceLevels ValidConfidenceLevel { get; set; }

        /// <summary>
        /// Gets or sets the action buttons.
        /// </summary>
        /// <value>
        /// The action buttons.
        /// </value>
        [ConfigurationHelp("Custom action buttons available to an operator in the zone-selection module.")]
        public List<ZoneSelectionActionButton> ActionButtons { get; set; }
        
        /// <summary>
        /// Sets the name for the settings, does not update the script
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string NameNoScriptUpdate
        {
            set
            {
                // Invalid or already existing class names are ignored without any error. The
                // property is write-only and leaves the script untouched.
                if (Scripting.ScriptHandler.IsValidClassName(value) && !Scripting.ScriptHandler.ClassNameExists(value))
                {
                    Name = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the identifier of the data export settings that is used when generating XML and/or XLS
        /// </summary>
        [ConfigurationHelp("Identifier of the extended-information export profile used by zone selection.")]
        public Guid XlsExportSettingsId
        {
            get
            {
                if (_xlsExportSettingsId == System.Guid.Empty)
                {
                    // Asks the handler with Guid.Empty and caches the returned profile's id, so
                    // reading this property can change the stored id. With no handler or no result
                    // the id stays empty, and the lookup runs again on every read.
                    _xlsExportSettingsId = GetXlsExportSettings?.Invoke(_xlsExportSettingsId)?.Id ?? System.Guid.Empty;
                }
                return _xlsExportSettingsId;
            }
            set
            {
                _xlsExportSettingsId = value;
            }
        }

        /// <summary>
        /// Gets the Excel Data export profile that is used when generating XML and/or XLS
        /// </summary>
        /// <value>
        /// The Excel Data export profile.
        /// </value>
        [ConfigurationHelp("Resolved extended-information export profile. Set XlsExportSettingsId when editing through the CLI.")]
        public Common.Settings.SettingsProfile XlsExportSettings
        {
            // With a handler this passes the raw field, so it does not trigger the lookup in
            // XlsExportSettingsId. Without a handler it falls back to the first stored
            // ExtInfoExportSettings, or null when none is stored.
            get { return GetXlsExportSettings != null ? GetXlsExportSettings(_xlsExportSettingsId) : StoredComponents.OfType<ExtInfoExport.Settings.ExtInfoExportSettings>().FirstOrDefault(); }
        }

        /// <summary>
        /// Gets or sets the name of the zone selection container field.
        /// </summary>
        /// <value>
        /// The name of the zone selection container field.
        /// </value>
        [ConfigurationHelp("Extraction field in which selected zones and their alternatives are stored.")]
        public string ZoneSelectionContainerFieldName { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the resource database the description dictionary is a part of
        /// </summary>
        [ConfigurationHelp("Legacy resource-database identifier retained for configuration compatibility.")]
        public Guid ResourceDatabaseId
        {
            get { return _resourceDatabaseId; }
            set
            {
                // Guid.Empty is ignored, so this id cannot be cleared through the setter. A load
                // that yields Guid.Empty keeps the previous value.
                if (!value.Equals(System.Guid.Empty))
                {
                    _resourceDatabaseId = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the identifier of the description dictionary which the possible description should be chosen from
        /// </summary>
        [ConfigurationHelp("Identifier of the optional dictionary containing predefined zone descriptions available to operators.")]
        public Guid DescriptionValueDictionaryId
        {
            get { return _descriptionValueDictionaryId; }
            set
            {
                // Same empty-guid rule as ResourceDatabaseId. The id can only be cleared by
                // assigning null to DescriptionValueDictionary.
                if (!value.Equals(System.Guid.Empty))
                {
                    _descriptionValueDictionaryId = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the description dictionary which the possible description should be chosen from
        /// </summary>
        [ConfigurationHelp("Resolved description dictionary. Set DescriptionValueDictionaryId when editing through the CLI.")]
        public Extraction.Settings.Databases.Dictionary DescriptionValueDictionary
        {
            // An empty id returns null without calling the handler. The GetDatabase handler takes
            // precedence over DatabasesCollection, and a database that is not a Dictionary also
            // yields null.
            get { return _descriptionValueDictionaryId.Equals(System.Guid.Empty) ? null : (GetDatabase != null ? GetDatabase(_descriptionValueDictionaryId) : Extraction.Settings.DatabasesCollection.GetItem(_descriptionValueDictionaryId)) as Extraction.Settings.Databases.Dictionary; }
            set
            {
                // Null clears the id on the field directly, bypassing the empty-guid guard in the
                // id setter.
                if (value == null)
                    _descriptionValueDictionaryId = System.Guid.Empty;
                else
                    _descriptionValueDictionaryId = value.Id;
            }
        }

        /// <summary>
        /// Gets or sets the identifier of the document tag dictionary which the possible document tag should be chosen from
        /// </summary>
        [ConfigurationHelp("Identifier of the optional dictionary containing predefined document tags. Required for automated tagging.")]
        public Guid DocumentTagValueDictionaryId
        {
            get { return _documentTagValueDictionaryId; }
            set
            {
                // Same empty-guid rule. The id can only be cleared by assigning null to
                // DocumentTagValueDictionary.
                if (!value.Equals(System.Guid.Empty))
                {
                    _documentTagValueDictionaryId = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the document tag dictionary which the possible document tag should be chosen from
        /// </summary>
        [ConfigurationHelp("Resolved document-tag dictionary. Set DocumentTagValueDictionaryId when editing through the CLI.")]
        public Extraction.Settings.Databases.Dictionary DocumentTagValueDictionary
        {
            // Same lookup rules as DescriptionValueDictionary.
            get { return _documentTagValueDictionaryId.Equals(System.Guid.Empty) ? null : (GetDatabase != null ? GetDatabase(_documentTagValueDictionaryId) : Extraction.Settings.DatabasesCollection.GetItem(_documentTagValueDictionaryId)) as Extraction.Settings.Databases.Dictionary; }
            set
            {
                if (value == null)
                    _documentTagValueDictionaryId = System.Guid.Empty;
                else
                    _documentTagValueDictionaryId = value.Id;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the document tagging should be automated,
        /// this means that the first document tag from the dictionary will be chosen when the document does not have any fields,
        /// and the second tag is chosen when the document has 1 or more fields
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is  document tagging automated; otherwise, <c>false</c>.
        /// </value>
        [ConfigurationHelp("Automatically assigns the first dictionary tag when the document has no fields and the second tag when it has at least one field. Validation requires a document-tag dictionary when enabled.", DependsOn = nameof(DocumentTagValueDictionaryId))]
        public bool IsDocumentTaggingAutomated { get; set; }

        /// <summary>
        /// Save all properties of this object to xml
        /// </summary>
        /// <param name="xml">Xml main document</param>
        /// <returns>
        /// Xml element representing this settings object with the values included
        /// </returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the full type name. Moving or renaming the class
            // changes the element name in saved files.
            var xnMain = xml.CreateElement(GetType().FullName);
            xnMain = SaveBaseToXml(xml, xnMain);
            var xn = xml.CreateElement("ConfirmType");
            // Enums are stored as their integer values. Renumbering ConfirmType or any other enum
            // saved this way changes the meaning of existing files.
            xn.InnerText = ((int)ConfirmType).ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("BwListsPath");
            xn.InnerText = BwListsPath;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("BlacklistGeneralFolder");
            xn.InnerText = BlacklistGeneralFolder;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("BlacklistGeneralFileNames");
            xn.InnerText = BlacklistGeneralFileNames;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("LowConfGeneralFolder");
            xn.InnerText = LowConfGeneralFolder;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("LowConfGeneralFileNames");
            xn.InnerText = LowConfGeneralFileNames;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("ZoneSelectionContainerFieldName");
            xn.InnerText = ZoneSelectionContainerFieldName;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("ProfileTag");
            xn.InnerText = ProfileTag;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("ProfileTagExtra");
            xn.InnerText = ProfileTagExtra;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("AllowBatchEditing");
            xn.InnerText = AllowBatchEditing.ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("IsStoreExtInfoUsers");
            xn.InnerText = IsStoreExtInfoUsers.ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("IsEncryptBinFile");
            xn.InnerText = IsEncryptBinFile.ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("MergeZonesLogic");
            xn.InnerText = ((int)MergeZonesLogic).ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("IsTrainingMode");
            xn.InnerText = IsTrainingMode.ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("ZoneOverlapRestrictionLevel");
            xn.InnerText = ((int)ZoneOverlapRestrictionLevel).ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("ValidConfidenceLevel");
            xn.InnerText = ((int)ValidConfidenceLevel).ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("DocumentCaption1");
            xn.InnerText = DocumentCaption1;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("DocumentCaption2");
            xn.InnerText = DocumentCaption2;
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("ExportQuality");
            xn.InnerText = ((int)ExportQuality).ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("ResourceDatabaseId");
            xn.InnerText = ResourceDatabaseId.ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("DescriptionValueDictionaryId");
            xn.InnerText = DescriptionValueDictionaryId.ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("DocumentTagValueDictionaryId");
            xn.InnerText = DocumentTagValueDictionaryId.ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("IsDocumentTaggingAutomated");
            xn.InnerText = IsDocumentTaggingAutomated.ToString();
            xnMain.AppendChild(xn);
            xn = xml.CreateElement("XlsExportSettingsId");
            // Reading the property here may trigger the handler lookup, so the saved id can differ
            // from the value held in the field before saving.
            xn.InnerText = XlsExportSettingsId.ToString();
            xnMain.AppendChild(xn);
            var xnSub = xml.CreateElement("DocumentFields");
            xnMain.AppendChild(xnSub);
            // Fields flagged IsDefaultSettings are not persisted, so they are gone after a save
            // and load round trip.
            foreach (var field in DocumentValFields.Where(p => p.IsDefaultSettings == false))
            {
                // LoadFromXml selects DocumentFields/Field, so the element each field writes must
                // be named Field.
                xnSub.AppendChild(field.SaveToXml(xml));
            }
            xnSub = xml.CreateElement("ActionButtons");
            xnMain.AppendChild(xnSub);
            foreach (var state in ActionButtons)
            {
                // LoadFromXml selects ActionButtons/ZoneSelectionActionButton, so each button must
                // write an element of that name.
                xnSub.AppendChild(state.SaveToXml(xml));
            }
            return xnMain;
        }

        /// <summary>
        /// Load all properties of this object from xml
        /// </summary>
        /// <param name="xnMain">The xn main.</param>
        /// <returns>
        /// The settings object from the Xml that has been loaded
        /// </returns>
        /// <param name="optional">if set to <c>true</c> [optional].</param>
        public override Common.Interfaces.ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            LoadBaseToXml(xnMain);
            ConfirmType = (ValidationConfirmTypes)Common.SettingsLoader.LoadInteger(xnMain, "ConfirmType", optional);
            BwListsPath = Common.SettingsLoader.LoadString(xnMain, "BwListsPath", optional);
            BlacklistGeneralFolder = Common.SettingsLoader.LoadString(xnMain, "BlacklistGeneralFolder", optional);
            BlacklistGeneralFileNames = Common.SettingsLoader.LoadString(xnMain, "BlacklistGeneralFileNames", optional);
            LowConfGeneralFolder = Common.SettingsLoader.LoadString(xnMain, "LowConfGeneralFolder", optional);
            LowConfGeneralFileNames = Common.SettingsLoader.LoadString(xnMain, "LowConfGeneralFileNames", optional);
            ZoneSelectionContainerFieldName = Common.SettingsLoader.LoadString(xnMain, "ZoneSelectionContainerFieldName", optional);
            ProfileTag = Common.SettingsLoader.LoadString(xnMain, "ProfileTag", optional);
            ProfileTagExtra = Common.SettingsLoader.LoadString(xnMain, "ProfileTagExtra", optional);
            AllowBatchEditing = Common.SettingsLoader.LoadBoolean(xnMain, "AllowBatchEditing", optional);
            IsStoreExtInfoUsers = Common.SettingsLoader.LoadBoolean(xnMain, "IsStoreExtInfoUsers", optional);
            IsEncryptBinFile = Common.SettingsLoader.LoadBoolean(xnMain, "IsEncryptBinFile", optional);
            IsTrainingMode = Common.SettingsLoader.LoadBoolean(xnMain, "IsTrainingMode", optional);
            ExportQuality = (Common.ValidationExportQuality)Common.SettingsLoader.LoadInteger(xnMain, "ExportQuality", optional);
            ZoneOverlapRestrictionLevel = (ZoneOverlapRestrictionLevels)Common.SettingsLoader.LoadInteger(xnMain, "ZoneOverlapRestrictionLevel", optional);
            ValidConfidenceLevel = (ValidConfidenceLevels)Common.SettingsLoader.LoadInteger(xnMain, "ValidConfidenceLevel", optional);
            DocumentCaption1 = Common.SettingsLoader.LoadString(xnMain, "DocumentCaption1", optional);
            DocumentCaption2 = Common.SettingsLoader.LoadString(xnMain, "DocumentCaption2", optional);
            ResourceDatabaseId = Common.SettingsLoader.LoadGuid(xnMain, "ResourceDatabaseId", optional);
            DescriptionValueDictionaryId = Common.SettingsLoader.LoadGuid(xnMain, "DescriptionValueDictionaryId", optional);
            XlsExportSettingsId = Common.SettingsLoader.LoadGuid(xnMain, "XlsExportSettingsId", optional);
            DocumentTagValueDictionaryId = Common.SettingsLoader.LoadGuid(xnMain, "DocumentTagValueDictionaryId", optional);
            IsDocumentTaggingAutomated = Common.SettingsLoader.LoadBoolean(xnMain, "IsDocumentTaggingAutomated", optional);
            XmlNodeList xlPs = xnMain.SelectNodes("DocumentFields/Field");
            // Clearing first means a load onto an existing instance replaces the fields instead of
            // appending to them.
            DocumentValFields.Clear();
            foreach (XmlNode xnP in xlPs)
            {
                var field = new ZoneSelectionField();
                DocumentValFields.Add(field.LoadFromXml(xnP, optional));
            }

            xlPs = xnMain.SelectNodes("ActionButtons/ZoneSelectionActionButton");
            // Cleared for the same reason as the fields, so buttons are replaced and not
            // duplicated.
            ActionButtons.Clear();
            foreach (XmlNode xnP in xlPs)
            {
                ActionButtons.Add(new ZoneSelectionActionButton().LoadFromXml(xnP, optional));
            }

            // Older files have only the IsMergeZones flag. True maps to
            // AllBlacklistPreAndPostMergeLogic and false to NoMergeLogic. SaveToXml writes only
            // MergeZonesLogic, so after one re-save this branch no longer applies.
            if (xnMain.SelectSingleNode("MergeZonesLogic") == null)
            {
                MergeZonesLogic = Common.SettingsLoader.LoadBoolean(xnMain, "IsMergeZones", optional) ? MergeZonesLogic.MergeWithBlackListBeforeAfter : MergeZonesLogic.NoMerging;
            }
            else
            {
                MergeZonesLogic = (MergeZonesLogic)Common.SettingsLoader.LoadInteger(xnMain, "MergeZonesLogic", optional);
            }
            return this;
        }

        /// <summary>
        /// Validates the object
        /// </summary>
        public override List<Common.Interfaces.ValidateResult> Validate()
        {
            var messages = new List<Common.Interfaces.ValidateResult>();
            // The script class is only checked when running inside the validation assembly.
            if (Common.Global.ExecutingAssembly == Common.ExecutingAssembly.ValidationPreview)
            {
                var errorResultExt = Scripting.ScriptHandler.GetScriptClassValidationError(Name, FolderName, false);
                if (errorResultExt != null)
                {
                    messages.Add(new Common.Interfaces.ValidateResult(errorResultExt, Common.Interfaces.ValidateResult.Weights.Error));
                }
            }
            // The default profile skips all remaining checks, and Migrate treats it the same way.
            if (!IsDefault)
            {
                // The confidence rule only applies once at least one field has differing limits.
                // From then on every field needs its upper limit strictly above its lower one.
                // Example: limits (50,50) and (80,60) fail because the first pair is equal, while
                // (50,50) and (70,70) pass.
                if (DocumentValFields.Any() && !DocumentValFields.All(p => p.ValidConfidenceUpper == p.ValidConfidenceLower))
                {
                    if (!DocumentValFields.All(p => p.ValidConfidenceUpper > p.ValidConfidenceLower))
                    {
                        messages.Add(new Common.Interfaces.ValidateResult("All fields must have different upper and lower confidence limit when at least 1 field has a different upper and lower limit"));
                    }
                }

                // Automated tagging picks the first or second tag from the dictionary, so it needs
                // a dictionary id.
                if (IsDocumentTaggingAutomated && DocumentTagValueDictionaryId == Guid.Empty)
                {
                    messages.Add(new Common.Interfaces.ValidateResult("Automatic tagging is not allowed when no tagging dictionary is selected"));
                }

                foreach (var field in DocumentValFields)
                {
                    messages.AddRange(field.Validate());
                }

                // Paths containing "{" are treated as tokenised and skipped. Only literal paths
                // are checked, and only on the machine running validation.
                if (!string.IsNullOrWhiteSpace(BwListsPath) && !BwListsPath.Contains("{") && !System.IO.Directory.Exists(BwListsPath))
                {
                    messages.Add(new Common.Interfaces.ValidateResult("BW list path does not exist: " + BwListsPath));
                }
                if (!string.IsNullOrWhiteSpace(BlacklistGeneralFolder) && !BlacklistGeneralFolder.Contains("{") && !System.IO.Directory.Exists(BlacklistGeneralFolder))
                {
                    messages.Add(new Common.Interfaces.ValidateResult("Blacklist general folder does not exist: " + BlacklistGeneralFolder));
                }
                if (!string.IsNullOrWhiteSpace(LowConfGeneralFolder) && !LowConfGeneralFolder.Contains("{") && !System.IO.Directory.Exists(LowConfGeneralFolder))
                {
                    messages.Add(new Common.Interfaces.ValidateResult("Low confidence list general folder does not exist: " + LowConfGeneralFolder));
                }
            }
            return messages;
        }

        /// <summary>
        /// Run the migration logic
        /// </summary>
        /// <param name="migration">The migration.</param>
        public override void Migrate(Common.Interfaces.ConfigMigration migration)
        {
            if (!IsDefault)
            {
                // Only the three folder paths are migrated. The semicolon-separated file name
                // lists are kept as they are.
                BwListsPath = migration.Migrate(BwListsPath);
                BlacklistGeneralFolder = migration.Migrate(BlacklistGeneralFolder);
                LowConfGeneralFolder = migration.Migrate(LowConfGeneralFolder);
            }
        }

        /// <summary>
        /// Removes a document field
        /// </summary>
        /// <param name="name">The name.</param>
        public void RemoveDocumentField(string name)
        {
            // First throws when no field has exactly this name. The comparison is ordinal and
            // case-sensitive.
            var field = DocumentValFields.First(p => p.Name.Equals(name));
            DocumentValFields.Remove(field);
        }

        /// <summary>
        /// Gets or sets the stored script (validation, monitoring, logging).
        /// </summary>
        /// <value>
        /// The stored script.
        /// </value>
        public string StoredScript { get; set; }

        /// <summary>
        /// Updates the stored script from actual specified rule paste logic
        /// </summary>
        public override void UpdateFromStored(Common.RulePasteLogic logic)
        {
            // An empty stored script removes the script document instead of writing one. An
            // unrecognised paste logic returns without changing anything.
            if(!string.IsNullOrWhiteSpace(StoredScript))
            {
                switch (logic)
                {
                    case Common.RulePasteLogic.Keep:
                        Scripting.ScriptHandler.AddDocument(FolderName, Name, StoredScript, false, true);
                        break;
                    case Common.RulePasteLogic.Duplicate:
                        // This differs from UpdateScript only in the third argument passed to
                        // AddDocument.
                        Scripting.ScriptHandler.AddDocument(FolderName, Name, StoredScript, true, true);
                        break;
                    case Common.RulePasteLogic.Overwrite:
                        Scripting.ScriptHandler.OverwriteDocument(FolderName, Name, StoredScript);
                        break;
                    default:
                        return;
                }
            }            
            else
            {
                Scripting.ScriptHandler.DocumentRemove(Name, null);
            }
        }

        /// <summary>
        /// Links the stored profiles to actual profiles
        /// </summary>
        public override void LinkStoredProfiles(System.Collections.Generic.List<Common.Interfaces.IItemsCopyPaste> storedProfiles)
        {
            base.LinkStoredProfiles(storedProfiles);
            // After base linking, the export id is pointed at the first stored export profile, so
            // the linked copy refers to that profile.
            var xlsExportSettings = StoredComponents.OfType<ExtInfoExport.Settings.ExtInfoExportSettings>().FirstOrDefault();
            if (xlsExportSettings != null)
            {
                // The field is written directly, bypassing the lazy lookup in the property getter.
                _xlsExportSettingsId = xlsExportSettings.Id;
            }
        }

        /// <summary>
        /// Called to make sure all sub components are also stored
        /// </summary>
        public override void StoreItems()
        {
            // The script text and a non-default export profile are captured so a copy carries
            // them. The Contains check keeps the profile from being added twice.
            StoredScript = Scripting.ScriptHandler.DocumentLoadAndGetText(Name, FolderName, "", false);
            if(!XlsExportSettings.IsDefault && !StoredComponents.Contains(XlsExportSettings))
                StoredComponents.Add(XlsExportSettings);
        }

        /// <summary>
        /// Called to make sure all sub components are also removed from memory
        /// </summary>
        public override void UnStoreItems()
        {
            // Only the script is released. StoredComponents keep their entries.
            StoredScript = null;
        }

        /// <summary>
        /// Called to return all sub ComponentIds
        /// </summary>
        public override IEnumerable<Common.Interfaces.IItemsCopyPaste> GetChildComponents()
        {
            // exclude default settings sub-components
            foreach (var component in StoredComponents)
            {
                // Default profiles are left out. Components that are not settings profiles are
                // always returned.
                if (component is not Common.Settings.SettingsProfile profile || !profile.IsDefault)
                {
                    yield return component;
                }
            }
        }

        /// <inheritdoc/>
        public override bool HasComponentId(Guid id)
        {
            return _xlsExportSettingsId == id || _descriptionValueDictionaryId == id || _documentTagValueDictionaryId == id;
        }

        /// <inheritdoc/>
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            // The export id is written to the field directly, but the dictionary ids go through
            // their setters. A newId of Guid.Empty therefore leaves the dictionary ids unchanged.
            if (_xlsExportSettingsId == oldId) _xlsExportSettingsId = newId;
            if (_descriptionValueDictionaryId == oldId) DescriptionValueDictionaryId = newId;
            if (_documentTagValueDictionaryId == oldId) DocumentTagValueDictionaryId = newId;
        }
    }
}
