namespace Brateria.Enterprise.Portal.Shared;

/// <summary>
/// A grid column the user can show or hide in the column chooser: its id and its title.
/// </summary>
public sealed record GridColumnOption(int Id, string Title);
