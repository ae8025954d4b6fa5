namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// Every throw must supply a message; there is no parameterless constructor.
/// </summary>
[Serializable]
public class MergeLicenseException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MergeLicenseException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public MergeLicenseException(string message)
        : base(message)
    {
    }
}
