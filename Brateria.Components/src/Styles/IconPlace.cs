namespace Brateria.Components.Styles;

/// <summary>
/// Which side of the field an inset icon sits on.
/// </summary>
public enum IconPlace
{
    Start,
    End
}
