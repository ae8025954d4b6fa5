using Brateria.Components.Attributes;

namespace Brateria.Components.Styles;

/// <summary>
/// Sort state of a column; <c>GetValue()</c> gives the <c>aria-sort</c> value.
/// </summary>
public enum EvviviaSortDirection
{
    [Value("none")] None,
    [Value("ascending")] Ascending,
    [Value("descending")] Descending,

    /// <summary>Short spellings callers use.</summary>
    [Value("ascending")] Asc = Ascending,
    [Value("descending")] Desc = Descending
}
