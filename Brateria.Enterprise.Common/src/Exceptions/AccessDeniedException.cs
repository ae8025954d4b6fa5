namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// The user is not allowed to access the requested resource.
/// </summary>
[Serializable]
public class AccessDeniedException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AccessDeniedException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public AccessDeniedException(string message)
        : base(message)
    {
    }
}
