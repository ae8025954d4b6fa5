/*
 * Chooses the outgoing route of a flow condition step by testing the configured routes in list
 * order and returning the Id of the first that matches, or Guid.Empty when none does. A route of
 * type None always matches. An ExtractionField route finds the extraction result by
 * case-insensitive field name, formats a cloned copy and matches only when the route's validation
 * rule reports IsValidAny. A Script route instantiates the named class from the loaded project
 * scripting assembly and uses its CanExecuteActivity answer. The progress reporter, process id and
 * cancellation token from the constructor are handed to formatters, validation rules and scripts.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Condition.Settings;
using Brateria.Enterprise.Activities.Condition.Settings.ConditionTypes;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Activities.Condition;

public class Conditionhandler
{
    /// <summary>
    /// Receives the notice for a missing extraction field and the log output of condition scripts.
    /// </summary>
    private readonly IProgress<ProgressMessage> _progress;
    private readonly int _processId;
    private readonly CancellationToken _ct;

    public Conditionhandler(IProgress<ProgressMessage> progress, int processId, CancellationToken ct )
    {
        _progress = progress;
        _processId = processId;
        _ct = ct;
    }

    /// <summary>
    /// Route order decides ties: a None route placed first hides every later route. Example: Routes
    /// [A (ExtractionField, rule fails), B (None)] returns B.Id, and an empty Routes list returns
    /// Guid.Empty.
    /// </summary>
    public Guid Execute(IDocumentProcess docProcess, FlowConditionSettings settings, IFieldPopulator pop)
    {
        foreach (var route in settings.Routes)
            if (IsMatch(route, docProcess, settings))
                return route.Id;
        return Guid.Empty; //valid return, means no route matched
    }

    /// <summary>
    /// Returns false for a non-matching route, but throws when extraction results are absent, the
    /// scripting assembly or class cannot be found, or the condition type is unknown; such an
    /// exception stops Execute from testing later routes.
    /// </summary>
    bool IsMatch (FlowConditionRoute route, IDocumentProcess docProcess, FlowConditionSettings settings)
    {
        switch (route.FlowConditionType)
        {
            case FlowConditionTypes.None: return true;
            case FlowConditionTypes.ExtractionField:
                // Relies on FlowConditionTypeObject being a FlowConditionTypeField, which
                // FlowConditionRoute.UpdateFlowConditionType creates for this type.
                var classTypeField = route.FlowConditionTypeObject as FlowConditionTypeField;
                if (docProcess.ExtractionResults!=null)
                {
                    // Both names are lowercased, so "InvoiceDate" matches a result named
                    // "invoicedate"; if several results share a name, the first wins.
                    IExtractionResult? fieldResult = docProcess.ExtractionResults.Results.FirstOrDefault(p =>
                        p.ExtractionField.Name.ToLower().Equals(classTypeField.ExtractionFieldName.ToLower()));
                    if (fieldResult != null)
                    {
                        // The formatter and the validation rule work on this copy, not on fieldResult
                        // itself.
                        var workingResult = ObjectCopier.Clone<ExtractionResult>(fieldResult as ExtractionResult);

                        //format value (e.g. remove spaces from date)
                        if (!string.IsNullOrWhiteSpace(workingResult.Value) && classTypeField.Formatter != null)
                        {
                            // A formatter that throws (for example on a value it cannot convert)
                            // makes the route a non-match instead of failing the step.
                            try
                            {
                                classTypeField.Formatter.Execute(null, workingResult, _processId, _progress, _ct,
                                    SrcApplications.Other);
                            }
                            catch(Exception)
                            {
                                return false; //possibly convert to date error
                            }
                        }

                        // With no validation rule the route cannot match, even when the field
                        // exists and formats cleanly.
                        if (classTypeField.ValidationRule != null &&
                            classTypeField.ValidationRule.Execute(null, workingResult, _processId, _progress, _ct,
                                SrcApplications.Other, docProcess, null).IsValidAny)
                            return true;
                    }
                    else
                    {
                        // The missing field is only reported; control falls through to return
                        // false, so the next route is tried.
                        _progress.Report(new ProgressMessage("Extractionfield " + classTypeField.ExtractionFieldName + " does not exist and will be ignored"));
                    }
                }
                else throw new Exception("Extraction results do not exist, please perform extraction before this process step.");
                // Reached for a missing field, a failed or absent validation rule, or an invalid
                // result.
                return false;
            case FlowConditionTypes.Script:
                // The scripting assembly is the first assembly loaded in the current AppDomain
                // whose full name contains the project id's string form.
                var classTypeScript = route.FlowConditionTypeObject as FlowConditionTypeScript;

                //get scripting dll
                Assembly? scriptAssembly = AppDomain
                    .CurrentDomain
                    .GetAssemblies().FirstOrDefault(p => p.FullName.Contains(settings.ProjectId.ToString()))
                                           ?? throw new Exception("ScriptHandler assembly was not loaded");

                //correct type
                Type type = scriptAssembly.ExportedTypes
                                .FirstOrDefault(p => p.Name.Equals(classTypeScript.ScriptClass,
                                    StringComparison.InvariantCultureIgnoreCase))
                            ?? throw new Exception("Script activity condition '" + classTypeScript.ScriptClass +
                                                   "' has no corresponding class in scripting solution");
                // The class is found by case-insensitive simple name among exported types;
                // CreateInstance needs a public parameterless constructor, and the cast throws if
                // the class does not derive from FlowConditionScriptBase.
                var script = (FlowConditionScriptBase)Activator.CreateInstance(type);
                // Both log delegates tag messages with the process id; LogInfo reports them as
                // Normal and LogMsg as Message.
                script.LogInfo = s => _progress.Report(new ProgressMessage(s, _processId, ProgressTypes.Normal));
                script.LogMsg = s => _progress.Report(new ProgressMessage(s, _processId, ProgressTypes.Message));
                script.CancellationToken = _ct;
                script.Batch = new SCProcess();
                script.Batch.Initialize(docProcess);
                script.ConditionName = settings.Name;
                script.RouteName = route.Name;

                bool conditionExecutes = false;
                // CanExecuteActivity receives a separate SCProcess initialised from the same
                // document process as script.Batch.
                var proc = new SCProcess();
                proc.Initialize(docProcess);
                conditionExecutes = script.CanExecuteActivity(proc);
                return  conditionExecutes;
            // Any enum value without a case above ends here.
            default: throw new Exception("Invalid activity condition type: " + route.FlowConditionType);
        }
    }
}
