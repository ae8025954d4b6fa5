namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// The process is locked by another session or service.
/// </summary>
[Serializable]
public class StateLockedException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StateLockedException"/> class.
    /// </summary>
    public StateLockedException()
    {
    }
}
