using Brateria.Enterprise.Common.Exceptions;

namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// Derives from StopApplicationException, so any handler catching that base type also catches this
/// one.
/// </summary>
[Serializable]
public class InvalidLicenseException : StopApplicationException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidLicenseException"/> class.
    /// </summary>
    public InvalidLicenseException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidLicenseException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public InvalidLicenseException(string message)
        : base(message)
    {
    }
}
