/*
 * An extraction script whose after-extract hook leaves the document unchanged.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

public class SampleExtraction : ExtractionScriptBase
{
    public override void Document_AfterExtract(SCDocument document)
    {
    }
}
