/*
 * Initialize picks an assembly by where the code runs, finds the script class by name ignoring
 * case, creates it, routes its logging to progress and gives it a batch wrapper. It must run
 * before the Process methods, which wrap each WorkflowDocument or batch in a new SC wrapper and
 * call the matching script handler. When no class was found, _script stays null, so the event
 * methods do nothing and validation gives false.
 */
using System.Reflection;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.CodeAnalysis;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Activities.ZoneSelection
{
    /// <summary>
    /// Finds the zone-selection script class of the profile by name and forwards document and batch
    /// events to it, as the validation activity's helper does for validation scripts. Without a
    /// found class every event does nothing, and validation returns false.
    /// </summary>
    public class ScriptEventHelper
    {
        private ZoneSelectionScriptBase _script;

        public void Initialize(string name, IProgress<ProgressMessage> progress, int processId, IDocumentProcess docProcess, Guid projectId)
        {
            Type selectedClass = null;

            // In the Designer, advanced mode builds the scripts in memory on each call and
            // otherwise uses the compiled assembly. Elsewhere, an already loaded assembly is used.
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                if (Global.IsDesignerModeAdvanced)
                {
                    // .Result blocks until the build finishes, and any build exception arrives
                    // wrapped in an AggregateException.
                    BuildResult result = ScriptHandler.BuildInMemoryAsync(CancellationToken.None).Result;
                    if (result.InMemoryAssembly != null)
                    {
                        Assembly loadedAssembly = Assembly.Load(result.InMemoryAssembly, result.InMemorySymbolStore);
                        // Only the simple Name is compared, not the namespace, so when two
                        // exported types match, the first in enumeration order wins.
                        selectedClass = loadedAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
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
                // Matches the first loaded assembly whose full name contains the project id in
                // Guid's hyphenated lowercase form; Contains is case-sensitive.
                Assembly loadedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(projectId.ToString())) ?? throw new Exception("ScriptHandler assembly was not loaded");
                selectedClass = loadedAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            }

            if (selectedClass == null)
            {
                // A missing class is reported but does not throw; _script is left unset.
                progress.Report(new ProgressMessage($"Zone selection activity script {name} has no corresponding class in scripting solution", processId, ProgressTypes.Error));
                return;
            }

            // The cast throws if the class does not derive from ZoneSelectionScriptBase.
            _script = (ZoneSelectionScriptBase)Activator.CreateInstance(selectedClass);

            _script.SourceApplication = SourceApplications.ZoneSelectionActivity;
            // LogInfo messages are reported as ProgressTypes.Error, while LogMsg uses the
            // ProgressMessage default type.
            _script.LogInfo = s => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Error));
            _script.LogMsg = s => progress.Report(new ProgressMessage(s, processId));
            // This wrapper wraps the docProcess given here. The batch events build their own
            // wrapper from the batch they receive, so the script's Batch and the event argument
            // are separate objects.
            _script.Batch = new SCProcess();
            _script.Batch.Initialize(docProcess);
        }

        public void ProcessDocumentLoaded(WorkflowDocument doc)
        {
            _script?.Document_Loaded(new SCDocument(doc));
        }

        public bool ProcessDocumentValidated(WorkflowDocument doc)
        {
            // Gives false when no script was created.
            return _script?.Document_Validated(new SCDocument(doc)) ?? false;
        }

        public void ProcessBatchLoaded(IDocumentProcess batch)
        {
            if (_script != null)
            {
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
                // The script states carry the numbers of the activity states they share.
                _script.Batch_Closed(b, (SCProcessStates)state);
            }
        }
    }
}
