using System;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A sub field of a validation rule (lookup or invoice): which column it searches, replaces and
/// shows.
/// </summary>
public interface IValidationRuleField
{
    Guid Id { get; set; }

    string Name { get; set; }

    string DisplayName { get; set; }

    bool IsSearch { get; set; }

    bool IsReplace { get; set; }

    int VisibleIndex { get; set; }
}
