using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A validation rule that looks values up by its sub fields.
/// </summary>
public interface IValidationRuleLookup : IValidationRule
{
    List<IValidationRuleField> Fields { get; set; }
}
