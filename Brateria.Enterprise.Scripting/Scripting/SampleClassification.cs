/*
 * A classification script whose Classify passes the document and candidate types unchanged to the
 * base implementation.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

public class SampleClassification : ClassificationScriptBase
{
    public override List<string> Classify(SCDocument document, List<string> documentTypes)
    {
        return base.Classify(document, documentTypes);
    }
}
