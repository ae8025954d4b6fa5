using System.Reflection;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.DocReview;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Activities.ZoneSelection;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.BaseConnectors;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.DocReview;
using Brateria.Enterprise.Portal.Data.Validation;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.Structures.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using SkiaSharp;
using Xunit;
using MouseHandlingMode = Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels.MouseHandlingMode;
using Pattern = Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.Pattern;
using Process = Brateria.Enterprise.Common.Structures.Process;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The portal's batch pages on a batch that the zone selection, validation or document review step left for them:
/// each page's view model, joined as the page joins it, loads the batch, takes a change and closes it, and the
/// engine's resume (Importer.ResumeProcesses) finishes the sample workflow from the step on.
/// </summary>
public partial class CoreImportTests
{
    /// <summary>
    /// The sample workflow with the step between its extraction and its export, and the step's settings among the
    /// project's profiles.
    /// </summary>
    private static (Workflow Workflow, IActivityContainer Step) InsertStep(ActivityTypes type, SettingsProfile settings, List<SettingsProfile> profiles)
    {
        profiles.Add(settings);
        var workflow = (Workflow)ProfilesCollection.WorkflowProfiles.Single(p => p.Name == "Invoices");
        var extraction = workflow.Activities.Single(p => p.ActivityType == ActivityTypes.Extraction);
        WorkflowHelper.InsertActivityBetween(workflow, extraction, Guid.NewGuid(), settings.Id, type, settings.Name);
        return (workflow, workflow.Activities.Single(p => p.ActivitySettingsId == settings.Id));
    }

