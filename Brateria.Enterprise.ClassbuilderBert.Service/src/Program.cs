using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Brateria.Enterprise.ClassbuilderBert.Service;

HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

// Only the files and sources listed below are read; later sources override earlier ones.
builder.Configuration.Sources.Clear();
builder.Configuration
    .SetBasePath(AppContext.BaseDirectory)
    .AddJsonFile("brateria.appsettings.json", optional: false, reloadOnChange: true)
    .AddJsonFile($"brateria.appsettings.{builder.Environment.EnvironmentName}.json", optional: true, reloadOnChange: true)
    .AddEnvironmentVariables()
    .AddCommandLine(args);

// A missing or non-numeric first argument falls back to instance 1, the index the Designer registers first.
int serviceIndex = args.Length > 0 && int.TryParse(args[0], out int requestedIndex)
    ? requestedIndex
    : 1;

builder.Services.AddHostedService<ClassBuilderWorker>();

if (OperatingSystem.IsWindows())
{
    builder.Services.AddWindowsService(options =>
    {
        // The name the Designer gives the service (ServiceViewModel.AddClassBuilderService).
        options.ServiceName = $"BrateriaClassbuilderService_{serviceIndex}";
    });
}

if (OperatingSystem.IsLinux())
{
    builder.Services.AddSystemd();
}

IHost host = builder.Build();
await host.RunAsync();
