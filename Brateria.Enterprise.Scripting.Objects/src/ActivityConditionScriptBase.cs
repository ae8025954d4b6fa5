/*
 * Base for condition scripts that decide, per document, whether an activity may run.
 */
namespace Brateria.Enterprise.Scripting.Objects;

public abstract class ActivityConditionScriptBase : ScriptBase {
    public string ActivityName { get; set; }
    public string ProfileName { get; set; }

    /// <summary>
    /// Default allows every document.
    /// </summary>
    public virtual bool CanExecuteDocument(SCDocument document) {
        return true;
    }
}
