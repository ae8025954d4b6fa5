using System;

namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// Has only parameterless and message constructors, so callers cannot attach an inner exception.
/// </summary>
[Serializable]
public class NotificationFailedException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NotificationFailedException"/> class.
    /// </summary>
    public NotificationFailedException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="NotificationFailedException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public NotificationFailedException(string message)
        : base(message)
    {
    }
}
