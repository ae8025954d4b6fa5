namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// There is no parameterless constructor, so every throw must supply a message.
/// </summary>
[Serializable]
public class ValidationPageMissingException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ValidationPageMissingException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public ValidationPageMissingException(string message)
        : base(message)
    {
    }
}
