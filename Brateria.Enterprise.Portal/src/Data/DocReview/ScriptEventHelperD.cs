/*
 * Runs the project's validation-script event handlers for document review. Each Process method
 * looks in the loaded script assembly for an exported type whose name matches scriptName, ignoring
 * case. It creates a fresh ValidationScriptBase from that type, initializes it, gives it an
 * SCProcess wrapping the process and calls one event. A missing type is skipped quietly, while a
 * missing assembly throws. After document events, results flagged IsValidationFieldRefreshRequired
 * have their flags cleared, and most of these events also raise RefreshFields first. Dispose drops
 * references and unloads the script load context.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting.Objects;
using Serilog;
using System;
using System.Linq;

namespace Brateria.Enterprise.Portal.Data.DocReview
{
    internal class ScriptEventHelperD : ScriptEventHelperBase
    {
        /// <summary>
        /// Tags script calls from this helper as coming from the document review module.
        /// </summary>
        public ScriptEventHelperD(DocReviewBatchViewModel parent) : base(parent)
        {
            SourceApplication = SourceApplications.DocumentReviewModule;
        }

        // Callback to update left side fields
        public event Action RefreshFields;

        /// <summary>
        /// Runs Document_Loaded. Refresh flags are cleared without raising RefreshFields, because
        /// LoadDocument builds the fields right after this call. Errors are logged, reported
        /// through Parent.SendError and rethrown.
        /// </summary>
        protected internal override void ProcessDocumentLoaded(WorkflowDocument doc, string scriptName)
        {
            // In the designer build no script runs and the method returns at once.
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer) return;

            if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

            // The match ignores case and the first matching type wins; with no match, nothing
            // runs.
            var t = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
            if (t == null) return;

            // A new script instance is created for each event, so no instance state carries over
            // between calls.
            var s = (ValidationScriptBase)Activator.CreateInstance(t);
            InitializeScriptBase(s);

            s.Batch = new SCProcess();
            s.Batch.Initialize(DocProcess);
            try
            {
                s.Document_Loaded(new SCDocument(doc));
                // The flags are cleared only when at least one of them is set.
                if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired == true))
                    doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error executing script in 'Document_Loaded' event");
                Parent.SendError(nameof(Resources.Pages.ZoneSelectionStrings.Message_Error_Script), ["Document_Loaded"], "");
                // Rethrowing makes LoadDocument stop before it builds the fields.
                throw;
            }
        }

        protected internal override void ProcessDocumentValidated(WorkflowDocument doc, string scriptName)
        {
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer) return;

            if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

            var t = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
            if (t == null) return;

            var s = (ValidationScriptBase)Activator.CreateInstance(t);
            InitializeScriptBase(s);

            s.Batch = new SCProcess();
            s.Batch.Initialize(DocProcess);
            try
            {
                s.Document_Validated(new SCDocument(doc));
                if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired == true))
                {
                    // RefreshFields is raised before the flags are cleared, so handlers can still
                    // see which results asked for a refresh.
                    RefreshFields.Invoke();
                    doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error executing script in 'Document_Validated' event");
                throw;
            }
        }

        /// <summary>
        /// Returns the preventReclassify value the script leaves in its ref parameter, which starts
        /// as false. It also returns false when no script runs.
        /// </summary>
        internal bool ProcessBeforeDocumentReclassified(WorkflowDocument doc, string scriptName, string newType)
        {
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer) return false;

            if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

            var t = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
            if (t == null) return false;

            var s = (ValidationScriptBase)Activator.CreateInstance(t);
            InitializeScriptBase(s);

            s.Batch = new SCProcess();
            s.Batch.Initialize(DocProcess);
            try
            {
                var preventReclassify = false;
                s.Document_BeforeReclassified(new SCDocument(doc),newType,ref preventReclassify);
                if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired == true))
                {
                    RefreshFields.Invoke();
                    doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
                }
                return preventReclassify;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error executing script in 'Document_BeforeReclassified' event");
                throw;
            }
        }
        /// <summary>
        /// Same steps as the before-event, passing the old type name. Errors are logged and
        /// rethrown.
        /// </summary>
        internal void ProcessAfterDocumentReclassified(WorkflowDocument doc, string scriptName, string oldType)
        {
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer) return;

            if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

            var t = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
            if (t == null) return;

            var s = (ValidationScriptBase)Activator.CreateInstance(t);
            InitializeScriptBase(s);

            s.Batch = new SCProcess();
            s.Batch.Initialize(DocProcess);
            try
            {
                s.Document_AfterReclassified(new SCDocument(doc), oldType);
                if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired == true))
                {
                    RefreshFields.Invoke();
                    doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error executing script in 'Document_AfterReclassified' event");
                throw;
            }
        }

        /// <summary>
        /// Stores batch as DocProcess before the script lookup, so later document events use it
        /// even when no Batch_Loaded handler exists. This method has no designer check.
        /// </summary>
        protected internal override void ProcessBatchLoaded(IDocumentProcess batch, string scriptName)
        {
            DocProcess = batch;

            if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

            var t = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
            if (t == null) return;

            var s = (ValidationScriptBase)Activator.CreateInstance(t);
            InitializeScriptBase(s);

            try
            {
                var sb = new SCProcess();
                sb.Initialize(batch);
                s.Batch = sb;

                // The same SCProcess is assigned to s.Batch and passed to Batch_Loaded.
                s.Batch_Loaded(sb);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error executing script in 'Batch_Loaded' event");
                throw;
            }
        }

        /// <summary>
        /// Returns true when no script runs or when Batch_Closed finishes, and false when it
        /// throws. Errors are logged and reported rather than rethrown.
        /// </summary>
        protected internal override bool ProcessBatchClosed(IDocumentProcess batch, string scriptName, ActivityStates state)
        {
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer) return true;

            if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

            var t = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
            if (t == null) return true;

            var s = (ValidationScriptBase)Activator.CreateInstance(t);
            InitializeScriptBase(s);

            try
            {
                var sb = new SCProcess();
                sb.Initialize(batch);
                s.Batch = sb;

                // The state is cast straight to SCProcessStates, so the two enums must keep
                // matching underlying values.
                s.Batch_Closed(sb, (SCProcessStates)state);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error executing script in 'Batch_CLosed' event");
                Parent.SendError(nameof(Resources.Pages.ZoneSelectionStrings.Message_Error_Script), ["Batch_Closed"], "");
                return false;
            }
        }

        /// <summary>
        /// Finds the assembly among those loaded in the app domain whose full name contains the
        /// current project id, rather than using scriptAssembly. This method has no designer check
        /// and no catch, and only newDoc's flags are checked and cleared.
        /// </summary>
        protected internal override void ProcessAfterDocumentSplit(WorkflowDocument newDoc, WorkflowDocument oldDoc, string scriptName, bool isClear)
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(CurrentProjectId.ToString())) ?? throw new Exception("ScriptHandler assembly was not loaded");

            var t = assembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
            if (t == null) return;

            var s = (ValidationScriptBase)Activator.CreateInstance(t);
            InitializeScriptBase(s);
            s.Batch = new SCProcess();
            s.Batch.Initialize(DocProcess);
            s.Document_AfterSplit(new SCDocument(newDoc), new SCDocument(oldDoc), isClear);

            if (newDoc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired == true))
            {
                RefreshFields.Invoke();
                newDoc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
            }
        }

        bool _isDisposed = false;

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Calls after the first one do nothing.
            if (_isDisposed) return;

            if (disposing)
            {
                DocProcess = null;

                // Setting the event to null detaches all subscribers.
                RefreshFields = null;
                Parent = null;
                try
                {
                    // Unload failures are swallowed, so the script assembly reference is still
                    // dropped.
                    Alc.Unload();
                }
                catch { }

                scriptAssembly = null;
            }

            _isDisposed = true;
        }
    }
}
