using System;

namespace Brateria.Enterprise.Repository.Helpers;

/// <summary>
/// Resolves the actor recorded in document history. A blank caller value always becomes
/// a service identity, preserving one audit identity convention across repositories and workflows.
/// </summary>
public static class HistoryActorResolver
{
    /// <summary>
    /// Whitespace-only input counts as blank and is replaced by the service identity.
    /// </summary>
    public static string ResolveChangedBy(string? changedBy)
        => string.IsNullOrWhiteSpace(changedBy) ? ResolveServiceName() : changedBy;

    public static string ResolveServiceName()
        => $"{Environment.MachineName}\\Service_{ResolveServiceIndex()}";

    /// <summary>
    /// Reads the first argument after the program path. A missing, non-numeric, zero or negative
    /// value gives 1, so arguments "app 3" yield "HOST\Service_3".
    /// </summary>
    private static int ResolveServiceIndex(int defaultValue = 1)
    {
        string[] args = Environment.GetCommandLineArgs();
        return args.Length > 1 && int.TryParse(args[1], out int serviceIndex) && serviceIndex > 0
            ? serviceIndex
            : defaultValue;
    }
}
