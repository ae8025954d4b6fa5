namespace Brateria.Enterprise.Common;

/// <summary>
/// Formats exceptions in full for log files. Do not truncate.
/// </summary>
public static class ExceptionLogFormatter
{
    /// <summary>Full <see cref="Exception.ToString"/> for log files.</summary>
    public static string ToLogString(Exception? exception)
        => exception?.ToString() ?? string.Empty;

    /// <summary>
    /// Text after a message prefix: empty when there is no body; otherwise a blank line,
    /// an "Exception details: " label and the full body.
    /// </summary>
    public static string ToLogBlock(Exception? exception)
    {
        var body = ToLogString(exception);
        // A whitespace-only body counts as none, so callers can append the result unconditionally
        // after their message.
        return string.IsNullOrWhiteSpace(body) ? string.Empty : "\n\nException details: " + body;
    }
}
