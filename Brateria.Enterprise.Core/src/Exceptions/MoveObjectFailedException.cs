using System;

namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// Has only parameterless and message constructors, so callers cannot attach an inner exception.
/// </summary>
[Serializable]
public class MoveObjectFailedException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MoveObjectFailedException"/> class.
    /// </summary>
    public MoveObjectFailedException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MoveObjectFailedException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public MoveObjectFailedException(string message)
        : base(message)
    {
    }
}
