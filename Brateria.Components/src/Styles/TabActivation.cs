namespace Brateria.Components.Styles;

/// <summary>
/// Whether arrow keys select a tab at once (<c>Automatic</c>) or only move focus (<c>Manual</c>).
/// </summary>
public enum TabActivation
{
    Automatic,
    Manual
}
