/*
 * Tests the portal's page logic without rendering it. PortalServices builds a service provider
 * over the given databases; through it the tests run the dashboard view model, the process
 * overview query, the inventory query and its CSV export, and the selection-list flow that leases,
 * shows and confirms a document. The document review and zone selection view models are built by
 * hand. Database tests each get a new SQL Server database from TestDatabase.NewConnectionString
 * and seed it with SqlDbContext. Inventory tests reuse InventoryScanTests to scan a folder into a
 * new inventory database. AllRights gives the acting user one claims group that grants everything.
 */
using System.Reflection;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Inventory.Services;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.ZoneSelection.BwListing;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Data.Dashboard;
using Brateria.Enterprise.Portal.Data.DocReview;
using Brateria.Enterprise.Portal.Data.DocReview.StructureViewModels;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Portal.Data.Shared.PagesViewModels;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Pages.Dashboard.Components;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Services.SelectionList;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.SelectionListModel;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using Brateria.Enterprise.Structures.DbContexts;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using RepositoryDocumentState = Brateria.Enterprise.Repository.Entities.DocumentState;
using SqlDbContext = Brateria.Enterprise.Structures.DbContexts.SqlDbContext;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The portal's dashboard, inventory query, selection-list, document review and zone selection pages, through the services and view models the
/// pages use, registered as Program.Main registers them.
/// </summary>
[Collection("environment")]
public class PortalPagesTests
{
    /// <summary>The services of the portal's pages as Program.Main registers them, over the given databases.</summary>
    internal static ServiceProvider PortalServices(string connection, string? inventory = null, Action<IServiceCollection>? more = null)
    {
        // Only the main connection string is set; the inventory is added as a repository when the
        // test passes one.
        var settings = new Dictionary<string, string?> { ["ConnectionStrings:Brateria"] = connection };
        if (inventory != null)
        {
            // The inventory becomes the first repository, named "Inventory", the name the
            // selection-list inventory row refers to.
            settings["Repositories:0:Name"] = "Inventory";
            settings["Repositories:0:ConnectionString"] = inventory;
        }
        var services = new ServiceCollection();
        // The settings come from memory, so the services read these keys as they would from any
        // configuration source.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        services.AddLogging();
        services.AddLocalization(options => options.ResourcesPath = "Resources");
        services.AddSingleton(new ApplicationSettings());
        // The factory is a singleton; services make their own short-lived SqlDbContext from it on
        // the same connection.
        services.AddDbContextFactory<SqlDbContext>(options => options.UseSqlServer(connection), ServiceLifetime.Singleton);
        services.AddSingleton<IInventoryRepositoryCatalog, InventoryRepositoryCatalog>();
        services.AddScoped<InventoryRepositorySelection>();
        services.AddScoped<IInventoryRepositoryContextFactory, InventoryRepositoryContextFactory>();
        services.AddTransient<SecurityService>();
        services.AddTransient<IProcessQueryService, ProcessQueryService>();
        services.AddTransient<IProcessStateService, ProcessStateService>();
        services.AddTransient<IProcessStepLogService, ProcessStepLogService>();
        services.AddTransient<IBatchLoadService, BatchLoadService>();
        services.AddTransient<IMonitorService, MonitorService>();
        services.AddScoped<IUserSettingsService, UserSettingsService>();
        services.AddTransient<IInventoryService, InventoryService>();
        services.AddSingleton<InventoryQueryExportTickets>();
        services.AddTransient<IInventoryCsvWriter, InventoryCsvWriter>();
        services.AddTransient<SelectionListAccessService>();
        services.AddTransient<SelectionListLeaseService>();
        services.AddTransient<SelectionListDocumentService>();
        services.AddTransient<SelectionListConfirmationService>();
        services.AddScoped<SelectionListSession>();
        // more runs last, so a test can add services or replace one; for a single service, the
        // default container resolves the last registration.
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>A portal user whose roles grant every project, account, workflow and module.</summary>
    internal static ClaimsGroup AllRights(SecurityUser user)
    {
        // Every allowance list holds just -1, the value these tests use to grant every item.
        var claims = new ClaimsGroup { User = user, Claims = [], AllowedProjects = [-1] };
        claims.AllowedAccounts.Add(-1);
        var workflows = new WorkflowClaims(-1);
        workflows.AllowedModules.Add(-1);
        workflows.AllowedGeneral.Add(-1);
        claims.AllowedWorkflows.Add(workflows);
        return claims;
    }

    /// <summary>
    /// Every row is Processed and tagged "batch-" plus its id; only the start time and document
    /// count vary.
    /// </summary>
    private static StatsProcess Stats(int id, Projects project, Accounts account, Services service, int documents, DateTime started) => new()
    {
        Id = id, Project = project, Account = account, Service = service, DocCount = documents, StartProcessTime = started,
        ProcessState = ProcessStates.Processed, ProcessTagDescription = $"batch-{id}",
    };

    [Fact]
    public async Task TheDashboardShowsTheCountsOfTheStatisticsRowsOfTheLastDaysAndKeepsTheUsersTilesInHisSettings()
    {
        var connection = TestDatabase.NewConnectionString("dashboard");
        var user = new SecurityUser { UserName = "planner", UserExtId = "planner", TenantId = Guid.Empty.ToString() };
        // Nine o'clock keeps the rows well inside their day, so "today" and "yesterday" rows fall
        // on the intended dates.
        var today = DateTime.Today.AddHours(9);
        using (var db = new SqlDbContext { ConnString = connection })
        {
            var project = new Projects { ProjectGuid = Guid.NewGuid(), Name = "Sample", Path = "/srv/brateria", IsActive = true };
            var invoices = new Accounts { Name = "Invoices in", Project = project, IsActive = true };
            var mail = new Accounts { Name = "Mail in", Project = project, IsActive = true };
            var service = new Services(ServiceTypes.Process) { ServerGuid = Guid.NewGuid(), HostName = "host", ServiceIndex = 1 };
            // Expected figures, leaving out row 4 from 40 days ago: host_1 has 2 + 3 + 1 = 6
            // documents, Invoices in has 2 batches and Mail in 1, yesterday has 3 + 1 = 4
            // documents and today 2.
            db.StatsProcesses.AddRange(
                Stats(1, project, invoices, service, 2, today),
                Stats(2, project, invoices, service, 3, today.AddDays(-1)),
                Stats(3, project, mail, service, 1, today.AddDays(-1)),
                Stats(4, project, mail, service, 7, today.AddDays(-40)));
            db.SecurityUsers.Add(user);
            db.SaveChanges();
        }
        using var services = PortalServices(connection);
        // The view model gets its services through the scope factory, as the page does.
        var dashboard = new DashboardViewModel(AllRights(user), new ModalService(), services.GetRequiredService<IServiceScopeFactory>());

        await dashboard.RefreshCollection();

        // The batch of 40 days ago is left out.
        Assert.Equal([new("host_1", 6)], dashboard.Figures.DocumentsByService);
        // The service label joins host name and service index with an underscore: "host_1".
        Assert.Equal([new("Invoices in", 2), new("Mail in", 1)], dashboard.Figures.BatchesByAccount);
        Assert.Equal([new(today.Date.AddDays(-1), 4), new(today.Date, 2)], dashboard.Figures.DocumentsByDay);
        // A user without saved tiles gets one of each chart; the chart the page renders in a tile draws these figures.
        Assert.Equal([ChartTypes.BarByServices, ChartTypes.DonutByAccount, ChartTypes.BarByRule], dashboard.SelectedDashboard.Tiles.Select(t => t.ChartType));
        var donut = new ChartDonutByAccount();
        // Setting ChartRef hands the tile's figures to the chart, so the donut's data equals the
        // batches by account.
        dashboard.SelectedDashboard.Tiles[1].Chart.ChartRef = donut;
        Assert.Equal([("Invoices in", 2), ("Mail in", 1)], donut.Data.Select(d => (d.Category, d.Value)));

        // Removing the first tile and adding one leaves the donut, the rule chart and a new
        // placeholder.
        await dashboard.SelectedDashboard.RemoveTile(dashboard.SelectedDashboard.Tiles[0]);
        await dashboard.SelectedDashboard.AddTile();

        // A second view model for the same user reads the tiles back, so the change was saved in
        // his settings.
        var again = new DashboardViewModel(AllRights(user), new ModalService(), services.GetRequiredService<IServiceScopeFactory>());
        await again.RefreshCollection();
        Assert.Equal([ChartTypes.DonutByAccount, ChartTypes.BarByRule, ChartTypes.PlaceHolder], again.SelectedDashboard.Tiles.Select(t => t.ChartType));
    }

    [Fact]
    public async Task TheOverviewLeavesOutAFinishedDossierManagerBatchForAUserWithoutItsClaim()
    {
        var connection = TestDatabase.NewConnectionString("overview");
        var user = new SecurityUser { UserName = "clerk", UserExtId = "clerk", TenantId = Guid.Empty.ToString() };
        using (var db = new SqlDbContext { ConnString = connection })
        {
            var project = new Projects { ProjectGuid = Guid.NewGuid(), Name = "Sample", Path = "/srv/brateria", IsActive = true };
            var account = new Accounts { Name = "Invoices in", Project = project, IsActive = true };
            var workflow = new Workflows { ObjectGuid = Guid.NewGuid(), Name = "Invoices", Project = project, IsActive = true };
            var service = new Services(ServiceTypes.Process) { ServerGuid = Guid.NewGuid(), HostName = "host", ServiceIndex = 1 };
            var plain = Stats(1, project, account, service, 2, DateTime.Today);
            var dossier = Stats(2, project, account, service, 3, DateTime.Today);
            // Both rows run the same workflow, so only the dossier-manager flag tells them apart.
            plain.Workflow = dossier.Workflow = workflow;
            dossier.IsDossierManagerProcess = true;
            db.StatsProcesses.AddRange(plain, dossier);
            db.SecurityUsers.Add(user);
            db.SaveChanges();
        }
        using var services = PortalServices(connection);

        // Every right of AllRights stops below A_ViewOverviewDm (103), which needs its own number.
        var overview = await services.GetRequiredService<IProcessQueryService>().GetUserProcessOverview(AllRights(user), [], null, 1, 10);

        // Only the plain batch is returned; the dossier-manager batch needs a right this user
        // lacks.
        Assert.Equal([1], overview.Items.Select(i => i.ProcessId));
    }

    [Fact]
    public async Task AnInventoryQueryOfThePageListsTheScannedFilesAndItsCsvExportHoldsThem()
    {
        // The scanned folder holds the PDFs copy.pdf, other.pdf and scan.pdf among its files.
        var (folder, database) = InventoryScanTests.NewInventory();
        InventoryScanTests.Scan(folder, database);
        using var services = PortalServices(TestDatabase.NewConnectionString("inventoryquery"), database.ConnectionString);
        using var scope = services.CreateScope();
        // The page's guided filters: the PDF files.
        var search = InventoryQueryFilterCompiler.Compile(new InventoryQueryFilters { Extensions = ["pdf"] }, new Dictionary<Guid, string>());

        // The compiled SQL runs with its parameters for rows 0 to 100, far more than the three
        // PDFs.
        var result = await scope.ServiceProvider.GetRequiredService<IInventoryService>().ExecuteSelectQueryPageAsync(search.Sql, 0, 100, search.Parameters);

        Assert.Equal(3, result.Rows.Count);
        var user = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "planner")], "Test"));
        var tickets = services.GetRequiredService<InventoryQueryExportTickets>();
        // The ticket is made and taken by the same principal; the export then runs from the ticket
        // alone.
        var ticket = tickets.Take(tickets.Create(user, database.ConnectionString, search.Sql, search.Parameters), user);
        using var csv = new MemoryStream();
        await services.GetRequiredService<IInventoryCsvWriter>().WriteAsync(ticket!, csv, CancellationToken.None);
        // Lines end in CRLF; empty pieces after the last line are dropped.
        var lines = Encoding.UTF8.GetString(csv.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // Four lines: one beyond the three files, and each file name appears quoted in exactly one
        // line.
        Assert.Equal(4, lines.Length);
        Assert.All(["copy.pdf", "other.pdf", "scan.pdf"], name => Assert.Single(lines, line => line.Contains($"\"{name}\"")));
    }

    [Fact]
    public async Task AnInventoryQueryWhoseColumnNameHoldsDollarSignsRuns()
    {
        var (folder, database) = InventoryScanTests.NewInventory();
        InventoryScanTests.Scan(folder, database);
        using var services = PortalServices(TestDatabase.NewConnectionString("inventorydollar"), database.ConnectionString);
        using var scope = services.CreateScope();

        // PostgreSQL lets a name hold dollar signs after its first character; no dollar-quoted text starts there.
        var result = await scope.ServiceProvider.GetRequiredService<IInventoryService>().ExecuteSelectQueryPageAsync("SELECT \"Id\", \"FileName\" AS file$name$ FROM \"Documents\"", 0, 100);

        // The alias comes back as written, dollar signs included, and the query still returns all
        // three rows.
        Assert.Equal(["Id", "file$name$"], result.Columns);
        Assert.Equal(3, result.Rows.Count);
    }

    /// <summary>The portal user the selection-list pages act for (the sign-in is the portal start's).</summary>
    private sealed class Reviewer(int userId) : ISelectionListIdentitySource
    {
        /// <summary>
        /// Whatever the principal, the identity is the seeded user's id with an empty list.
        /// </summary>
        public Task<SelectionListIdentity> ResolveAsync(ClaimsPrincipal principal) => Task.FromResult(new SelectionListIdentity(userId, []));
    }

    [Fact]
    public async Task ADocumentPreparedForTheSelectionListIsLeasedShownAndConfirmedWithItsValuation()
    {
        var (folder, database) = InventoryScanTests.NewInventory();
        InventoryScanTests.Scan(folder, database);
        long documentId, folderId;
        using (var repository = InventoryDatabase.Create(database.ConnectionString))
        {
            // The scanned folder has one root folder; it gets the access label "open", which the
            // reviewer's role grants below.
            var root = repository.DocumentFolders.Single();
            root.InventoryAccessLabel = "open";
            repository.SaveChanges();
            (documentId, folderId) = (repository.Documents.Single(d => d.FileName == "other.pdf").Id, root.Id);
        }
        // The inventory step publishes the document for validation with a catalogue of one process.
        var catalogPath = Path.Combine(folder, "catalog.json");
        // A catalogue with one process, P1, holding one valuation rule, R1, which the decision
        // below picks.
        var process = new SelectionListProcess { ProcessKey = "P1", Official = { Title = "Vergunningen" } };
        process.ValuationRules.Add(new SelectionListValuationRule { RuleId = "R1", Action = "Preserve" });
        // ModelJson.Options is used so the catalogue file is written in the same form the
        // preparation reads.
        File.WriteAllText(catalogPath, JsonSerializer.Serialize(new SelectionListCatalog { CatalogId = "c1", CatalogVersion = "1", Processes = [process] }, ModelJson.Options));
        var validation = new ValidationSettings { Id = Guid.NewGuid(), Name = "Document", StoredScript = "" };
        // ProcessStepName is the preparation service's own step name.
        var profile = new SelectionListValidationSettings
        {
            Id = Guid.NewGuid(), Name = "Selectielijst", ValidationProfileId = validation.Id, StoredValidationProfile = validation, CatalogPath = catalogPath,
            ProcessStepName = SelectionListPreparationService.StepName, SubtypeLabel = "Subproces", Candidates = [], Hotspots = [], PublicationCategories = [],
            OtherOutcomes = [new SelectionListOtherOutcome { Code = "other", Label = "Anders" }],
            DeviationReasons = [new SelectionListOtherOutcome { Code = "missing", Label = "Catalogusregel mist" }], OutputFields = new SelectionListOutputMapping(),
        };
        var document = new WorkflowDocument("other.pdf", Path.Combine(folder, "other.pdf")) { DocumentIdExternalInt = documentId };
        // Preparation publishes the document for the selection list, with its artifacts written to
        // the "artifacts" folder.
        await new SelectionListPreparationService(database.ConnectionString).PrepareAsync(documentId, Guid.NewGuid(), document, profile, Guid.NewGuid(),
            Path.Combine(folder, "artifacts"), "service");
        // A reviewer whose role grants the label of the folder in this inventory.
        var connection = TestDatabase.NewConnectionString("selectionlist");
        var inventoryId = Guid.NewGuid();
        int userId;
        using (var db = new SqlDbContext { ConnString = connection })
        {
            var tenant = new Tenants { TenantId = "tenant", Name = "Gemeente", IsActive = true };
            // RepositoryName "Inventory" matches the repository PortalServices registers, and the
            // inventory row's id is what the lease asks for.
            var inventory = new SelectionListInventory { Id = inventoryId, RepositoryName = "Inventory", Tenant = tenant, IsEnabled = true, AccessLabelsInitialized = true };
            var label = new InventoryAccessLabel { Id = Guid.NewGuid(), Inventory = inventory, Name = "open" };
            // The role grants the selection-list validation module as a claim, plus the "open"
            // label of this inventory.
            var role = new SecurityRole { Name = "Beoordelaar", NormalizedName = "BEOORDELAAR", RoleType = RoleTypes.Security, Tenant = tenant, Claims = [new SecurityRoleClaim("modules", ((int)Modules.SelectionListValidation).ToString())] };
            role.InventoryGrants.Add(new SecurityRoleInventory { Inventory = inventory, LabelGrants = { new SecurityRoleInventoryLabel { Label = label } } });
            var user = new SecurityUser { UserName = "reviewer", UserExtId = "reviewer", TenantId = "tenant", TenantInt = tenant };
            db.AddRange(label, role, user, new SecurityUserRole { User = user, Role = role });
            db.SaveChanges();
            // The user's id is read after SaveChanges, once the database has assigned it.
            userId = user.Id;
        }
        await using var services = PortalServices(connection, database.ConnectionString, s =>
        {
            // The test identity source replaces the registered one, so the pages act for the
            // seeded user.
            s.AddTransient<ISelectionListIdentitySource>(_ => new Reviewer(userId));
            s.AddSingleton(new SelectionListPageCache(Path.Combine(folder, "viewer-cache")));
        });
        await using var scope = services.CreateAsyncScope();
        var reviewer = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "reviewer")], "Test"));
        var session = scope.ServiceProvider.GetRequiredService<SelectionListSession>();
        var documents = scope.ServiceProvider.GetRequiredService<SelectionListDocumentService>();

        // The claim leases a document from the labelled folder and carries its id and a token for
        // later calls.
        var claim = (await session.ClaimAsync(reviewer, inventoryId, folderId)).Claim;
        var shown = await documents.LoadAsync(reviewer, claim);
        // Page 1 is opened with the lease token.
        var (page, contentType) = await documents.OpenPageAsync(reviewer, claim.Token, 1);
        using (page)
        {
            // 0xFF is the first byte of every JPEG file, so the stream really is an image.
            Assert.Equal(("image/jpeg", 0xFF), (contentType, page.ReadByte()));
        }
        var decision = new SelectionListDecision { ClassKey = "P1", ValuationRuleId = "R1" };
        // The confirmation runs through the session, which passes in the claim and the
        // confirmation service records the decision.
        await session.ConfirmAsync(c => scope.ServiceProvider.GetRequiredService<SelectionListConfirmationService>().ConfirmAsync(reviewer, shown, decision, Guid.NewGuid()));

        // The lease was for the prepared document, and it shows one page.
        Assert.Equal((documentId, 1L), (claim.DocumentId, shown.PageCount));
        using var check = InventoryDatabase.Create(database.ConnectionString);
        var confirmed = check.SelectionListValidationResults.Single();
        // The result row holds the document, the chosen class and rule, and the user's id as text.
        Assert.Equal((documentId, "P1", "R1", userId.ToString()), (confirmed.DocumentId, confirmed.ClassKey, confirmed.ValuationRuleId, confirmed.ConfirmedBy));
        Assert.Equal(RepositoryDocumentState.Completed, check.Documents.Single(d => d.Id == documentId).State);
        // The document is completed and no processing lease remains after confirmation.
        Assert.Empty(check.Set<Brateria.Enterprise.Repository.Entities.DocumentProcessingLease>());
    }

    /// <summary>The document review screen as its page makes it, before a batch is loaded.</summary>
    private static DocReviewBatchViewModel DocReview() => new(null!, null!, null!, null!, null!, null!, null!) { StateHasChanged = _ => { } };

    [Fact]
    public void AClickOnTheReviewImageOfAMediumWithoutOcrResultsFindsNoWords()
    {
        var viewer = DocReview().ImageViewerViewModel;
        // The medium has no OCR results at all.
        var medium = new Medium("a.pdf") { OcrResults = null };
        viewer.Document = new WorkflowDocument("a.pdf", medium);
        viewer.CurrentMedium = medium;

        // A click on the image returns no zone and false instead of failing.
        Assert.Equal((null, false), viewer.GetZoneFromRect(0.5, 0.5, 0.5, 0.5));
    }

    [Fact]
    public void APagesListMadeForADocumentListsItsPagesAndSelectsTheFirst()
    {
        var parent = DocReview();
        var medium = new Medium("a.pdf") { PageCount = 2 };
        // The medium already has page images for indexes 0 and 1.
        medium.ValidationPages.AddRange([new ValidationPage("page0.jpg", 0), new ValidationPage("page1.jpg", 1)]);
        var settings = new DocReviewSettings();

        var pages = new PagesViewModel(new TreeDocumentViewModelD(new WorkflowDocument("a.pdf", medium), parent, null!, settings), settings, parent);

        // Both pages are listed, and only the first is selected.
        Assert.Equal(new[] { true, false }, pages.Pages.Select(p => p.IsSelected));
    }

    [Fact]
    public void TheScriptRunAfterADocumentIsSplitOnTheDocumentReviewPageKnowsTheOperator()
    {
        // The project's compiled scripts, found by the project id in the assembly name: its review class names the new
        // document after the operator.
        var projectId = Guid.NewGuid();
        // The review class sets the new document's file name to the current user's name.
        var source = "using Brateria.Enterprise.Scripting.Objects; public class Review : ValidationScriptBase { "
            + "public override void Document_AfterSplit(SCDocument newDocument, SCDocument oldDocument, bool isClear) { newDocument.UserFileNameNoExtension = CurrentUser; } }";
        // The references are every platform assembly plus the scripting assembly; Distinct drops
        // it if the platform list already holds it.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Append(typeof(ValidationScriptBase).Assembly.Location).Distinct().Select(p => MetadataReference.CreateFromFile(p));
        using var stream = new MemoryStream();
        // The assembly is named "Scripts_" plus the project id and must compile without errors.
        Assert.True(CSharpCompilation.Create("Scripts_" + projectId, [CSharpSyntaxTree.ParseText(source)], references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)).Emit(stream).Success);
        Assembly.Load(stream.ToArray());
        // The page's user is "operator", and AllRights passes him to the page.
        var page = new DocReviewBatchViewModel(AllRights(new SecurityUser { UserName = "operator" }), null!, null!, null!, null!, null!, null!) { StateHasChanged = _ => { } };
        // What the page sets when the batch loads.
        page.ScriptEventHelper.CurrentProjectId = projectId;
        // A process must be set before the script event can run.
        page.ScriptEventHelper.DocProcess = new BaseDocumentProcess();
        var oldDocument = new WorkflowDocument("a.pdf", new Medium("a.pdf"));
        var newDocument = new WorkflowDocument("a.pdf", new Medium("a.pdf"));

        // "Review" names the compiled class whose split handler runs.
        page.ScriptEventHelper.ProcessAfterDocumentSplit(newDocument, oldDocument, "Review", false);

        // The name the script set reaches the document's UserFileName.
        Assert.Equal("operator", newDocument.UserFileName);
    }

    [Fact]
    public async Task AnExtrapolationAskedForWhileAnotherRunsLeavesTheRunningOneItsSpinnerAndFlag()
    {
        var spinner = new SpinnerService();
        var hidden = false;
        spinner.OnHide += () => hidden = true;
        // The flag is already set, as if an extrapolation were still running.
        var page = new ZoneSelectionBatchViewModel(AllRights(new SecurityUser()), new ModalService(), spinner, null, null, false, null, null, new ZipHandlingService())
        {
            Settings = new ZoneSelectionSettings { BwListsPath = Path.GetTempPath() }, IsOperationRunning = true,
        };

        // The second request must return without starting or ending anything.
        await page.ExtrapolateDossier(new BwListingService(new FieldPopulator()));

        Assert.True(page.IsOperationRunning);
        // The spinner was never hidden, so the running operation keeps it.
        Assert.False(hidden);
    }

    [Fact]
    public void AnAllowListFirstLoadedByTheBlockListRunGetsTheFieldsInitialDescription()
    {
        var lists = TestPdf.NewFolder();
        var allowList = Path.Combine(lists, "[Global]_WL_ALL.txt");
        // The allow-list line holds a stamp and a value but no description.
        File.WriteAllText(allowList, "2020-01-01 10:00:00;Smith\n");
        // The container field's InitialDescriptionValue, "Person", supplies the description.
        var settings = new ZoneSelectionSettings { BwListsPath = lists, ZoneSelectionContainerFieldName = "Name", DocumentValFields = { new ZoneSelectionField { Name = "Name", InitialDescriptionValue = "Person" } } };

        // As on a page load whose extrapolation was skipped, the block list run comes first.
        new BwListingService(new FieldPopulator()).DeleteFieldDossier(new BwListingParameters { DocProcess = new BaseDocumentProcess(), Settings = settings, Documents = [] });

        // The line keeps its stamp and value and gains the description as its third part.
        Assert.Equal("2020-01-01 10:00:00;Smith;Person", File.ReadAllLines(allowList).Single());
    }
}
