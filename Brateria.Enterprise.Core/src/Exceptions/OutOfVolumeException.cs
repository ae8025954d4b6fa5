using Brateria.Enterprise.Common.Exceptions;

namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// Derives from StopApplicationException, so any handler catching that base type also catches this
/// one.
/// </summary>
[Serializable]
public class OutOfVolumeException : StopApplicationException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="OutOfVolumeException"/> class.
    /// </summary>
    public OutOfVolumeException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="OutOfVolumeException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public OutOfVolumeException(string message)
        : base(message)
    {
    }
}
