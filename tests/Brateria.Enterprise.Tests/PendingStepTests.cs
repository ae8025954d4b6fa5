/*
 * Runs the zone selection and document review activities as the service runs them, and checks what
 * they leave for the portal: page images, a serialized process file and process or activity
 * states. Each test builds a fresh batch with Batch(): a two-page PDF in the batch's message
 * folder with one located Name result. The settings name a newly emitted, empty script assembly as
 * their project. RunIn sets the static Global.ExecutingAssembly to the service for the run and
 * puts the old value back even when the activity throws. The static constructor hooks two static
 * events once, so the activities get recognition and OCR settings without a project.
 */
using System.Reflection;
using System.Reflection.Emit;
using Brateria.Enterprise.Activities.DocReview;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.ZoneSelection;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>Zone selection and document review end by leaving the batch for the portal: page images and the serialized process.</summary>
[Collection("environment")]
public class PendingStepTests
{
    /// <summary>
    /// A static constructor adds each handler only once; xUnit makes a new instance of the class
    /// for every test, so an instance constructor would stack a handler per test.
    /// </summary>
    static PendingStepTests()
    {
        // The zone selection export stores the project's recognition profiles with the process; this project has none.
        ZoneSelector.GetRecognitionSettings += () => new List<SettingsProfile>();
        // The allow list search reads the existing text layer with a default OCR profile.
        FormatLocator.GetExtractionOcrSettings += _ => new OcrSettings();
    }

    /// <summary>The project's compiled script assembly, found by the project id in its name; this project has no script classes.</summary>
    private static Guid LoadScriptAssembly()
    {
        // A new id on every call means each test loads its own assembly and no two runs find the
        // same one.
        var projectId = Guid.NewGuid();
        // PersistedAssemblyBuilder can write the assembly to a stream, so it is loaded below as an
        // ordinary assembly from bytes rather than as a dynamic one; its core library is the
        // running one.
        var builder = new PersistedAssemblyBuilder(new AssemblyName("Scripts_" + projectId), typeof(object).Assembly);
        builder.DefineDynamicModule("Scripts");
        using var stream = new MemoryStream();
        builder.Save(stream);
        // Loading the bytes into the current process is what lets the activity find the assembly
        // by name during the run.
        Assembly.Load(stream.ToArray());
        return projectId;
    }

    /// <summary>A batch in its working folder holding one two-page PDF document with a located name field.</summary>
    private static (BaseDocumentProcess Batch, WorkflowDocument Document) Batch()
    {
        var batch = new BaseDocumentProcess();
        // The working folders are made first, because the PDF is written into MsgWorkingFolder.
        batch.GenerateWorkingFolder(Path.Combine(TestPdf.NewFolder(), "work"), "Account", "1");
        var pdf = TestPdf.Write(Path.Combine(batch.MsgWorkingFolder, "letter.pdf"), "Name: J. Smith", "page two");
        var document = new WorkflowDocument("letter.pdf", pdf);
        // The page count is set by hand to 2, matching the two pages of text written above.
        document.Media[0].PageCount = 2;
        // The located word is on the first page, page index 0; the allow-list test later looks for
        // an alternative on index 1.
        var line = new OcrLine { Words = { new OcrWord { PageIndex = 0, Left = 0.1, Top = 0.08, Width = 0.4, Height = 0.05, Text = "J. Smith" } } };
        document.ExtractionResults.Results.Add(new ExtractionResult
        {
            ExtractionField = new ExtractionField { Name = "Name" },
            Alternatives = new List<IAlternative> { new Alternative { Value = "J. Smith", Line = line, Confidence = 90 } },
        });
        batch.Attachments.Add(document);
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        // AssignableDocumentTypes and CurrentAssignedDocumentTypes both point at the document's
        // own type list.
        return (batch, document);
    }

