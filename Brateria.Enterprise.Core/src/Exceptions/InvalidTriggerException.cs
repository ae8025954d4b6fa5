namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// Derives directly from Exception; it has no inner-exception constructor.
/// </summary>
[Serializable]
public class InvalidTriggerException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidTriggerException"/> class.
    /// </summary>
    public InvalidTriggerException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidTriggerException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public InvalidTriggerException(string message)
        : base(message)
    {
    }
}
