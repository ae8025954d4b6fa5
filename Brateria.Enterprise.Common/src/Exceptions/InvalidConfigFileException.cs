namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// The configuration file is missing, unreadable or not valid.
/// </summary>
[Serializable]
public class InvalidConfigFileException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidConfigFileException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public InvalidConfigFileException(string message)
        : base(message)
    {
    }
}
