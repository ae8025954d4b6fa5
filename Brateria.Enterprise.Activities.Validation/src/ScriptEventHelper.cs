/*
 * Binds a validation script class to workflow document and batch events. Initialize finds the
 * exported type whose name matches case-insensitively, taking it from a fresh in-memory build in
 * advanced designer mode, from the compiled assembly in other designer modes, or otherwise from an
 * already loaded assembly whose full name contains the project id. It then creates the instance,
 * routes its logging to progress reports and attaches a batch wrapper. The Process methods wrap
 * their arguments in scripting objects and forward them; before a successful Initialize they do
 * nothing.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.CodeAnalysis;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Activities.Validation;

public class ScriptEventHelper
{
    /// <summary>
    /// Stays null until Initialize finds a matching class; every event method checks it.
    /// </summary>
    ValidationScriptBase _script;

    public void Initialize(string name, IProgress<ProgressMessage> progress, int processId, IDocumentProcess docProcess,Guid projectId)
    {
        Type selectedClass = null;

        if (Global.ExecutingAssembly==ExecutingAssembly.Designer)
        {
            if (Global.IsDesignerModeAdvanced)
            {
                // Blocks on the asynchronous build; a failed build throws with the build's error
                // message.
                BuildResult result =ScriptHandler.BuildInMemoryAsync(CancellationToken.None).Result;
                if (result.InMemoryAssembly != null)
                {
                    Assembly loadedAssembly = Assembly.Load(result.InMemoryAssembly, result.InMemorySymbolStore);
                    selectedClass = loadedAssembly.ExportedTypes.FirstOrDefault(p=>p.Name.Equals(name,StringComparison.InvariantCultureIgnoreCase));
                }
                else
                {
                    throw new Exception(ScriptHandler.GetBuildErrorMessage(result));
                }
            }
            else
            {
                Assembly compiledAssembly = ScriptHandler.GetCompilationAssembly(CancellationToken.None).Result ?? throw new Exception("ScriptHandler assembly was not loaded");
                selectedClass = compiledAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            }
        }
        else
        {
            // The first loaded assembly whose full name contains the project id is used.
            Assembly loadedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(projectId.ToString())) ?? throw new Exception("ScriptHandler assembly was not loaded");
            selectedClass = loadedAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        }

        if (selectedClass == null)
        {
            // A missing class is reported rather than thrown, leaving _script null so later events
            // are ignored.
            progress.Report(new ProgressMessage($"Validation activity script {name} has no corresponding class in scripting solution", processId, ProgressTypes.Error));
            return;
        }

        // The cast throws if the matching type does not derive from ValidationScriptBase.
        _script = (ValidationScriptBase)Activator.CreateInstance(selectedClass);

        _script.SourceApplication = SourceApplications.ValidationActivity;
        // LogInfo messages are reported with the Error progress type, while LogMsg uses the
        // default type.
        _script.LogInfo = s => progress.Report(new ProgressMessage(s, processId,ProgressTypes.Error));
        _script.LogMsg = s => progress.Report(new ProgressMessage(s, processId));
        _script.Batch = new SCProcess();
        _script.Batch.Initialize(docProcess);
    }

    public void ProcessDocumentLoaded(WorkflowDocument doc)
    {
        _script?.Document_Loaded(new SCDocument(doc));
    }

    public bool ProcessDocumentValidated(WorkflowDocument doc)
    {
        // With no script loaded the document counts as not validated.
        return _script?.Document_Validated(new SCDocument(doc)) ?? false;
    }

    public void ProcessBatchLoaded(IDocumentProcess batch)
    {

        if (_script != null)
        {
            // Each batch event gets its own new SCProcess wrapper, separate from the Batch set in
            // Initialize.
            SCProcess b = new();
            b.Initialize(batch);
            _script.Batch_Loaded(b);
        }
    }

    public void ProcessBatchClosed(IDocumentProcess batch, ActivityStates state)
    {

        if (_script != null)
        {
            SCProcess b = new();
            b.Initialize(batch);
            // The state is cast directly, so both enums must share numeric values.
            _script.Batch_Closed(b, (SCProcessStates)state);
        }
    }

}
