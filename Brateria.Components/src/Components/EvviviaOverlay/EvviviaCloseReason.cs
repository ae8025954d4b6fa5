namespace Brateria.Components.Components.EvviviaOverlay;

/// <summary>
/// What asked an overlay to close. The dialog module reports the user's requests by these names.
/// </summary>
public enum EvviviaCloseReason
{
    Programmatic,
    CloseButton,
    Escape,
    Backdrop
}
