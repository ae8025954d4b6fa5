/*
 * An activity condition whose CanExecuteDocument returns true for every document without
 * inspecting it.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

public class SampleActivityCondition : ActivityConditionScriptBase
{
    public override bool CanExecuteDocument(SCDocument document)
    {
        return true;
    }
}
