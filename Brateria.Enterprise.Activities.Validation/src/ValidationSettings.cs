/*
 * Holds one validation profile's configuration: operator fields, form templates, profile mappings,
 * action buttons and display options. It also saves the profile to XML and loads it back, checks
 * it for consistency, and supports copy/paste through component-id lookup and replacement. The two
 * templates and the field lists are coupled, because assigning a template recomputes the IsVisible
 * flag of the matching fields. For that reason the field lists must exist before any template is
 * assigned. The resource database and the description dictionary are kept only as Guids and are
 * resolved on each read, through the static GetDatabase event or DatabasesCollection. Copy/paste
 * runs StoreItems first to capture the script and child state, then UpdateFromStored to apply it
 * under a RulePasteLogic, and UnStoreItems to clear it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using Newtonsoft.Json;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;

namespace Brateria.Enterprise.Activities.Validation.Settings;

/// <summary>
/// Settings profile for the validation activity. As an IScriptObject it has a script document
/// called Name inside FolderName, which the ScriptHandler calls below create, overwrite, remove and
/// check.
/// </summary>
[Serializable]
public class ValidationSettings : SettingsProfile, IScriptObject
{
    #region prpieserties

    /// <summary>
    /// Script folder passed to every ScriptHandler call in this class and to the designer's
    /// script-class check in Validate.
    /// </summary>
    public const string FolderName = "Validation";
    public const string DefaultName = "SampleValidation";
    private InvalidValidationActions _invalidValidationAction;
    private ValidationFormTemplate _documentTemplate;
    private ValidationFormTemplate _batchTemplate;
    /// <summary>
    /// Guid.Empty here means no translations database is selected. The id is looked up again each
    /// time ResourceDatabase is read.
    /// </summary>
    private Guid _resourceDatabaseId;
    /// <summary>
    /// Guid.Empty here means no description dictionary is selected. The id is resolved on each read
    /// of DescriptionValueDictionary.
    /// </summary>
    private Guid _descriptionValueDictionaryId;

    /// <summary>
    /// The lists are created before the templates on purpose. The DocumentTemplate and
    /// BatchTemplate setters enumerate DocumentValFields and BatchValFields, so swapping this order
    /// would throw a NullReferenceException.
    /// </summary>
    public ValidationSettings()
    {
        DocumentValFields = new List<ValidationField>();
        BatchValFields = new List<ValidationField>();
        ProfileMappings = new List<ValidationProfileMapping>();
        ActionButtons = new List<ValidationActionButton>();
        DocumentTemplate = new ValidationFormTemplate();
        BatchTemplate = new ValidationFormTemplate();
    }

    [ConfigurationHelp(
        "Selects a validation profile for one document type or a multi-type profile that delegates through ProfileMappings."
        )]
    public ValidationProfileTypes ProfileType { get; set; }

    [ConfigurationHelp(
        "Controls whether invalid content is sent to the validation module or directly to the workflow error path. SendToError disables partial release and resets form templates."
        )]
    public InvalidValidationActions InvalidValidationAction
    {
        get => _invalidValidationAction;
        set
        {
            // The value is stored first. Only SendToError has side effects: it turns partial
            // release off, installs empty templates (which recomputes field visibility against
            // them), drops image quality to Low and clears the database id. Setting SendToError
            // and then another value does not restore what was reset.
            _invalidValidationAction = value;
            if (value != InvalidValidationActions.SendToError) return;
            
            PartialRelease = false;
            DocumentTemplate = new ValidationFormTemplate();
            BatchTemplate = new ValidationFormTemplate();
            ExportQuality = ValidationExportQuality.Low;
            // This goes through the ResourceDatabase setter, because the ResourceDatabaseId setter
            // ignores Guid.Empty and so cannot clear the id.
            ResourceDatabase = null;
        }
    }

    //Multi profile
    [ConfigurationHelp(
        "Mappings from document types to their corresponding single-type validation profiles.",
        DependsOn = "ProfileType"
        )]
    public List<ValidationProfileMapping> ProfileMappings { get; set; }

    /// <summary>
    /// Excluded from JSON serialization, and SaveToXml does not write it either.
    /// </summary>
    [JsonIgnore]
    public  List<ValidationProfileMapping> StoredProfileMappings { get; set; }

    [ConfigurationHelp("Document-level fields and validation rules presented to the operator.")]
    public  List<ValidationField> DocumentValFields { get; set; }
    [ConfigurationHelp("Batch-level fields and validation rules presented to the operator.")]
    public  List<ValidationField> BatchValFields { get; set; }

    [ConfigurationHelp(
        "Shows document types without a profile mapping in validation without fields. When disabled, unmapped documents cause an error.")]
    public bool AllowUnmappedDocuments { get; set; }

    [ConfigurationHelp(
        "Processes valid documents through subsequent activities while retaining only invalid documents for manual validation.")]
    public bool PartialRelease { get; set; }

    [ConfigurationHelp(
        "Stores executed locators and their alternatives in the validation export. This increases file size, loading time and memory use; extraction-field alternatives are unaffected.")]
    public bool IsRetainExecutedLocators { get; set; }

    [ConfigurationHelp("Optional profile tag displayed during batch selection and in the monitor. The profile name is used when empty.")]
    public string ProfileTag { get; set; }

    [ConfigurationHelp("Optional second profile tag displayed alongside the primary profile tag.")]
    public string ProfileTagExtra { get; set; }

    [ConfigurationHelp(
        "Controls whether the close-batch dialog is shown and which response receives initial focus.")]
    public CloseBatchDialogLogic CloseBatchDialogLogic { get; set; }

    [ConfigurationHelp(
        "Header template shown in the validation top bar. When empty, '[processId] - [ProcessTagDescription]' is shown."
        )]
    public string BatchHeader { get; set; }

    [ConfigurationHelp(
        "Template for the first document caption. When empty it defaults to DocumentIndex_DocumentType.")]
    public string DocumentCaption1 { get; set; }

    [ConfigurationHelp(
        "Template for the second document caption. No second caption is shown when empty.")]
    public string DocumentCaption2 { get; set; }

    [ConfigurationHelp(
        "Template for the third document caption. No third caption is shown when empty.")]
    public string DocumentCaption3 { get; set; }

    [ConfigurationHelp(
        "Image quality used for pages shown in the validation client.")]
    public ValidationExportQuality ExportQuality { get; set; }

    [ConfigurationHelp(
        "Custom action buttons available to an operator in the validation module.")]
    public List<ValidationActionButton> ActionButtons { get; set; }

    [ConfigurationHelp(
        "Layout template for document-level validation fields.")]
    public ValidationFormTemplate DocumentTemplate
    {
        get => _documentTemplate;
        set
        {
            _documentTemplate = value;
            // Only fields whose FieldType is Document are updated; any other fields in the list
            // keep their current IsVisible. A field counts as visible if the template shows it
            // directly or if some template table contains a column of that name. Assigning null
            // throws here because the loop dereferences the new template.
            foreach (var @field in DocumentValFields.Where(p => p.FieldType == FieldTypes.Document))
                @field.IsVisible = _documentTemplate.IsFieldVisible(@field) ||
                                  _documentTemplate.GetFieldTable(@field.Name) != null;
        }
    }

    [ConfigurationHelp(
        "Layout template for batch-level validation fields.")]
    public ValidationFormTemplate BatchTemplate
    {
        get => _batchTemplate;
        set
        {
            _batchTemplate = value;
            // Same rule as DocumentTemplate, applied to BatchValFields entries of FieldType Batch.
            // A field stays visible when the batch template shows it or lists it in a table.
            foreach (var @field in BatchValFields.Where(p => p.FieldType == FieldTypes.Batch))
                @field.IsVisible =
                    _batchTemplate.IsFieldVisible(@field) || _batchTemplate.GetFieldTable(@field.Name) != null;
        }
    }

    /// <summary>
    /// Write-only property. The new name is applied only if it is a valid script class name not
    /// already taken by another script class. Otherwise the assignment is ignored without an error,
    /// and Name keeps its old value.
    /// </summary>
    public string NameNoScriptUpdate
    {
        set
        {
            if (ScriptHandler.IsValidClassName(value) && !ScriptHandler.ClassNameExists(value))
                Name = value;
        }
    }

    [ConfigurationHelp("Identifier of the optional local database containing translations for validation display labels with placeholders."
        )]
    public Guid ResourceDatabaseId
    {
        get => _resourceDatabaseId;

        set
        {
            // Guid.Empty is ignored, so assigning it leaves the current id unchanged. Only
            // assigning null to ResourceDatabase clears the id. This also applies during
            // LoadFromXml: a saved empty id does not overwrite an existing one.
            if (!value.Equals(Guid.Empty)) _resourceDatabaseId = value;
        }
    }

    [ConfigurationHelp("Resolved translations database. Set ResourceDatabaseId when editing through the CLI."
        )]
    public LocalDatabase ResourceDatabase
    {
        get
        {
            // A registered GetDatabase handler takes priority over DatabasesCollection. The "as"
            // cast returns null when the id belongs to a dataset of another type, so callers see
            // null both when nothing is selected and when the type does not match.
            if (_resourceDatabaseId.Equals(Guid.Empty)) return null;

            {
                if (GetDatabase != null) return GetDatabase.Invoke(_resourceDatabaseId) as LocalDatabase;

                return DatabasesCollection.GetItem(_resourceDatabaseId) as LocalDatabase;
            }
        }
        set
        {
            // Only the id is kept, not the object. A later read resolves the id again, so it can
            // return a different instance or null.
            if (value == null)
                _resourceDatabaseId = Guid.Empty;
            else
                _resourceDatabaseId = value.Id;
        }
    }

    [ConfigurationHelp("Identifier of the optional dictionary containing predefined description values available in validation."
        )]
    public Guid DescriptionValueDictionaryId
    {
        get => _descriptionValueDictionaryId;
        set
        {
            // Same rule as ResourceDatabaseId: Guid.Empty is ignored, and only assigning null to
            // DescriptionValueDictionary clears the id.
            if (!value.Equals(Guid.Empty)) _descriptionValueDictionaryId = value;
        }
    }

    [ConfigurationHelp("Resolved description-value dictionary. Set DescriptionValueDictionaryId when editing through the CLI."
        )]
    public Dictionary DescriptionValueDictionary
    {
        get
        {
            // Resolved like ResourceDatabase, with the handler first and then the collection. The
            // "as Dictionary" cast returns null for datasets of any other type.
            if (_descriptionValueDictionaryId.Equals(Guid.Empty)) return null;

            if (GetDatabase != null) return GetDatabase.Invoke(_descriptionValueDictionaryId) as Dictionary;

            return DatabasesCollection.GetItem(_descriptionValueDictionaryId) as Dictionary;
        }
        set
        {
            if (value == null)
                _descriptionValueDictionaryId = Guid.Empty;
            else
                _descriptionValueDictionaryId = value.Id;
        }
    }

    #endregion

    #region functions

    /// <summary>
    /// The root element is named after the runtime type's full name, and SaveBaseToXml writes the
    /// inherited members into it. Enums are written as their integer values, booleans through
    /// ToString as "True" or "False", and Guids in their default string form. These formats must
    /// match what the SettingsLoader calls in LoadFromXml read back.
    /// </summary>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var xnMain = xml.CreateElement(GetType().FullName);

        xnMain = SaveBaseToXml(xml, xnMain);

        var el = xml.CreateElement("ProfileType");
        el.InnerText = ((int)ProfileType).ToString();
        xnMain.AppendChild(el);

        el = xml.CreateElement("InvalidValidationAction");
        el.InnerText = ((int)InvalidValidationAction).ToString();
        xnMain.AppendChild(el);

        el = xml.CreateElement("ProfileTag");
        el.InnerText = ProfileTag;
        xnMain.AppendChild(el);

        el = xml.CreateElement("ProfileTagExtra");
        el.InnerText = ProfileTagExtra;
        xnMain.AppendChild(el);

        el = xml.CreateElement("AllowUnmappedDocuments");
        el.InnerText = AllowUnmappedDocuments.ToString();
        xnMain.AppendChild(el);

        el = xml.CreateElement("PartialRelease");
        el.InnerText = PartialRelease.ToString();
        xnMain.AppendChild(el);

        el = xml.CreateElement("IsRetainExecutedLocators");
        el.InnerText = IsRetainExecutedLocators.ToString();
        xnMain.AppendChild(el);

        el = xml.CreateElement("CloseBatchDialogLogic");
        el.InnerText = ((int)CloseBatchDialogLogic).ToString();
        xnMain.AppendChild(el);

        el = xml.CreateElement("BatchHeader");
        el.InnerText = BatchHeader;
        xnMain.AppendChild(el);

        el = xml.CreateElement("DocumentCaption1");
        el.InnerText = DocumentCaption1;
        xnMain.AppendChild(el);

        el = xml.CreateElement("DocumentCaption2");
        el.InnerText = DocumentCaption2;
        xnMain.AppendChild(el);

        el = xml.CreateElement("DocumentCaption3");
        el.InnerText = DocumentCaption3;
        xnMain.AppendChild(el);

        el = xml.CreateElement("ExportQuality");
        el.InnerText = ((int)ExportQuality).ToString();
        xnMain.AppendChild(el);

        el = xml.CreateElement("ResourceDatabaseId");
        el.InnerText = ResourceDatabaseId.ToString();
        xnMain.AppendChild(el);

        el = xml.CreateElement("DescriptionValueDictionaryId");
        el.InnerText = DescriptionValueDictionaryId.ToString();
        xnMain.AppendChild(el);

        el = xml.CreateElement("DocumentTemplate");
        // Each template writes its own element, which is nested inside a wrapper element.
        // LoadFromXml then passes that wrapper node to ValidationFormTemplate.LoadFromXml.
        el.AppendChild(DocumentTemplate.SaveToXml(xml));
        xnMain.AppendChild(el);

        el = xml.CreateElement("BatchTemplate");
        el.AppendChild(BatchTemplate.SaveToXml(xml));
        xnMain.AppendChild(el);

        //DocumentFields
        XmlNode xnRules = xml.CreateElement("DocumentFields");
        xnMain.AppendChild(xnRules);
        // Fields flagged IsDefaultSettings are not written. Because LoadFromXml clears the list
        // before filling it from XML, those fields are absent after a save and load round trip.
        foreach (var rule in DocumentValFields.Where(p => !p.IsDefaultSettings))
            xnRules.AppendChild(rule.SaveToXml(xml));

        //BatchFields
        xnRules = xml.CreateElement("BatchFields");
        xnMain.AppendChild(xnRules);
        foreach (var r in BatchValFields.Where(p => !p.IsDefaultSettings))
            xnRules.AppendChild(r.SaveToXml(xml));

        //ActionButtons
        xnRules = xml.CreateElement("ActionButtons");
        xnMain.AppendChild(xnRules);
        foreach (var r in ActionButtons) xnRules.AppendChild(r.SaveToXml(xml));

        //ProfileMapping
        xnRules = xml.CreateElement("ProfileMapping");
        xnMain.AppendChild(xnRules);
        // Mappings with no profile chosen (ProfileId == Guid.Empty) are dropped when saving.
        foreach (var r in ProfileMappings.Where(p => p.ProfileId != Guid.Empty))
            xnRules.AppendChild(r.SaveToXml(xml));

        return xnMain;
    }

    /// <summary>
    /// The order of these steps matters. Scalars are loaded first, then the four lists, then the
    /// templates (whose setters read the freshly loaded fields), and InvalidValidationAction comes
    /// last. The `optional` flag is passed through to every SettingsLoader and child LoadFromXml
    /// call.
    /// </summary>
    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        LoadBaseToXml(xnMain);

        ProfileType = (ValidationProfileTypes)SettingsLoader.LoadInteger(xnMain, "ProfileType", optional);

        ProfileTag = SettingsLoader.LoadString(xnMain, "ProfileTag", optional);
        ProfileTagExtra = SettingsLoader.LoadString(xnMain, "ProfileTagExtra", optional);
        AllowUnmappedDocuments = SettingsLoader.LoadBoolean(xnMain, "AllowUnmappedDocuments", optional);
        PartialRelease = SettingsLoader.LoadBoolean(xnMain, "PartialRelease", optional);
        IsRetainExecutedLocators = SettingsLoader.LoadBoolean(xnMain, "IsRetainExecutedLocators", optional);
        ExportQuality = (ValidationExportQuality)SettingsLoader.LoadInteger(xnMain, "ExportQuality", optional);
        CloseBatchDialogLogic = (CloseBatchDialogLogic)SettingsLoader.LoadInteger(xnMain, "CloseBatchDialogLogic", optional);
        BatchHeader = SettingsLoader.LoadString(xnMain, "BatchHeader", optional);
        DocumentCaption1 = SettingsLoader.LoadString(xnMain, "DocumentCaption1", optional);
        DocumentCaption2 = SettingsLoader.LoadString(xnMain, "DocumentCaption2", optional);
        DocumentCaption3 = SettingsLoader.LoadString(xnMain, "DocumentCaption3", optional);
        // Because both Guid setters ignore Guid.Empty, a stored empty id keeps whatever id this
        // instance already held.
        ResourceDatabaseId = SettingsLoader.LoadGuid(xnMain, "ResourceDatabaseId", optional);
        DescriptionValueDictionaryId = SettingsLoader.LoadGuid(xnMain, "DescriptionValueDictionaryId", optional);

        // doc  field rules
        var xnList = xnMain.SelectNodes("DocumentFields/Field");
        // Each list is cleared before it is filled, so loading replaces the contents instead of
        // merging with them. Entries are added in document order.
        DocumentValFields.Clear();
        foreach (XmlNode xn in xnList)
        {
            var rule = new ValidationField();
            DocumentValFields.Add(rule.LoadFromXml(xn, optional));
        }

        // batch field rules
        xnList = xnMain.SelectNodes("BatchFields/Field");
        BatchValFields.Clear();
        foreach (XmlNode xn in xnList)
        {
            var rule = new ValidationField();
            BatchValFields.Add(rule.LoadFromXml(xn, optional));
        }

        // profile mapping
        xnList = xnMain.SelectNodes("ProfileMapping/Mapping");
        ProfileMappings.Clear();
        foreach (XmlNode xn in xnList)
        {
            var rule = new ValidationProfileMapping();
            ProfileMappings.Add(rule.LoadFromXml(xn, optional));
        }

        //ActionButtons
        xnList = xnMain.SelectNodes("ActionButtons/ValidationActionButton");
        ActionButtons.Clear();
        foreach (XmlNode xn in xnList)
        {
            var rule = new ValidationActionButton();
            ActionButtons.Add(rule.LoadFromXml(xn, optional));
        }

        // Templates are assigned after the field lists so that their setters compute IsVisible for
        // the fields that were just loaded, not for the previous ones.
        DocumentTemplate = new ValidationFormTemplate().LoadFromXml(xnMain.SelectSingleNode("DocumentTemplate"),
            optional);
        BatchTemplate = new ValidationFormTemplate().LoadFromXml(xnMain.SelectSingleNode("BatchTemplate"), optional);

        // Loaded last because setting SendToError overwrites PartialRelease, both templates,
        // ExportQuality and ResourceDatabase. If it were loaded earlier, the lines after it would
        // restore the saved values and undo that reset.
        InvalidValidationAction =
            (InvalidValidationActions)SettingsLoader.LoadInteger(xnMain, "InvalidValidationAction", optional);

        //has to be the last one executed
        return this;
    }

    /// <summary>
    /// Problems are collected into a list instead of being thrown, except for an unhandled
    /// ProfileType or a combobox with no matching field. The script-class check runs only when the
    /// executing assembly is the Designer.
    /// </summary>
    public override List<ValidateResult> Validate()
    {
        var ls = new List<ValidateResult>();
        if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
        {
            var s = ScriptHandler.GetScriptClassValidationError(Name, FolderName);
            if (s != null) ls.Add(new ValidateResult(s));
        }

        // A default profile returns after the script check alone, so none of the field, mapping or
        // template checks below run for it.
        if (IsDefault) return ls;

        //doc and batch fields
        foreach (var f in BatchValFields) ls.AddRange(f.Validate());

        //action profile
        switch (ProfileType)
        {
            // Document fields are validated only for single-type profiles. Batch fields were
            // validated above for both profile types.
            case ValidationProfileTypes.Single:
                foreach (var f in DocumentValFields) ls.AddRange(f.Validate());

                break;
            // Multi profiles validate each mapping. Every mapped profile that is not a default
            // must also have the same CloseBatchDialogLogic as this profile. A single mismatch
            // adds one result, no matter how many mappings differ.
            case ValidationProfileTypes.Multi:
                //validate mappings
                foreach (var f in ProfileMappings) ls.AddRange(f.Validate());

                //should have same display type  per profile..
                if (ProfileMappings.Any(p => !p.Profile.IsDefault &&
                                             p.Profile.CloseBatchDialogLogic != CloseBatchDialogLogic))
                    ls.Add(new ValidateResult(
                        "A multi validation profile and its subprofiles must have the same Validation structure display format"
                    ));

                break;
            default:
                // Any ProfileType other than Single or Multi throws instead of adding a result.
                throw new Exception("Unhandled Validation profile type: " + ProfileType);
        }

        //templates
        ls.AddRange(DocumentTemplate.Validate());
        // The template walks below look only one level into expanders. Items directly on a tab and
        // items inside an expander are checked, but an expander nested in another expander is not
        // searched.
        ls.AddRange(BatchTemplate.Validate());

        //template fields
        var tableFields = new List<ValidationFormTableTextbox>();
        //check all content type comboboxes and tables
        foreach (var tab in DocumentTemplate.Tabs)
        foreach (var item in tab.Items)
            if (item is ValidationFormExpander expander)
            {
                foreach (var item2 in expander.Items)
                {
                    if (item2 is ValidationFormCombobox &&
                        ((ValidationFormCombobox)item2).ContentType == ComboboxContentTypes.ValdationRule)
                    {
                        // First throws InvalidOperationException if the template has a
                        // validation-rule combobox with no field of that name. The name comparison
                        // ignores case.
                        var ruleField = DocumentValFields.First(p =>
                            p.Name.Equals(item2.Name, StringComparison.InvariantCultureIgnoreCase));
                        // The combobox passes if either rule slot holds a ValidationRuleList; only
                        // when neither slot holds one is a result added.
                        if (!(ruleField.ValidationRule is ValidationRuleList) &&
                            !(ruleField.ValidationRule2 is ValidationRuleList))
                            ls.Add(new ValidateResult("Combobox field '" + item2.Name +
                                                        "' has content type validation rule and must have list validation rule set"));
                    }

                    // Table columns from both templates are collected into one list, tableFields,
                    // which the multi-rule check below uses.
                    if (item2 is ValidationFormTable table) tableFields.AddRange(table.Fields);
                }
            }
            else
            {
                //Check all comboboxes have correct validation list..
                if (item is ValidationFormCombobox &&
                    ((ValidationFormCombobox)item).ContentType == ComboboxContentTypes.ValdationRule)
                {
                    // Same lookup as in the expander branch, for a combobox placed directly on a
                    // tab. It also throws if no document field of that name exists.
                    var ruleField = DocumentValFields.First(p =>
                        p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (!(ruleField.ValidationRule is ValidationRuleList) &&
                        !(ruleField.ValidationRule2 is ValidationRuleList))
                        ls.Add(new ValidateResult("Combobox field '" + item.Name +
                                                      "' has content type validation rule and must have list validation rule set"));
                }

                //tables
                if (item is ValidationFormTable table) tableFields.AddRange(table.Fields);
            }

        //batch form templates
        foreach (var tab in BatchTemplate.Tabs)
        foreach (var item in tab.Items)
            if (item is ValidationFormExpander expander)
            {
                foreach (var item2 in expander.Items)
                {
                    if (item2 is ValidationFormCombobox &&
                        ((ValidationFormCombobox)item2).ContentType == ComboboxContentTypes.ValdationRule)
                    {
                        // Batch-template comboboxes are matched against BatchValFields only, again
                        // ignoring case.
                        var ruleField = BatchValFields.First(p =>
                            p.Name.Equals(item2.Name, StringComparison.InvariantCultureIgnoreCase));
                        if (!(ruleField.ValidationRule is ValidationRuleList) &&
                            !(ruleField.ValidationRule2 is ValidationRuleList))
                            ls.Add(new ValidateResult("Combobox field '" + item2.Name +
                                                        "' has content type validation rule and must have list validation rule set"));
                    }

                    // Batch-template table columns go into the same tableFields list as the
                    // document-template columns.
                    if (item2 is ValidationFormTable table) tableFields.AddRange(table.Fields);
                }
            }
            else
            {
                //Check all comboboxes have correct validation list..
                if (item is ValidationFormCombobox &&
                    ((ValidationFormCombobox)item).ContentType == ComboboxContentTypes.ValdationRule)
                {
                    // Same lookup for a batch combobox placed directly on a tab; it throws if no
                    // batch field matches.
                    var ruleField = BatchValFields.First(p =>
                        p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (!(ruleField.ValidationRule is ValidationRuleList) &&
                        !(ruleField.ValidationRule2 is ValidationRuleList))
                        ls.Add(new ValidateResult("Combobox field '" + item.Name +
                                                      "' has content type validation rule must and have list validation rule set"));
                }

                //tables
                if (item is ValidationFormTable table) tableFields.AddRange(table.Fields);
            }

        //check multi rules.. all valrule fields has to have the same table
        var multiRules = new List<IValidationRule>();
        // Each table column is resolved to a field by name, ignoring case and trying document
        // fields before batch fields; unmatched names are skipped. Multi rules found in either
        // slot are collected once each by reference. Then every field using one of those rules
        // must have its exact name, compared case-sensitively, among the collected table columns.
        // Example: a rule shared by fields A and B, where only A is a table column, adds one
        // result that names B.
        foreach (var tableField in tableFields)
        {
            var field = DocumentValFields.FirstOrDefault(x =>
                x.Name.Equals(tableField.Name, StringComparison.InvariantCultureIgnoreCase));
            if (field == null)
                field = BatchValFields.FirstOrDefault(x =>
                    x.Name.Equals(tableField.Name, StringComparison.InvariantCultureIgnoreCase));

            if (field == null) continue; //Not a valid template field...

            if (field.ValidationRule != null && field.ValidationRule is IValidationRuleMulti)
                if (!multiRules.Any(p => p == field.ValidationRule))
                    multiRules.Add(field.ValidationRule);
            if (field.ValidationRule2 != null && field.ValidationRule2 is IValidationRuleMulti)
                if (!multiRules.Any(p => p == field.ValidationRule2))
                    multiRules.Add(field.ValidationRule2);
        }

        //for each rule
        foreach (var rule in multiRules)
        foreach (var field in DocumentValFields.Union(BatchValFields).Where(p =>
                     p.ValidationRule == rule || p.ValidationRule2 == rule))
            //for all matching fields, there has to be matching tableFields
            if (!tableFields.Any(p => p.Name.Equals(field.Name)))
                ls.Add(new ValidateResult(
                    $"Multi field validation rule'{rule.Name}' requires all mapped fields to be part of the same table ({field.Name}) "));

        return ls;
    }

    /// <summary>
    /// There are no migration steps for this type, so any migration leaves the profile unchanged.
    /// </summary>
    public override void Migrate(ConfigMigration migration)
    {
    }
    
    #endregion

    #region Copy paste

    /// <summary>
    /// The name match is exact and case-sensitive. First throws when no document field has that
    /// name. The field is removed from the list and then from the document template, so the
    /// template does not keep a reference to the removed field.
    /// </summary>
    public void RemoveDocumentField(string name)
    {
        var evf = DocumentValFields.First(p => p.Name.Equals(name));
        DocumentValFields.Remove(evf);  
        DocumentTemplate.RemoveField(evf);
    }

    /// <summary>
    /// Batch counterpart of RemoveDocumentField, with the same exact-match rule and the same
    /// exception when no field matches.
    /// </summary>
    public void RemoveBatchField(string name)
    {
        var evf = BatchValFields.First(p => p.Name.Equals(name));
        BatchValFields.Remove(evf);  
        BatchTemplate.RemoveField(evf);
    }

    #endregion

    #region Copy paste

    /// <summary>
    /// The || chain stops at the first match, so later sources are not evaluated once one matches.
    /// </summary>
    public override bool HasComponentId(Guid id)
    {
        // Covers formatters, mapped profiles, both rule slots of each field, both templates, the
        // resource database and the description-value dictionary.
        return DocumentValFields.Any(p => p.FormatterId.Equals(id))
               || BatchValFields.Any(p => p.FormatterId.Equals(id))
               || ProfileMappings.Any(p => p.ProfileId.Equals(id))
               || DocumentValFields.Any(p =>
                   p.ValidationRuleId.Equals(id) || p.ValidationRuleId2.Equals(id))
               || BatchValFields.Any(p =>
                   p.ValidationRuleId.Equals(id) || p.ValidationRuleId2.Equals(id))
               || DocumentTemplate.HasComponentId(id)
               || BatchTemplate.HasComponentId(id)
               || ResourceDatabaseId == id
               || DescriptionValueDictionaryId == id
            ;
    }

    /// <summary>
    /// Every source that HasComponentId checks is rewritten. The queries are materialized with
    /// ToList so that List.ForEach can run over them. If newId is Guid.Empty, the two Guid setters
    /// at the end ignore it, and the database and dictionary ids keep oldId.
    /// </summary>
    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        DocumentValFields.Where(p => p.FormatterId.Equals(oldId)).ToList()
            .ForEach(p => { p.FormatterId = newId; });
        BatchValFields.Where(p => p.FormatterId.Equals(oldId)).ToList()
            .ForEach(p => { p.FormatterId = newId; });
        ProfileMappings.Where(p => p.ProfileId.Equals(oldId)).ToList()
            .ForEach(p => { p.ProfileId = newId; });
        DocumentValFields.Where(p => p.ValidationRuleId.Equals(oldId)).ToList()
            .ForEach(p => { p.ValidationRuleId = newId; });
        DocumentValFields.Where(p => p.ValidationRuleId2.Equals(oldId)).ToList()
            .ForEach(p => { p.ValidationRuleId2 = newId; });
        BatchValFields.Where(p => p.ValidationRuleId.Equals(oldId)).ToList()
            .ForEach(p => { p.ValidationRuleId = newId; });
        BatchValFields.Where(p => p.ValidationRuleId2.Equals(oldId)).ToList()
            .ForEach(p => { p.ValidationRuleId2 = newId; });
        DocumentTemplate.ReplaceComponentId(oldId, newId);
        BatchTemplate.ReplaceComponentId(oldId, newId);

        if (ResourceDatabaseId == oldId) ResourceDatabaseId = newId;
        if (DescriptionValueDictionaryId == oldId) DescriptionValueDictionaryId = newId;
    }

    /// <summary>
    /// Script text captured by StoreItems for copy/paste, and reset to null by UnStoreItems.
    /// </summary>
    public string StoredScript { get; set; }

    /// <summary>
    /// Children and templates are updated before the script document is handled. An empty or
    /// whitespace StoredScript removes the script document called Name. RulePasteLogic values other
    /// than the three handled cases leave the script untouched.
    /// </summary>
    public override void UpdateFromStored(RulePasteLogic logic)
    {
        foreach (var f in DocumentValFields) f.UpdateFromStored(logic);
        foreach (var f in BatchValFields) f.UpdateFromStored(logic);
        foreach (var f in ProfileMappings) f.UpdateFromStored(logic);
        DocumentTemplate.UpdateFromStored(logic);
        BatchTemplate.UpdateFromStored(logic);

        if (!string.IsNullOrWhiteSpace(StoredScript))
            switch (logic)
            {
                case RulePasteLogic.Keep:
                    // Keep and Duplicate make the same AddDocument call; they differ only in the
                    // fourth argument (false here, true for Duplicate).
                    ScriptHandler.AddDocument(FolderName, Name, StoredScript, false, true);
                    break;
                case RulePasteLogic.Duplicate:
                    ScriptHandler.AddDocument(FolderName, Name, StoredScript, true, true);
                    break;
                case RulePasteLogic.Overwrite:
                    ScriptHandler.OverwriteDocument(FolderName, Name, StoredScript);
                    break;
            }
        else ScriptHandler.DocumentRemove(Name);
    }

    /// <summary>
    /// Captures the script text for Name in FolderName, then lets each field, mapping and template
    /// store its own items. UpdateFromStored later applies these, and UnStoreItems clears them.
    /// </summary>
    public override void StoreItems()
    {
        StoredScript = ScriptHandler.DocumentLoadAndGetText(Name, FolderName, "", false, true);
        foreach (var f in DocumentValFields) f.StoreItems();
        foreach (var f in BatchValFields) f.StoreItems();
        foreach (var f in ProfileMappings) f.StoreItems();
        DocumentTemplate.StoreItems();
        BatchTemplate.StoreItems();
    }

    /// <summary>
    /// Yields the children of the document fields, then the batch fields, then the mappings, in
    /// that order. Because it uses yield, nothing is read until the caller enumerates, so changes
    /// to the lists during enumeration affect the result or throw.
    /// </summary>
    public override IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        foreach (var f in DocumentValFields)
        foreach (var f2 in f.GetChildComponents())
            yield return f2;

        foreach (var f in BatchValFields)
        foreach (var f2 in f.GetChildComponents())
            yield return f2;
        foreach (var f in ProfileMappings)
        foreach (var f2 in f.GetChildComponents())
            yield return f2;
    }

    /// <summary>
    /// Clears everything StoreItems captured, in the same order: the script text, then the fields,
    /// the mappings and both templates.
    /// </summary>
    public override void UnStoreItems()
    {
        StoredScript = null;
        foreach (var f in DocumentValFields) f.UnStoreItems();
        foreach (var f in BatchValFields) f.UnStoreItems();
        foreach (var f in ProfileMappings) f.UnStoreItems();
        DocumentTemplate.UnStoreItems();
        BatchTemplate.UnStoreItems();
    }

    #endregion

    /// <summary>
    /// Static, so one handler set serves every instance. When several handlers are attached,
    /// invoking the Func delegate returns the result of the last handler only.
    /// </summary>
    public static event Func<Guid, BaseDataset> GetDatabase;
}
