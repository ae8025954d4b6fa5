/*
 * Holds the settings for a selection-list inventory validation step, which reuses an existing
 * single-document validation profile and adds a catalog file, option lists and output field names.
 * SaveToXml and LoadFromXml write plain values as element text, and lists or objects as
 * System.Text.Json strings inside elements. Validate runs ValidateConfiguration against the
 * resolved profile, tries to load the catalog, and turns every collected message into an error
 * result. The linked profile is taken from StoredValidationProfile when it is set, otherwise from
 * the static GetValidationProfile event by ValidationProfileId. StoreItems, UnStoreItems and
 * LinkStoredProfiles move that profile into and out of the stored slot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Xml;
using Newtonsoft.Json;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonException = System.Text.Json.JsonException;

namespace Brateria.Enterprise.Activities.Validation.Settings;

[Serializable]
public sealed class SelectionListValidationSettings : SettingsProfile
{
    /// <summary>
    /// Resolves a profile id to live settings when nothing is stored. With several handlers
    /// attached, Invoke returns the last handler's result; with none, ValidationProfile yields null
    /// unless a stored profile exists.
    /// </summary>
    public static event Func<Guid, ValidationSettings> GetValidationProfile;

    [ConfigurationHelp("Existing single-document validation profile whose template, formatters, lookups and rules are reused.")]
    public Guid ValidationProfileId { get; set; }

    [ConfigurationHelp(
        "SelectionList catalog JSON file. The catalog is pinned when input is prepared, not reloaded during assessment.")]
    public string CatalogPath { get; set; }

    [ConfigurationHelp(
        "Extraction field containing the full retention trigger date. Accepts an ISO date (yyyy-MM-dd) or Dutch date (dd-MM-yyyy/dd/MM/yyyy). Empty or invalid values do not produce a destruction date.")]
    public string RetentionTriggerDateField { get; set; }

    /// <summary>
    /// LoadFromXml falls back to "SelectionListValidation" when the element is absent, and
    /// ValidateStep requires a non-empty value here.
    /// </summary>
    public string ProcessStepName { get; set; }
    /// <summary>
    /// Optional: an empty name is accepted, but a non-empty one must not equal ProcessStepName
    /// after trimming, ignoring case.
    /// </summary>
    public string AnonymizationProcessStepName { get; set; }
    public string PublicationProcessStepName { get; set; }
    /// <summary>
    /// LoadFromXml only assigns this list when its element exists, so a missing element keeps the
    /// current value; a null list then fails ValidateOptions.
    /// </summary>
    public List<SelectionListOtherOutcome> Hotspots { get; set; }
    public List<SelectionListOtherOutcome> PublicationCategories { get; set; }
    public string MainTypeLabel { get; set; }
    public string SubtypeLabel { get; set; }

    [ConfigurationHelp("Show the catalog code (cat.) on the top-three classification proposals.")]
    [DefaultValue(true)]
    public bool ShowCandidateCatalogCode { get; set; }

    [ConfigurationHelp(
        "Up to three candidate field mappings in rank order. Model scores remain raw; Percentage explicitly means 0 to 100.")]
    public List<SelectionListCandidateMapping> Candidates { get; set; }

    public List<SelectionListOtherOutcome> OtherOutcomes { get; set; }
    public List<SelectionListOtherOutcome> DeviationReasons { get; set; }
    public SelectionListOutputMapping OutputFields { get; set; }
    public SelectionListScriptBundle Scripts { get; set; }

    [JsonIgnore]
    public ValidationSettings StoredValidationProfile { get; set; }

    /// <summary>
    /// String form of the stored profile for serializers, since the object property itself carries
    /// Newtonsoft's JsonIgnore. Setting null or an empty string clears the stored profile.
    /// </summary>
    public string StoredValidationProfileData
    {
        get => StoredValidationProfile is null
            ? null
            : SelectionListProfileSnapshot.Serialize(StoredValidationProfile);
        set => StoredValidationProfile = string.IsNullOrEmpty(value)
            ? null
            : SelectionListProfileSnapshot.Deserialize(value);
    }

    /// <summary>
    /// A stored snapshot always wins over the live lookup, so a stored copy keeps resolving even if
    /// the live profile changes.
    /// </summary>
    [JsonIgnore]
    public ValidationSettings ValidationProfile =>
        StoredValidationProfile ?? GetValidationProfile?.Invoke(ValidationProfileId);

    /// <summary>
    /// The root element is named after the runtime type's full name. Null strings are written as
    /// empty text, and a null list serializes as "null", which LoadFromXml turns into an empty
    /// list.
    /// </summary>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var root = SaveBaseToXml(xml, xml.CreateElement(GetType().FullName));

        void Add(string name, string value)
        {
            var element = xml.CreateElement(name);
            element.InnerText = value ?? string.Empty;
            root.AppendChild(element);
        }

        Add("ValidationProfileId", ValidationProfileId.ToString());
        Add("CatalogPath", CatalogPath);
        Add("RetentionTriggerDateField", RetentionTriggerDateField);
        Add("ProcessStepName", ProcessStepName);
        Add("AnonymizationProcessStepName", AnonymizationProcessStepName);
        Add("PublicationProcessStepName", PublicationProcessStepName);
        Add("Hotspots", JsonSerializer.Serialize(Hotspots));
        Add("PublicationCategories", JsonSerializer.Serialize(PublicationCategories));
        Add("MainTypeLabel", MainTypeLabel);
        Add("SubtypeLabel", SubtypeLabel);
        // XmlConvert writes the lowercase "true" or "false" that XmlConvert.ToBoolean reads back.
        Add("ShowCandidateCatalogCode", XmlConvert.ToString(ShowCandidateCatalogCode));
        Add("Candidates", JsonSerializer.Serialize(Candidates));
        Add("OtherOutcomes", JsonSerializer.Serialize(OtherOutcomes));
        Add("DeviationReasons", JsonSerializer.Serialize(DeviationReasons));
        Add("OutputFields", JsonSerializer.Serialize(OutputFields));
        return root;
    }

    /// <summary>
    /// Missing string elements get defaults, while missing list or object elements leave the
    /// current values in place. An element that is present but empty is kept as an empty string,
    /// not replaced by the default.
    /// </summary>
    public override ISettingsObject LoadFromXml(XmlNode root, bool optional)
    {
        LoadBaseToXml(root);
        ValidationProfileId = SettingsLoader.LoadGuid(root, "ValidationProfileId", true);
        CatalogPath = SettingsLoader.LoadString(root, "CatalogPath", true);
        RetentionTriggerDateField = root["RetentionTriggerDateField"]?.InnerText ?? string.Empty;
        ProcessStepName = root["ProcessStepName"]?.InnerText ?? "SelectionListValidation";
        AnonymizationProcessStepName = root["AnonymizationProcessStepName"]?.InnerText ?? string.Empty;
        PublicationProcessStepName = root["PublicationProcessStepName"]?.InnerText ?? string.Empty;
        var hotspots = root["Hotspots"];
        if (hotspots != null)
        {
            Hotspots = JsonSerializer.Deserialize<List<SelectionListOtherOutcome>>(hotspots.InnerText) ?? [];
        }

        var publicationCategories = root["PublicationCategories"];
        if (publicationCategories != null)
        {
            PublicationCategories = JsonSerializer.Deserialize<List<SelectionListOtherOutcome>>(publicationCategories.InnerText) ?? [];
        }
        MainTypeLabel = root["MainTypeLabel"]?.InnerText ?? "Proces";
        SubtypeLabel = root["SubtypeLabel"]?.InnerText ?? "Subproces";
        var showCode = root["ShowCandidateCatalogCode"];
        // An absent element means true, matching DefaultValue(true). A present element is parsed
        // strictly by XmlConvert, which accepts true, false, 1 or 0 and throws for anything else.
        ShowCandidateCatalogCode = showCode is null || XmlConvert.ToBoolean(showCode.InnerText);
        var candidates = root["Candidates"];
        if (candidates != null)
        {
            Candidates = JsonSerializer.Deserialize<List<SelectionListCandidateMapping>>(candidates.InnerText) ?? [];
        }

        var other = root["OtherOutcomes"];
        if (other != null)
        {
            OtherOutcomes = JsonSerializer.Deserialize<List<SelectionListOtherOutcome>>(other.InnerText) ?? [];
        }

        var deviation = root["DeviationReasons"];
        if (deviation != null)
        {
            DeviationReasons = JsonSerializer.Deserialize<List<SelectionListOtherOutcome>>(deviation.InnerText) ?? [];
        }
        var output = root["OutputFields"];
        if (output != null)
        {
            OutputFields = JsonSerializer.Deserialize<SelectionListOutputMapping>(output.InnerText) ?? new();
        }
        return this;
    }

    public override List<ValidateResult> Validate()
    {
        // A default profile skips every check.
        if (IsDefault)
        {
            return [];
        }
        // ValidationProfile may be null here; ValidateConfiguration reports that as a missing
        // profile instead of throwing.
        var errors = ValidateConfiguration(ValidationProfile);
        try
        {
            // The catalog is loaded only to surface load failures as messages; exception types
            // outside this filter still propagate.
            LoadCatalog();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or ArgumentException)
        {
            errors.Add(ex.Message);
        }
        // Each message is prefixed with this profile's name and always carries Error weight.
        return errors.Select(error => new ValidateResult(
            $"SelectionListValidation '{Name}': {error}",
            ValidateResult.Weights.Error)).ToList();
    }

    public SelectionListCatalogSnapshot LoadCatalog() =>
        SelectionListCatalogLoader.Load(ProjectsCollection.ParseRelativePath(CatalogPath, ProjectId));

    /// <summary>
    /// Collects every problem instead of stopping at the first, so callers can pass a profile other
    /// than the resolved one and still get a full list.
    /// </summary>
    public List<string> ValidateConfiguration(ValidationSettings validation)
    {
        var errors = new List<string>();
        // The id comparison rejects a profile that is valid but is not the one this setting
        // references.
        if (validation is null
            || validation.IsDefault
            || validation.Id != ValidationProfileId)
        {
            errors.Add("Select an existing document validation profile.");
        }
        else
        {
            if (validation.ProfileType != ValidationProfileTypes.Single)
            {
                errors.Add("The linked validation profile must be a single-document profile.");
            }
            if (validation.BatchValFields.Count > 0)
            {
                errors.Add("Batch validation fields cannot be used in inventory validation.");
            }
            if (validation.BatchTemplate.Tabs.Count > 0)
            {
                errors.Add("A batch template cannot be used in inventory validation.");
            }
            // An embedded stored script is preferred; otherwise the script is fetched by profile
            // name through ScriptHandler under "Validation".
            CheckScript(validation.Name, validation.StoredScript
                ?? ScriptHandler.DocumentLoadAndGetText(validation.Name, "Validation", string.Empty, false, true),
                errors);
            foreach (var field in validation.DocumentValFields)
            {
                errors.AddRange(field.Validate().Where(x => x.Weight == ValidateResult.Weights.Error)
                    .Select(x => x.ErrString));
                // Both rule slots are checked; a null slot matches neither pattern and is skipped.
                foreach (var rule in new ValidationRuleBase[] { field.ValidationRule, field.ValidationRule2 })
                {
                    if (rule is ValidationRuleInvoice)
                    {
                        errors.Add($"Invoice rule '{rule.Name}' requires OCR amount-locator context; use document-only MDTO rules.");
                    }
                    // The property pattern matches only when DynamicDatabaseFieldName is non-null
                    // with length above zero, so an empty name passes.
                    if (rule is ValidationRuleLookup { DynamicDatabaseFieldName.Length: > 0 })
                    {
                        errors.Add($"Lookup rule '{rule.Name}' must select an explicit database so its configuration can be pinned.");
                    }
                }
                // OfType drops null slots and non-script rules, so only script rules are parsed.
                foreach (var script in new ValidationRuleBase[] { field.ValidationRule, field.ValidationRule2 }.OfType<ValidationRuleScript>())
                    CheckScript(script.Name, script.StoredScript
                        ?? ScriptHandler.DocumentLoadAndGetText(script.Name, "ValidationRules", string.Empty, false, true), errors);
                if (field.Formatter is FieldFormatters.FieldFormatterScript formatter)
                    CheckScript(formatter.Name, formatter.StoredScript
                        ?? ScriptHandler.DocumentLoadAndGetText(formatter.Name, "FieldFormatters", string.Empty, false, true), errors);
            }
            errors.AddRange(validation.DocumentTemplate.Validate()
                .Where(x => x.Weight == ValidateResult.Weights.Error).Select(x => x.ErrString));
        }
        if (string.IsNullOrWhiteSpace(CatalogPath))
        {
            errors.Add("A catalog path is required.");
        }
        // Empty is allowed. Otherwise, for example, "Date " fails the trim comparison, "   " fails
        // the whitespace check, and a tab inside the name fails the control-character check.
        if (!string.IsNullOrEmpty(RetentionTriggerDateField)
            && (string.IsNullOrWhiteSpace(RetentionTriggerDateField)
                || RetentionTriggerDateField != RetentionTriggerDateField.Trim()
                || RetentionTriggerDateField.Any(char.IsControl)))
        {
            errors.Add("The retention trigger date field must be empty or an extraction field name without surrounding whitespace or control characters.");
        }
        if (string.IsNullOrWhiteSpace(SubtypeLabel))
        {
            errors.Add("A subtype label is required.");
        }
        // A null list or four candidates fail, but an empty list passes. Enum.IsDefined rejects a
        // ScoreScale number that has no named member.
        if (Candidates is null || Candidates.Count > 3 ||
            Candidates.Any(x => x is null || string.IsNullOrWhiteSpace(x.ClassKeyField)
                                || !Enum.IsDefined(x.ScoreScale)))
        {
            errors.Add("Configure at most three candidates, each with a class-key field and valid score scale.");
        }
        // Unlike the lists checked by ValidateOptions, this one must be non-empty, and codes here
        // are not checked for surrounding whitespace.
        if (OtherOutcomes is null || OtherOutcomes.Count == 0 ||
            OtherOutcomes.Any(x => x is null || string.IsNullOrWhiteSpace(x.Code)
                || x.Code.Length > 128  || string.IsNullOrWhiteSpace(x.Label)))
        {
            errors.Add("Other outcomes require a stable code (up to 128 characters) and a label.");
        }
        else if (OtherOutcomes.Select(x => x.Code).Distinct(StringComparer.OrdinalIgnoreCase).Count() != OtherOutcomes.Count)
        {
            errors.Add("Other outcome codes must be unique.");
        }
        ValidateStep(ProcessStepName, false, "Validation", errors);
        ValidateStep(AnonymizationProcessStepName, true, "Anonymization", errors);
        ValidateStep(PublicationProcessStepName, true, "Publication", errors);
        // Follow-up names are trimmed and compared ignoring case; a null ProcessStepName never
        // matches.
        foreach (var followUp in new[] { AnonymizationProcessStepName, PublicationProcessStepName })
        {
            if (!string.IsNullOrWhiteSpace(followUp)
                && string.Equals(followUp.Trim(), ProcessStepName?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("A follow-up step cannot be the validation step itself.");
            }
        }
        // ValidateOptions reports a null list but lets an empty one pass, so the count check below
        // adds the rule that reason codes cannot be empty. Hotspots and publication categories may
        // be empty.
        ValidateOptions(DeviationReasons, "Reason code", errors);
        if (DeviationReasons is { Count: 0 })
        {
            errors.Add("Configure at least one reason code for other outcomes.");
        }
        ValidateOptions(Hotspots, "Hotspot", errors);
        ValidateOptions(PublicationCategories, "Publication", errors);
        if (OutputFields is null)
        {
            errors.Add("Output mappings are required.");
        }
        else
        {
            // Reads the value of every public property on the mapping, so a property added to that
            // type is covered by the non-empty and distinct checks without changing this method.
            var names = typeof(SelectionListOutputMapping).GetProperties().Select(p => (string)p.GetValue(OutputFields)).ToArray();
            if (names.Any(string.IsNullOrWhiteSpace) || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            {
                errors.Add("Output fields must be non-empty and distinct.");
            }
        }
        return errors;
    }

    /// <summary>
    /// An optional step may be null or empty, but a whitespace-only optional name still fails. For
    /// example, "Publish " fails because of the trailing space, and a 129-character name fails the
    /// length limit.
    /// </summary>
    private static void ValidateStep(string name, bool optional, string label, List<string> errors)
    {
        if (optional && string.IsNullOrEmpty(name))
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || name != name.Trim()
            || name.Any(char.IsControl))
        {
            errors.Add($"{label} process step requires 1–128 characters without surrounding whitespace or control characters.");
        }
    }

    /// <summary>
    /// Returns after the shape message, so uniqueness is checked only when every entry has a
    /// trimmed code of 1 to 128 characters and a non-blank label. An empty list passes both checks.
    /// </summary>
    private static void ValidateOptions(List<SelectionListOtherOutcome> options, string label, List<string> errors)
    {
        if (options is null || options.Any(o => o is null || string.IsNullOrWhiteSpace(o.Code)
            || o.Code.Length > 128 || o.Code != o.Code.Trim() || string.IsNullOrWhiteSpace(o.Label)))
        {
            errors.Add($"{label} options require a stable code (1–128 characters) and a label.");
            return;
        }
        if (options.Select(o => o.Code).Distinct(StringComparer.OrdinalIgnoreCase).Count() != options.Count)
        {
            errors.Add($"{label} option codes must be unique.");
        }
    }

    /// <summary>
    /// Parses the script with Roslyn and looks for identifiers named Batch, OcrResults or
    /// LoadOcrResults, ignoring case, plus Batch_ methods that have a non-empty body. For example,
    /// a script that calls LoadOcrResults() and defines Batch_Start with one statement yields the
    /// list "LoadOcrResults, Batch_Start". Empty Batch_ stubs are tolerated.
    /// </summary>
    private static void CheckScript(string name, string source, List<string> errors)
    {
        // A blank or missing source has nothing to inspect.
        if (string.IsNullOrWhiteSpace(source)) return;
        // Roslyn parsing does not throw on syntax errors; it still returns a tree, so broken
        // scripts are scanned as far as they parse.
        var tree = Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(source).GetRoot();
        var identifiers = tree.DescendantNodes().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.IdentifierNameSyntax>()
            .Select(x => x.Identifier.ValueText).Where(x => x.Equals("Batch", StringComparison.OrdinalIgnoreCase)
                || x.Equals("OcrResults", StringComparison.OrdinalIgnoreCase)
                || x.Equals("LoadOcrResults", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        identifiers.AddRange(tree.DescendantNodes().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.MethodDeclarationSyntax>()
            .Where(x => x.Identifier.ValueText.StartsWith("Batch_", StringComparison.Ordinal)
                && (x.Body?.Statements.Count > 0 || x.ExpressionBody != null))
            .Select(x => x.Identifier.ValueText));
        if (identifiers.Count > 0) errors.Add($"Script '{name}' depends on unavailable batch/OCR context: {string.Join(", ", identifiers)}.");
    }

    /// <summary>
    /// The linked validation profile is the only component id this setting references.
    /// </summary>
    public override bool HasComponentId(Guid id) => ValidationProfileId == id;

    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        if (ValidationProfileId == oldId)
        {
            ValidationProfileId = newId;
        }
    }

    /// <summary>
    /// Captures whichever profile currently resolves, stored or live, before the profile stores its
    /// own items. If nothing resolves, the stored slot becomes null.
    /// </summary>
    public override void StoreItems()
    {
        StoredValidationProfile = ValidationProfile;
        StoredValidationProfile?.StoreItems();
    }

    /// <summary>
    /// The profile releases its own items before the reference is cleared, reversing the order used
    /// in StoreItems.
    /// </summary>
    public override void UnStoreItems()
    {
        StoredValidationProfile?.UnStoreItems();
        StoredValidationProfile = null;
    }

    public override void UpdateFromStored(RulePasteLogic logic) =>
        StoredValidationProfile?.UpdateFromStored(logic);

    /// <summary>
    /// Uses only the stored profile and never the live lookup, so StoreItems or LinkStoredProfiles
    /// must run first. It yields the profile and then its document template's children.
    /// </summary>
    public override IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        var validation = StoredValidationProfile;
        if (validation is null || validation.IsDefault)
        {
            yield break;
        }
        yield return validation;
        foreach (var child in validation.DocumentTemplate.GetChildComponents())
        {
            yield return child;
        }
    }

    /// <summary>
    /// Replaces any earlier stored profile with the first match by id, or with null when no stored
    /// profile matches.
    /// </summary>
    public override void LinkStoredProfiles(List<IItemsCopyPaste> storedProfiles) =>
        StoredValidationProfile = storedProfiles.OfType<ValidationSettings>()
            .FirstOrDefault(x => x.Id == ValidationProfileId);
}
