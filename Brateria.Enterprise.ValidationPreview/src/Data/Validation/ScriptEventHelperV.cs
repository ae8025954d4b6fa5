/*
 * Runs validation scripts for preview events. Each handler looks up an exported type in
 * scriptAssembly by name, creates a fresh ValidationScriptBase, gives it Serilog logging and the
 * source application, attaches an SCProcess, and calls the matching script hook.
 * ProcessBatchLoaded stores the batch in DocProcess, and the document, field, combo box, button,
 * lookup and split handlers later wrap that stored batch, so it should run first. After most
 * document hooks, any extraction result flagged IsValidationFieldRefreshRequired raises
 * RefreshFields and all flags are cleared. Failures are handled per hook: some are logged and
 * rethrown, some are reported through Parent.SendError and swallowed, and one fails the batch
 * close.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Scripting.Objects;
using Serilog;
using System;
using System.Linq;
using System.Runtime.Loader;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation;

/// <summary>
/// Members such as scriptAssembly, DocProcess, Parent, Alc and CurrentProjectId are not declared in
/// this class and come from ScriptEventHelperBase.
/// </summary>
internal class ScriptEventHelperV : ScriptEventHelperBase
{
    #region Fields

    /// <summary>
    /// Set once Dispose(bool) has run, so later Dispose calls return at once.
    /// </summary>
    private bool _isDisposed;

    #endregion Fields

    #region Constructors

    public ScriptEventHelperV(BaseBatchViewModel parent) : base(parent)
    {
        // Every script created here receives this value through InitializeScriptBase.
        SourceApplication = SourceApplications.ValidationModule;
    }

    #endregion Constructors

    #region Events

    /// <summary>
    /// Raised after a hook leaves any extraction result flagged for refresh; Document_Loaded,
    /// Batch_Loaded and Batch_Closed never raise it, and Dispose removes all subscribers.
    /// </summary>
    public event Action RefreshFields;

    #endregion Events

    #region Methods

    /// <summary>
    /// The preview has no signed-in user: a script gets the source application and logs through
    /// Serilog.
    /// </summary>
    private void InitializeScriptBase(ScriptBase script)
    {
        // Both log delegates write to Serilog at Information level, so the two kinds of script
        // message look the same in the log.
        script.LogMsg = new Action<string>(s => { Log.Information(s); });
        script.LogInfo = new Action<string>(s => { Log.Information(s); });
        script.SourceApplication = SourceApplication;
    }

    protected internal override void ProcessDocumentLoaded(WorkflowDocument doc, string scriptName)
    {
        // When Global.ExecutingAssembly holds the enum's zero value, no script runs and the call
        // does nothing.
        if (Global.ExecutingAssembly == default(ExecutingAssembly)) return;

        // A null assembly is an error, while a script type that cannot be found only skips the
        // event.
        if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

        // The match is on the simple type Name, ignoring case; if types in different namespaces
        // share that name, the first one enumerated is used.
        var scriptType = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
        if (scriptType == null)
        {
            return;
        }

        // A new instance per event means script fields keep no state between hooks; the type needs
        // a public parameterless constructor and must derive from ValidationScriptBase, or this
        // line throws outside the try block.
        var script = (ValidationScriptBase)Activator.CreateInstance(scriptType);

        InitializeScriptBase(script);
        // The wrapper is built from DocProcess, so the script sees the batch stored by the last
        // ProcessBatchLoaded call.
        script.Batch = new SCProcess();
        script.Batch.Initialize(DocProcess);

        try
        {
            script.Document_Loaded(new SCDocument(doc));

            // Unlike the other document hooks, this one clears the refresh flags without raising
            // RefreshFields.
            if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
            {
                doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error executing script in 'Document_Loaded' event");
            // The user is told through SendError and the exception is still rethrown with its
            // stack trace, so the caller's load fails as well.
            Parent.SendError(@"Message_Error_Script", new[] { "Document_Loaded" }, "");
            throw;
        }
    }

    protected internal override void ProcessDocumentValidated(WorkflowDocument doc, string scriptName)
    {
        if (Global.ExecutingAssembly == default(ExecutingAssembly)) return;

        if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

        var scriptType = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
        if (scriptType == null)
        {
            return;
        }

        var script = (ValidationScriptBase)Activator.CreateInstance(scriptType);

        InitializeScriptBase(script);
        script.Batch = new SCProcess();
        script.Batch.Initialize(DocProcess);
        try
        {
            script.Document_Validated(new SCDocument(doc));

            if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
            {
                // The event is invoked without a null check, so a handler must be subscribed
                // whenever a script sets a refresh flag.
                RefreshFields.Invoke();
                doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
            }
        }
        catch (Exception ex)
        {
            // Here the failure is only logged and rethrown; nothing is sent through
            // Parent.SendError.
            Log.Error(ex, "Error executing script in 'Document_Validated' event");

            throw;
        }
    }

    protected internal override void ProcessBatchLoaded(IDocumentProcess batch, string scriptName)
    {
        if (Global.ExecutingAssembly == default(ExecutingAssembly)) return;

        // DocProcess is stored before the assembly check, so later hooks wrap this batch even if
        // the script type is missing or the check throws.
        DocProcess = batch;

        if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

        var scriptType = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
        if (scriptType == null)
        {
            return;
        }

        var script = (ValidationScriptBase)Activator.CreateInstance(scriptType);

        InitializeScriptBase(script);

        try
        {
            // The new wrapper uses the batch passed in, not DocProcess, and the same object is
            // given to the script as Batch and as the hook argument.
            var scriptBatch = new SCProcess();
            scriptBatch.Initialize(batch);
            script.Batch = scriptBatch;
            script.Batch_Loaded(scriptBatch);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error executing script in 'Batch_Loaded' event");
            throw;
        }
    }

    protected internal override bool ProcessBatchClosed(IDocumentProcess batch, string scriptName, ActivityStates state)
    {
        // Batch_Closed scripts run only in the Portal host; in any other host the close is allowed
        // by returning true.
        if (Global.ExecutingAssembly is not ExecutingAssembly.Portal) return true;

        if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

        var scriptType = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
        if (scriptType == null)
        {
            // A missing script counts as a successful close.
            return true;
        }

        var script = (ValidationScriptBase)Activator.CreateInstance(scriptType);

        InitializeScriptBase(script);

        try
        {
            var scriptBatch = new SCProcess();
            scriptBatch.Initialize(batch);
            script.Batch = scriptBatch;
            // The enum cast maps by number, so each ActivityStates value becomes the
            // SCProcessStates member with the same underlying value.
            script.Batch_Closed(scriptBatch, (SCProcessStates)state);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error executing script in 'Batch_Closed' event");
            Parent.SendError(@"Message_Error_Script", new[] { "Batch_Closed" }, "");
            // Returning false tells the caller that the close hook failed; the exception is not
            // rethrown.
            return false;
        }
    }

    protected internal override void ProcessAfterFieldChanged(WorkflowDocument doc, IExtractionResult field, string scriptName)
    {
        if (Global.ExecutingAssembly == default(ExecutingAssembly)) return;

        if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

        var scriptType = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
        if (scriptType == null)
        {
            return;
        }

        var script = (ValidationScriptBase)Activator.CreateInstance(scriptType);

        InitializeScriptBase(script);
        script.Batch = new SCProcess();
        script.Batch.Initialize(DocProcess);
        try
        {
            var document = new SCDocument(doc);
            var extractionResult = new SCExtractionResult();
            extractionResult.Initialize(field);

            script.Field_AfterChanged(document, extractionResult);

            if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
            {
                RefreshFields.Invoke();
                doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and reported but swallowed, so the caller carries on as if the
            // hook had run.
            Log.Error(ex, "Error executing script in 'Field_AfterChanged' event");
            Parent.SendError(@"Message_Error_Script", new[] { "Field_AfterChanged" }, "");
        }
    }

    protected internal override void ProcessBeforeComboBoxDropDown(WorkflowDocument doc, FieldComboboxViewModel field, string scriptName)
    {
        if (Global.ExecutingAssembly == default(ExecutingAssembly)) return;

        if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

        var scriptType = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
        if (scriptType == null)
        {
            return;
        }

        var script = (ValidationScriptBase)Activator.CreateInstance(scriptType);

        InitializeScriptBase(script);
        script.Batch = new SCProcess();
        script.Batch.Initialize(DocProcess);

        try
        {
            // First() throws when the field has no alternatives; the catch below takes that
            // exception before Items is cleared, so the list stays as it was.
            var defaultItem = field.Field.ExtractionResult.Alternatives.First();
            var document = new SCDocument(doc);
            // The script receives this wrapped list and may change it; the field's items are
            // rebuilt from it afterwards.
            var items = field.Items.Select(p => new SCValidationListItem(p)).ToList();

            script.ComboBox_BeforeDropDown(document, field.Name, items);

            // The list is rebuilt with the field's first alternative on top, whatever order the
            // script left.
            field.Items.Clear();
            field.Items.Add(new ValidationListItem(defaultItem.DisplayValue, defaultItem.Value));

            // A leading item equal to the default is skipped so that it does not appear twice:
            // with default A, a script list [A, B] gives [A, B], while [B, A] gives [A, B, A].
            var remaining = items.Count > 0 && items[0].Item is ValidationListItem first && Equals(first.Value, defaultItem.Value) ? items.Skip(1) : items;
            foreach (var item in remaining)
            {
                field.Items.Add(item.Item as ValidationListItem);
            }

            if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
            {
                RefreshFields.Invoke();
                doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error executing script in 'ComboBox_BeforeDropDown' event");
            Parent.SendError(@"Message_Error_Script", new[] { "ComboBox_BeforeDropDown" }, "");
        }
    }

    /// <summary>
    /// This handler is not an override; it takes the view model so it can show or hide the lookup
    /// dialog a script leaves open.
    /// </summary>
    internal void ProcessButtonClicked(WorkflowDocument doc, string buttonName, string scriptName, ValidationBatchViewModel vm)
    {
        if (Global.ExecutingAssembly == default(ExecutingAssembly)) return;

        if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

        var scriptType = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
        if (scriptType == null)
        {
            return;
        }

        var script = (ValidationScriptBase)Activator.CreateInstance(scriptType);

        InitializeScriptBase(script);
        script.Batch = new SCProcess();
        script.Batch.Initialize(DocProcess);

        try
        {
            var document = new SCDocument(doc);

            script.Button_Clicked(document, buttonName);

            if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
            {
                RefreshFields.Invoke();
                doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
            }

            // A non-null ActiveDialog becomes the visible lookup marked as coming from a script;
            // otherwise the lookup is hidden and cleared, and LookupDialogOrigin keeps its earlier
            // value.
            if (document.ActiveDialog != null)
            {
                vm.LookupDialog = document.ActiveDialog;
                vm.IsLookupVisible = true;
                vm.LookupDialogOrigin = LookupDialogOrigins.Script;
            }
            else
            {
                vm.LookupDialog = null;
                vm.IsLookupVisible = false;
            }
        }
        catch (Exception ex)
        {
            // When the hook throws, the view model's lookup state is left unchanged.
            Log.Error(ex, "Error executing script in 'Button_Clicked' event");
            Parent.SendError(@"Message_Error_Script", new[] { "Button_Clicked" }, "");
        }
    }

    protected internal override void ProcessLookupDialogClosed(WorkflowDocument doc, string dialogName, string scriptName, SCLookupResult result)
    {
        if (Global.ExecutingAssembly == default(ExecutingAssembly)) return;

        if (scriptAssembly == null) throw new Exception("ScriptHandler assembly was not loaded");

        var scriptType = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
        if (scriptType == null)
        {
            return;
        }

        var script = (ValidationScriptBase)Activator.CreateInstance(scriptType);

        InitializeScriptBase(script);
        script.Batch = new SCProcess();
        script.Batch.Initialize(DocProcess);

        try
        {
            var document = new SCDocument(doc);

            script.LookupDialog_Closed(document, dialogName, result);

            if (doc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
            {
                RefreshFields.Invoke();
                doc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
            }
        }
        catch (Exception ex)
        {
            // As with the other interactive hooks, the error is logged and reported, then
            // swallowed.
            Log.Error(ex, "Error executing script in 'LookupDialog_Closed' event");
            Parent.SendError(@"Message_Error_Script", new[] { "LookupDialog_Closed" }, "");
        }
    }

    protected internal override void ProcessAfterDocumentSplit(WorkflowDocument newDoc, WorkflowDocument oldDoc, string scriptName, bool isClear)
    {
        // This handler skips the ExecutingAssembly guard and the scriptAssembly field; on each
        // call it scans the loaded assemblies for one whose full name contains CurrentProjectId.
        var scriptAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(CurrentProjectId.ToString()))
         ?? throw new Exception("ScriptHandler assembly was not loaded");

        var scriptType = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
        if (scriptType == null)
        {
            return;
        }

        var script = (ValidationScriptBase)Activator.CreateInstance(scriptType);

        InitializeScriptBase(script);
        script.Batch = new SCProcess();
        script.Batch.Initialize(DocProcess);

        // There is no try/catch here, so any exception from the script or the wrappers reaches the
        // caller without being logged.
        var doc = new SCDocument(newDoc);
        var oldDocument = new SCDocument(oldDoc);

        script.Document_AfterSplit(doc, oldDocument, isClear);

        // Only the new document's flags are checked and cleared; the old document's flags are left
        // as they are.
        if (newDoc.ExtractionResults.Results.Any(p => p.IsValidationFieldRefreshRequired))
        {
            RefreshFields.Invoke();
            newDoc.ExtractionResults.Results.ForEach(p => p.IsValidationFieldRefreshRequired = false);
        }
    }

    public override void Dispose()
    {
        // Repeated calls are harmless because Dispose(bool) checks _isDisposed first.
        Dispose(true);

        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed)
        {
            return;
        }

        if (disposing)
        {
            // Clearing DocProcess, the event subscribers and Parent drops this helper's references
            // to them.
            DocProcess = null;
            RefreshFields = null;
            Parent = null;

            // Unload the collectible ALC so the script assemblies can be reclaimed.
            try { Alc?.Unload(); } catch (Exception) { }
            // Errors from Unload are ignored so that disposal still completes, and the field is
            // cleared so this helper keeps no reference to the script assembly.
            scriptAssembly = null;
        }

        // The flag is set even when disposing is false, though in that case nothing is released.
        _isDisposed = true;
    }

    #endregion Methods
}
