/*
 * Builds script projects the way the designer does and runs what they compile. The cases are an
 * activity script that sets a batch field, a validation rule script that passes one field and
 * fails another, the export documents a script sees, and template text for an emptied script
 * document. BuildScriptProject unpacks the base scripting files, sets the designer globals, lets a
 * test add its script documents, saves and compiles, and then puts the globals back. Tests then
 * load the assembly built for their config id and run the activity or validator with the executing
 * assembly switched to the service, restoring it in a finally block.
 */
using Brateria.Enterprise.Activities.Packaging;
using Brateria.Enterprise.Activities.Scripting;
using Brateria.Enterprise.Activities.Scripting.Settings;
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
using Brateria.Enterprise.Scripting;
using Xunit;

namespace Brateria.Enterprise.Tests;

[Collection("environment")]
public class ScriptTests
{
    /// <summary>
    /// Keeps each reported progress text in order; the validation test adds them to its failure
    /// message.
    /// </summary>
    private sealed class Messages : IProgress<ProgressMessage>
    {
        public List<string> Texts { get; } = new();
        public void Report(ProgressMessage value) => Texts.Add(value.Text);
    }

    /// <summary>
    /// A new project as the Designer makes one (ScriptingBaseCore.zip unpacked into its Scripting folder, an empty
    /// Assemblies folder), opened by ScriptHandler in advanced mode; <paramref name="addScripts"/> adds the script documents
    /// while the Designer is the executing program; then the build the ConfigCli runs on save.
    /// </summary>
    internal static string BuildScriptProject(Guid configId, Action addScripts)
    {
        var folder = TestPdf.NewFolder();
        // The build writes the config's dll into Assemblies, so that folder must exist beforehand.
        Directory.CreateDirectory(Path.Combine(folder, "Assemblies"));
        // The base scripting files come from the zip in the Scripting folder beside
        // ScriptHandler's assembly.
        new Packager().ExtractZip(Path.Combine(folder, "Scripting"), Path.Combine(ScriptHandler.GetAssemblyDirectory(), "Scripting", "ScriptingBaseCore.zip"));
        // Saves each global and ScriptHandler.Project, so the finally block restores them even
        // when an assert inside fails.
        var previous = (Global.ExecutingAssembly, Global.IsDesignerModeAdvanced, Global.LoadedProjectFolder, Global.LoadedConfigId, ScriptHandler.Project);
        try
        {
            Global.ExecutingAssembly = ExecutingAssembly.Designer;
            Global.IsDesignerModeAdvanced = true;
            Global.LoadedProjectFolder = folder;
            Global.LoadedConfigId = configId;
            var handler = new ScriptHandler();
            handler.InitializeEnvironment(true);
            handler.InitializeScriptSolution(true);
            addScripts();
            // Reference paths are set after the scripts are added and before saving and compiling.
            ScriptHandler.DefaultReferencePaths();
            Assert.True(ScriptHandler.SaveSolution());
            var errors = ScriptHandler.CompileSolution();
            // CompileSolution returns null on success; otherwise its error list is joined into the
            // failure message.
            Assert.True(errors == null, string.Join("\n", errors ?? new List<string>()));
        }
        finally
        {
            (Global.ExecutingAssembly, Global.IsDesignerModeAdvanced, Global.LoadedProjectFolder, Global.LoadedConfigId, ScriptHandler.Project) = previous;
        }
        return folder;
    }

