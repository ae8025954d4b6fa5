/*
 * Command-line tests that run one configured validation rule, field formatter or locator on a
 * given value or document, plus a command that adds document types to classification profiles.
 * Each command finds its object by selector and collects progress messages into a list through the
 * progress callback. It then writes one JSON object on stdout, carrying those messages as
 * progressDiagnostics. Missing objects or files are reported through EmitError with exit code 3,
 * leaving 0 and 1 for the tested outcome.
 */
using System.Text.Json;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.TestSuite;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// test-suite &lt;in.ocf&gt; &lt;suite-file&gt; [flags]: loads the configuration and hands the suite
    /// file and its flags to TestSuiteCommand.
    /// </summary>
    private static int TestSuiteEntryCommand(string source, string[] args) =>
        RunWithConfig(source, settings => TestSuiteCommand(settings, args), 3);

    /// <summary>
    /// test-rule &lt;in.ocf&gt; &lt;rule&gt; &lt;value&gt;: runs one validation rule on one value, as a field
    /// with a single alternative. Exit code 0 when valid, 1 when not.
    /// </summary>
    private static int TestRuleCommand(string ruleSelector, string value)
    {
        // A null from FindRule becomes exit code 3, kept apart from 1, which means the value
        // failed the rule.
        var rule = FindRule(ruleSelector);
        if (rule is null) return EmitError(ruleSelector, "Validation rule not found by id or name: " + ruleSelector, null, 3);

        var messages = new List<ProgressMessage>();
        // The rule needs a document and a field, so a blank WorkflowDocument is created and the
        // value becomes the field's only alternative.
        var field = NewTestField(value, out var document);
        var result = rule.Execute(document, field, 0, new ConsoleProgress<ProgressMessage>(messages.Add), CancellationToken.None, SrcApplications.Other, null);
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            operation = "test-rule",
            ok = true,
            rule = new { id = rule.Id.ToString(), name = rule.Name, type = rule.ValidationRuleType.ToString() },
            value,
            isValid = result.IsValidAll,
            errDescription = result.IsValidAll ? null : result.ErrDescription,
            progressDiagnostics = ToProgressDiagnostics(messages)
        }, JsonOptions));
        // ok is true in the JSON whether or not the value is valid; only the exit code and isValid
        // tell the two apart.
        return result.IsValidAll ? 0 : 1;
    }

    /// <summary>
    /// test-formatter &lt;in.ocf&gt; &lt;formatter&gt; &lt;value&gt;: runs one field formatter on one value.
    /// Exit code 0 when it formats, 1 when it fails on the value.
    /// </summary>
    private static int TestFormatterCommand(string formatterSelector, string value)
    {
        var formatter = FindFormatter(formatterSelector);
        if (formatter is null) return EmitError(formatterSelector, "Field formatter not found by id or name: " + formatterSelector, null, 3);

        var messages = new List<ProgressMessage>();
        var field = NewTestField(value, out var document);
        var formatted = formatter.Execute(document, field, 0, new ConsoleProgress<ProgressMessage>(messages.Add), CancellationToken.None, SrcApplications.Other);
        // Failure is read from the single alternative NewTestField added, through its
        // IsValidationRuleValid; only an explicit false counts, and then formattedValue is null
        // and errDescription is filled.
        var alternative = field.Alternatives.First();
        var failed = alternative.IsValidationRuleValid == false;
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            operation = "test-formatter",
            ok = !failed,
            formatter = new { id = formatter.Id.ToString(), name = formatter.Name, type = formatter.FieldFormatterType.ToString() },
            value,
            formattedValue = failed ? null : formatted,
            errDescription = failed ? alternative.ErrDescription : null,
            progressDiagnostics = ToProgressDiagnostics(messages)
        }, JsonOptions));
        return failed ? 1 : 0;
    }

    /// <summary>
    /// test-locator &lt;in.ocf&gt; &lt;locator&gt; &lt;document-file&gt;: runs one locator over one document and
    /// lists what it found. The locator's own OCR settings apply.
    /// </summary>
    private static int TestLocatorCommand(string locatorSelector, string documentFile)
    {
        var locator = FindLocator(locatorSelector);
        if (locator is null) return EmitError(locatorSelector, "Locator not found by id or name: " + locatorSelector, null, 3);
        // Checked before the try, so a missing file is reported with its path and no exception
        // type.
        if (!File.Exists(documentFile)) return EmitError(documentFile, "Document not found: " + documentFile, null, 3);

        var messages = new List<ProgressMessage>();
        try
        {
            var fullPath = Path.GetFullPath(documentFile);
            var document = new WorkflowDocument(Path.GetFileName(fullPath), fullPath);
            // A null result from Execute is reported as zero alternatives and an empty array.
            var alternatives = locator.Execute(null, [document], 0, new ConsoleProgress<ProgressMessage>(messages.Add), CancellationToken.None);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                operation = "test-locator",
                ok = true,
                locator = new { id = locator.Id.ToString(), name = locator.Name, type = locator.GetType().Name },
                document = fullPath,
                alternativeCount = alternatives?.Count ?? 0,
                alternatives = (alternatives ?? []).Select(alternative => new
                {
                    value = alternative.Value,
                    pageIndex = alternative.PageIndex,
                    confidence = alternative.Confidence
                }).ToArray(),
                progressDiagnostics = ToProgressDiagnostics(messages)
            }, JsonOptions));
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception while loading or scanning the document is reported by its message and
            // type name, with exit code 3.
            return EmitError(documentFile, ex.Message, ex.GetType().Name, 3);
        }
    }

    /// <summary>
    /// add-document-types &lt;in&gt; &lt;out&gt; &lt;profile[,profile]&gt; &lt;label&gt;...: adds the labels as
    /// document types to the named classification profiles (one id per label across all
    /// classification profiles) and mirrors them into the DocReview profiles.
    /// </summary>
    private static int AddDocumentTypesCommand(CoreSettings settings, string outPath, string profileSelectors, string[] labels)
    {
        try
        {
            // Each comma-separated selector goes through ConfigObjectGraph.Find, so it may be an
            // Id, a unique name or "config". Anything that is not ClassificationSettings, or not
            // found, throws into the catch below, so nothing is saved and the exit code is 3.
            var targets = profileSelectors
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(selector => ConfigObjectGraph.Find(settings, selector).Value as ClassificationSettings
                                    ?? throw new ArgumentException($"Selector '{selector}' is not a ClassificationSettings profile."))
                .ToArray();
            // All classification and DocReview profiles are passed beside the targets; a null
            // profile list counts as empty.
            var results = ClassificationProfileDocumentTypeSynchronizer.AddDocumentTypes(
                (ProfilesCollection.ClassificationSettingsProfiles ?? []).OfType<ClassificationSettings>().ToArray(),
                targets,
                (ProfilesCollection.DocReviewSettingsProfiles ?? []).OfType<DocReviewSettings>().ToArray(),
                labels);
            return SaveAndEmit(settings, "add-document-types", _currentSourcePath, outPath, new
            {
                profileIds = targets.Select(profile => profile.Id.ToString()).ToArray(),
                documentTypes = results.Select(result => new
                {
                    label = result.Label,
                    documentTypeId = result.DocumentTypeId.ToString(),
                    profilesAddedTo = result.ProfilesAddedTo,
                    profilesAlreadyContaining = result.ProfilesAlreadyContaining,
                    docReviewProfilesUpdated = result.DocReviewProfilesUpdated
                }).ToArray()
            }, null, true);
        }
        catch (Exception ex) { return EmitError(profileSelectors, ex.Message, ex.GetType().Name, 3); }
    }

    /// <summary>
    /// The field holds exactly one alternative whose Document is the same blank document returned
    /// through out, so callers can read field.Alternatives.First() after running a rule or
    /// formatter.
    /// </summary>
    private static ExtractionResult NewTestField(string value, out WorkflowDocument document)
    {
        document = new WorkflowDocument();
        var field = new ExtractionResult();
        field.Alternatives.Add(new Alternative { Value = value, Document = document });
        return field;
    }
}
