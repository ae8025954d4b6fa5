namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// A document, attachment or archive entry has a type that the import does not accept.
/// </summary>
[Serializable]
public class UnsupportedTypeException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UnsupportedTypeException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public UnsupportedTypeException(string message)
        : base(message)
    {
    }
}
