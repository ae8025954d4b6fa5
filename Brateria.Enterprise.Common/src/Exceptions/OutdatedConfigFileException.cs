namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// The configuration file was saved by a version too old to be loaded.
/// </summary>
[Serializable]
public class OutdatedConfigFileException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="OutdatedConfigFileException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public OutdatedConfigFileException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// The version the configuration file was saved with.
    /// </summary>
    public string Version { get; set; }
}
