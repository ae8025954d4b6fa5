/*
 * Runs a user-written script class as a workflow activity. Each call searches the assemblies
 * already loaded in the current AppDomain for one whose full name contains the profile's
 * ProjectId, then takes the exported type whose name matches the profile name, ignoring case, and
 * creates an instance of it. The instance receives the profile's properties as a dictionary and
 * the cancellation token. It also gets logging delegates that report through the progress sink,
 * tagged with the process id, and delegates that resolve text and paths through the field
 * populator against the current document process. Execute and ExecuteError follow the same steps
 * and differ only in the base class they cast to and the script method they call.
 */
using System;
using System.Threading;
using Brateria.Enterprise.Activities.Scripting.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Activities.Scripting;

using System.Collections.Generic;
using System.Linq;

public class Script(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : IActivity, IDisposable
{
    private readonly IProgress<ProgressMessage> _progress = progress;
    private readonly CancellationToken _ct = ct;
    private readonly int _processId = processId;

    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
        var settings = baseSettings as ScriptSettings;

        // Load the class definition plus the actual script
        var myAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(settings.ProjectId.ToString())) ?? throw new Exception("ScriptHandler assembly was not loaded");
        var objType = myAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(settings.Name, StringComparison.InvariantCultureIgnoreCase)) ?? throw new Exception($"Script activity {settings.Name} has no corresponding class in scripting solution");
        // A new instance is created on every call, so no script state carries over between
        // documents; the class needs a public parameterless constructor and must derive from
        // ActivityScriptBase, or CreateInstance or the cast throws.
        var obj = (ActivityScriptBase)Activator.CreateInstance(objType);

        // Get the properties
        var dict = new Dictionary<string, string>();
        // Dictionary.Add throws on a repeated key, so two properties with the same name make the
        // activity fail.
        settings.Properties.ForEach(p => { dict.Add(p.Name, p.Value); });

        // Set up the delegates
        obj.CancellationToken = _ct;
        obj.LogMsg = s => _progress.Report(new ProgressMessage(s, _processId));
        obj.LogInfo = s => _progress.Report(new ProgressMessage(s, _processId, ProgressTypes.Normal));
        obj.GetValueAsPath = s => pop.ConvertPath(s, docProcess);
        obj.GetValueAsText = s => pop.ConvertText(s, docProcess);

        var res = false;

        var batch = new SCProcess();
        // The script sees the document process only through this wrapper, which is both set on
        // obj.Batch and passed as the first argument.
        batch.Initialize(docProcess);
        obj.Batch = batch;
        res = obj.Execute(batch, dict);

        return res;
    }

    public bool ExecuteError(IDocumentProcess docProcess, SettingsProfile baseSettings, IActivityContainer containerSrc, Exception ex, bool isGlobalError, IFieldPopulator pop)
    {
        var settings = baseSettings as ScriptSettings;

        // Load the class definition plus the actual script
        var myAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(settings.ProjectId.ToString())) ?? throw new Exception("ScriptHandler assembly was not loaded");
        var objType = myAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(settings.Name, StringComparison.InvariantCultureIgnoreCase)) ?? throw new Exception($"Script activity {settings.Name} has no corresponding class in scripting solution");
        // Error scripts must derive from ActivityErrorScriptBase instead, so a normal activity
        // class configured here fails the cast.
        var obj = (ActivityErrorScriptBase)Activator.CreateInstance(objType);

        // Get the properties
        var dict = new Dictionary<string, string>();
        settings.Properties.ForEach(p => { dict.Add(p.Name, p.Value); });

        // Set up the delegates
        obj.CancellationToken = _ct;
        obj.LogMsg = s => _progress.Report(new ProgressMessage(s, _processId));
        obj.LogInfo = s => _progress.Report(new ProgressMessage(s, _processId, ProgressTypes.Normal));
        obj.GetValueAsPath = s => pop.ConvertPath(s, docProcess);
        obj.GetValueAsText = s => pop.ConvertText(s, docProcess);

        var res = false;

        var batch = new SCProcess();
        batch.Initialize(docProcess);
        obj.Batch = batch;
        // The failing container's name and settings name, the exception and the global-error flag
        // are handed to the script, and its return value becomes the result.
        res = obj.ExecuteOnError(batch, dict, containerSrc.Name, containerSrc.SettingsName, ex, isGlobalError);

        return res;
    }

    public void Dispose()
    {
    }
}
