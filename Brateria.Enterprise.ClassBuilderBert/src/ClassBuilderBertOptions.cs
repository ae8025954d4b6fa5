/*
 * Holds settings for the BERT class builder host and builds them from a configuration section,
 * starting from the property defaults. String keys replace a default only when the key is present.
 * Boolean and integer keys replace a default only when their value parses, so a malformed value
 * keeps the default without any error.
 */
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.ClassBuilderBert;

public class ClassBuilderBertOptions
{
    public string Device { get; set; } = "CPU";
    public bool VerboseLogging { get; set; }

    public string PythonDllPath { get; set; } = string.Empty;
    public string PythonHome { get; set; } = string.Empty;
    public string PythonExecutable { get; set; } = string.Empty;
    public string ModelsFolder { get; set; } = string.Empty;
    public int LoopDelaySeconds { get; set; } = 15;
    public bool EnableLegacyTrainer { get; set; } = true;

    public bool RequirePortableModelPaths { get; set; }

    /// <summary>
    /// A null section returns every default: "CPU" device, a 15-second loop delay, the legacy
    /// trainer enabled, and empty paths.
    /// </summary>
    public static ClassBuilderBertOptions FromConfiguration(IConfigurationSection? configuration)
    {
        var options = new ClassBuilderBertOptions();
        if (configuration is not null)
        {
            options.Device = configuration["Device"] ?? options.Device;
            options.PythonDllPath = configuration["PythonDllPath"] ?? options.PythonDllPath;
            options.PythonHome = configuration["PythonHome"] ?? options.PythonHome;
            options.PythonExecutable = configuration["PythonExecutable"] ?? options.PythonExecutable;
            options.ModelsFolder = configuration["ModelsFolder"] ?? options.ModelsFolder;
            // bool.TryParse ignores case, so "True" and "true" both parse, while a value such as
            // "yes" fails and VerboseLogging stays false.
            if (bool.TryParse(configuration["VerboseLogging"], out var verbose))
                options.VerboseLogging = verbose;
            // No range is enforced, so "0" or a negative number is kept as given, and text such as
            // "abc" leaves the delay at 15.
            if (int.TryParse(configuration["LoopDelaySeconds"], out var loopDelay))
                options.LoopDelaySeconds = loopDelay;
            if (bool.TryParse(configuration["EnableLegacyTrainer"], out var legacy))
                options.EnableLegacyTrainer = legacy;
            if (bool.TryParse(configuration["RequirePortableModelPaths"], out var requireFiles))
                options.RequirePortableModelPaths = requireFiles;
        }
        return options;
    }
}
