using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// A validation rule that returns a new ValidationRuleResult without reading the document or the
/// extraction result.
/// </summary>
public class SampleValidationRule : ValidationRuleScriptBase
{
    public override ValidationRuleResult Validate(SCDocument document, SCExtractionResult result)
    {
        return new ValidationRuleResult();
    }
}
