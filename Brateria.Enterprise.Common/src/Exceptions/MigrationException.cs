namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// A configuration migration failed; carries the message of the original error.
/// </summary>
[Serializable]
public class MigrationException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MigrationException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public MigrationException(string message)
        : base(message)
    {
    }
}
