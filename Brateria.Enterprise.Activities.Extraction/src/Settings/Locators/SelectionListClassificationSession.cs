/*
 * Runs a user script's Document_AfterClassify hook once per document after a selection-list
 * locator classifies it, and stops the same locator from running again inside its own hook. Load
 * finds the class named by AfterClassifyScript in one of three places: an in-memory build, the
 * compilation assembly, or an already loaded project assembly. It wraps that class in a session
 * that sets up the script's batch, logging, cancellation, user and claim check. Complete builds an
 * SCSelectionListResult from the result's original values and the catalog's processes. It then
 * points the batch at the document, calls the hook, and publishes the validated snapshot with a
 * fingerprint. An AsyncLocal chain of frames records which project and locator are running on the
 * current async flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    public sealed class SelectionListClassificationSession
    {
        /// <summary>
        /// One entry in a per-flow stack of running locators; Parent is the frame that was active
        /// when this one was entered.
        /// </summary>
        private sealed record Frame(Guid ProjectId, Guid LocatorId, Frame Parent);

        /// <summary>
        /// AsyncLocal keeps the chain separate for each async flow, so runs on other flows do not
        /// see each other's frames.
        /// </summary>
        private static readonly AsyncLocal<Frame> Active = new();
        private readonly SelectionListScriptBase script; private readonly IDocumentProcess batch; private readonly CancellationToken ct;
        /// <summary>
        /// Documents whose hook has finished; read and written only under gate.
        /// </summary>
        private readonly HashSet<WorkflowDocument> completed = new();
        private readonly object gate = new(); private readonly string name, fingerprint; private readonly Guid projectId, locatorId;

        /// <summary>
        /// Walks from the innermost frame to the root and throws if this project and locator pair
        /// is already running anywhere in the chain.
        /// </summary>
        internal static void CheckRecursion(Guid project, Guid locator)
        {
            for (var frame = Active.Value; frame is not null; frame = frame.Parent)
                if (frame.ProjectId == project && frame.LocatorId == locator)
                    throw new ScriptException("Document_AfterClassify: recursive execution of the same SelectionListModelLocator is not allowed.");
        }

        public static IDisposable Enter(Guid project, Guid locator)
        {
            CheckRecursion(project, locator);
            var previous = Active.Value;
            Active.Value = new Frame(project, locator, previous);
            // Disposing restores the frame that was active at entry, so scopes must be disposed in
            // reverse order of entry.
            return new Scope(previous);
        }
        private sealed class Scope : IDisposable
        {
            private Frame previous;
            public Scope(Frame previous) => this.previous = previous;
            public void Dispose() => Active.Value = previous;
        }

        public SelectionListClassificationSession(SelectionListScriptBase script, IDocumentProcess batch,
            Guid projectId, Guid locatorId, IProgress<ProgressMessage> progress, int processId, CancellationToken ct,
            string? currentUser = null, Func<SCClaimTypesGeneral, bool>? hasGeneralClaim = null)
        {
            // A null script throws ArgumentNullException; a null batch throws ArgumentException
            // with its own message.
            this.script = script ?? throw new ArgumentNullException(nameof(script)); this.batch = batch ?? throw new ArgumentException("Document_AfterClassify requires a document process context.", nameof(batch));
            this.projectId = projectId; this.locatorId = locatorId; this.ct = ct;
            name = script.GetType().Name;
            // The fingerprint hashes the assembly's module version id plus the class's full name,
            // so it changes when a build yields a new module version id or another class is used.
            fingerprint = ModelJson.Hash(script.GetType().Assembly.ManifestModule.ModuleVersionId + "\n" + script.GetType().FullName);
            script.Batch = new SCProcess();
            script.Batch.Initialize(batch);
            script.CancellationToken = ct; script.SourceApplication = SourceApplications.SelectionListLocator; script.CurrentUser = currentUser;
            script.HasGeneralClaim = hasGeneralClaim;
            // progress may be null, in which case the log calls do nothing.
            script.LogMsg = s => progress?.Report(new ProgressMessage(s, processId, ProgressTypes.Obsolete));
            script.LogInfo = s => progress?.Report(new ProgressMessage(s, processId, ProgressTypes.Normal));
        }

        internal static SelectionListClassificationSession? Load(SelectionListModelLocator locator, IDocumentProcess batch,
            IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            // Returns null when no script is configured, so callers skip the hook.
            if (string.IsNullOrWhiteSpace(locator.AfterClassifyScript)) return null;
            try                    
            {
                Assembly? assembly;
                ct.ThrowIfCancellationRequested();
                if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
                {
                    if (Global.IsDesignerModeAdvanced)
                    {
                        var build = ScriptHandler.BuildInMemoryAsync(ct).GetAwaiter().GetResult();
                        if (build.InMemoryAssembly is null)
                        {
                            var errors = build.Diagnostic.Where(d => d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error).ToArray();
                            var first = errors.FirstOrDefault();
                            int line = first is null ? 0 : first.Location.GetLineSpan().StartLinePosition.Line + 1;
                            throw new ScriptException($"Script {locator.AfterClassifyScript}, event Document_AfterClassify, line {line}: {string.Join(Environment.NewLine, errors.Select(d => d.ToString()))}")
                            { Line = line };
                        }
                        assembly = Assembly.Load(build.InMemoryAssembly, build.InMemorySymbolStore);
                    }
                    else assembly = ScriptHandler.GetCompilationAssembly(ct).GetAwaiter().GetResult();
                }
                else assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName!.Contains(locator.ProjectId.ToString()));
                var type = assembly?.ExportedTypes.FirstOrDefault(t => t.Name.Equals(locator.AfterClassifyScript, StringComparison.OrdinalIgnoreCase));
                // Abstract classes and classes not deriving from SelectionListScriptBase are
                // rejected, as well as a missing class.
                if (type is null || type.IsAbstract || !typeof(SelectionListScriptBase).IsAssignableFrom(type))
                    throw new InvalidOperationException("No concrete SelectionListScriptBase class exists for the configured script.");
                return new SelectionListClassificationSession((SelectionListScriptBase)Activator.CreateInstance(type)!, batch,
                    locator.ProjectId, locator.Id, progress, processId, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (ScriptException) { throw; }
            catch (Exception ex) { throw Error(locator.AfterClassifyScript, ex); }
        }

        public void Complete(SelectionListModelLocatorResult result, SelectionListCatalog catalog)
        {
            // The lock serializes hooks on this session, which share the script instance, the
            // batch's SelectedDocument and the completed set.
            lock (gate)
            {
                ct.ThrowIfCancellationRequested();
                // This throw sits before the try, so a second call for the same document surfaces
                // as a plain InvalidOperationException, not a ScriptException.
                if (completed.Contains(result.Document)) throw new InvalidOperationException("Document_AfterClassify has already run for this document.");
                var previous = batch.SelectedDocument;
                try
                {
                    var selection = new SCSelectionListResult(SCSelectionListResult.FieldNames.ToDictionary(f => f, result.GetOriginalValue),
                        catalog.Processes.Select(p => new SCSelectionListMainProcess(p.ProcessKey, p.Code, p.Official.Title, p.SelectionListTitle)),
                        catalog.Processes.SelectMany(p => p.Subprocesses.Select(w => new SCSelectionListWorkProcess(w.SubprocessKey, w.SourceRecordId, w.Name, p.ProcessKey))));
                    batch.SelectedDocument = result.Document;
                    // If this locator is already the innermost frame, no frame is pushed;
                    // otherwise Enter pushes one and throws if the pair is running further out.
                    using var _ = Active.Value?.ProjectId == projectId && Active.Value?.LocatorId == locatorId ? null : Enter(projectId, locatorId);
                    script.Document_AfterClassify(new SCDocument(result.Document), selection);
                    // A cancellation during the hook is caught here, so nothing is published and
                    // the document is not marked complete.
                    ct.ThrowIfCancellationRequested();
                    var normalized = selection.ValidateAndSnapshot();
                    result.PublishScriptOutput(normalized, selection.Original, fingerprint, selection.ExplicitScriptAcceptance);
                    // Marked only after publishing succeeds, so a failed hook can be run again for
                    // the same document.
                    completed.Add(result.Document);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { throw Error(name, ex); }
                finally { batch.SelectedDocument = previous; }
            }
        }

        private static ScriptException Error(string name, Exception ex)
        {
            // The line is the first positive line number from a frame in a class named like the
            // script, or in a file under scripting/brateriascripting after backslashes are
            // normalized; otherwise it is 0.
            if (ex is TargetInvocationException && ex.InnerException is not null) ex = ex.InnerException;
            var stack = new System.Diagnostics.StackTrace(ex, true);
            int line = stack.GetFrames()?.Where(f => f.GetMethod()?.DeclaringType?.Name == name ||
                (f.GetFileName()?.Replace('\\', '/').Contains("scripting/brateriascripting/", StringComparison.OrdinalIgnoreCase) ?? false))
                .Select(f => f.GetFileLineNumber()).FirstOrDefault(n => n > 0) ?? 0;
            return new ScriptException($"Script {name}, event Document_AfterClassify, line {line}: {ex.Message}") { Line = line };
        }
    }
}
