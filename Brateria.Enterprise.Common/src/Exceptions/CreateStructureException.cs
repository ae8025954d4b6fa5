namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// Building the export structures of a document failed.
/// </summary>
[Serializable]
public class CreateStructureException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CreateStructureException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public CreateStructureException(string message)
        : base(message)
    {
    }
}
