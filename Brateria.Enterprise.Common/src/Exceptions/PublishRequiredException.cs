namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// Raised when the activated configuration changed or a publish is pending; the service marks
/// itself Stopped and restarts.
/// </summary>
[Serializable]
public class PublishRequiredException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PublishRequiredException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public PublishRequiredException(string message)
        : base(message)
    {
    }
}
