using System.Net;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures.DbContexts;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Brateria.Enterprise.Tests;

[Collection("environment")]
public class CoreServiceStartTests
{
    private sealed class Messages : IProgress<ProgressMessage>
    {
        public List<string> Texts { get; } = new();
        public void Report(ProgressMessage value) => Texts.Add(value.Text);
    }

    [Fact]
    public void TheServiceLoadsTheProjectActivatedForThisMachineAndStopsAtTheLicence()
    {
        Environment.SetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY", "test-settings-key");
        var folder = TestPdf.NewFolder();
        var ocf = Path.Combine(folder, "Sample.ocf");
        var empty = new System.Xml.XmlDocument();
        empty.LoadXml("<Configuration/>");
        ProfilesCollection.LoadContentSettingsFromXml(empty.DocumentElement!, true, false, Guid.Empty, optional: true);
        ProfilesCollection.OutgoingMailSettingsProfiles.Add(new Brateria.Enterprise.Activities.MailNotification.Settings.OutgoingMailSettings { Name = "Mail" });
        new CoreSettings().SaveToXml(ocf);
        var connection = TestDatabase.NewConnectionString("core");
        using (var db = new SqlDbContext { ConnString = connection })
        {
            db.Services.Add(new Services(ServiceTypes.Process)
            {
                ServerGuid = Guid.NewGuid(),
                HostName = Dns.GetHostName().Length <= 15 ? Environment.MachineName : Dns.GetHostName(),
                ServiceIndex = 1,
                ActivatedProject = new Projects { ProjectGuid = Guid.NewGuid(), Name = "Sample", Path = folder, IsActive = true },
            });
            db.SaveChanges();
        }
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Brateria"] = connection })
            .Build();
        var messages = new Messages();

        var refused = Assert.ThrowsAny<Exception>(() => new Importer(messages, configuration));

        Assert.Contains("licen", refused.Message, StringComparison.OrdinalIgnoreCase);

        Assert.True(messages.Texts.Any(text => text.EndsWith("Loaded configuration file: " + ocf)), string.Join("\n", messages.Texts));
    }
}
