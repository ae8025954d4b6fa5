using Brateria.Components.Attributes;

namespace Brateria.Components.Styles;

/// <summary>
/// Status of an alert, toast or empty state; <c>GetValue()</c> gives the CSS modifier.
/// </summary>
public enum EvviviaStatus
{
    [Value("info")] Info,
    [Value("success")] Success,
    [Value("error")] Error
}

public static class EvviviaStatusExtensions
{
    /// <summary>Only an error interrupts the screen reader; the others wait their turn.</summary>
    public static bool IsAssertive(this EvviviaStatus status) => status == EvviviaStatus.Error;

    /// <summary>The status name read out before a toast's title.</summary>
    public static string ToAccessibleName(this EvviviaStatus status) => status switch
    {
        EvviviaStatus.Error => "Fout",
        EvviviaStatus.Success => "Gelukt",
        _ => "Informatie"
    };
}
