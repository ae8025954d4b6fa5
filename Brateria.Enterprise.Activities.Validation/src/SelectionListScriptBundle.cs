/*
 * Pins the C# scripts of a selection-list profile into one compiled assembly, then later rebuilds
 * runnable instances from those bytes alone. Capture walks the profile's component graph and
 * gathers each non-blank validation, field-formatter and validation-rule script. It compiles them
 * together deterministically and stores the output, along with copies of every referenced assembly
 * that lives outside the application and framework folders. Load later loads those bytes once per
 * process, swaps the profile's script formatters and rules for wrappers that instantiate pinned
 * types, and returns the pinned validation script. Three serializable classes hold field names and
 * outcome settings used by the selection-list step.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Activities.Validation.Settings;

/// <summary>
/// Self-contained copy of every C# validation unit reachable from a selection-list profile. The bytes are
/// stored with the job, so later changes to the scripts cannot alter an already-approved decision.
/// </summary>
public sealed class SelectionListScriptBundle
{
    /// <summary>
    /// Derived in Capture from the first 16 bytes of a SHA-256 over the sorted script sources plus
    /// each bundled dependency's name and hash, so identical inputs give the same id; it also names
    /// the emitted assembly.
    /// </summary>
    public Guid RuntimeId { get; set; }
    /// <summary>
    /// Output of a deterministic Release build; Load hashes these bytes to key its process-wide
    /// cache.
    /// </summary>
    public byte[] Assembly { get; set; }
    /// <summary>
    /// Keyed by simple assembly name, matched without case; ScriptContext serves these bytes when
    /// the pinned assembly asks for a reference by that name.
    /// </summary>
    public Dictionary<string, byte[]> Dependencies { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Depth-first walk with an explicit stack that yields the profile, its document template's
    /// children and every descendant reached from them.
    /// </summary>
    static IEnumerable<IItemsCopyPaste> Components(ValidationSettings profile)
    {
        var seen = new HashSet<IItemsCopyPaste>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<IItemsCopyPaste>();
        pending.Push(profile);
        foreach (var child in profile.DocumentTemplate.GetChildComponents())
        {
            pending.Push(child);
        }

        while (pending.TryPop(out var component))
        {
            // Add returns false for a component already yielded, so shared children appear once
            // and a cycle cannot loop forever.
            if (!seen.Add(component))
            {
                continue;
            }

            yield return component;
            foreach (var child in component.GetChildComponents())
            {
                pending.Push(child);
            }
        }
    }

    /// <summary>
    /// Returns null when no component carries script text, and throws InvalidDataException listing
    /// up to ten compiler errors when the scripts don't build.
    /// </summary>
    public static SelectionListScriptBundle Capture(ValidationSettings profile)
    {
        // Components that aren't one of the three script types map to default, whose null text the
        // filter removes; Distinct compares the whole tuple, so the same name, folder and text
        // reached twice is compiled once.
        var scripts = Components(profile)
            .Select(x => x switch
            {
                ValidationSettings script => (script.Name, "Validation", script.StoredScript),
                FieldFormatterScript script => (script.Name, "FieldFormatters", script.StoredScript),
                ValidationRuleScript script => (script.Name, "ValidationRules", script.StoredScript),
                _ => default
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.Item3)).Distinct().ToList();
        if (scripts.Count == 0)
        {
            return null;
        }

        using var workspace = new AdhocWorkspace();
        // A project supplied by ScriptHandler is used as is; otherwise a new project references
        // every loaded non-dynamic assembly with a file location, plus the assembly defining
        // ValidationScriptBase.
        var project = ScriptHandler.Project
            ?? workspace.AddProject("SelectionList", LanguageNames.CSharp)
                .WithParseOptions(new CSharpParseOptions(LanguageVersion.Latest, DocumentationMode.Parse))
                .AddMetadataReferences(AppDomain.CurrentDomain.GetAssemblies()
                    .Append(typeof(ValidationScriptBase).Assembly)
                    .Distinct()
                    .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location))
                    .Select(a => MetadataReference.CreateFromFile(a.Location)));
        foreach (var script in scripts)
        {
            // Removing any document with the same file name in the same folder makes the captured
            // text replace what the project already held, so no type is declared twice.
            foreach (var existing in project.Documents
                .Where(d => d.Name == $"{script.Item1}.cs" && d.Folders.Contains(script.Item2)).ToArray())
            {
                project = project.RemoveDocument(existing.Id);
            }

            project = project.AddDocument($"{script.Item1}.cs", SourceText.From(script.Item3), new[] { script.Item2 }).Project;
        }
        project = ScriptHandler.ApplyDefaultUsingOptions(project);
        // Sorting by document name makes the hashed text independent of traversal order; every
        // document in the project is included, not only the captured scripts.
        var source = string.Join("\n", project.Documents.OrderBy(d => d.Name).Select(d => d.GetTextAsync().GetAwaiter().GetResult().ToString()));
        var bundle = new SelectionListScriptBundle();
        var runtimeRoot = Path.GetFullPath(AppContext.BaseDirectory);
        var frameworkRoot = Path.GetDirectoryName(typeof(object).Assembly.Location);
        // Only references outside the application base directory and the runtime framework
        // directory are copied into the bundle; the rest are not stored and resolve from the
        // running process.
        foreach (var reference in project.MetadataReferences.OfType<PortableExecutableReference>())
        {
            var file = reference.FilePath;
            if (file is not null && !Path.GetFullPath(file).StartsWith(runtimeRoot, StringComparison.OrdinalIgnoreCase)
                && !Path.GetFullPath(file).StartsWith(frameworkRoot, StringComparison.OrdinalIgnoreCase))
            {
                var bytes = File.ReadAllBytes(file);
                var name = AssemblyName.GetAssemblyName(file).Name;
                bundle.Dependencies[name] = bytes;
                // Appending each dependency's name and hash means a changed referenced assembly
                // yields a different RuntimeId even when the scripts are unchanged.
                source += $"\n{name}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))}";
            }
        }
        // The hash is 32 bytes; bytes 0 to 15 become the Guid, which then names the assembly
        // "SelectionList_" followed by that Guid.
        bundle.RuntimeId = new Guid(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(source)).AsSpan(0, 16));
        // Deterministic Release output means recompiling the same sources and references gives the
        // same bytes, so Load's hash key stays stable.
        project = project.WithAssemblyName($"SelectionList_{bundle.RuntimeId}")
            .WithCompilationOptions((project.CompilationOptions as CSharpCompilationOptions ?? new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary))
                .WithOutputKind(OutputKind.DynamicallyLinkedLibrary).WithOptimizationLevel(OptimizationLevel.Release).WithDeterministic(true));
        using var output = new MemoryStream();
        var result = project.GetCompilationAsync().GetAwaiter().GetResult().Emit(output);
        if (!result.Success)
        {
            throw new InvalidDataException("Selection-list scripts cannot be pinned: " + string.Join("; ",
                result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Take(10)));
        }
        bundle.Assembly = output.ToArray();

        return bundle;
    }

    /// <summary>
    /// Process-wide cache keyed by hex SHA-256 of the assembly bytes; the Lazy wrapper makes
    /// concurrent first calls share one load instead of loading the same bytes into several
    /// contexts.
    /// </summary>
    static readonly ConcurrentDictionary<string, Lazy<Assembly>> Loaded = new();

    /// <summary>
    /// Produces instances from the captured assembly only, replacing the profile's script formatters and rules
    /// with pinned copies.
    /// </summary>
    public ValidationScriptBase Load(ValidationSettings profile, string actor, CancellationToken ct)
    {
        // Equal bytes held by different bundle instances map to one loaded assembly.
        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Assembly));
        var assembly = Loaded.GetOrAdd(id, _ => new Lazy<Assembly>(() =>
        {
            // Each cached assembly gets its own non-collectible context, so it stays loaded for
            // the life of the process.
            var context = new ScriptContext(Dependencies);
            return context.LoadFromStream(new MemoryStream(this.Assembly, writable: false));
        })).Value;

        // Matches an exported type by name ignoring case and by base type; no match throws
        // InvalidDataException, and more than one match makes SingleOrDefault throw.
        Type FindRequired(string name, Type parent) => assembly.ExportedTypes
            .SingleOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && parent.IsAssignableFrom(t))
            ?? throw new InvalidDataException($"Pinned script '{name}' was not found.");

        // The profile passed in is modified: formatter and rule scripts on each field are replaced
        // before the validation type is looked up, so this happens even when the method then
        // returns null.
        foreach (var field in profile.DocumentValFields)
        {
            if (field.StoredFieldFormatter is FieldFormatterScript formatter)
            {
                field.StoredFieldFormatter = new PinnedFormatter(FindRequired(formatter.Name, typeof(FieldFormatterScriptBase)), actor)
                {
                    Id = formatter.Id, Name = formatter.Name
                };
            }
            // Both rule slots go through the same wrapper; rules that aren't scripts pass through
            // unchanged.
            field.StoredValidationRule = Pinned(field.StoredValidationRule);
            field.StoredValidationRule2 = Pinned(field.StoredValidationRule2);
        }
        // Copies Id, Name and both flags so the wrapper carries the same settings as the script
        // rule it replaces.
        ValidationRuleBase Pinned(ValidationRuleBase rule) => rule is ValidationRuleScript current
            ? new PinnedRule(FindRequired(current.Name, typeof(ValidationRuleScriptBase)), actor)
            {
                Id = current.Id, Name = current.Name, AllowEmptyField = current.AllowEmptyField,
                MakeSuspiciousValid = current.MakeSuspiciousValid
            }
            : rule;

        // Null when the pinned assembly has no validation type named after the profile, for
        // example when only formatter or rule scripts were captured.
        Type validationType = assembly.ExportedTypes.SingleOrDefault(t => t.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase) && typeof(ValidationScriptBase).IsAssignableFrom(t));
        if (validationType is null)
        {
            return null;
        }

        var script = (ValidationScriptBase)Activator.CreateInstance(validationType);
        script.SourceApplication = SourceApplications.Telemetry;
        script.CurrentUser = actor;
        script.CancellationToken = ct;
        // Log output from the top-level validation script is discarded.
        script.LogInfo = _ => { };
        script.LogMsg = _ => { };
        return script;
    }

    /// <summary>
    /// Supplies bundled dependency bytes by simple name; returning null for any other name lets the
    /// runtime fall back to the default load context.
    /// </summary>
    sealed class ScriptContext(Dictionary<string, byte[]> dependencies) : AssemblyLoadContext(isCollectible: false)
    {
        protected override Assembly Load(AssemblyName name) =>
            dependencies.TryGetValue(name.Name, out var bytes) ? LoadFromStream(new MemoryStream(bytes, writable: false)) : null;
    }

    /// <summary>
    /// Creates a fresh script instance on every call, so no script state carries between formatted
    /// values.
    /// </summary>
    sealed class PinnedFormatter(Type type, string actor) : FieldFormatterBase
    {
        public override FieldFormatterTypes FieldFormatterType => FieldFormatterTypes.Script;

        public override string FormatValue(string value, Action<string> logMsg, Action<string> logInfo,
            CancellationToken ct, SrcApplications source)
        {
            var script = (FieldFormatterScriptBase)Activator.CreateInstance(type);
            script.LogMsg = logMsg;
            script.LogInfo = logInfo;
            script.CurrentUser = actor;
            script.CancellationToken = ct;
            script.SourceApplication = SourceApplications.Telemetry;
            var result = script.FormatField(value);
            // An invalid result surfaces as an InvalidOperationException carrying the script's
            // error description, not as a returned value.
            if (!result.IsValid)
            {
                throw new InvalidOperationException(result.ErrorDescription);
            }
            return result.FormattedValue;
        }
    }

    /// <summary>
    /// Like PinnedFormatter, this instantiates the pinned type afresh on each call; it reports its
    /// type as full validation.
    /// </summary>
    sealed class PinnedRule(Type type, string actor) : ValidationRuleBase
    {
        public override ValidationRuleTypes ValidationRuleType => ValidationRuleTypes.FullValidation;

        public override IValidationRuleResult Execute(WorkflowDocument doc, IExtractionResult field,
            int processId, IProgress<ProgressMessage> progress, CancellationToken ct, SrcApplications source,
            IDocumentProcess context, IValidationRuleField subField = null)
        {
            var script = (ValidationRuleScriptBase)Activator.CreateInstance(type);
            script.CurrentUser = actor;
            script.CancellationToken = ct;
            script.SourceApplication = SourceApplications.Telemetry;
            // Script messages go to the progress sink tagged with the process id, with LogMsg
            // reported as Normal and LogInfo as Obsolete.
            script.LogMsg = message => progress.Report(new ProgressMessage(message, processId, ProgressTypes.Normal));
            script.LogInfo = message => progress.Report(new ProgressMessage(message, processId, ProgressTypes.Obsolete));
            var sc = new SCExtractionResult();
            sc.Initialize(field);
            var scriptResult = script.Validate(new SCDocument(doc), sc);
            foreach (var alternative in field.Alternatives)
            {
                // ??= fills only alternatives with no verdict yet, so one already marked true or
                // false keeps it; the error text goes only onto those that end up false.
                alternative.IsValidationRuleValid ??= scriptResult.IsValid;
                if (alternative.IsValidationRuleValid == false)
                {
                    alternative.ErrDescription = scriptResult.ErrorDescription;
                }
            }
            // Passes unless any alternative is false. Example: verdicts [null, true] and a failing
            // script give [false, true], so the result fails; with no alternatives it passes
            // whatever the script returned.
            return new ValidationRuleResult(field.Alternatives.All(a => a.IsValidationRuleValid != false), scriptResult.ErrorDescription);
        }
    }
}

/// <summary>
/// Names the source fields read for one selection-list candidate, plus the scale of its score;
/// every field name defaults to an empty string.
/// </summary>
[Serializable]
public sealed class SelectionListCandidateMapping
{
    public string ClassKeyField { get; set; } = "";
    public string SubclassKeyField { get; set; } = "";
    public string WorkProcessStatusField { get; set; } = "";
    public string WorkProcessReasonField { get; set; } = "";
    public string ScoreField { get; set; } = "";
    public SelectionListScoreScale ScoreScale { get; set; }
}

/// <summary>
/// An outcome described by a code and a display label, both empty by default, with a flag for
/// whether an explanation is required.
/// </summary>
[Serializable]
public sealed class SelectionListOtherOutcome
{
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
    public bool RequiresExplanation { get; set; }
}

/// <summary>
/// Target field names for selection-list results; each defaults to a name under the
/// "SelectionList." prefix, so a profile has to set only the ones it renames.
/// </summary>
[Serializable]
public sealed class SelectionListOutputMapping
{
    public string ClassKeyField { get; set; } = "SelectionList.ProcessKey";
    public string SubclassKeyField { get; set; } = "SelectionList.SubprocessKey";
    public string ValuationRuleIdField { get; set; } = "SelectionList.ValuationRuleId";
    public string ValuationActionField { get; set; } = "SelectionList.ValuationAction";
    public string RetentionPeriodField { get; set; } = "SelectionList.RetentionPeriod";
    public string RetentionTriggerField { get; set; } = "SelectionList.RetentionTrigger";
    public string OtherOutcomeField { get; set; } = "SelectionList.OtherOutcome";
    public string ExplanationField { get; set; } = "SelectionList.Explanation";
    public string OriginalValuationActionField { get; set; } = "SelectionList.OriginalValuationAction";
    public string HotspotField { get; set; } = "SelectionList.Hotspot";
    public string HotspotCodeField { get; set; } = "SelectionList.HotspotCode";
    public string HotspotExplanationField { get; set; } = "SelectionList.HotspotExplanation";
    public string LegalHoldField { get; set; } = "SelectionList.LegalHold";
    public string LegalHoldExplanationField { get; set; } = "SelectionList.LegalHoldExplanation";
    public string DoubtField { get; set; } = "SelectionList.Doubt";
    public string AnonymizeField { get; set; } = "SelectionList.Anonymize";
    public string PublicationField { get; set; } = "SelectionList.Publication";
    public string PublicationCodeField { get; set; } = "SelectionList.PublicationCode";
    public string DeviationReasonField { get; set; } = "SelectionList.DeviationReason";
    public string DestructionSuspendedField { get; set; } = "SelectionList.DestructionSuspended";
    public string AnonymizationProcessStepField { get; set; } = "SelectionList.AnonymizationProcessStep";
    public string PublicationProcessStepField { get; set; } = "SelectionList.PublicationProcessStep";
}
