namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// Ends the service's polling loop: the importer logs and mails it and marks the service Stopped.
/// Licence, volume, account and database faults derive from it.
/// </summary>
[Serializable]
public class StopApplicationException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StopApplicationException"/> class.
    /// </summary>
    public StopApplicationException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="StopApplicationException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public StopApplicationException(string message)
        : base(message)
    {
    }
}
