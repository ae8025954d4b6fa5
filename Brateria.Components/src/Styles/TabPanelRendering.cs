namespace Brateria.Components.Styles;

/// <summary>
/// Which tab panels are rendered: all of them, those visited so far (kept alive), or only the
/// active one.
/// </summary>
public enum TabPanelRendering
{
    Lazy,
    KeepAlive,
    All
}
