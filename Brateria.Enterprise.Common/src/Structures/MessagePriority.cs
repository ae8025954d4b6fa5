namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Priority of an imported mail message. Same members and numbers as the script-facing
    /// SCMailPriority.
    /// </summary>
    public enum MessagePriority
    {
        Normal = 0,
        Low = 1,
        High = 2
    }
}
