namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// There is no parameterless constructor, so every throw must supply a message.
/// </summary>
[Serializable]
public class TempFolderDeleteException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TempFolderDeleteException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public TempFolderDeleteException(string message)
        : base(message)
    {
    }
}
