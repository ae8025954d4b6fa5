namespace Brateria.Enterprise.Common.Structures;

/// <summary>
/// States of a managed service.
/// </summary>
public enum ServiceStates
{
    /// <summary>
    /// NotInstalled is 0, so an uninitialised ServiceStates reads as NotInstalled.
    /// </summary>
    NotInstalled = 0,
    Started = 1,
    Stopped = 2,
    Starting = 3,
    Stopping = 4,
    /// <summary>
    /// Up but idle between two polls (the core writes it at the end of a poll).
    /// </summary>
    Paused = 5
}
