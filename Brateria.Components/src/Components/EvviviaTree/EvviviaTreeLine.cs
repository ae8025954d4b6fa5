using System.Collections.Generic;

namespace Brateria.Components.Components.EvviviaTree;

/// <summary>
/// One visible row of a flattened tree. Rows carry everything a row needs in its
/// own aria attributes, so no parent ever has to be rendered to find them.
/// </summary>
internal readonly record struct EvviviaTreeLine<TItem>(
    TItem Item,
    string Key,
    int Level,
    int SetSize,
    int PosInSet,
    string? ParentKey,
    IReadOnlyList<bool> Continues,
    bool IsLast,
    bool HasChildren,
    bool IsExpanded);
