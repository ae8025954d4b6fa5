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
using Brateria.Enterprise.Structures.DbContexts;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Extensions.Configuration;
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
    // DeleteSuccessOnly), error completion "Keep source" (None); working folder <root>/Work.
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
        Directory.CreateDirectory(In);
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
    /// - the field initializers and the constructor's progress and field populator (_progress, _pop, _thisLock,
    ///   _notificationTrackingList, UnprocessableWorkflowIds);
    /// - LoadSettings and LoadScriptAssembly: the project activated for this machine, read from the database, and its
    ///   compiled scripts, as the constructor loads them;
    /// - the project's database settings name this test's database (the sample keeps no connection string);
    /// - ValidateLicense: the licence file's remaining volume as LicenseSettings reads it (DocInitCnt, ProcessInitCnt) and
    ///   the server it licenses (LicenseSettings.ServerId, the ServerGuid of this machine's Services row);
    /// - the first poll's database lines (SynchronizeDatabase, the service id and settings, the mapped accounts).
    /// </summary>
    private Importer ImporterBehindTheLicenceCheck(List<string> messages)
    {
        var importer = (Importer)RuntimeHelpers.GetUninitializedObject(typeof(Importer));
        var progress = new Messages(messages);
        SetField(importer, "_progress", progress);
        SetField(importer, "_pop", new FieldPopulator());
        SetField(importer, "_thisLock", new object());
        SetField(importer, "_notificationTrackingList", Activator.CreateInstance(FieldType(importer, "_notificationTrackingList"))!);
        SetField(importer, "<UnprocessableWorkflowIds>k__BackingField", new List<Guid>());
        Global.ExecutingAssembly = ExecutingAssembly.Importer;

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
            Dns.GetHostName().Length <= 15 ? Environment.MachineName : Dns.GetHostName(), 1, ServiceTypes.Importer);
        importer.ActiveServiceSettings = helper.GetActiveServiceSettings(importer.BaseSettings.DataBaseSettings);
        importer.ActiveServiceSettings.IsProcessNewObjects = true;
        importer.ActiveServiceSettings.IsProcessPendingBatches = true;
        importer.ActiveServiceSettings.IsProcessPendingRuleMatching = true;
        return importer;
    }

    /// <summary>The engine's progress messages, kept as they come (Progress&lt;T&gt; would hand them on later).</summary>
    private sealed class Messages(List<string> messages) : IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage value)
        {
            lock (messages) messages.Add(value.Text + (value.Exception == null ? "" : " | " + value.Exception.Message));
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
}
