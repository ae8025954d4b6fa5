using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.BaseConnectors;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Triggers;
using Brateria.Enterprise.Portal.Data.Monitor.MainViewModels;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Structures.DbContexts;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MimeKit;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The engine loads the project into static settings (ProfilesCollection, LocatorsCollection, CoreSettings.AccountList), which
/// other tests fill for themselves; these tests therefore run alone, after the parallel ones.
/// </summary>
[CollectionDefinition("core engine", DisableParallelization = true)]
public class CoreEngineCollection
{
}

[Collection("core engine")]
public partial class CoreImportTests : IDisposable
{
    // The sample project (Sample/Sample.ocf, saved by CoreSettings.SaveToXml): a file system account on <root>/In whose
    // rules flow hands every file to the workflow "Invoices": extraction of the required field InvoiceNumber by a format
    // locator, general export of an xml file named after it to <root>/Out, completion "Delete source" (FinalizeLogicFile
    // DeleteSuccessOnly), error completion "Keep source" (None); working folder <root>/Work, log folder <root>/Logs, alert
    // mails to an SMTP server on this machine.
    private const string SampleRoot = "/var/lib/brateria/sample";
    private static readonly Guid SampleConfigId = new("b2816e25-8fac-4391-93c5-4698ff31d3f9");
    private static readonly string SampleProject = Path.Combine(AppContext.BaseDirectory, "Sample", "Sample.ocf");

    private readonly Guid _server = Guid.NewGuid();
    private readonly string _root = TestPdf.NewFolder();
    private readonly string _connection = TestDatabase.NewConnectionString("coreimport");
    private readonly string? _settingsKey = Environment.GetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY");

    // A project file lies in a folder of its own name (ReportDataHandler.SynchronizeDatabase names the project after it).
    private string ProjectFolder => Path.Combine(_root, "Sample");
    private string In => Path.Combine(_root, "In");
    private string Out => Path.Combine(_root, "Out");

    public CoreImportTests()
    {
        Environment.SetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY", "test-settings-key");
        Global.ServiceIndexOverride = 1;
        // The sample's folders, as the README's steps make them (Out is made by the export).
        foreach (var folder in new[] { "In", "Work", "Logs" })
            Directory.CreateDirectory(Path.Combine(_root, folder));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY", _settingsKey);
        Global.ServiceIndexOverride = null;
        Global.ActiveServiceId = -1;
        LicenseSettings.ServerId = Guid.Empty;
    }

