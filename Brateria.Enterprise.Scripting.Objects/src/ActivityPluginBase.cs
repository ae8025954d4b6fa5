/*
 * Base for plugin activities that run against a batch with a settings profile instead of a
 * property dictionary.
 */
using System;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common;
using Settings = Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Scripting.Objects;

public abstract partial class ActivityPluginBase : ScriptBase, IActivity, IDisposable {
#pragma warning disable CS0649
    /// <summary>
    /// Nothing in this class assigns these delegates, so they stay null until set from outside.
    /// </summary>
    public Func<string, string> GetValueAsPath;
    public Func<string, string> GetValueAsText;
#pragma warning restore CS0649

    public abstract bool Execute(SCProcess batch, Settings.SettingsProfile settings);
}
