/*
 * Base for activity scripts that run against a batch with a string property dictionary and two
 * lookup delegates set from outside.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Scripting.Objects;

public abstract class ActivityScriptBase : ScriptBase {
#pragma warning disable CS0649
    public Func<string, string> GetValueAsPath;
    public Func<string, string> GetValueAsText;
#pragma warning restore CS0649

    public abstract bool Execute(SCProcess batch, Dictionary<string, string> properties);
}
