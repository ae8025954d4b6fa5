using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Represents the result of executing an action within a function file, including type, subtype, and context
/// information.
/// </summary>
/// <remarks>Use this class to inspect the outcome details of script actions, such as the kind of result and the
/// specific actions performed. The properties provide access to metadata that can be useful for debugging, logging, or
/// conditional workflow control.</remarks>
public class SCLocatorFunctionFileResult
{
    /// <summary>
    /// Set internally when results are listed. Every property reads from it on each access, so the
    /// values follow the wrapped result rather than a snapshot.
    /// </summary>
    internal IFunctionFileLocatorResult Result;
    
    /// <summary>
    /// Gets the type associated with the current instance.
    /// </summary>
    public string Type => Result.Type;

    /// <summary>
    /// Gets the subtype of the current type.
    /// </summary>
    public string SubType => Result.SubType;

    /// <summary>
    /// Gets the current search condition string.
    /// </summary>
    public string ConditionString => Result.ConditionString;

    /// <summary>
    /// Gets the action set associated with this instance.
    /// </summary>
    public string ActionSet => Result.ActionSet;
}
