namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// There is no parameterless constructor, so every throw must supply a message.
/// </summary>
[Serializable]
public class SettingsAlreadyExistException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsAlreadyExistException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public SettingsAlreadyExistException(string message)
        : base(message)
    {
    }
}
