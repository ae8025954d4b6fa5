/*
 * An error script whose ExecuteOnError ignores the batch, properties, source activity and profile
 * names, exception and global flag, and returns true.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

public class SampleActivityError : ActivityErrorScriptBase
{
    public override bool ExecuteOnError(SCProcess batch, Dictionary<string, string> properties, string srcActivityName, string srcProfileName, Exception ex, bool isGlobalError)
    {
        return true;
    }
}
