/*
 * Holds the settings for one native date-time or time input as HTML wire strings, and converts
 * between those strings and DateTime or TimeOnly values. TemporalWire writes values with the
 * invariant culture in a minutes or seconds shape. It reads a string back by trying the seconds
 * shape first and then the minutes shape, and gives null when neither matches. Step pairs with the
 * same seconds flag, so the input edits seconds only when the written value carries them.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;

namespace Brateria.Components.Components.EvviviaTemporal;

/// What one native temporal input renders, bound to the HTML string wire format rather than to a
/// DateTime or TimeSpan.
public sealed class EvviviaTemporalInputModel
{
    public string Type { get; init; } = "time";
    /// <summary>
    /// An empty string means no value, which is what FromDateTime and FromTime return for null.
    /// </summary>
    public string Value { get; init; } = string.Empty;
    public EventCallback<string> ValueChanged { get; init; }
    public string Min { get; init; } = string.Empty;
    public string Max { get; init; } = string.Empty;
    public string? Step { get; init; }
    public bool Disabled { get; init; }
    public string InputId { get; init; } = string.Empty;
    public string Width { get; init; } = "260px";
    public string DescribedBy { get; init; } = string.Empty;
    public bool IsInvalid { get; init; }
    public bool Required { get; init; }
    public bool Busy { get; init; }
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; init; }
}

internal static class TemporalWire
{
    private const string DateTimeMinutes = "yyyy-MM-dd'T'HH:mm";
    private const string DateTimeSeconds = "yyyy-MM-dd'T'HH:mm:ss";
    private const string TimeMinutes = "HH:mm";
    private const string TimeSeconds = "HH:mm:ss";

    private static readonly string[] DateTimeShapes = [DateTimeSeconds, DateTimeMinutes];
    /// <summary>
    /// A parse tries these in order, so the seconds form is checked before the minutes form; input
    /// matching neither, including an empty string, parses to null.
    /// </summary>
    private static readonly string[] TimeShapes = [TimeSeconds, TimeMinutes];

    /// Render a value into the HTML time-string grammar. A null value is the empty string, which
    /// the input renders blank.
    public static string FromDateTime(DateTime? value, bool seconds) =>
        value?.ToString(seconds ? DateTimeSeconds : DateTimeMinutes, CultureInfo.InvariantCulture) ?? string.Empty;

    public static string FromTime(TimeOnly? value, bool seconds) =>
        value?.ToString(seconds ? TimeSeconds : TimeMinutes, CultureInfo.InvariantCulture) ?? string.Empty;

    public static DateTime? ToDateTime(string wire) =>
        DateTime.TryParseExact(wire, DateTimeShapes, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value : null;

    public static TimeOnly? ToTime(string wire) =>
        TimeOnly.TryParseExact(wire, TimeShapes, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value : null;

    /// <summary>
    /// Gives "1", a one-second step, when seconds are shown, and null otherwise.
    /// </summary>
    public static string? Step(bool seconds) => seconds ? "1" : null;
}
