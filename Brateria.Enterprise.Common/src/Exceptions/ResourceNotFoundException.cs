namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// The requested resource does not exist.
/// </summary>
[Serializable]
public class ResourceNotFoundException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ResourceNotFoundException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public ResourceNotFoundException(string message)
        : base(message)
    {
    }
}
