namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// Derives directly from Exception; it has no inner-exception constructor.
/// </summary>
[Serializable]
public class UpdateDbException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateDbException"/> class.
    /// </summary>
    public UpdateDbException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateDbException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public UpdateDbException(string message)
        : base(message)
    {
    }
}
