namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Kind of a validation rule (moved here from Scripting.Objects, where the script wrapper
/// SCValidationRule exposes it, so that the validation rules themselves reach it). Invoice and
/// FullValidation (a selection-list rule that checks a whole document) follow the first seven.
/// </summary>
public enum ValidationRuleTypes
{
    Regex = 0,
    List = 1,
    Lookup = 2,
    Simple = 3,
    Date = 4,
    Function = 5,
    Script = 6,
    Invoice = 7,
    FullValidation = 8
}
