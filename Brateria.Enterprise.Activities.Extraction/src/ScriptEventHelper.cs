/*
 * Loads a user script class by name and forwards extraction and batch events to it. Initialize
 * looks for the class in one of three places: an in-memory build (advanced designer mode), the
 * designer's compilation assembly, or an already loaded assembly whose full name contains the
 * project id. The matching type is created as an ExtractionScriptBase, and its logging and Batch
 * are wired to the given progress reporter and process. Initialize must run before the event
 * methods; until a class has been found, _script stays null and every event method does nothing.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;
using System.Linq;
using System.Reflection;

namespace Brateria.Enterprise.Activities.Extraction;
public class ScriptEventHelper
{
    /// <summary>
    /// Set only by Initialize; a null value makes every event method a no-op.
    /// </summary>
    private ExtractionScriptBase _script;

    /// <summary>
    /// Name is matched against type names ignoring case; the first match wins.
    /// </summary>
    public void Initialize(string Name,
                        IProgress<ProgressMessage> progress,
                        int processId,
                        IDocumentProcess docProcess,
                        Guid projectId)
    {
        Type classtype = null;

        // The designer builds or compiles the scripts itself, while other hosts expect the script
        // assembly to already be loaded.
        if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
        {
            if (Global.IsDesignerModeAdvanced)
            {
                // Blocks the calling thread until the in-memory build finishes.
                var result = ScriptHandler.BuildInMemoryAsync(CancellationToken.None).Result;
                if (result.InMemoryAssembly != null)
                {
                    // A null assembly means the build failed, so the else branch raises the build
                    // error message instead.
                    Assembly scriptassembly = Assembly.Load(result.InMemoryAssembly, result.InMemorySymbolStore);
                    classtype = scriptassembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(Name,
                    StringComparison.InvariantCultureIgnoreCase));
                }
                else
                {
                    throw new Exception(ScriptHandler.GetBuildErrorMessage(result));
                }
            }
            else
            {
                Assembly scriptassembly = ScriptHandler.GetCompilationAssembly(CancellationToken.None).Result ?? throw new Exception("ScriptHandler assembly was not loaded");
                classtype = scriptassembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(Name,
                    StringComparison.InvariantCultureIgnoreCase));
            }
        }
        else
        {
            // Searches every assembly in the current AppDomain and takes the first whose full name
            // contains the project id.
            Assembly loadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
                                     .FirstOrDefault(p => p.FullName.Contains(projectId.ToString()))
                                     ?? throw new Exception("ScriptHandler assembly was not loaded");
            classtype = loadedAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(Name,
                StringComparison.InvariantCultureIgnoreCase));

        }

        // A missing class is reported as a normal progress message rather than an error, and the
        // event hooks then stay inactive.
        if (classtype == null)
        {
            progress.Report(new ProgressMessage("Extraction activity script " + Name + " has no corresponding class in scripting solution",
                                processId, ProgressTypes.Normal));

            return;
        }

        // Requires a public parameterless constructor; a type not derived from
        // ExtractionScriptBase makes this cast throw.
        _script = (ExtractionScriptBase)Activator.CreateInstance(classtype);
        _script.SourceApplication = SourceApplications.ExtractionActivity;
        // LogInfo and LogMsg report identically, as Normal messages under the same process id.
        _script.LogInfo = (s) => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Normal));
        _script.LogMsg = (s) => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Normal));
        // Batch wraps the process passed to Initialize; the batch event methods below build
        // separate wrappers for the process they receive.
        _script.Batch = new SCProcess();
        _script.Batch.Initialize(docProcess);
    }

    public void ProcessDocument_AfterExtract(WorkflowDocument doc)
    {
        _script?.Document_AfterExtract(new SCDocument(doc));
    }
    public void ProcessDocument_BeforeExtract(WorkflowDocument doc)
    {
        _script?.Document_BeforeExtract(new SCDocument(doc));
    }

    public void ProcessBatchLoaded(IDocumentProcess batch)
    {
        if (_script != null)
        {
            // Each call wraps the given batch in a new SCProcess instead of reusing _script.Batch.
            SCProcess process = new SCProcess();
            process.Initialize(batch);
            _script.Batch_Loaded(process);
        }
    }

    public void ProcessBatchClosed(IDocumentProcess batch)
    {
        if (_script != null)
        {
            SCProcess process = new SCProcess();
            process.Initialize(batch);
            _script.Batch_Closed(process);
        }
    }

    public void ProcessField_AfterExtract(WorkflowDocument doc, IExtractionResult field)
    {
        // Each call builds new SCDocument and SCExtractionResult wrappers around the given
        // document and field.
        if (_script == null) return;

        SCDocument scDocument = new SCDocument(doc);
        SCExtractionResult scResult = new SCExtractionResult();
        scResult.Initialize(field);
        _script.Field_AfterExtract(scDocument, scResult);
    }
}