    /// <summary>
    /// A batch of the sample account at the step in the project's working folder: one two-page PDF with its OCR
    /// words and its invoice number and names extracted, and its Process row as the engine's resume claims it. The
    /// engine's step loop (BaseConnector.ProcessWorkflow, as the resume enters it) then runs the step on it, which
    /// leaves it for the portal: its process file and page images, and its row as the engine stores it.
    /// </summary>
    private int BatchLeftByTheStep(Importer importer, List<string> messages, Workflow workflow, IActivityContainer step, string invoiceNumber, Action<BaseDocumentProcess>? prepare = null)
    {
        var batch = new BaseDocumentProcess();
        batch.GenerateWorkingFolder(Path.Combine(_root, "Work"), "Invoices in", "1");
        var pdf = TestPdf.Write(Path.Combine(batch.MsgWorkingFolder, "invoice.pdf"), $"Factuur {invoiceNumber} J. Smith Street", "page two");
        var document = new WorkflowDocument("invoice.pdf", pdf);
        document.Media[0].PageCount = 2;
        var words = new[] { ("Factuur", 0.1), (invoiceNumber, 0.25), ("J.", 0.45), ("Smith", 0.5), ("Street", 0.65) }
            .Select(w => new OcrWord { PageIndex = 0, Left = w.Item2, Top = 0.08, Width = 0.12, Height = 0.03, Text = w.Item1 }).ToList();
        var page = new OcrPage { PageIndex = 0 };
        page.Lines.Add(new OcrLine { Words = words });
        page.Words.AddRange(words);
        document.Media[0].OcrResults.Add(new OcrResult { ResultType = RecogResultTypes.Ocr, Pages = { page, new OcrPage { PageIndex = 1 } } });
        document.ExtractionResults.Results.Add(new ExtractionResult
        {
            ExtractionField = new ExtractionField { Name = "InvoiceNumber" },
            Alternatives = new List<IAlternative> { new Alternative { Value = invoiceNumber, Confidence = 100, IsValidationConfirmed = true } },
        });
        document.ExtractionResults.Results.Add(new ExtractionResult
        {
            ExtractionField = new ExtractionField { Name = "Names" },
            Alternatives = new List<IAlternative> { new Alternative { Value = "J. Smith", Confidence = 90, IsValidationConfirmed = true, Line = new OcrLine { Words = words.GetRange(2, 2) } } },
        });
        batch.Attachments.Add(document);
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        batch.Info = new ImportInfo { ObjectType = ImportObjectTypes.File, FileNameFull = Path.Combine(In, "invoice.pdf") };
        batch.AccountSettings = CoreSettings.AccountList.Single();
        batch.SelectedWorkflow = workflow;
        batch.CurrentActivityId = step.Id;
        batch.NextActivityId = step.Id;

        using var db = new SqlDbContext { ConnString = _connection };
        var process = new Process
        {
            ProjectId = Global.ActiveProjectId,
            AccountId = importer.ActiveServiceSettings.MappedActivatedAccountIds.Keys.Single(),
            WorkflowId = workflow.IdDb,
            ActivityType = step.ActivityType,
            ProcessState = ProcessStates.WorkflowPending,
            ActivityState = ActivityStates.Processing,
            NextActivityId = step.Id,
            ProcessTagDescription = "invoice.pdf",
            LastUpdateTime = DateTime.Now,
        };
        db.Processes.Add(process);
        db.SaveChanges();
        batch.EntityProcess = process;
        prepare?.Invoke(batch);

        RunIn(ExecutingAssembly.Service, () => new FileSystemConnector(importer, false, new Messages(messages), CancellationToken.None)
            .ParseMessageThreaded(batch, false, true, false, false, ProcessStates.WorkflowPending));

        // The engine's next poll leaves the batch waiting for the page.
        RunIn(ExecutingAssembly.Service, () => typeof(Importer).GetMethod("ResumeProcesses", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(importer, [importer.ActiveServiceSettings]));
        db.Entry(process).Reload();
        Assert.True((ProcessStates.Validating, ActivityStates.Suspended) == (process.ProcessState, process.ActivityState), $"{process.ProcessState}/{process.ActivityState}\n" + string.Join("\n", messages));
        Assert.True(File.Exists(process.ExternalProcessObjectPath));
        return process.Id;
    }

    private static void RunIn(ExecutingAssembly host, Action run)
    {
        var previous = Global.ExecutingAssembly;
        Global.ExecutingAssembly = host;
        try
        {
            run();
        }
        finally
        {
            Global.ExecutingAssembly = previous;
        }
    }

    /// <summary>
    /// The portal's services that the batch pages take, as Program registers them on this test's database, with the
    /// project, step included, published (Sample.ocf_active) and loaded as the portal's start loads it
    /// (ProjectManager.LoadProjectCollections).
    /// </summary>
    private ServiceProvider PortalServices(Importer importer)
    {
        importer.BaseSettings.SaveToXml(Path.Combine(ProjectFolder, "Sample.ocf_active"));
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddLocalization(options => options.ResourcesPath = "Resources");
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddDbContextFactory<SqlDbContext>(options => options.UseSqlServer(_connection), ServiceLifetime.Singleton);
        services.AddTransient<ProjectManager>();
        services.AddTransient<IMonitorService, MonitorService>();
        var provider = services.BuildServiceProvider();
        // A portal that starts has no project loaded yet.
        LoadedProjectsCollection.LoadedProjects.Clear();
        provider.GetRequiredService<ProjectManager>().LoadProjectCollections().GetAwaiter().GetResult();
        return provider;
    }

    /// <summary>
    /// The claims of an operator whose role grants every project, account, workflow, module and action, as
    /// SecurityService builds them from the role's claims.
    /// </summary>
    private static ClaimsGroup OperatorClaims()
    {
        var claims = new ClaimsGroup { User = new SecurityUser { UserName = "operator" }, Claims = new() };
        claims.AddWorkflowClaims(new[] { ClaimsGroup.ClaimTypeWorkflows, ClaimsGroup.ClaimTypeProjects, ClaimsGroup.ClaimTypeAccounts, ClaimsGroup.ClaimTypeModules, ClaimsGroup.ClaimTypeGeneral }
            .Select(type => new SecurityRoleClaim(type, "-1")).ToList());
        return claims;
    }

    /// <summary>
    /// A view model as the batch page sets it up: its callbacks and localizer, with the messages it sends kept.
    /// </summary>
    private static T AsThePageJoinsIt<T>(T viewModel, IServiceProvider provider, List<string> messages) where T : BaseBatchViewModel
    {
        viewModel.StateHasChanged = _ => { };
        viewModel.NavigateToBatchCollection = () => messages.Add("navigated to the batch list");
        viewModel.SendMessageAction = (_, message, _) => messages.Add(message);
        viewModel.SendErrorAction = (_, message, _) => messages.Add(message);
        viewModel.Localize = provider.GetRequiredService<IStringLocalizer<ZoneSelectionBatch>>();
        return viewModel;
    }

    /// <summary>
    /// The Importer behind its licence check (ImporterBehindTheLicenceCheck) with what the first poll also gives its
    /// resume of waiting batches: the workflows' database ids.
    /// </summary>
    private Importer EngineThatResumes(List<string> messages)
    {
        var importer = ImporterBehindTheLicenceCheck(messages);
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            foreach (Workflow workflow in ProfilesCollection.WorkflowProfiles)
            {
                workflow.IdDb = db.Workflows.FirstOrDefault(w => w.ObjectGuid == workflow.Id)?.Id ?? workflow.IdDb;
            }
        }
        return importer;
    }

