using System;

namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// Has only parameterless and message constructors, so callers cannot attach an inner exception.
/// </summary>
[Serializable]
public class ArchiveImportedException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ArchiveImportedException"/> class.
    /// </summary>
    public ArchiveImportedException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ArchiveImportedException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public ArchiveImportedException(string message)
        : base(message)
    {
    }
}
