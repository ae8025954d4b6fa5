namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for flow condition scripts.
/// </summary>
/// <remarks>
/// <b><u>Member overview:</u></b>
/// <c>
/// ConditionName
/// RouteName
/// CanExecuteActivity
/// </c>
/// </remarks>
public abstract class FlowConditionScriptBase : ScriptBase {
    #region Properties

    /// <summary>
    /// Gets/sets the name of the condition.
    /// </summary>
    public string ConditionName { get; set; }

    /// <summary>
    /// Gets/sets the name of the route.
    /// </summary>
    public string RouteName { get; set; }

    #endregion

    #region Abstract method

    /// <summary>
    /// Gets a value indicating whether the condition is fulfilled.
    /// </summary>
    /// <param name="batch">Thebatch (the process).</param>
    /// <returns>TRUE if the condition is fulfilled, FALSE otherwise.</returns>
    public abstract bool CanExecuteActivity(SCProcess batch);

    #endregion
}