    /// <summary>
    /// The engine's resume of the batches handed back, then what it left: the process moved into the statistics
    /// and the invoice xml of the sample's export.
    /// </summary>
    private void ResumeAndAssertFinished(Importer importer, List<string> messages, string invoiceNumber)
    {
        Global.ExecutingAssembly = ExecutingAssembly.Service;
        typeof(Importer).GetMethod("ResumeProcesses", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(importer, new object[] { importer.ActiveServiceSettings });

        using var db = new SqlDbContext { ConnString = _connection };
        Assert.True(!db.Processes.Any(), string.Join("\n", messages));
        Assert.Equal(ProcessStates.Processed, db.StatsProcesses.Single().ProcessState);
        var xml = Path.Combine(Out, invoiceNumber + ".xml");
        Assert.True(File.Exists(xml), string.Join("\n", messages));
        Assert.Contains($"<InvoiceNumber>{invoiceNumber}</InvoiceNumber>", File.ReadAllText(xml));
    }

    [Fact]
    public async Task AZoneDrawnOnTheZoneSelectionPageFillsTheFieldWithTheTextUnderItAndTheClosedBatchIsFinishedByTheEngine()
    {
        var messages = new List<string>();
        var (importer, processId) = ZoneSelectionBatch(messages, "2024-0007");
        using var provider = PortalServices(importer);
        Global.ExecutingAssembly = ExecutingAssembly.Portal;

        var page = ZoneSelectionPage(provider, messages);
        await page.LoadBatch(processId);
        var viewer = page.ImageViewerViewModel;
        Assert.True(page.DocProcess != null, string.Join("\n", messages));
        Assert.Equal(2, viewer.PageCount);
        Assert.StartsWith("data:image/jpg;base64,", viewer.CurrentImageBase64);

        // The operator draws a box around "Street" (at 0.65 to 0.77 of the page's width), as the canvas reports it
        // in image pixels.
        new Portal.Data.ZoneSelection.JsInteropHelper(page).HandleZoneSelection(0.64 * viewer.ImageWidth, 0.07 * viewer.ImageHeight, 0.14 * viewer.ImageWidth, 0.05 * viewer.ImageHeight, MouseHandlingMode.TextSelection);
        Assert.Equal(new[] { "J. Smith", "Street" }, page.ZoneSelectionField.Alternatives.Select(p => p.Value));
        await page.EnterKeyPressed();
        await page.BatchClose(false, "anonymized");

        ResumeAndAssertFinished(importer, messages, "2024-0007");
    }

    /// <summary>
    /// A batch that the zone selection step left, as the zone selection tests open it.
    /// </summary>
    private (Importer Importer, int ProcessId) ZoneSelectionBatch(List<string> messages, string invoiceNumber)
    {
        ActivateSampleProject();
        var importer = EngineThatResumes(messages);
        ZoneSelector.GetRecognitionSettings += () => new List<SettingsProfile>();
        var settings = new ZoneSelectionSettings
        {
            Id = Guid.NewGuid(), Name = "Anonymize", ProjectId = SampleConfigId, ConfirmType = ValidationConfirmTypes.ZoneSelectionDocument,
            ProfileTag = "", ProfileTagExtra = "", BlacklistGeneralFolder = "", LowConfGeneralFolder = "", ZoneSelectionContainerFieldName = "Names",
        };
        var (workflow, step) = InsertStep(ActivityTypes.ZoneSelection, settings, ProfilesCollection.ZoneSelectionSettingsProfiles);
        return (importer, BatchLeftByTheStep(importer, messages, workflow, step, invoiceNumber));
    }

    private static ZoneSelectionBatchViewModel ZoneSelectionPage(IServiceProvider provider, List<string> messages) =>
        AsThePageJoinsIt(new ZoneSelectionBatchViewModel(OperatorClaims(), new ModalService(), new SpinnerService(), provider.GetRequiredService<IServiceScopeFactory>(),
            provider.GetRequiredService<IDbContextFactory<SqlDbContext>>(), false, null, null, new ZipHandlingService()), provider, messages);

    [Fact]
    public async Task AZoneKeptOnlyByTheAutosaveOfTheZoneSelectionPageIsThereWhenTheBatchIsOpenedAgain()
    {
        var messages = new List<string>();
        var (importer, processId) = ZoneSelectionBatch(messages, "2024-0008");
        using var provider = PortalServices(importer);
        Global.ExecutingAssembly = ExecutingAssembly.Portal;

        var page = ZoneSelectionPage(provider, messages);
        await page.LoadBatch(processId);
        var viewer = page.ImageViewerViewModel;
        new Portal.Data.ZoneSelection.JsInteropHelper(page).HandleZoneSelection(0.64 * viewer.ImageWidth, 0.07 * viewer.ImageHeight, 0.14 * viewer.ImageWidth, 0.05 * viewer.ImageHeight, MouseHandlingMode.TextSelection);
        // The page's timed autosave (NotifyTimerElapsed), then the session lost with a save that fails: the batch is
        // suspended without saving and its autosave kept (as the view model's Dispose does).
        await page.BatchSaveAsync(page.CurrentExternalObjectPath, page.DocProcess.ProcessId, true, page.Documents.ToList());
        await page.BatchSuspend(false, "Connection lost (no save)", false);

        var again = ZoneSelectionPage(provider, messages);
        await again.LoadBatch(processId);
        Assert.True(again.DocProcess != null, string.Join("\n", messages));
        Assert.Equal(new[] { "J. Smith", "Street" }, again.ZoneSelectionField.Alternatives.Select(p => p.Value));
    }

    [Fact]
    public async Task AZoneSelectionBatchWhoseAutosaveCannotBeReadOpensFromItsBatchFile()
    {
        var messages = new List<string>();
        var (importer, processId) = ZoneSelectionBatch(messages, "2024-0009");
        using var provider = PortalServices(importer);
        Global.ExecutingAssembly = ExecutingAssembly.Portal;
        // An autosave cut off halfway, as a server stopped while writing it leaves it.
        string processFile;
        using (var db = new SqlDbContext { ConnString = _connection })
            processFile = db.Processes.Single(p => p.Id == processId).ExternalProcessObjectPath;
        var content = File.ReadAllBytes(processFile);
        File.WriteAllBytes(processFile + ".temp", content[..(content.Length / 2)]);

        var page = ZoneSelectionPage(provider, messages);
        await page.LoadBatch(processId);
        Assert.True(page.DocProcess != null, string.Join("\n", messages));
        Assert.Equal(2, page.ImageViewerViewModel.PageCount);
    }

    /// <summary>
    /// The operator types a value in a field's text box and presses Enter there, as ValidationTextBox passes them on.
    /// </summary>
    private static async Task Enter(ValidationBatchViewModel page, Portal.Data.Validation.FieldsViewModels.FieldBaseViewModel field, string value)
    {
        field.Value = value;
        page.FieldsViewModel.SelectedField = field;
        await PressEnter(page);
    }

    private static async Task PressEnter(ValidationBatchViewModel page)
    {
        page.FieldsViewModel.SelectedField.IsModified = true;
        await page.FieldsViewModel.SelectedField.ValidateField(page.DocProcess, true);
    }

    [Fact]
    public async Task AnInvalidValueCorrectedOnTheValidationPagePassesItsRuleAndTheClosedBatchIsFinishedByTheEngine()
    {
        ActivateSampleProject();
        var messages = new List<string>();
        var importer = EngineThatResumes(messages);
        var rule = new ValidationRuleRegex { Id = Guid.NewGuid(), ProjectId = SampleConfigId, Name = "InvoiceNumberFormat", ErrDescription = "Not an invoice number", Patterns = { new Pattern { Enabled = true, SearchPattern = @"^\d{4}-\d{4}$" } } };
        lock (ValidationRulesCollection.RegexValidationRules) ValidationRulesCollection.RegexValidationRules.Add(rule);
        var settings = new ValidationSettings { Id = Guid.NewGuid(), Name = "Invoice", ProjectId = SampleConfigId, InvalidValidationAction = InvalidValidationActions.SendToValidationModule };
        settings.DocumentValFields.Add(new ValidationField { Name = "InvoiceNumber", ValidationRule = rule });
        settings.DocumentValFields.Add(new ValidationField { Name = "Reference", IsRequired = true, IsVisible = true });
        // A lookup of the order reference by invoice number in the project's CSV of orders.
        var orders = new LocalDatabase { Id = Guid.NewGuid(), ProjectId = SampleConfigId, Name = "Orders", Delimiter = ";", ConnectionString = Path.Combine(ProjectFolder, "orders.csv") };
        File.WriteAllText(orders.ConnectionString, "InvoiceNumber;Reference\n2024-0041;PO-6\n2024-0042;PO-7\n");
        DatabasesCollection.LocalDatabases.Add(orders);
        var lookup = new ValidationFormLookupButton { Text = "Order", LookupType = ValidationFormLookupTypes.LocalDatabase };
        var orderLookup = (ValidationFormLookupLocalDatabase)lookup.LookupTypeObject;
        orderLookup.DatabaseId = orders.Id;
        orderLookup.FieldMappings.Add(new LookupFieldMapping { LookupName = "InvoiceNumber", FieldName = "InvoiceNumber", IsInstantSearch = true });
        orderLookup.FieldMappings.Add(new LookupFieldMapping { LookupName = "Reference", FieldName = "Reference" });
        var template = new ValidationFormTemplate();
        template.Tabs.Add(new ValidationFormTab { Items = { new ValidationFormTextBox { Name = "InvoiceNumber" }, new ValidationFormTextBox { Name = "Reference" }, lookup } });
        settings.DocumentTemplate = template;
        var (workflow, step) = InsertStep(ActivityTypes.Validation, settings, ProfilesCollection.ValidationSettingsProfiles);
        var processId = BatchLeftByTheStep(importer, messages, workflow, step, "20X4-0042", batch =>
        {
            // The reference the extraction did not find, and the validation pages of the document as the recognition
            // before validation leaves them.
            batch.Attachments[0].ExtractionResults.Results.Add(new ExtractionResult { ExtractionField = new ExtractionField { Name = "Reference" }, Alternatives = new List<IAlternative> { new Alternative() } });
            var medium = batch.Attachments[0].Media[0];
            for (var i = 0; i < 2; i++)
            {
                using var image = new SKBitmap(100, 130);
                image.Erase(SKColors.White);
                var file = Path.Combine(batch.MsgWorkingFolder, $"invoice_{i}.jpg");
                File.WriteAllBytes(file, image.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray());
                medium.ValidationPages.Add(new ValidationPage(file, i));
            }
        });
        using var provider = PortalServices(importer);
        Global.ExecutingAssembly = ExecutingAssembly.Portal;

        var modal = new ModalService();
        modal.OnShowConfirm += (_, message, _, _, _, _, _) => messages.Add(message);
        var page = AsThePageJoinsIt(new ValidationBatchViewModel(OperatorClaims(), modal, new SpinnerService(), provider.GetRequiredService<IServiceScopeFactory>(),
            provider.GetRequiredService<IDbContextFactory<SqlDbContext>>(), provider.GetRequiredService<ProjectManager>(), new List<FilterCondition>()), provider, messages);
        await page.LoadBatch(processId);
        Assert.True(page.DocProcess != null, string.Join("\n", messages));
        // The page's fields leave the project's own form templates as they are (each load once added a tab to the batch form).
        Assert.Empty(page.FieldsViewModel.Settings.BatchTemplate.Tabs);
        var field = page.FieldsViewModel.Fields.Single(p => p.Name == "InvoiceNumber");
        Assert.False(field.IsValid);
        Assert.Equal("Not an invoice number", field.ErrDescription);

        // The operator types the right number and presses Enter, as the field's text box does; the required reference
        // left empty keeps the batch from closing, until the lookup fills it: the button opens the dialog, which
        // searches the number at once, and the row picked fills the mapped fields (LookupDialog.ItemSelectedHandler).
        await Enter(page, field, "2024-0042");
        Assert.True(field.IsValid);
        await page.BatchClose(false, "validated");
        Assert.Equal("Confirm_BatchCloseFailed_Invalid", messages.Last());
        var regions = new List<ViewRegions>();
        page.StateHasChanged = regions.Add;
        page.FieldsViewModel.ExecuteLookup(page.FieldsViewModel.Settings.DocumentTemplate.Tabs[0].Items.OfType<ValidationFormLookupButton>().Single());
        Assert.Contains(ViewRegions.LookupDialog, regions);
        var dialog = page.LookupDialog;
        var row = Assert.Single(dialog.ExecuteLookup(dialog.InitialValues));
        page.FieldsViewModel.ExecuteLookupDatabaseClosed(new SCLookupResult(dialog.ColumnHeaders.Select((column, i) => (column.BindingName, row.Results[i])).ToDictionary()));
        Assert.Equal("PO-7", page.FieldsViewModel.Fields.Single(p => p.Name == "Reference").Value);
        // The lookup leaves both mapped fields changed; the operator confirms each with Enter.
        await PressEnter(page);
        await PressEnter(page);
        await page.BatchClose(false, "validated");

        ResumeAndAssertFinished(importer, messages, "2024-0042");
    }

    [Fact]
    public async Task ADocumentTypeChangedAndApprovedOnTheDocumentReviewPageIsKeptAndTheClosedBatchIsFinishedByTheEngine()
    {
        ActivateSampleProject();
        var messages = new List<string>();
        var importer = EngineThatResumes(messages);
        var settings = new DocReviewSettings { Id = Guid.NewGuid(), Name = "Review", ProjectId = SampleConfigId, InvalidDocReviewAction = InvalidDocReviewActions.SendToDocReviewModule, AlwaysShowBatches = true, ProfileTag = "", ProfileTagExtra = "" };
        var (workflow, step) = InsertStep(ActivityTypes.DocReview, settings, ProfilesCollection.DocReviewSettingsProfiles);
        // The document types come from the classification that ran before the review (the page's groups are those of the
        // batch's processed classifications). A letter has the sample's invoice number field, which the page extracts again
        // when the type is chosen and which the sample's export names its file after.
        var extraction = (ExtractionSettings)ProfilesCollection.ExtractionSettingsProfiles.Single(p => p.Id == workflow.Activities.Single(a => a.ActivityType == ActivityTypes.Extraction).ActivitySettingsId);
        var letter = new DocumentType("Letter") { DocumentTypeFields = { new DocumentTypeField(extraction.ExtractionFields.Single(p => p.Name == "InvoiceNumber"), new ValidationField { Name = "InvoiceNumber" }) } };
        var classification = new ClassificationSettings { Id = Guid.NewGuid(), Name = "Post", ProjectId = SampleConfigId, DocumentTypes = { letter } };
        ProfilesCollection.ClassificationSettingsProfiles.Add(classification);
        var processId = BatchLeftByTheStep(importer, messages, workflow, step, "2024-0013", batch =>
        {
            // What the classification leaves: its id, and its types among those the batch's export may assign (the document
            // itself is still unclassified).
            batch.ProcessedClassificationIds.Add(classification.Id);
            batch.AssignableDocumentTypes = [.. batch.AssignableDocumentTypes, letter];
        });
        using var provider = PortalServices(importer);
        Global.ExecutingAssembly = ExecutingAssembly.Portal;

        var page = AsThePageJoinsIt(new DocReviewBatchViewModel(OperatorClaims(), new ModalService(), new SpinnerService(), provider.GetRequiredService<IServiceScopeFactory>(),
            provider.GetRequiredService<IDbContextFactory<SqlDbContext>>(), provider.GetRequiredService<ProjectManager>(), new List<FilterCondition>()), provider, messages);
        await page.LoadBatch(processId);
        Assert.True(page.DocProcess != null, string.Join("\n", messages));
        Assert.Single(page.Documents);

        var processFile = page.CurrentExternalObjectPath;
        // The operator picks the letter in the group's type tree (DocTypesContainer: the type, then the focus on its first
        // field); the page extracts the letter's invoice number again, which the operator confirms with Enter in its box.
        Assert.DoesNotContain(page.CurrentDocument.Document.DocumentTypes, p => p.Name == "Letter");
        var group = Assert.Single(page.TypeGroups);
        page.ReclassifyDoc(group.Group.Id, group.TreeDocTypes.Single(p => p.Text == "Letter").Id);
        var invoiceNumber = page.FieldsViewModel.SelectedField = page.FieldsViewModel.Fields.First();
        Assert.Equal(("InvoiceNumber", "2024-0013"), (invoiceNumber.Name, invoiceNumber.Value));
        invoiceNumber.IsModified = true;
        await invoiceNumber.ValidateField(page.DocProcess, true);
        await page.BatchClose(false, "reviewed");
        Assert.Contains(Crypto.DeserializeDocProcess<BaseDocumentProcess>(processFile).Attachments.Single().DocumentTypes, p => p.Name == "Letter");

        ResumeAndAssertFinished(importer, messages, "2024-0013");
    }
}
