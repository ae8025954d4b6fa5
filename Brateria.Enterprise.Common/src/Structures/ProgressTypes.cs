namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Kind of a ProgressMessage, and (in LoggingSettings.ProgressType, stored as its number) the
    /// level of the service log. The core log writes Normal, Obsolete (the detail lines, written only
    /// when the log level is Obsolete), Block and Error; the designer also shows Warning; the
    /// console programs print Message.
    /// </summary>
    public enum ProgressTypes
    {
        Normal = 0,
        Obsolete = 1,
        Block = 2,
        Error = 3,
        Object = 4,
        Warning = 5,
        Message = 6
    }
}
