namespace Brateria.Components.Components.EvviviaWorkspaceDialog;

/// <summary>
/// The size a workspace dialog opens at.
/// </summary>
public enum EvviviaWorkspaceSize
{
    Large,
    Full
}
