namespace Brateria.Enterprise.Designer.ViewModels.Dialogs;

/// <summary>
/// The choice made in the configuration lock dialog when another user holds the lock.
/// </summary>
public enum ConfigurationLockDialogResult
{
    Cancel,
    ReadOnly,
    ForceUnlock
}

/// <summary>
/// The choice made in the save conflict dialog when the file changed on disk since it was loaded.
/// </summary>
public enum ConfigurationSaveConflictResult
{
    Cancel,
    ForceSave
}

/// <summary>
/// How a pasted component compares with the components of the open configuration.
/// </summary>
public enum ConflictStatus
{
    WillBeAdded,
    SameContent,
    DifferentContent
}

/// <summary>
/// One property whose value differs between a pasted component and the existing one.
/// </summary>
public class ComponentDiffEntry
{
    public string PropertyName { get; set; }

    public string StoredValue { get; set; }

    public string ExistingValue { get; set; }
}
