namespace Brateria.Components.Components.Icons;

/// <summary>
/// One glyph of the icon set: a name and the SVG path data drawn on a 24 by 24 grid with a
/// <c>currentColor</c> stroke. Values, not components: <see cref="EvviviaIconView"/> draws them.
/// </summary>
/// <param name="Name">The catalogue name, rendered as <c>data-icon</c>.</param>
/// <param name="Path">SVG path data.</param>
public readonly record struct EvviviaIcon(string Name, string Path);
