/*
 * Builds a project the way the Designer does, adds a rules flow with one file-name rule and a
 * workflow, then saves it to an .ocf file and loads it back. The tests check the stored graph, the
 * routing of files by the rule, PST account validation, and two workflow conversions. The
 * component collections are static and shared, so every test calls NewProject first. Nodes are
 * wired by setting endpoint TargetIds. The class joins the "core engine" collection so its tests
 * don't run in parallel with other users of that state, and it switches Global.ExecutingAssembly
 * for each test and restores it on Dispose.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Activities.Redaction.Settings;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The rules flow of an account and the workflow editor, built as the Designer's view models build them (RulesflowViewModel,
/// WorkflowGraphSource, ActivityNode, the settings dialogs) on a new project, saved and loaded through CoreSettings.
/// </summary>
[Collection("core engine")]
public class RulesflowTests : IDisposable
{
    /// <summary>
    /// Remembers the assembly kind in effect before the test so that Dispose can put it back after
    /// the constructor switches to Designer.
    /// </summary>
    private readonly ExecutingAssembly _host = Global.ExecutingAssembly;

    public RulesflowTests() => Global.ExecutingAssembly = ExecutingAssembly.Designer;

    public void Dispose() => Global.ExecutingAssembly = _host;

    /// <summary>
    /// A new project as the Designer starts one (MainViewModel.LoadSettings): the component collections emptied, then its
    /// settings and the default profile of each kind.
    /// </summary>
    internal static CoreSettings NewProject()
    {
        // These collections are static and outlive a test. Emptying them here keeps profiles and
        // locators added by an earlier test out of this project.
        LocatorsCollection.ClearCollections();
        DatabasesCollection.ClearCollections();
        FieldFormattersCollection.ClearCollections();
        ValidationRulesCollection.ClearCollections();
        ProjectsCollection.ClearCollections();
        // A null path with true builds fresh settings, including a default profile of each kind.
        // Dropped later picks these up through GetDefaultSettingsId.
        return new CoreSettings().LoadFromXml(null, true);
    }

    internal static CoreSettings SavedAndLoaded(CoreSettings settings)
    {
        // Each call writes into a new folder, so repeated saves in one run never overwrite each
        // other's file.
        var file = Path.Combine(TestPdf.NewFolder(), "Rules.ocf");
        settings.SaveToXml(file);
        // Loading refills the same static collections, which is why the tests assert on
        // CoreSettings.AccountList and ProfilesCollection rather than on this return value.
        return new CoreSettings().LoadFromXml(file, true, true);
    }

    /// <summary>A node of the rules flow (RulesflowViewModel.AddRuleCondition, AddWorkflow, AddCompletionProcessed, AddIgnore).</summary>
    private static ActivityContainer Node(Rulesflow flow, ActivityTypes type, Guid settingsId, params string[] endPoints)
    {
        // All nodes share one design position. Only their order in Activities and their endpoint
        // targets matter to the tests.
        var node = new ActivityContainer { Name = type.ToString(), ActivityType = type, ActivitySettingsId = settingsId, DesignPositionX = 20, DesignPositionY = 70 };
        // One endpoint is made per description, with no target yet. A rule condition gets "Y" at
        // index 0 and "N" at index 1, and callers set TargetId by that index.
        node.EndPoints.AddRange(endPoints.Select(p => new WorkflowEndPoint { Description = p }));
        flow.Activities.Add(node);
        return node;
    }

    /// <summary>An activity dropped from the palette on a workflow, with the default profile of its type (WorkflowGraphSource.DeserializeNode).</summary>
    private static ActivityContainer Dropped(Workflow workflow, ActivityTypes type)
    {
        // The dropped activity only points at the default profile id of its type, so the workflow
        // refers to a profile rather than holding settings itself.
        var activity = new ActivityContainer { Name = type.ToString(), ActivityType = type, ActivitySettingsId = ProfilesCollection.GetDefaultSettingsId(type) };
        workflow.Activities.Add(activity);
        return activity;
    }

    /// <summary>A rules flow start, Y to the workflow "Invoices" and N to an ignore node, the rule matching file names.</summary>
    private static (BaseAccountSettings Account, Workflow Workflow, ActivityContainer Condition) InvoiceRules(string fileNamePattern)
    {
        var workflow = new Workflow { Name = "Invoices" };
        // The workflow is stored as a profile first so that the Workflow node of the flow can
        // refer to it by id.
        ProfilesCollection.SaveSettings(workflow, false, ProfilesCollection.WorkflowProfiles);
        var rule = new RuleSettings(Applications.FileImport) { Name = "Invoice files", Enabled = true };
        // The rule's first pattern becomes a file-name match. With "^invoice", the name
        // "invoice-0001.pdf" matches and "letter.pdf" does not.
        rule.Pattern.Patterns[0].PatternTypeString = nameof(RulePatternTypes.FileName);
        rule.Pattern.Patterns[0].MatchObject = fileNamePattern;
        ProfilesCollection.SaveSettings(rule, false, ProfilesCollection.RuleProfiles);

        var account = new BaseAccountSettings { Name = "Inbox" };
        CoreSettings.AccountList.Add(account);
        // The account's flow already holds its start activity, which is asserted to be an Import
        // node. The endpoint added to it next leads to the condition.
        var flow = (Rulesflow)account.Rulesflow;
        // Node appends to flow.Activities, so the order becomes start, condition, workflow node,
        // ignore node, which is the order asserted after loading.
        var condition = Node(flow, ActivityTypes.RuleCondition, rule.Id, "Y", "N");
        flow.Activities[0].EndPoints.Add(new WorkflowEndPoint { TargetId = condition.Id });
        condition.EndPoints[0].TargetId = Node(flow, ActivityTypes.Workflow, workflow.Id).Id;
        // The ignore node has no settings profile, so its settings id is Guid.Empty.
        condition.EndPoints[1].TargetId = Node(flow, ActivityTypes.Ignore, Guid.Empty).Id;
        return (account, workflow, condition);
    }

    [Fact]
    public void ARulesFlowAndItsWorkflowAreSavedIntoTheProjectAndLoadedBack()
    {
        var settings = NewProject();
        var (_, workflow, _) = InvoiceRules("invoice");
        // The workflow editor works on a copy of the profile: an extraction and a completion dropped on it and joined
        // after its input, the extraction restricted to one document type (ActivityNode.ShowDocumentTypes edits a copy of
        // the activity and takes its filter back); the settings dialog saves the copy over the profile.
        var edited = (Workflow)ProfilesCollection.LoadSettingsCopy(workflow.Id, ProfilesCollection.WorkflowProfiles);
        var extraction = Dropped(edited, ActivityTypes.Extraction);
        var completion = Dropped(edited, ActivityTypes.CompletionProcessed);
        // Activities[0] is the input activity a new workflow already has. Linking it to the
        // extraction gives the chain Import, Extraction, CompletionProcessed that is checked after
        // loading.
        edited.Activities[0].EndPoints.Add(new WorkflowEndPoint { TargetId = extraction.Id });
        extraction.EndPoints.Add(new WorkflowEndPoint { TargetId = completion.Id });
        var documentType = Guid.NewGuid();
        // The filter is edited on a clone and only its flag and type ids are copied back, so the
        // extraction keeps its own Id and endpoints.
        var filter = ObjectCopier.Clone<ActivityContainer>(extraction);
        filter.IsEnableAssignedDocumentTypes = true;
        filter.AssignedDocumentTypeIds.Clear();
        filter.AssignedDocumentTypeIds.Add(documentType);
        extraction.IsEnableAssignedDocumentTypes = filter.IsEnableAssignedDocumentTypes;
        extraction.AssignedDocumentTypeIds.Clear();
        extraction.AssignedDocumentTypeIds.AddRange(filter.AssignedDocumentTypeIds);
        ProfilesCollection.SaveSettings(edited, false, ProfilesCollection.WorkflowProfiles);

        // The return value is not needed, because loading refills the static account list and
        // profile collections that the assertions read.
        SavedAndLoaded(settings);

        var flow = (Rulesflow)Assert.Single(CoreSettings.AccountList).Rulesflow;
        Assert.Equal([ActivityTypes.Import, ActivityTypes.RuleCondition, ActivityTypes.Workflow, ActivityTypes.Ignore], flow.Activities.Select(a => a.ActivityType));
        var condition = flow.Activities[1];
        // The start's single endpoint must still target the condition after loading, which shows
        // that target ids survive the round trip.
        Assert.Equal(condition.Id, flow.Activities[0].SingleEndPoint.TargetId);
        Assert.Equal("Invoice files", condition.ActivitySettings.Name);
        Assert.Equal([flow.Activities[2].Id, flow.Activities[3].Id], condition.EndPoints.Select(e => e.TargetId));
        // An empty result means Validate found nothing to report while both endpoints of the
        // condition are set.
        Assert.Empty(flow.Validate());
        var loaded = Assert.IsType<Workflow>(flow.Activities[2].ActivitySettings);
        Assert.Equal([ActivityTypes.Import, ActivityTypes.Extraction, ActivityTypes.CompletionProcessed], loaded.Activities.Select(a => a.ActivityType));
        Assert.Equal(loaded.Activities[1].Id, loaded.Activities[0].SingleEndPoint.TargetId);
        Assert.Equal(loaded.Activities[2].Id, loaded.Activities[1].SingleEndPoint.TargetId);
        Assert.True(loaded.Activities[1].IsEnableAssignedDocumentTypes);
        Assert.Equal([documentType], loaded.Activities[1].AssignedDocumentTypeIds);

        // A rule condition is checked on save: both its endpoints need a target.
        condition.EndPoints[1].TargetId = Guid.Empty;
        // With the N target cleared to Guid.Empty, Validate names the condition by its node name,
        // which Node set to the activity type name "RuleCondition".
        Assert.Contains(flow.Validate(), r => r.ErrString == "Rule condition 'RuleCondition' must have both endpoints set");
    }

    /// <summary>
    /// Each case runs the rule against one file name. "invoice-0001.pdf" matches "^invoice" and
    /// goes to the workflow node; "letter.pdf" does not match and goes to the ignore node.
    /// </summary>
    [Theory]
    [InlineData("invoice-0001.pdf", ActivityTypes.Workflow)]
    [InlineData("letter.pdf", ActivityTypes.Ignore)]
    public void TheRuleOfTheFlowSendsAFileToTheWorkflowOrToTheIgnoreNode(string fileName, ActivityTypes expected)
    {
        NewProject();
        var (account, _, _) = InvoiceRules("^invoice");
        var info = new ImportInfo { ObjectType = ImportObjectTypes.File, FileName = fileName };
        info.Children.Add(new WorkflowDocument { OriginalFileName = fileName });

        // Returns the evaluated rules and the flow node chosen for the file. The flow has one
        // condition, so one rule result is expected.
        var (rules, container) = new BaseDocumentProcess().GetDocProcessExecutionBlock(info, account, new Progress<ProgressMessage>(), CancellationToken.None, false, true, null);

        Assert.Equal(expected, container.ActivityType);
        // IsMatched is true exactly in the case routed to the workflow node.
        Assert.Equal(expected == ActivityTypes.Workflow, Assert.Single(rules).IsMatched);
    }

    [Fact]
    public void ARuleWhoseLocatorIsNoLongerInTheProjectSendsTheFileToTheIgnoreNode()
    {
        NewProject();
        var (account, _, condition) = InvoiceRules("^invoice");
        var pattern = ((RuleSettings)condition.ActivitySettings).Pattern.Patterns[0];
        // The pattern becomes a locator match whose locator id is a fresh Guid that no collection
        // holds, since NewProject emptied them.
        pattern.PatternTypeString = nameof(RulePatternTypes.Locator);
        ((PatternTypeLocator)pattern.PatternTypeObject).LocatorId = Guid.NewGuid();
        var info = new ImportInfo { ObjectType = ImportObjectTypes.File, FileName = "invoice-0001.pdf" };
        info.Children.Add(new WorkflowDocument { OriginalFileName = "invoice-0001.pdf" });

        var (rules, container) = new BaseDocumentProcess().GetDocProcessExecutionBlock(info, account, new Progress<ProgressMessage>(), CancellationToken.None, false, true, null);

        // The file name would have matched the earlier file-name pattern, but the locator can't be
        // found, so the rule is not matched and the file goes to the ignore node.
        Assert.Equal(ActivityTypes.Ignore, container.ActivityType);
        Assert.False(Assert.Single(rules).IsMatched);
    }

    /// <summary>
    /// A PST account reads the PST files of the folder its host name names (AccountTypePstViewModel.ImportRootFolder,
    /// Importer.ListPstFiles): on an existing folder it is valid; on a missing one the import root folder is reported.
    /// </summary>
    [Fact]
    public void APstAccountOnAnExistingImportFolderIsValid()
    {
        NewProject();
        var (account, _, _) = InvoiceRules("^invoice");
        // Only the account type, enabled flag and host name change; for a PST account the host
        // name is used as the folder to import from.
        account.AccountType = AccountTypes.Pst;
        account.Enabled = true;
        account.HostName = TestPdf.NewFolder();

        // Validate is given an empty id list, and on an existing folder it returns no results.
        Assert.Empty(account.Validate(new List<Guid>()));
        // A subfolder that was never created gives exactly one result, which names the full
        // missing path.
        account.HostName = Path.Combine(account.HostName, "missing");
        Assert.Equal($"Import Rootfolder '{account.HostName}' does not exist", Assert.Single(account.Validate(new List<Guid>())).ErrString);
    }

    [Fact]
    public void AWorkflowConvertedToADocumentTypeFlowGetsARedactionAfterItsZoneSelectionAndLosesItsClassification()
    {
        NewProject();
        // The redaction profile is stored first; the conversion below inserts a Redaction activity
        // whose settings id is this profile's id.
        var redaction = new RedactionSettings { Name = "Anonymize" };
        ProfilesCollection.SaveSettings(redaction, false, ProfilesCollection.RedactionSettingsProfiles);
        var workflow = new Workflow { Name = "Files" };
        // The three activities are dropped in order and chained from the input: Import,
        // ZoneSelection, Classification, CompletionProcessed.
        var zoneSelection = Dropped(workflow, ActivityTypes.ZoneSelection);
        var classification = Dropped(workflow, ActivityTypes.Classification);
        var completion = Dropped(workflow, ActivityTypes.CompletionProcessed);
        workflow.Activities[0].EndPoints.Add(new WorkflowEndPoint { TargetId = zoneSelection.Id });
        zoneSelection.EndPoints.Add(new WorkflowEndPoint { TargetId = classification.Id });
        classification.EndPoints.Add(new WorkflowEndPoint { TargetId = completion.Id });
        Assert.True(WorkflowHelper.IsConvertibleToDt(workflow));

        // ConvertFlowToDt returns true here. The assertions show that it drops the classification,
        // appends a Redaction activity, and links ZoneSelection to it and it to the completion.
        Assert.True(WorkflowHelper.ConvertFlowToDt(workflow));

        // The Redaction activity is last in the list but sits between ZoneSelection and the
        // completion in the chain, so list order and chain order differ.
        Assert.Equal([ActivityTypes.Import, ActivityTypes.ZoneSelection, ActivityTypes.CompletionProcessed, ActivityTypes.Redaction], workflow.Activities.Select(a => a.ActivityType));
        var inserted = workflow.Activities[3];
        // The inserted activity takes the saved redaction profile and has StoreBatchState set to
        // true.
        Assert.Equal((redaction.Id, true), (inserted.ActivitySettingsId, inserted.StoreBatchState));
        Assert.Equal(inserted.Id, zoneSelection.SingleEndPoint.TargetId);
        Assert.Equal(completion.Id, inserted.SingleEndPoint.TargetId);
        // After the conversion the workflow no longer counts as convertible.
        Assert.False(WorkflowHelper.IsConvertibleToDt(workflow));
    }

    [Fact]
    public void AWorkflowConvertedToADossierManagerFlowIsSavedAsOne()
    {
        var settings = NewProject();
        // A result path and two flags are set beforehand so that the assertions can show which
        // values the conversion clears or resets.
        var workflow = new Workflow { Name = "Dossiers", ProcessResultPath = "/srv/results", IgnoreErrorDocuments = true, OptimizeWorkingFolder = true };
        ProfilesCollection.SaveSettings(workflow, false, ProfilesCollection.WorkflowProfiles);

        // The stored profile object itself is converted, so the save that follows writes the
        // converted form.
        WorkflowHelper.ConvertFlowToDossierManager(workflow);
        SavedAndLoaded(settings);

        var loaded = (Workflow)ProfilesCollection.WorkflowProfiles.Single(p => p.Name == "Dossiers");
        // After loading, the type is DossierManager, the result path is empty, and
        // StoreBatchStates is true. OptimizeWorkingFolder and IgnoreErrorDocuments were set true
        // before and are now false.
        Assert.Equal((WorkflowType.DossierManager, "", true, false, false),
            (loaded.WorkflowType, loaded.ProcessResultPath, loaded.StoreBatchStates, loaded.OptimizeWorkingFolder, loaded.IgnoreErrorDocuments));
    }
}
