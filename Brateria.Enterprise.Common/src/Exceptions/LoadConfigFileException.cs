namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// A required setting is missing from the configuration or cannot be read.
/// </summary>
[Serializable]
public class LoadConfigFileException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LoadConfigFileException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public LoadConfigFileException(string message)
        : base(message)
    {
    }
}