    private static void RunIn(ExecutingAssembly host, Action run)
    {
        // The previous value is kept so the finally block can restore it, and a later test in the
        // collection does not run under the service setting by accident.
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

    /// <summary>Runs the zone selection step in the service on settings whose text settings are empty strings, as the project file loads them.</summary>
    private static void RunZoneSelection(BaseDocumentProcess batch, Action<ZoneSelectionSettings> configure)
    {
        // The four text settings are empty strings, not null, so the run must accept what a loaded
        // project file gives it.
        var settings = new ZoneSelectionSettings
        {
            Id = Guid.NewGuid(), Name = "Anonymize", ProjectId = LoadScriptAssembly(), ConfirmType = ValidationConfirmTypes.ZoneSelectionDocument,
            ProfileTag = "", ProfileTagExtra = "", BlacklistGeneralFolder = "", LowConfGeneralFolder = "",
        };
        // configure runs before the step, so a test can set the list folder or the container field
        // on top of these defaults.
        configure(settings);
        // Step number 7 is what names the exported process file "7.json".
        RunIn(ExecutingAssembly.Service, () => new ZoneSelector(new Progress<ProgressMessage>(), 7, CancellationToken.None).Execute(batch, settings, new FieldPopulator()));
    }

    [Fact]
    public void ZoneSelectionLeavesTheBatchPendingWithPageImagesAndTheProcessFile()
    {
        var (batch, document) = Batch();
        RunZoneSelection(batch, settings => { });

        IDocumentProcess process = batch;
        // The activity counts as completed while the first page is still unconfirmed: the
        // confirmation is left to the portal.
        Assert.Equal(ActivityStates.Completed, process.Process.ActivityState);
        var pages = document.Media[0].ValidationPages;
        Assert.Equal(2, pages.Count);
        Assert.All(pages, p => Assert.True(File.Exists(p.FileName)));
        Assert.False(pages[0].IsZoneSelectionConfirmed);
        // The process file lands in the zone selection working folder, and the process records its
        // path as ExternalProcessObjectPath.
        var exported = Path.Combine(process.ZoneSelectionWorkingFolder, "7.json");
        Assert.Equal(exported, process.Process.ExternalProcessObjectPath);
        Assert.True(File.Exists(exported));
    }

    [Fact]
    public void ZoneSelectionTakesADocumentWithoutExtractionResults()
    {
        var (batch, document) = Batch();
        // With no extraction results at all, the run is expected to complete and to create a
        // results object.
        document.ExtractionResults = null;

        RunZoneSelection(batch, settings => { });

        IDocumentProcess process = batch;
        Assert.Equal(ActivityStates.Completed, process.Process.ActivityState);
        Assert.NotNull(document.ExtractionResults);
    }

    [Fact]
    public void ZoneSelectionMarksAProcessAllowListValueOlderThanTheDocumentsListStamp()
    {
        var (batch, document) = Batch();
        IDocumentProcess process = batch;
        process.ProcessIdExternal = "Z1";
        var lists = Path.Combine(TestPdf.NewFolder(), "lists");
        Directory.CreateDirectory(lists);
        // The list file name holds the process's external id in brackets, "[Z1]", matching
        // ProcessIdExternal set above; its one entry is the value "two".
        File.WriteAllText(Path.Combine(lists, "[Z1]_WL_ALL.txt"), "2020-01-01 10:00:00;two;\n");
        // A document that was in zone selection before carries its pages and the allow list's stamp of then.
        document.DossierWhiteListAllLastUpdate = new DateTime(2021, 1, 1);
        // Pages for both page indexes are already there, as for a document returning to zone
        // selection.
        document.Media[0].ValidationPages.AddRange(new[] { new ValidationPage(document.Media[0].FileName, 0), new ValidationPage(document.Media[0].FileName, 1) });

        // The container field "Name" ties the allow list to the Name result.
        RunZoneSelection(batch, settings => { settings.BwListsPath = lists; settings.ZoneSelectionContainerFieldName = "Name"; });

        // "two" appears only in the second page's text, so a new alternative on page index 1 shows
        // the entry was marked, although its stamp is earlier than the document's.
        Assert.Contains(document.ExtractionResults.Results[0].Alternatives, a => a.Line?.PageIndex == 1);
    }

    [Fact]
    public void DocumentReviewOfAnUnclassifiedDocumentLeavesTheBatchPostponedWithPageImagesAndTheProcessFile()
    {
        var (batch, document) = Batch();
        // SendToDocReviewModule sends a document without a valid type on to the review module.
        var settings = new DocReviewSettings { Id = Guid.NewGuid(), Name = "Review", ProjectId = LoadScriptAssembly(), InvalidDocReviewAction = InvalidDocReviewActions.SendToDocReviewModule, ProfileTag = "", ProfileTagExtra = "" };

        RunIn(ExecutingAssembly.Service, () => new DocReviewer(new Progress<ProgressMessage>(), 8, CancellationToken.None).Execute(batch, settings, new FieldPopulator()));

        IDocumentProcess process = batch;
        // Validating is the process state the portal picks up; the activity itself does not finish
        // the batch.
        Assert.Equal(ProcessStates.Validating, process.Process.ProcessState);
        var pages = document.Media[0].ValidationPages;
        Assert.Equal(2, pages.Count);
        // Review pages need a thumbnail as well as the page image.
        Assert.All(pages, p => Assert.True(File.Exists(p.FileName) && File.Exists(p.Thumbnail)));
        // As for zone selection, the file is named after the step number, here 8.
        var exported = Path.Combine(process.DocumentReviewWorkingFolder, "8.json");
        Assert.Equal(exported, process.Process.ExternalProcessObjectPath);
        Assert.True(File.Exists(exported));
    }

    [Fact]
    public void DocumentReviewRejectsADocumentWithATypeForOneRequiredGroupButNoneForTheOther()
    {
        var (batch, document) = Batch();
        // Two required groups, each with its own classification settings id; the document gets a
        // type only in Letters.
        var letters = new DocReviewTypeGroup { Id = Guid.NewGuid(), Name = "Letters", DisplayName = "Letters", ClassificationSettingsId = Guid.NewGuid() };
        var contracts = new DocReviewTypeGroup { Id = Guid.NewGuid(), Name = "Contracts", DisplayName = "Contracts", ClassificationSettingsId = Guid.NewGuid() };
        document.DocumentReviewTypeSelections.Add(new DocumentReviewTypeSelection
        {
            GroupId = letters.Id, ClassificationSettingsId = letters.ClassificationSettingsId, DocumentTypeId = Guid.NewGuid(), DocumentTypeName = "Letter", ClassificationConf = 100,
        });
        var settings = new DocReviewSettings { Id = Guid.NewGuid(), Name = "Review", ProjectId = LoadScriptAssembly(), InvalidDocReviewAction = InvalidDocReviewActions.SendToDocReviewModule, ProfileTag = "", ProfileTagExtra = "", TypeGroups = { letters, contracts } };

        RunIn(ExecutingAssembly.Service, () => new DocReviewer(new Progress<ProgressMessage>(), 9, CancellationToken.None).Execute(batch, settings, new FieldPopulator()));

        Assert.False(document.IsDocReviewValid);
        // The group without a type is recorded as an unclassified selection, and that alone makes
        // the document invalid.
        Assert.Contains(document.DocumentReviewTypeSelections, s => s.GroupId == contracts.Id && s.IsUnclassified);
    }
}
