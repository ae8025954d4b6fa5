using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Brateria.Enterprise.Common.Storage;

/// <summary>
/// Process-wide storage gateway. The implementation is selected through
/// <see cref="SetProvider"/> (see <see cref="FileStorageProvider"/>); call sites use this static API
/// without knowing which provider serves the documents.
/// </summary>
public static class FileStorage
{
    /// <summary>
    /// Defaults to the local file system, so callers work before any provider is set.
    /// </summary>
    private static IFileStorage _current = new FileSystemStorage();

    public static IFileStorage Current => _current;

    /// <summary>
    /// Replaces the active provider.
    /// </summary>
    public static void SetProvider(IFileStorage storage)
    {
        // Null is rejected, so Current is never null.
        _current = storage ?? throw new ArgumentNullException(nameof(storage));
    }
}
