using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// A rule pattern whose IsMatch returns false for any import info.
/// </summary>
public class SampleRulePattern : RulePatternScriptBase
{
    public override bool IsMatch(SCIImportInfo info)
    {
        return false;
    }
}
