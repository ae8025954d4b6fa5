/*
 * Base for scripts run when an activity fails, given the batch, properties, source activity and
 * profile names, the exception, and a global-error flag.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Scripting.Objects;

public abstract class ActivityErrorScriptBase : ScriptBase {
#pragma warning disable CS0649
    public Func<string, string> GetValueAsPath;
    public Func<string, string> GetValueAsText;
#pragma warning restore CS0649

    public abstract bool ExecuteOnError(SCProcess batch, Dictionary<string, string> properties, string srcActivityName, string srcProfileName, Exception ex, bool isGlobalError);
}
