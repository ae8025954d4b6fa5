using System;
using Brateria.Enterprise.Common.Exceptions;

namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// Derives from StopApplicationException rather than Exception, so handlers for that base type
/// catch it, unlike FailedDatabaseConnectionException.
/// </summary>
[Serializable]
public class InvalidDatabaseConnectionException : StopApplicationException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidDatabaseConnectionException"/> class.
    /// </summary>
    public InvalidDatabaseConnectionException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidDatabaseConnectionException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public InvalidDatabaseConnectionException(string message)
        : base(message)
    {
    }
}
