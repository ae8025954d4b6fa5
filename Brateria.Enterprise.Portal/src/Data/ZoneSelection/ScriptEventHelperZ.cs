/*
 * Runs zone-selection scripts from a loaded script assembly when a batch or document event fires
 * or an action button is clicked. Each handler finds the exported type whose name matches the
 * script name, creates it as a ZoneSelectionScriptBase, prepares it through the base class and
 * calls the matching script event. ProcessBatchLoaded stores the batch in DocProcess, and the
 * document and action-button handlers later wrap that stored batch. After a document script runs,
 * raised refresh flags trigger RefreshFields and are then cleared. Dispose drops the shared
 * references and unloads the load context.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.Structures;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection
{
    internal class ScriptEventHelperZ : ScriptEventHelperBase
    {
        /// <summary>
        /// Set at the end of Dispose(bool) so a second Dispose call does nothing.
        /// </summary>
        private bool _isDisposed;

        public ScriptEventHelperZ(BaseBatchViewModel parent) : base(parent)
        {
            SourceApplication = SourceApplications.ZoneSelectionModule;
        }

        /// <summary>
        /// ProcessDocumentLoaded and ProcessDocumentValidated call Invoke directly, so a subscriber
        /// must be attached whenever a script can set a refresh flag; ProcessActionButtonClicked
        /// uses a null-conditional call instead.
        /// </summary>
        public event Action RefreshFields;

        protected internal override void ProcessDocumentLoaded(WorkflowDocument doc, string scriptName)
        {
             Log.Debug("Start ProcessDocumentLoaded {@documentid} {@scriptname}", doc.DocumentId, scriptName  );

            // Checked before the type lookup, so a missing assembly throws even when no script
            // would match.
            if (scriptAssembly is null)
            {
                throw new Exception("ScriptHandler assembly was not loaded");
            }

            // Matches only the type's simple name and ignores case, so "documentscript" finds
            // "DocumentScript"; the first type in ExportedTypes order wins if two namespaces share
            // a name.
            var type = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));

            // No matching type means no script is set for this event, so the method returns
            // without showing the spinner.
            if (type is null)
            {
                return;
            }
            // The cast throws if the matched type does not derive from ZoneSelectionScriptBase.
            var scriptHandler = (ZoneSelectionScriptBase)Activator.CreateInstance(type);

            InitializeScriptBase(scriptHandler);

            // Wraps the batch that ProcessBatchLoaded stored in DocProcess.
            scriptHandler.Batch = new SCProcess();
            scriptHandler.Batch.Initialize(DocProcess);


            try
            {
                // Shown before the script runs and hidden in the finally block, whether the script
                // succeeds or throws.
                this.Parent.SpinnerService.Show(this.Parent.GetTranslation("Message_Spinner_Process_DocumentLoaded"), 500);
                scriptHandler.Document_Loaded(new SCDocument(doc));

                // Fields are refreshed only when a script has flagged a result, and the flags are
                // reset afterwards so the next event does not refresh again for the same change.
                if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
                {
                    RefreshFields.Invoke();
                    doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
                }

                Log.Debug("End ProcessDocumentLoaded");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error executing script in 'Document_Loaded' event");
                // Reports a translated error naming the event, then rethrows so the caller also
                // sees the failure.
                Parent.SendError("Message_Error_Script", new[] { "Document_Loaded" });
                throw;
            }
            finally
            {
                this.Parent.SpinnerService?.Hide();
            }
        }

        /// <summary>
        /// Follows the same steps as ProcessDocumentLoaded, but shows no spinner and, on failure,
        /// only logs and rethrows without sending an error message to the parent.
        /// </summary>
        protected internal override void ProcessDocumentValidated(WorkflowDocument doc, string scriptName)
        {
             Log.Debug("Start ProcessDocumentValidated {@documentid} {@scriptname}", doc.DocumentId, scriptName  );

            if (scriptAssembly is null)
            {
                throw new Exception("ScriptHandler assembly was not loaded");
            }

            var type = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
            if (type is null)
            {
                return;
            }
            var scriptHandler = (ZoneSelectionScriptBase)Activator.CreateInstance(type);

            InitializeScriptBase(scriptHandler);

            scriptHandler.Batch = new SCProcess();
            scriptHandler.Batch.Initialize(DocProcess);
            try
            {
                scriptHandler.Document_Validated(new SCDocument(doc));

                if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
                {
                    RefreshFields.Invoke();
                    doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
                }


                Log.Debug("End ProcessDocumentValidated");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error executing script in 'Document_Validated' event");
                throw;
            }
            finally
            {
                // Hide is called here even though this method never calls Show.
                this.Parent.SpinnerService?.Hide();
            }
        }

        /// <summary>
        /// Runs the Batch_Loaded script and stores the batch for the later document and
        /// action-button events.
        /// </summary>
        protected internal override void ProcessBatchLoaded(IDocumentProcess batch, string scriptName)
        {
             Log.Debug("Start ProcessBatchLoaded {@batchid} {@scriptname}", batch.Id, scriptName  );

            // Stored before the assembly and type checks, so DocProcess is updated even when no
            // script runs or the assembly is missing.
            this.DocProcess = batch;
            if (scriptAssembly is null)
            {
                throw new Exception("ScriptHandler assembly was not loaded");
            }

            var type = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));

            if (type is null)
            {
                return;
            }
            var scriptHandler = (ZoneSelectionScriptBase)Activator.CreateInstance(type);

            InitializeScriptBase(scriptHandler);
            try
            {
                this.Parent.SpinnerService.Show(this.Parent.GetTranslation("Message_Spinner_Process_BatchLoaded"), 500);
                // The same wrapper is assigned to Batch and passed to Batch_Loaded, so the script
                // sees one object through both.
                var schedule = new SCProcess();
                schedule.Initialize(batch);
                scriptHandler.Batch = schedule;
                scriptHandler.Batch_Loaded(schedule);
                Log.Debug("End ProcessBatchLoaded");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error executing script in 'Batch_Loaded' event");
                throw;
            }
            finally
            {
                this.Parent.SpinnerService?.Hide();
            }
        }



        /// <summary>
        /// Returns true when running in the designer, when no type matches or when the script
        /// completes; returns false after the script throws, having logged and reported the error
        /// instead of rethrowing.
        /// </summary>
        protected internal override bool ProcessBatchClosed(IDocumentProcess batch, string scriptName, ActivityStates state)
        {
             Log.Debug("Start ProcessBatchClosed {@batchid} {@scriptname} {@activitystate}", batch.Id, scriptName, state  );

            // In the designer no close script runs, and the close goes ahead.
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                return true;
            }
            if (scriptAssembly is null)
            {
                throw new Exception("ScriptHandler assembly was not loaded");
            }

            var type = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));

            if (type is null)
            {
                return true;
            }
            var scriptClass = (ZoneSelectionScriptBase)Activator.CreateInstance(type);

            InitializeScriptBase(scriptClass);
            try
            {
                this.Parent.SpinnerService.Show(this.Parent.GetTranslation("Message_Spinner_Process_BatchClosed"));
                var schedule = new SCProcess();
                schedule.Initialize(batch);
                scriptClass.Batch = schedule;
                // The cast maps states by numeric value, so ActivityStates and SCProcessStates
                // must share their underlying values.
                scriptClass.Batch_Closed(schedule, (SCProcessStates)state);
                Log.Debug("End ProcessBatchClosed");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error executing script in 'Batch_CLosed' event");
                Parent.SendError("Message_Error_Script", new[] { "Batch_Closed" });
                return false;
            }
            finally
            {
                this.Parent.SpinnerService?.Hide();
            }
        }

        /// <summary>
        /// Being async void, this method cannot be awaited by callers. Script errors inside the try
        /// block are logged and reported but not rethrown.
        /// </summary>
        internal async void ProcessActionButtonClicked(WorkflowDocument doc, int mediumIndex, int pageIndex, string buttonName, string scriptName, ZoneSelectionBatchViewModel parent)
        {

             Log.Debug("Start ProcessActionButtonClicked {@documentid} {@scriptname} {@buttonname} {@mediumindex} {@pageindex}", doc.DocumentId, scriptName, buttonName,  mediumIndex,  pageIndex  );

            if (scriptAssembly is null)
            {
                throw new Exception("ScriptHandler assembly was not loaded");
            }

            var type = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));

            if (type is null)
            {
                return;
            }

            var script = (ZoneSelectionScriptBase)Activator.CreateInstance(type);

            InitializeScriptBase(script);

            script.Batch = new SCProcess();
            script.Batch.Initialize(DocProcess);


            // Created before Task.Run so the lambda captures one wrapper of the document.
            var scDocument = new SCDocument(doc);
            try
            {
                this.Parent.SpinnerService.Show(this.Parent.GetTranslation("Message_Spinner_ProcessingAction"), 500);
                // The script runs on a thread-pool thread. The refresh check below waits until the
                // script has finished.
                await Task.Run(() =>
                {
                    script.ActionButton_Clicked(script.Batch, scDocument, mediumIndex, pageIndex, buttonName);
                });

                if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
                {
                    // Uses a null-conditional call, so a missing subscriber is skipped here.
                    RefreshFields?.Invoke();
                    doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
                }


                Log.Debug("End ProcessActionButtonClicked");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error executing script in 'ActionButton_Clicked' event");
                Parent.SendError("Message_Error_Script", new[] { "ActionButton_Clicked" });
            }
            finally
            {
                this.Parent.SpinnerService?.Hide();
            }
        }


        /// <summary>
        /// Suppresses finalization after cleanup, following the standard dispose pattern.
        /// </summary>
        public override void Dispose()
        {
             Log.Debug("Disposing ScriptEvent");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
             Log.Debug("Disposing ScriptEvent {disposing}", disposing  );
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                // Releasing these references ends the helper's ties to the batch, its subscribers
                // and the parent view model; any handler called afterwards has no parent or batch.
                this.DocProcess = null;
                this.RefreshFields = null;
                this.Parent = null;

                try
                {
                    // Exceptions from unloading are ignored so that the script assembly reference
                    // is still cleared and the object is still marked disposed.
                    Alc?.Unload();
                }
                catch (Exception)
                {
                }
                scriptAssembly = null;
            }

            _isDisposed = true;
        }
    }
}
