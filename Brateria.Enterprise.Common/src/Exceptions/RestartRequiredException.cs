namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// Ends the poll of an unattended service, which then waits and rethrows so that the service is
/// restarted.
/// </summary>
[Serializable]
public class RestartRequiredException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RestartRequiredException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public RestartRequiredException(string message)
        : base(message)
    {
    }
}
