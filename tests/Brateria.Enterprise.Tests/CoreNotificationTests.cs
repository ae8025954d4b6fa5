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
/// The engine's alert mails for errors outside the workflow, built from the templates in the Notifications folder beside
/// Brateria.Enterprise.Core.dll (MainErrorHandlingSettings). The import fills static settings, as in CoreImportTests.
/// </summary>
[Collection("core engine")]
public class CoreNotificationTests : IDisposable
{
    private const string SampleRoot = "/var/lib/brateria/sample";
    private static readonly Guid SampleConfigId = new("b2816e25-8fac-4391-93c5-4698ff31d3f9");
    private static readonly string SampleProject = Path.Combine(AppContext.BaseDirectory, "Sample", "Sample.ocf");

    private readonly Guid _server = Guid.NewGuid();
    private readonly string _root = TestPdf.NewFolder();
    private readonly string _connection = TestDatabase.NewConnectionString("corenotify");
    private readonly string? _settingsKey = Environment.GetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY");

    private string ProjectFolder => Path.Combine(_root, "Sample");
    private string In => Path.Combine(_root, "In");

    public CoreNotificationTests()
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
        var received = Task.Run(() => ReceiveOne(smtp));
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

    /// <summary>The sample project under this test's root, activated for this machine's service 1 (as CoreImportTests).</summary>
    private void ActivateSampleProject()
    {
        Directory.CreateDirectory(ProjectFolder);
        File.WriteAllText(Path.Combine(ProjectFolder, "Sample.ocf"), File.ReadAllText(SampleProject).Replace(SampleRoot, _root));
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
    /// The Importer as the service has it behind its constructor's Aspose licence loading and the first poll's licence
    /// check (see CoreImportTests.ImporterBehindTheLicenceCheck, where each line is explained).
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

    /// <summary>Plays the server side of one SMTP session and returns the message data (as MailNotificationTests).</summary>
    private static string ReceiveOne(TcpListener listener)
    {
        using var client = listener.AcceptTcpClient();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        writer.WriteLine("220 localhost");
        var data = new StringBuilder();
        while (reader.ReadLine() is { } line)
        {
            var command = line.Split(' ')[0].ToUpperInvariant();
            if (command == "DATA")
            {
                writer.WriteLine("354 go ahead");
                while (reader.ReadLine() is { } body && body != ".")
                    data.Append(body.StartsWith("..") ? body[1..] : body).Append("\r\n");
                writer.WriteLine("250 queued");
            }
            else if (command == "QUIT")
            {
                writer.WriteLine("221 bye");
                break;
            }
            else writer.WriteLine(command == "EHLO" ? "250 localhost" : "250 OK");
        }
        return data.ToString();
    }
}
