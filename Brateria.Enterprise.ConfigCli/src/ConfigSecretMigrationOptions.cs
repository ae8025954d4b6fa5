/*
 * Parses the migrate-secrets command line in one pass into an options object, stopping at the
 * first problem with false and a message. Flags and their values may come before, between or after
 * the two paths.
 */
using System;

namespace Brateria.Enterprise.ConfigCli;

/// <summary>
/// Arguments of migrate-secrets: &lt;in.ocf&gt; &lt;out.ocf&gt; [--settings-key &lt;key&gt;] [--report &lt;report.json&gt;] [--dry-run] [--overwrite].
/// </summary>
public sealed class ConfigSecretMigrationOptions
{
    public string? InputPath { get; set; }
    public string? OutputPath { get; set; }
    public string? SettingsKey { get; set; }
    public string? ReportPath { get; set; }
    public bool DryRun { get; set; }
    public bool Overwrite { get; set; }

    /// <summary>
    /// Flags are matched ignoring case; the two paths are the first two arguments that are not flags.
    /// </summary>
    public static bool TryParse(string[] args, out ConfigSecretMigrationOptions? options, out string? error)
    {
        options = null;
        error = null;
        var result = new ConfigSecretMigrationOptions();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Both value-taking flags share the missing-value check. The value is consumed with
            // ++i, so it is never read again as a path or flag, even when it starts with "--".
            if (arg.Equals("--settings-key", StringComparison.OrdinalIgnoreCase) || arg.Equals("--report", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 >= args.Length)
                {
                    error = $"{arg} requires a value.";
                    return false;
                }

                if (arg.Equals("--report", StringComparison.OrdinalIgnoreCase))
                {
                    // A repeated flag keeps its last value.
                    result.ReportPath = args[++i];
                }
                else
                {
                    result.SettingsKey = args[++i];
                }
            }
            else if (arg.Equals("--dry-run", StringComparison.OrdinalIgnoreCase))
            {
                result.DryRun = true;
            }
            else if (arg.Equals("--overwrite", StringComparison.OrdinalIgnoreCase))
            {
                result.Overwrite = true;
            }
            else if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                error = $"Unknown option: {arg}";
                return false;
            }
            else if (result.InputPath is null)
            {
                result.InputPath = arg;
            }
            else if (result.OutputPath is null)
            {
                result.OutputPath = arg;
            }
            else
            {
                error = $"Unexpected argument: {arg}";
                return false;
            }
        }

        // Also reached with no arguments at all; options stays null on every failure.
        if (result.InputPath is null || result.OutputPath is null)
        {
            error = "Usage: migrate-secrets <in.ocf> <out.ocf> [--settings-key <key>] [--report <report.json>] [--dry-run] [--overwrite]";
            return false;
        }

        options = result;
        return true;
    }
}
