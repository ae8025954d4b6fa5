using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// A selection-list script whose after-classify hook leaves the document and classification result
/// untouched.
/// </summary>
public class SampleSelectionListClassify : SelectionListScriptBase
{
    public override void Document_AfterClassify(SCDocument document, SCSelectionListResult result)
    {
    }
}
