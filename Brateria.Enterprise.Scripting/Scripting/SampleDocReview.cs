/*
 * A validation script whose Document_Loaded hook takes no action on the document.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

public class SampleDocReview : ValidationScriptBase
{
    public override void Document_Loaded(SCDocument document)
    {
    }
}
