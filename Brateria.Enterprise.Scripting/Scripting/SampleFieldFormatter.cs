/*
 * A field formatter that returns the input value unchanged as FormattedValue, setting no other
 * result property.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

public class SampleFieldFormatter : FieldFormatterScriptBase
{
    public override FieldFormatterResult FormatField(string value)
    {
        return new FieldFormatterResult() { FormattedValue = value };
    }
}
