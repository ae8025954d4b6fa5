using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// A locator script whose Execute ignores the target text, documents, page-restriction flag and
/// criteria, and returns an empty list.
/// </summary>
public class SampleLocator : LocatorScriptBase
{
    public override List<SCAlternative> Execute(List<string> targetText, List<SCDocument> files, bool ignorePageRestrictions, string fileCriteria)
    {
        return new List<SCAlternative>();
    }
}
