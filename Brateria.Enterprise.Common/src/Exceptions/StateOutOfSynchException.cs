namespace Brateria.Enterprise.Common.Exceptions;

/// <summary>
/// The stored state of a process no longer matches the state the caller read, because another
/// session or service changed it.
/// </summary>
[Serializable]
public class StateOutOfSynchException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StateOutOfSynchException"/> class.
    /// </summary>
    public StateOutOfSynchException()
    {
    }
}
