/*
 * Builds and runs the host for one CoreWorker, taking configuration from JSON files, environment
 * variables, the command line and a secret provider. Storage and the training store are set up
 * from that configuration before the host is built. The first argument picks the service index,
 * which also names the Windows service, so instances with different indexes register under
 * different names.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Storage;
using Brateria.Enterprise.Core.Service;
using Brateria.Enterprise.Security.Extensions;
using Brateria.Enterprise.Structures.Training;

NativeDependencyPreloader.LoadSystemVisualCppRuntime();

HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

// Clearing drops the default sources so only the ones added here apply; later sources win, so
// command-line values override environment variables, which override both JSON files. The base
// file is required.
builder.Configuration.Sources.Clear();
builder.Configuration
    .AddJsonFile("brateria.appsettings.json", optional: false, reloadOnChange: true)
    .AddJsonFile($"brateria.appsettings.{builder.Environment.EnvironmentName}.json", optional: true, reloadOnChange: true)
    .AddEnvironmentVariables()
    .AddCommandLine(args);
builder.Configuration.AddBrateriaSecretProvider("Brateria.Enterprise.Core.Service", builder.Environment);
builder.Configuration.ApplyBrateriaRuntimeSecrets(builder.Environment);

// These values are read once here, so a reload of the JSON files does not reach them.
FileStorageProvider.Use(builder.Configuration["Storage:Mode"]);
TrainingStoreBootstrapper.Configure(builder.Configuration.GetConnectionString("Brateria"));

// A missing or non-numeric first argument gives 1; "3" gives 3, and zero or negative numbers are
// kept as given.
int serviceIndex = args.Length > 0 && int.TryParse(args[0], out int requestedIndex)
    ? requestedIndex
    : 1;

builder.Services.AddSingleton(new CoreServiceOptions
{
    ServiceIndex = serviceIndex
});
builder.Services.AddHostedService<CoreWorker>();

if (OperatingSystem.IsWindows())
{
    builder.Services.AddWindowsService(options =>
    {
        // Each index gets its own service name, for example index 3 gives
        // BrateriaProcessService_3.
        options.ServiceName = $"BrateriaProcessService_{serviceIndex}";
    });
}

if (OperatingSystem.IsLinux())
{
    builder.Services.AddSystemd();
}

IHost host = builder.Build();
await host.RunAsync();
