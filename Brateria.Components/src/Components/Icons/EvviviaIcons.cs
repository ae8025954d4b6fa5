/*
 * Holds the library's glyphs as static properties. Each one is an EvviviaIcon that pairs a
 * data-icon name with its path data. The ToIcon extension picks a glyph for a status: Error gives
 * Danger, Success gives Check, and any other status gives Info.
 */
using Brateria.Components.Styles;

namespace Brateria.Components.Components.Icons;

/// <summary>
/// The icon catalogue.
/// </summary>
public static class EvviviaIcons
{
    /// <summary>
    /// Each property's initializer runs once, so every read returns the same value. The name string
    /// is what EvviviaIconView renders as data-icon.
    /// </summary>
    public static EvviviaIcon Close { get; } = new("close", "M6 6l12 12M18 6L6 18");
    public static EvviviaIcon ChevronDown { get; } = new("chevron-down", "M6 9l6 6 6-6");
    public static EvviviaIcon ChevronUp { get; } = new("chevron-up", "M6 15l6-6 6 6");
    public static EvviviaIcon ChevronRight { get; } = new("chevron-right", "M9 6l6 6-6 6");
    public static EvviviaIcon Search { get; } = new("search", "M11 4a7 7 0 1 0 0 14a7 7 0 1 0 0-14M16 16l4 4");
    public static EvviviaIcon Upload { get; } = new("upload", "M12 16V4M7 9l5-5 5 5M4 20h16");
    public static EvviviaIcon Check { get; } = new("check", "M5 12l5 5 9-10");
    public static EvviviaIcon Trash { get; } = new("trash", "M4 7h16M9 7V4h6v3M6 7l1 13h10l1-13");
    public static EvviviaIcon Sort { get; } = new("sort", "M8 9l4-4 4 4M8 15l4 4 4-4");
    public static EvviviaIcon Minimize { get; } = new("minimize", "M8 4v4H4M16 4v4h4M8 20v-4H4M16 20v-4h4");
    public static EvviviaIcon Maximize { get; } = new("maximize", "M4 9V4h5M20 9V4h-5M4 15v5h5M20 15v5h-5");
    public static EvviviaIcon ExternalLink { get; } = new("external-link", "M14 4h6v6M20 4l-9 9M18 14v6H4V6h6");
    /// <summary>
    /// Danger is the glyph ToIcon returns for an error status.
    /// </summary>
    public static EvviviaIcon Danger { get; } = new("danger", "M12 3l9 17H3zM12 10v4M12 17v.5");
    /// <summary>
    /// Info is also ToIcon's fallback for every status other than Error and Success.
    /// </summary>
    public static EvviviaIcon Info { get; } = new("info", "M12 3a9 9 0 1 0 0 18a9 9 0 1 0 0-18M12 11v6M12 7v.5");
    public static EvviviaIcon Building { get; } = new("building", "M5 21V3h10v18M15 9h4v12M3 21h18M8 7h4M8 11h4M8 15h4");
    public static EvviviaIcon ArrowLeft { get; } = new("arrow-left", "M20 12H4M10 6l-6 6 6 6");
    public static EvviviaIcon ArrowRight { get; } = new("arrow-right", "M4 12h16M14 6l6 6-6 6");

    /// <summary>The glyph that goes with a status.</summary>
    public static EvviviaIcon ToIcon(this EvviviaStatus status) => status switch
    {
        EvviviaStatus.Error => Danger,
        EvviviaStatus.Success => Check,
        _ => Info
    };
}
