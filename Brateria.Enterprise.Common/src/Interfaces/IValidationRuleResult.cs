namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Outcome of a validation rule: valid for all alternatives, valid for any, and the error text.
/// </summary>
public interface IValidationRuleResult
{
    bool IsValidAll { get; set; }

    bool IsValidAny { get; set; }

    string ErrDescription { get; set; }
}
