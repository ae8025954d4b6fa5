using System;
using Brateria.Enterprise.Common.Exceptions;

namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// Derives from StopApplicationException, so any handler catching that base type also catches this
/// one.
/// </summary>
[Serializable]
public class InvalidAccountException : StopApplicationException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidAccountException"/> class.
    /// </summary>
    public InvalidAccountException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidAccountException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public InvalidAccountException(string message)
        : base(message)
    {
    }
}
