/*
 * A flow condition whose CanExecuteActivity returns true for every batch.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

public class SampleFlowCondition : FlowConditionScriptBase
{
    public override bool CanExecuteActivity(SCProcess batch)
    {
        return true;
    }
}
