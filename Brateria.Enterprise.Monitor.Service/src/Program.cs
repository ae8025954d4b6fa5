using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Brateria.Enterprise.Monitor.Service;
using Brateria.Enterprise.Security.Extensions;
using System;

var builder = Host.CreateApplicationBuilder(args);

// Clear default configuration sources and re-add with explicit base path
builder.Configuration.Sources.Clear();
builder.Configuration
    .SetBasePath(AppContext.BaseDirectory)
    .AddJsonFile("brateria.appsettings.json", optional: false, reloadOnChange: true)
    .AddJsonFile($"brateria.appsettings.{builder.Environment.EnvironmentName}.json", optional: true, reloadOnChange: true)
    .AddEnvironmentVariables()
    .AddCommandLine(args);

// Added after the command line, so secret values override keys of the same name from earlier
// sources.
builder.Configuration.AddBrateriaSecretProvider("Brateria.Enterprise.Monitor.Service", builder.Environment);
builder.Configuration.ApplyBrateriaRuntimeSecrets(builder.Environment);

// Parse service index from first argument
int serviceIndex = 0;
// A missing or non-integer first argument leaves the index at 0; the same args are still read by
// AddCommandLine.
if (args.Length > 0 && int.TryParse(args[0], out int parsed))
    serviceIndex = parsed;

builder.Services.AddSingleton(new MonitorServiceOptions { ServiceIndex = serviceIndex });
builder.Services.AddHostedService<MonitorWorker>();

// Windows: register as a Windows Service with a unique name per service index
if (OperatingSystem.IsWindows())
{
    builder.Services.AddWindowsService(options =>
    {
        // The index in the name lets several instances be installed side by side.
        options.ServiceName = $"BrateriaMonitorService_{serviceIndex}";
    });
}

// Linux: native systemd service integration
if (OperatingSystem.IsLinux())
{
    builder.Services.AddSystemd();
}

var host = builder.Build();
await host.RunAsync();
