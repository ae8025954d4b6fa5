/*
 * An activity script whose Execute ignores the batch and properties and always returns true.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

public class SampleActivity : ActivityScriptBase
{
    public override bool Execute(SCProcess batch, Dictionary<string, string> properties)
    {
        return true;
    }
}
