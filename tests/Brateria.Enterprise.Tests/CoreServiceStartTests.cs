/*
 * Starts the built Core service as a separate dotnet process against a fresh test database in
 * which this machine's service 1 is mapped to a copied sample project. From the service's combined
 * output, it checks that the service loaded that project file and then reached the licence step
 * and was refused. The database rows are saved before the process starts, since the service looks
 * up its project through them.
 */
using System.Diagnostics;
using System.Net;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Structures.DbContexts;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class CoreServiceStartTests
{
    // The project file was saved by CoreSettings.SaveToXml (an empty project: no accounts, no workflows).
    private static readonly string SampleProject = Path.Combine(AppContext.BaseDirectory, "Sample", "Sample.ocf");

    // The Core service as built beside the tests (the solution build makes it).
    private static readonly string ServiceFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
        "Brateria.Enterprise.Core.Service", "bin", "Debug", "net10.0"));

    [Fact]
    public void TheServiceLoadsTheProjectActivatedForThisMachineAndStopsAtTheLicence()
    {
        var folder = TestPdf.NewFolder();
        File.Copy(SampleProject, Path.Combine(folder, "Sample.ocf"));
        var connection = TestDatabase.NewConnectionString("core");
        using (var db = new SqlDbContext { ConnString = connection })
        {
            // HostName is the machine name when the DNS name has at most 15 characters, and the
            // DNS name otherwise; ServiceIndex 1 matches the "1" argument passed to the service
            // below.
            db.Services.Add(new Services(ServiceTypes.Process)
            {
                ServerGuid = Guid.NewGuid(),
                HostName = Dns.GetHostName().Length <= 15 ? Environment.MachineName : Dns.GetHostName(),
                ServiceIndex = 1,
                ActivatedProject = new Projects { ProjectGuid = Guid.NewGuid(), Name = "Sample", Path = folder, IsActive = true },
            });
            db.SaveChanges();
        }
        // The double-underscore variable names map to nested configuration keys such as
        // ConnectionStrings:Brateria.
        var start = new ProcessStartInfo("dotnet", "Brateria.Enterprise.Core.Service.dll 1")
        {
            WorkingDirectory = ServiceFolder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment =
            {
                ["ConnectionStrings__Brateria"] = connection,
                ["BrateriaSecrets__SettingsEncryptionKey"] = "test-settings-key",
                ["BrateriaSecrets__LicenseEncryptionKey"] = "test-license-key",
            },
        };

        using var service = System.Diagnostics.Process.Start(start)!;
        // Reading stderr asynchronously while stdout is read to the end keeps either pipe from
        // filling and stalling the service.
        var error = service.StandardError.ReadToEndAsync();
        var output = service.StandardOutput.ReadToEnd() + error.Result;
        // The test fails if the service has not exited within 60 seconds.
        Assert.True(service.WaitForExit(60_000));

        Assert.Contains("Loaded configuration file: " + Path.Combine(folder, "Sample.ocf"), output);
        Assert.Contains("SetLicense refused", output);
    }
}