    [Fact]
    public void AScriptActivityBuiltByTheScriptHandlerSetsABatchField()
    {
        var configId = Guid.NewGuid();
        ScriptSettings settings = null;
        var folder = BuildScriptProject(configId, () =>
        {
            // The settings are created inside the callback while the designer globals are set, and
            // the next assert finds the template class for them.
            settings = new ScriptSettings { ProjectId = configId, Name = "MarkChecked" };
            settings.Properties.Add(new ActivityScriptProperty { Name = "Status", Value = "checked" });
            Assert.Contains("class MarkChecked : ActivityScriptBase", ScriptHandler.DocumentLoadAndGetText("MarkChecked", ScriptSettings.FolderName, ""));
            // The template is replaced by a script that writes the Status property and the
            // document count, so with one document the field becomes "checked 1".
            ScriptHandler.OverwriteDocument(ScriptSettings.FolderName, "MarkChecked", """
                using System;
                using System.Collections.Generic;
                using Brateria.Enterprise.Scripting.Objects;

                public class MarkChecked : ActivityScriptBase
                {
                    public override bool Execute(SCProcess batch, Dictionary<string, string> properties)
                    {
                        batch.GetFieldResultByName("Status").SetValue(properties["Status"] + " " + batch.Documents.Count);
                        return true;
                    }
                }
                """);
        });
        // The build writes the assembly as the config id followed by .dll in Assemblies.
        Assert.True(File.Exists(Path.Combine(folder, "Assemblies", configId + ".dll")));

        new ScriptAssemblyLoader().LoadScriptAssemblies(Path.Combine(folder, "Assemblies"), configId);
        var batch = new BaseDocumentProcess();
        // Creates the working folder, since the PDF is written into MsgWorkingFolder.
        batch.GenerateWorkingFolder(Path.Combine(folder, "work"), "Account", "1");
        var pdf = TestPdf.Write(Path.Combine(batch.MsgWorkingFolder, "letter.pdf"), "Factuur");
        batch.Attachments.Add(new WorkflowDocument("letter.pdf", pdf));
        // The batch-level Status result that the script looks up by name.
        batch.ExtractionResults.Results.Add(new ExtractionResult { ExtractionField = new ExtractionField { Name = "Status" } });
        var messages = new Messages();
        var previous = Global.ExecutingAssembly;
        // Runs as the service; the finally block restores the previous value for the tests that
        // follow.
        Global.ExecutingAssembly = ExecutingAssembly.Service;
        try
        {
            Assert.True(new Script(messages, 1, CancellationToken.None).Execute(batch, settings, new FieldPopulator()));
        }
        finally
        {
            Global.ExecutingAssembly = previous;
        }

        Assert.Equal("checked 1", batch.ExtractionResults.Results.Single().Value);
    }

