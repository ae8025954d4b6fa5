/*
 * Runs the Validator step on a batch whose only extracted field fails its regex rule, with
 * settings that send invalid batches to the validation module. It checks that the batch ends in
 * the Validating state with its file exported to the validation working folder. LoadScriptAssembly
 * first puts an empty assembly named after the project id into the process. The test then swaps
 * Global.ExecutingAssembly for the service and restores it afterwards, so the static host state
 * that other tests read is left as it was.
 */
using System.Reflection;
using System.Reflection.Emit;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Xunit;
using Pattern = Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.Pattern;

namespace Brateria.Enterprise.Tests;

[Collection("environment")]
public class ValidatorTests
{
    /// <summary>The project's compiled script assembly, found by the project id in its name; this project has no script classes.</summary>
    private static void LoadScriptAssembly(Guid projectId)
    {
        // PersistedAssemblyBuilder can save to a stream; loading the saved bytes puts an assembly
        // named Scripts_<project id>, with one empty module, into the current process.
        var builder = new PersistedAssemblyBuilder(new AssemblyName("Scripts_" + projectId), typeof(object).Assembly);
        builder.DefineDynamicModule("Scripts");
        using var stream = new MemoryStream();
        builder.Save(stream);
        Assembly.Load(stream.ToArray());
    }

    /// <summary>
    /// Collects the progress texts as they are reported, so a failing assertion can print them.
    /// </summary>
    private sealed class Messages : IProgress<ProgressMessage>
    {
        public List<string> Texts { get; } = new();
        public void Report(ProgressMessage value) => Texts.Add(value.Text);
    }

    [Fact]
    public void ABatchWithAFieldFailingItsRegexRuleIsExportedForTheValidationModule()
    {
        // Process-wide and not reset afterwards, which is why the class sits in the environment
        // collection.
        Environment.SetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY", "test-settings-key");
        var projectId = Guid.NewGuid();
        LoadScriptAssembly(projectId);
        // The value 20X4-0042 does not match \d{4}-\d{4} because X is not a digit, so the field
        // fails the rule.
        var rule = new ValidationRuleRegex { Id = Guid.NewGuid(), Name = "InvoiceNumberFormat", ErrDescription = "Not an invoice number", Patterns = { new Pattern { Enabled = true, SearchPattern = @"\d{4}-\d{4}" } } };
        // The rule collection is static and process-wide, so it is changed under a lock on itself.
        lock (ValidationRulesCollection.RegexValidationRules) ValidationRulesCollection.RegexValidationRules.Add(rule);
        var settings = new ValidationSettings { Id = Guid.NewGuid(), Name = "Invoice", ProjectId = projectId, InvalidValidationAction = InvalidValidationActions.SendToValidationModule };
        settings.DocumentValFields.Add(new ValidationField { Name = "InvoiceNumber", ValidationRule = rule });
        var template = new ValidationFormTemplate();
        template.Tabs.Add(new ValidationFormTab { Items = { new ValidationFormTextBox { Name = "InvoiceNumber" } } });
        settings.DocumentTemplate = template;

        var folder = TestPdf.NewFolder();
        var batch = new BaseDocumentProcess();
        batch.GenerateWorkingFolder(Path.Combine(folder, "work"), "Account", "1");
        var pdf = TestPdf.Write(Path.Combine(batch.MsgWorkingFolder, "letter.pdf"), "Factuur 20X4-0042");
        var page = Path.Combine(batch.MsgWorkingFolder, "letter_0.jpeg");
        // Written only so that the validation page has a file at its path.
        File.WriteAllBytes(page, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
        var document = new WorkflowDocument("letter.pdf", pdf);
        document.Media[0].ValidationPages.Add(new ValidationPage(page, 0));
        document.Media[0].PageCount = 1;
        document.ExtractionResults.Results.Add(new ExtractionResult
        {
            ExtractionField = new ExtractionField { Name = "InvoiceNumber" },
            Alternatives = new List<IAlternative> { new Alternative { Value = "20X4-0042" } },
        });
        batch.Attachments.Add(document);
        // A second document that was never extracted: validation and the export skip it.
        batch.Attachments.Add(new WorkflowDocument("appendix.pdf", TestPdf.Write(Path.Combine(batch.MsgWorkingFolder, "appendix.pdf"), "Bijlage")) { ExtractionResults = null });
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        var messages = new Messages();
        var previous = Global.ExecutingAssembly;
        Global.ExecutingAssembly = ExecutingAssembly.Service;
        try
        {
            // The second argument, 7, reappears as the exported file name 7.json checked below.
            new Validator(messages, 7).Execute(batch, settings, new FieldPopulator());
        }
        finally
        {
            // Restored even when the step throws, so later tests see the previous host.
            Global.ExecutingAssembly = previous;
        }

        // On failure the message shows the activity state and every progress text.
        Assert.True(ProcessStates.Validating == ((IDocumentProcess)batch).Process.ProcessState, ((IDocumentProcess)batch).Process.ActivityState + "\n" + string.Join("\n", messages.Texts));
        var exported = Path.Combine(((IDocumentProcess)batch).ValidationWorkingFolder, "7.json");
        Assert.Equal(exported, ((IDocumentProcess)batch).Process.ExternalProcessObjectPath);
        Assert.True(File.Exists(exported));
        var field = Assert.Single(document.ExtractionResults.Results);
        // The failing rule is recorded on the field itself, not only in the batch state.
        Assert.False(field.IsValidationValid);
    }
}
