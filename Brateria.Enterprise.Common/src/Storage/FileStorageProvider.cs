using System;
using System.Collections.Concurrent;

namespace Brateria.Enterprise.Common.Storage;

/// <summary>
/// Resolves a storage mode to a provider instance and wires it into
/// <see cref="FileStorage"/>. Modes other than the file system are served by factories registered
/// under their mode name.
/// </summary>
public static class FileStorageProvider
{
    public const string FileSystemMode = "FileSystem";

    /// <summary>
    /// Mode names match regardless of case, so "Archive" and "ARCHIVE" share one factory.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Func<IFileStorage>> Factories =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Creates the provider for the given mode. Unknown modes are rejected rather than silently
    /// falling back to the file system.
    /// </summary>
    public static IFileStorage Create(string mode)
    {
        // An empty mode and the file-system name are handled before the registry is consulted, so
        // a factory registered under "FileSystem" is never used.
        if (string.IsNullOrWhiteSpace(mode) || mode.Equals(FileSystemMode, StringComparison.OrdinalIgnoreCase))
        {
            return new FileSystemStorage();
        }

        if (Factories.TryGetValue(mode, out var factory))
        {
            // The factory runs on every call.
            return factory();
        }

        throw new NotSupportedException(
            $"Storage mode '{mode}' is not supported. Currently only '{FileSystemMode}' is " +
            $"implemented; cloud-native storage modes are not yet available.");
    }

    /// <summary>
    /// If Create throws, the active provider stays unchanged.
    /// </summary>
    public static void Use(string mode) => FileStorage.SetProvider(Create(mode));

    /// <summary>
    /// Registers a factory for a mode.
    /// </summary>
    public static void Register(string mode, Func<IFileStorage> factory)
    {
        if (string.IsNullOrWhiteSpace(mode))
        {
            throw new ArgumentException("A storage mode name is required.", nameof(mode));
        }

        // Registering an existing mode again replaces its factory.
        Factories[mode] = factory ?? throw new ArgumentNullException(nameof(factory));
    }
}