    [Fact]
    public void AScriptValidationRuleMarksOneFieldValidAndAnotherInvalid()
    {
        var configId = Guid.NewGuid();
        ValidationRuleScript rule = null;
        var folder = BuildScriptProject(configId, () =>
        {
            // Like the activity script, the rule is created while the designer globals are set,
            // and its template class is checked before it is replaced.
            rule = new ValidationRuleScript { Id = Guid.NewGuid(), ProjectId = configId, Name = "PositiveAmount" };
            Assert.Contains("class PositiveAmount : ValidationRuleScriptBase", ScriptHandler.DocumentLoadAndGetText("PositiveAmount", ValidationRuleScript.FolderName, ""));
            ScriptHandler.OverwriteDocument(ValidationRuleScript.FolderName, "PositiveAmount", """
                using System.Globalization;
                using Brateria.Enterprise.Scripting.Objects;

                public class PositiveAmount : ValidationRuleScriptBase
                {
                    public override ValidationRuleResult Validate(SCDocument document, SCExtractionResult result)
                    {
                        var valid = decimal.TryParse(result.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount > 0;
                        return new ValidationRuleResult { IsValid = valid, ErrorDescription = valid ? null : "Not a positive amount: " + result.Value };
                    }
                }
                """);
        });
        new ScriptAssemblyLoader().LoadScriptAssemblies(Path.Combine(folder, "Assemblies"), configId);
        // The rule goes into the shared static list, under a lock on that list.
        lock (ValidationRulesCollection.ScriptValidationRules) ValidationRulesCollection.ScriptValidationRules.Add(rule);
        // With SendToError, an invalid field makes Execute throw, and the test keeps the exception
        // to check its message.
        var settings = new ValidationSettings { Id = Guid.NewGuid(), Name = "Invoice", ProjectId = configId, InvalidValidationAction = InvalidValidationActions.SendToError };
        var template = new ValidationFormTemplate();
        template.Tabs.Add(new ValidationFormTab());
        // Both fields use the same rule, and each has a text box on the template's single tab.
        foreach (var name in new[] { "Total", "Discount" })
        {
            settings.DocumentValFields.Add(new ValidationField { Name = name, IsVisible = true, ValidationRule = rule });
            template.Tabs[0].Items.Add(new ValidationFormTextBox { Name = name });
        }
        settings.DocumentTemplate = template;

        var batch = new BaseDocumentProcess();
        batch.GenerateWorkingFolder(Path.Combine(folder, "work"), "Account", "1");
        var pdf = TestPdf.Write(Path.Combine(batch.MsgWorkingFolder, "invoice.pdf"), "Total 125.50 Discount -3");
        var page = Path.Combine(batch.MsgWorkingFolder, "invoice_0.jpeg");
        // The validation page points at this image file, so it is written before the page is
        // added.
        File.WriteAllBytes(page, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
        var document = new WorkflowDocument("invoice.pdf", pdf);
        document.Media[0].ValidationPages.Add(new ValidationPage(page, 0));
        document.Media[0].PageCount = 1;
        foreach (var (name, value) in new[] { ("Total", "125.50"), ("Discount", "-3") })
        {
            // Each result carries its value as an alternative; the rule reads 125.50 as positive
            // and -3 as not.
            document.ExtractionResults.Results.Add(new ExtractionResult
            {
                ExtractionField = new ExtractionField { Name = name },
                Alternatives = new List<IAlternative> { new Alternative { Value = value } },
            });
        }
        batch.Attachments.Add(document);
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        var messages = new Messages();
        var previous = Global.ExecutingAssembly;
        Global.ExecutingAssembly = ExecutingAssembly.Service;
        Exception error;
        try
        {
            error = Assert.ThrowsAny<Exception>(() => new Validator(messages, 7).Execute(batch, settings, new FieldPopulator()));
        }
        finally
        {
            Global.ExecutingAssembly = previous;
        }

        // Total passes; if it doesn't, the failure shows the exception message and the progress
        // texts.
        Assert.True(document.ExtractionResults.Results[0].IsValidationValid, error.Message + "\n" + string.Join("\n", messages.Texts));
        Assert.False(document.ExtractionResults.Results[1].IsValidationValid);
        // Only Discount is listed, with the rule's error text after the field name.
        Assert.Equal("Validation contains invalid fields:\n Discount : Not a positive amount: -3", error.Message.Trim().ReplaceLineEndings("\n"));
    }

    [Fact]
    public void AScriptReadsTheLeafDocumentsOfADocumentAsItsExportDocuments()
    {
        var letter = new WorkflowDocument("letter.pdf", "letter.pdf");
        // Parent and Children are set on both sides, giving the letter one part that holds two
        // page documents.
        var part = new WorkflowDocument("part.pdf", "part.pdf") { Parent = letter };
        letter.Children.Add(part);
        part.Children.Add(new WorkflowDocument("page-1.pdf", "page-1.pdf") { Parent = part });
        part.Children.Add(new WorkflowDocument("page-2.pdf", "page-2.pdf") { Parent = part });

        // ExportDocuments yields only the leaves, in child order, and skips the letter and the
        // part.
        Assert.Equal(new[] { "page-1.pdf", "page-2.pdf" }, new Scripting.Objects.SCDocument(letter).ExportDocuments.Select(d => d.OriginalFileName));
    }

    /// <summary>
    /// A mandatory activity script whose text was emptied in the Designer gets its template text when it is loaded, however
    /// often it is loaded, and the project still builds.
    /// </summary>
    [Fact]
    public void ABlankActivityScriptLoadedTwiceGetsItsTemplateOnceAndTheProjectBuilds()
    {
        BuildScriptProject(Guid.NewGuid(), () =>
        {
            // An empty text for the script, as left after it was emptied in the designer.
            ScriptHandler.AddDocument(ScriptSettings.FolderName, "MarkChecked.cs", "");
            // The first load fills in the template from DefaultName.
            ScriptHandler.DocumentLoad("MarkChecked", ScriptSettings.FolderName, ScriptSettings.DefaultName);
            Assert.Contains("class MarkChecked : ActivityScriptBase", ScriptHandler.DocumentLoadAndGetText("MarkChecked", ScriptSettings.FolderName, ScriptSettings.DefaultName));
            // The second load still leaves one document of that name, and BuildScriptProject then
            // compiles the project.
            Assert.Single(ScriptHandler.Project.Documents, d => d.Name == "MarkChecked.cs");
        });
    }
}
