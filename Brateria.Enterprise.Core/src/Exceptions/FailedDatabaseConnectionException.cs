namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// Derives directly from Exception, so handlers for StopApplicationException do not catch it,
/// unlike InvalidDatabaseConnectionException.
/// </summary>
[Serializable]
public class FailedDatabaseConnectionException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FailedDatabaseConnectionException"/> class.
    /// </summary>
    public FailedDatabaseConnectionException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FailedDatabaseConnectionException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public FailedDatabaseConnectionException(string message)
        : base(message)
    {
    }
}
