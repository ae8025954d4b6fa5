namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// There is no parameterless constructor, so every throw must supply a message.
/// </summary>
[Serializable]
public class TempFolderCreateException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TempFolderCreateException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public TempFolderCreateException(string message)
        : base(message)
    {
    }
}