    /// <summary>
    /// The sample project, its folders moved under this test's root, activated for this machine's service 1 as the README
    /// tells (a Services row whose ActivatedProject is the project).
    /// </summary>
    private void ActivateSampleProject()
    {
        Directory.CreateDirectory(ProjectFolder);
        File.WriteAllText(Path.Combine(ProjectFolder, "Sample.ocf"), File.ReadAllText(SampleProject).Replace(SampleRoot, _root));
        // The project's compiled scripts, as publishing writes them (ScriptHandler.CompileSolution: Assemblies/<ConfigId>.dll);
        // the sample has no script classes, so the assembly is empty. Activities look their script up in it by the project id.
        Directory.CreateDirectory(Path.Combine(ProjectFolder, "Assemblies"));
        CSharpCompilation.Create(SampleConfigId.ToString(), options: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary))
            .Emit(Path.Combine(ProjectFolder, "Assemblies", SampleConfigId + ".dll"));
        using var db = new SqlDbContext { ConnString = _connection };
        db.Services.Add(new Services(ServiceTypes.Process)
        {
            ServerGuid = _server,
            HostName = Dns.GetHostName().Length <= 15 ? Environment.MachineName : Dns.GetHostName(),
            ServiceIndex = 1,
            ActivatedProject = new Projects { ProjectGuid = SampleConfigId, Name = "Sample", Path = ProjectFolder, IsActive = true },
        });
        db.SaveChanges();
    }

    /// <summary>
    /// The Importer as the service has it once construction and the first poll's licence lines are behind it. The
    /// constructors load the Aspose licences (the stand-in refuses them, as Aspose does without a licence file) and the
    /// first poll validates the product licence file (there is none here), so neither is run: the object is taken without
    /// its constructor and given what these lines leave, each set here as the constructor or the poll sets it:
    /// - the field initializers, the constructor's progress and field populator (_progress, _synch, _pop, _thisLock,
    ///   _notificationTrackingList, UnprocessableWorkflowIds) and Execute's cancellation source (_cts);
    /// - LoadSettings and LoadScriptAssembly: the project activated for this machine, read from the database, and its
    ///   compiled scripts, as the constructor loads them;
    /// - the project's database settings name this test's database (the sample keeps no connection string);
    /// - ValidateLicense: the licence file's remaining volume as LicenseSettings reads it (DocInitCnt, ProcessInitCnt) and
    ///   the server it licenses (LicenseSettings.ServerId, the ServerGuid of this machine's Services row);
    /// - the first poll's database lines (SynchronizeDatabase, the service id and settings, the mapped accounts);
    /// - the poll's configuration check (ValidateConfiguration), run as each poll runs it after ValidateLicense: the only
    ///   error it reports is the missing licence file, which ValidateLicense already requires, so the poll goes on to the
    ///   import behind the licence check.
    /// </summary>
    private Importer ImporterBehindTheLicenceCheck(List<string> messages)
    {
        var importer = (Importer)RuntimeHelpers.GetUninitializedObject(typeof(Importer));
        var progress = new Messages(messages);
        SetField(importer, "_progress", progress);
        SetField(importer, "_synch", progress);
        SetField(importer, "_cts", new CancellationTokenSource());
        SetField(importer, "_pop", new FieldPopulator());
        SetField(importer, "_thisLock", new object());
        SetField(importer, "_notificationTrackingList", Activator.CreateInstance(FieldType(importer, "_notificationTrackingList"))!);
        SetField(importer, "<UnprocessableWorkflowIds>k__BackingField", new List<Guid>());
        Global.ExecutingAssembly = ExecutingAssembly.Service;

        importer.LoadSettings(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Brateria"] = _connection }).Build());
        importer.BaseSettings.DataBaseSettings.ConnectionString = _connection;
        typeof(Importer).GetMethod("LoadScriptAssembly", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(importer, null);

        var licence = importer.BaseSettings.LicenseSettings;
        SetProperty(licence, "DocInitCnt", 100);
        SetProperty(licence, "ProcessInitCnt", 100);
        SetProperty(licence, "DocInitCntInitialized", true);
        LicenseSettings.ServerId = _server;

        var helper = new ReportDataHandler(null, progress, CancellationToken.None);
        helper.SynchronizeDatabase(importer.BaseSettings, true);
        Global.ActiveServiceId = helper.GetActiveServiceId(importer.BaseSettings.DataBaseSettings,
            Dns.GetHostName().Length <= 15 ? Environment.MachineName : Dns.GetHostName(), 1, ServiceTypes.Process);
        importer.ActiveServiceSettings = helper.GetActiveServiceSettings(importer.BaseSettings.DataBaseSettings);
        importer.ActiveServiceSettings.IsProcessNewObjects = true;
        importer.ActiveServiceSettings.IsProcessPendingBatches = true;
        importer.ActiveServiceSettings.IsProcessPendingRuleMatching = true;
        // The accounts this service works on: every enabled account, as ActivatedAccounts -1 maps them.
        foreach (var account in CoreSettings.AccountList.Where(p => p.Enabled))
        {
            importer.ActiveServiceSettings.MappedActivatedAccountIds.Add(account.IdDb, account.Id);
        }

        var reported = messages.Count;
        var validation = typeof(Importer).GetMethod("ValidateConfiguration", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(importer, null);
        Assert.Equal("ErrorRestartRequired", validation!.ToString());
        Assert.Equal(new[]
            {
                "Configuration is not valid",
                "\tLicense file not set",
                "\tThis configuration contains errors and will not be processed. Service will attempt to restart itself!",
            },
            messages.Skip(reported).Where(m => m.Contains(" ---> "))
                .Select(m => m[(m.IndexOf(" ---> ", StringComparison.Ordinal) + 6)..m.LastIndexOf(" <---", StringComparison.Ordinal)]));
        return importer;
    }

    /// <summary>The engine's progress messages, kept as they come (Progress&lt;T&gt; would hand them on later).</summary>
    private sealed class Messages(List<string> messages, List<object>? objects = null) : IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage value)
        {
            lock (messages) messages.Add(value.Text + (value.Exception == null ? "" : " | " + value.Exception.Message));
            if (value.Object != null) objects?.Add(value.Object);
        }
    }

    private static void SetField(object target, string name, object value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    private static Type FieldType(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.FieldType;

    private static void SetProperty(object target, string name, object value) =>
        target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    [Fact]
    public void ThePollImportsTwoDocumentsOfAFileSystemAccountRunsEachThroughTheWorkflowLogsItAndFinalizesTheSources()
    {
        TestPdf.Write(Path.Combine(In, "invoice-a.pdf"), "Factuur 2024-0001 van Bakker BV");
        TestPdf.Write(Path.Combine(In, "invoice-b.pdf"), "Factuur 2024-0002 van Jansen en Zn");
        ActivateSampleProject();
        var messages = new List<string>();
        var importer = ImporterBehindTheLicenceCheck(messages);

        var account = Assert.Single(CoreSettings.AccountList);
        var connector = new FileSystemConnector(importer, false, new Messages(messages), CancellationToken.None);
        var processed = connector.Import(account, true, "", new List<ImportedObject>());

        Assert.True(processed == 2, string.Join("\n", messages));
        Assert.Equal(new[] { "2024-0001.xml", "2024-0002.xml" }, Directory.GetFiles(Out).Select(Path.GetFileName).Order());
        Assert.Contains("<InvoiceNumber>2024-0002</InvoiceNumber>", File.ReadAllText(Path.Combine(Out, "2024-0002.xml")));
        Assert.Empty(Directory.GetFiles(In));
        // A finished batch leaves Processes: ReportDataHandler.LogProcessStats moves it with its steps into the statistics.
        using var db = new SqlDbContext { ConnString = _connection };
        Assert.Empty(db.Processes);
        var processes = db.StatsProcesses.OrderBy(p => p.ProcessTagDescription).ToList();
        Assert.Equal(new[] { "invoice-a.pdf", "invoice-b.pdf" }, processes.Select(p => p.ProcessTagDescription));
        Assert.All(processes, p => Assert.Equal(ProcessStates.Processed, p.ProcessState));
        Assert.All(processes, p => Assert.Equal(new[] { "RuleMatching", "StartProcess", "Extraction", "Export" },
            db.StatsProcessSteps.Where(s => s.StatsProcessId == p.Id).OrderBy(s => s.ActivityIndex).Select(s => s.ActivityName)));
    }

    /// <summary>
    /// The first poll's lookup of the project's workflows (ReportDataHandler.GetWorkflowsByProject), which gives each loaded
    /// workflow the database id that the resume of a waiting batch looks it up by; here on a machine whose monitor service
    /// was registered before its core service.
    /// </summary>
    [Fact]
    public void TheFirstPollFindsTheActiveWorkflowsOfTheProject()
    {
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            db.Services.Add(new Services(ServiceTypes.Monitor) { ServerGuid = _server, HostName = Dns.GetHostName(), ServiceIndex = 1 });
            db.SaveChanges();
        }
        ActivateSampleProject();
        var importer = ImporterBehindTheLicenceCheck(new List<string>());

        var workflows = new ReportDataHandler(null, new Messages(new List<string>()), CancellationToken.None)
            .GetWorkflowsByProject(importer.BaseSettings.DataBaseSettings, Global.ActiveProjectId);

        Assert.Equal(new[] { "Invoices" }, workflows.Select(w => w.Name));
    }

    [Fact]
    public async Task ABatchTheMonitorSetsToReprocessIsRolledBackToItsSourceByTheEnginesNextResume()
    {
        await ResumeABatchTheMonitorActedOn(monitor => monitor.RemoveAndReprocess());

        using var db = new SqlDbContext { ConnString = _connection };
        Assert.Empty(db.Processes);
        Assert.Equal(ProcessStates.Processed, db.StatsProcesses.Single().ProcessState);
        Assert.Equal(new[] { "invoice-a.pdf" }, Directory.GetFiles(In).Select(Path.GetFileName));
    }

    [Fact]
    public async Task ABatchTheMonitorDeletesIsDeletedWithItsSourceByTheEnginesNextResume()
    {
        await ResumeABatchTheMonitorActedOn(monitor => monitor.RemoveAndDelete());

        using var db = new SqlDbContext { ConnString = _connection };
        Assert.Empty(db.Processes);
        Assert.Equal(ProcessStates.Processed, db.StatsProcesses.Single().ProcessState);
        Assert.Empty(Directory.GetFiles(In));
    }

    /// <summary>
    /// A file imported and matched while the workflows are left to a later poll, so that its batch waits in Processes as the
    /// monitor lists it; the monitor's confirmed action on it, and the engine's next resume (Importer.ResumeProcesses).
    /// </summary>
    private async Task ResumeABatchTheMonitorActedOn(Action<MonitorListViewModel> act)
    {
        TestPdf.Write(Path.Combine(In, "invoice-a.pdf"), "Factuur 2024-0001 van Bakker BV");
        ActivateSampleProject();
        var messages = new List<string>();
        var importer = ImporterBehindTheLicenceCheck(messages);
        importer.ActiveServiceSettings.IsProcessPendingBatches = false;
        new FileSystemConnector(importer, false, new Messages(messages), CancellationToken.None).Import(Assert.Single(CoreSettings.AccountList), true, "", new List<ImportedObject>());
        using var services = PortalPagesTests.PortalServices(_connection);
        var modal = new ModalService();
        Action? confirm = null;
        modal.OnShowConfirm += (_, _, action, _, _, _, _) => confirm = action;
        var done = new TaskCompletionSource();
        var monitor = new MonitorListViewModel(PortalPagesTests.AllRights(new SecurityUser { UserName = "operator" }), modal, services.GetRequiredService<IServiceScopeFactory>())
        {
            Localize = services.GetRequiredService<IStringLocalizer<MonitorList>>(),
            StateHasChanged = () => { },
            RefreshCollectionAction = () => done.TrySetResult(),
            SendErrorAction = (_, message, _) => done.TrySetException(new Exception(message)),
        };

        var listed = await monitor.RefreshCollection(1, 10);
        monitor.OnSelect([Assert.Single(listed.Items)]);
        await monitor.ShowHistory();
        Assert.Equal(new[] { "Extraction", "StartProcess", "RuleMatching" }, monitor.HistoryProcessSteps.Select(s => s.ActivityName));
        act(monitor);
        confirm!();
        await done.Task;
        typeof(Importer).GetMethod("ResumeProcesses", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(importer, [importer.ActiveServiceSettings]);
    }

    [Fact]
    public void ADocumentWithoutItsRequiredFieldEndsInErrorAndKeepsItsSourceMarkedAsTheErrorCompletionSays()
    {
        TestPdf.Write(Path.Combine(In, "invoice-a.pdf"), "Factuur 2024-0001 van Bakker BV");
        TestPdf.Write(Path.Combine(In, "invoice-b.pdf"), "Herinnering zonder factuurnummer");
        ActivateSampleProject();
        var messages = new List<string>();
        var importer = ImporterBehindTheLicenceCheck(messages);

        var connector = new FileSystemConnector(importer, false, new Messages(messages), CancellationToken.None);
        connector.Import(Assert.Single(CoreSettings.AccountList), true, "", new List<ImportedObject>());

        Assert.Equal(new[] { "2024-0001.xml" }, Directory.GetFiles(Out).Select(Path.GetFileName));
        Assert.Equal(new[] { "invoice-b.pdf", "invoice-b.pdf.err" }, Directory.GetFiles(In).Select(Path.GetFileName).Order());
        using var db = new SqlDbContext { ConnString = _connection };
        var failed = db.StatsProcesses.Single(p => p.ProcessTagDescription == "invoice-b.pdf");
        Assert.Equal(ProcessStates.Error, failed.ProcessState);
    }

    [Fact]
    public void AFileTheImportCannotReadSendsTheInitialErrorAlertWithTheErrorText()
    {
        // A .msg file is read as an Outlook message before any rule or workflow; this one is none.
        var broken = Path.Combine(In, "report.msg");
        File.WriteAllText(broken, "not an Outlook message");
        ActivateSampleProject();
        var messages = new List<string>();
        var importer = ImporterBehindTheLicenceCheck(messages);
        var smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        var received = Task.Run(() => MailNotificationTests.ReceiveOne(smtp));
        // The sample's outgoing-mail profile (the alert profile) and the alert recipient, pointed at this test's server.
        var profile = CoreSettings.MainErrorHandlingSettings.OutgoingMailSettingsError;
        profile.HostName = "127.0.0.1";
        profile.Port = ((IPEndPoint)smtp.LocalEndpoint).Port;
        profile.From = "service@brateria.test";
        CoreSettings.MainErrorHandlingSettings.OutgoingMailErrorTo = "operators@brateria.test";

        var connector = new FileSystemConnector(importer, false, new Messages(messages), CancellationToken.None);
        connector.Import(Assert.Single(CoreSettings.AccountList), true, "", new List<ImportedObject>());

        Assert.True(received.Wait(TimeSpan.FromSeconds(10)), string.Join("\n", messages));
        smtp.Stop();
        var mail = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(received.Result)));
        Assert.Equal("Error processing account 'Invoices in'", mail.Subject);
        Assert.Equal("operators@brateria.test", mail.To.Mailboxes.Single().Address);
        // The error the connector reported for the file is the one the mail tells, with the account and the file.
        var reported = messages.Single(m => m.StartsWith($"Error processing account 'Invoices in' with file '{broken}'. Message: "));
        var error = reported[(reported.IndexOf("Message: ", StringComparison.Ordinal) + "Message: ".Length)..].Split(" | ")[0];
        Assert.NotEmpty(error);
        Assert.Contains("An error occurred while importing a file.", mail.HtmlBody);
        Assert.Contains(error, mail.HtmlBody);
        Assert.Contains("<b>Account:</b> Invoices in", mail.HtmlBody);
        Assert.Contains($"<b>File:</b> {broken}", mail.HtmlBody);
    }

    [Fact]
    public void ATriggerXmlFileOfAFileSystemAccountBringsTheDocumentItListsThroughTheWorkflow()
    {
        TestPdf.Write(Path.Combine(In, "invoice-a.pdf"), "Factuur 2024-0001 van Bakker BV");
        File.WriteAllText(Path.Combine(In, "batch.xml"), "<BrateriaImport ProcessId=\"\"><Batch><Documents><Document><Files>" +
            $"<File ImportFileName=\"{Path.Combine(In, "invoice-a.pdf")}\" /></Files></Document></Documents></Batch></BrateriaImport>");
        ActivateSampleProject();
        var messages = new List<string>();
        var importer = ImporterBehindTheLicenceCheck(messages);
        // The sample's account with an XML trigger (its defaults: every .xml file of the import folder is a trigger).
        var account = Assert.Single(CoreSettings.AccountList);
        account.TriggerType = TriggerTypes.TriggerXml;

        var connector = new FileSystemConnector(importer, false, new Messages(messages), CancellationToken.None);
        var processed = connector.Import(account, true, "", new List<ImportedObject>());

        Assert.True(processed == 1, string.Join("\n", messages));
        Assert.Equal(new[] { "2024-0001.xml" }, Directory.GetFiles(Out).Select(Path.GetFileName));
    }

    [Fact]
    public void AnErrorMailedWithoutBatchOrAccountAfterABatchErrorMailIsSentAsWell()
    {
        ActivateSampleProject();
        var messages = new List<string>();
        var importer = ImporterBehindTheLicenceCheck(messages);
        // Each batch's (or account's) error is mailed at most once in this interval.
        CoreSettings.MainErrorHandlingSettings.ErrorNotificationInterval = 600;
        var batch = new BaseDocumentProcess { Info = new ImportInfo(ImportObjectTypes.File) { FileNameFull = Path.Combine(In, "invoice-a.pdf") } };
        importer.SendGlobalErrorMailOther(new Exception("Conversion failed"), batch, Assert.Single(CoreSettings.AccountList));

        // As the poll reports a failed resume of the pending batches: mailed, without batch or account.
        importer.AddErrMessage("Error resuming internal pending processes: Resume failed", new Exception("Resume failed"), (BaseDocumentProcess)null, true);

        Assert.Equal(2, messages.Count(m => m.StartsWith("Sending error mail to ")));
    }

    /// <summary>A file of this machine as the browser hands it to the upload page.</summary>
    private sealed class LocalFile(string path) : Microsoft.AspNetCore.Components.Forms.IBrowserFile
    {
        public string Name => Path.GetFileName(path);
        public DateTimeOffset LastModified => File.GetLastWriteTime(path);
        public long Size => new FileInfo(path).Length;
        public string ContentType => "application/pdf";
        public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) => File.OpenRead(path);
    }

    [Fact]
    public async Task TwoFilesUploadedOnTheImportBatchPageBecomeABatchThatTheEnginesPollRunsThroughItsWorkflow()
    {
        ActivateSampleProject();
        // The designer's switch that offers the sample's account and its workflow to uploads.
        var ocf = Path.Combine(ProjectFolder, "Sample.ocf");
        File.WriteAllText(ocf, File.ReadAllText(ocf).Replace("<IsApiVisible>False</IsApiVisible>", "<IsApiVisible>True</IsApiVisible>"));
        var messages = new List<string>();
        var importer = EngineThatResumes(messages);

        // A portal user whose role grants the import module on every project, account and workflow.
        using var services = PortalTests.PortalServices(_connection);
        var security = services.GetRequiredService<Brateria.Enterprise.Portal.Services.SecurityService>();
        await security.LoadClaims(PortalTests.SignedIn("anna"));
        await security.CreateRoleAsync(new SecurityRole
        {
            Name = "Uploaders", NormalizedName = "UPLOADERS", RoleType = RoleTypes.Security,
            Claims = [new(ClaimGroups.Modules.ToString(), ((int)Modules.ImportBatch).ToString()), new(ClaimGroups.Workflows.ToString(), "-1"),
                      new(ClaimGroups.Projects.ToString(), "-1"), new(ClaimGroups.Accounts.ToString(), "-1")]
        });
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            await security.UpdateUserAsync(db.SecurityUsers.Single(u => u.UserName == "anna").Id, false, false, ["Uploaders"], [], "");
        }
        var cg = await security.LoadClaims(PortalTests.SignedIn("anna"));

        // As the page joins its view model (ImportBatchModel.OnAfterRenderAsync) and uploads (HandleUpload).
        var projects = await services.GetRequiredService<Brateria.Enterprise.Portal.Services.ProjectManager>().GetAllProjectsByUserAsync(cg);
        var page = new Brateria.Enterprise.Portal.Data.ImportBatch.ImportBatchViewModel(projects, null, services.GetRequiredService<IServiceScopeFactory>(), cg)
        {
            StateHasChanged = () => { },
            Localize = new StringLocalizer<Brateria.Enterprise.Portal.Pages.Index>(new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance))
        };
        Assert.Equal("Invoices", page.SelectedWorkflow);
        var files = new[] { "invoice-a.pdf", "invoice-b.pdf" };
        TestPdf.Write(Path.Combine(_root, files[0]), "Factuur 2024-0001 van Bakker BV");
        TestPdf.Write(Path.Combine(_root, files[1]), "Factuur 2024-0002 van Jansen en Zn");
        Assert.True(await page.CreateBatch(5, files.ToList()));
        for (var i = 0; i < files.Length; i++)
        {
            await page.UploadDocument(new Brateria.Enterprise.Portal.Pages.FileUploadItem { Entry = new LocalFile(Path.Combine(_root, files[i])) }, i + 1);
        }
        var processId = await page.CommitProcess();
        Assert.True(processId > 0);

        // The engine's next poll resumes the batches waiting for this service (Importer.ResumeProcesses).
        typeof(Importer).GetMethod("ResumeProcesses", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(importer, [importer.ActiveServiceSettings]);

        // One batch of two documents: the workflow's export writes the batch to one xml named after its first invoice.
        var xml = Directory.Exists(Out) ? Directory.GetFiles(Out) : [];
        Assert.True(xml.Length == 1, string.Join("\n", messages));
        Assert.Equal("2024-0001.xml", Path.GetFileName(xml[0]));
        Assert.Contains("<InvoiceNumber>2024-0002</InvoiceNumber>", File.ReadAllText(xml[0]));
        using var check = new SqlDbContext { ConnString = _connection };
        Assert.Empty(check.Processes);
        Assert.Equal(ProcessStates.Processed, check.StatsProcesses.Single(p => p.Id == processId).ProcessState);
    }

    /// <summary>
    /// The designer's connection test of a file-system account with rule matching (AccountConnectionTestViewModel.TestConnection):
    /// the project as the designer loads it, a FileSystemConnector in test mode on a clone of the account. Each file of the
    /// import folder is reported with the workflow its rules flow matches, and the folder is left as it was. The designer's
    /// Importer(null, true) loads the Aspose licences, which the stand-ins refuse; the test begins behind them, with the
    /// field populator that constructor leaves.
    /// </summary>
    [Fact]
    public void TheDesignersAccountTestListsEachFileWithTheWorkflowItMatchesAndLeavesTheFolderAsItWas()
    {
        TestPdf.Write(Path.Combine(In, "invoice-a.pdf"), "Factuur 2024-0001 van Bakker BV");

        var (reported, messages) = RunTheDesignersAccountTest(account => { });

        var info = Assert.Single(reported.OfType<ImportInfo>());
        Assert.Equal("invoice-a.pdf", info.FileName);
        Assert.True(info.MatchedContainer?.Name == "Invoices", string.Join("\n", messages));
        Assert.Equal(new[] { "invoice-a.pdf" }, Directory.GetFiles(In).Select(Path.GetFileName));
    }

    /// <summary>
    /// The designer's account test (as above) of the sample account with each folder of its import folder as one batch (and
    /// no quiet time): a folder that holds a subfolder is listed with its files.
    /// </summary>
    [Fact]
    public void TheDesignersAccountTestListsAFolderThatHoldsASubfolderWithItsFiles()
    {
        Directory.CreateDirectory(Path.Combine(In, "batch-1", "notes"));
        TestPdf.Write(Path.Combine(In, "batch-1", "invoice-a.pdf"), "Factuur 2024-0001 van Bakker BV");

        var (reported, messages) = RunTheDesignersAccountTest(account =>
        {
            account.StructureType = StructureTypes.FolderAsObject;
            ((TriggerDateModified)account.Trigger).MinSecondsLastModified = 0;
        });

        var info = Assert.Single(reported.OfType<ImportInfo>());
        Assert.Equal("batch-1", info.FolderName);
        Assert.True(info.Children.Count == 1, string.Join("\n", messages));
        Assert.Equal(Path.Combine(In, "batch-1", "invoice-a.pdf"), info.Children[0].OriginalFileName);
    }

    /// <summary>
    /// The sample project loaded as the designer loads it, and its account, as adjusted, tested by the file system connector
    /// in the designer's test mode; returns what the test reported and its messages.
    /// </summary>
    private (List<object> Reported, List<string> Messages) RunTheDesignersAccountTest(Action<BaseAccountSettings> adjust)
    {
        Directory.CreateDirectory(ProjectFolder);
        var projectFile = Path.Combine(ProjectFolder, "Sample.ocf");
        File.WriteAllText(projectFile, File.ReadAllText(SampleProject).Replace(SampleRoot, _root));
        var executing = Global.ExecutingAssembly;
        Global.ExecutingAssembly = ExecutingAssembly.Designer;
        try
        {
            new CoreSettings().LoadFromXml(projectFile);
            var importer = (Importer)RuntimeHelpers.GetUninitializedObject(typeof(Importer));
            SetField(importer, "_pop", new FieldPopulator());
            var reported = new List<object>();
            var messages = new List<string>();
            var account = ObjectCopier.Clone(Assert.Single(CoreSettings.AccountList));
            adjust(account);
            new FileSystemConnector(importer, true, new Messages(messages, reported), CancellationToken.None)
                .Import(account, true, Path.Combine(_root, "Work"), new List<ImportedObject>());
            return (reported, messages);
        }
        finally
        {
            Global.ExecutingAssembly = executing;
        }
    }
}
