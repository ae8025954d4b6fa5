using Brateria.Components.Attributes;

namespace Brateria.Components.Styles;

/// <summary>
/// Sort state of a column; <c>GetValue()</c> gives the <c>aria-sort</c> value.
/// </summary>
public enum EvviviaSortDirection
{
    [Value("none")] None,
    [Value("ascending")] Ascending,
    [Value("descending")] Descending
}
