/*
 * Abstract base for objects that run script event handlers from a compiled assembly on behalf of a
 * batch view model. Initialize loads the assembly file into its own HostAssemblyLoadContext.
 * Subclasses then implement the document and batch event hooks. They wire each script object back
 * to the host through InitializeScriptBase, which routes logging, the current user, the source
 * application and claim checks to the parent view model. Disposal is left entirely to subclasses.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Scripting.Objects;
using System.Reflection;

namespace Brateria.Enterprise.Portal.Data
{
    public abstract class ScriptEventHelperBase : IDisposable
    {
        #region Properties
        /// <summary>
        /// Null until Initialize has loaded the assembly.
        /// </summary>
        protected Assembly? scriptAssembly;
        public Guid CurrentProjectId { get; set; }
        protected BaseBatchViewModel Parent { get; set; }
        public IDocumentProcess? DocProcess { get; set; }
        protected HostAssemblyLoadContext Alc { get; set; }
        protected SourceApplications SourceApplication { get; set; }
        #endregion

        #region ctor
        public ScriptEventHelperBase(BaseBatchViewModel parent)
        {
            Parent = parent;
        }
        #endregion

        #region Internal Script Methods
        protected internal void Initialize(string assemblyPath)
        {
            Alc = new HostAssemblyLoadContext(assemblyPath);
            // Reads the whole file into memory and loads the assembly from those bytes into the
            // new context, replacing any context and assembly this instance held before.
            scriptAssembly = Alc.LoadFromStream(new MemoryStream(File.ReadAllBytes(assemblyPath)));
        }
        protected internal abstract void ProcessDocumentLoaded(WorkflowDocument doc, string scriptName);
        protected internal abstract void ProcessDocumentValidated(WorkflowDocument doc, string scriptName);
        protected internal abstract void ProcessBatchLoaded(IDocumentProcess batch, string scriptName);
        /// <summary>
        /// The only hook that returns a result; what true or false means is decided by the
        /// implementing subclass.
        /// </summary>
        protected internal abstract bool ProcessBatchClosed(IDocumentProcess batch, string scriptName, ActivityStates state);
        /// <summary>
        /// These optional hooks default to doing nothing, so a subclass overrides only the events
        /// it handles.
        /// </summary>
        protected internal virtual void ProcessBeforeComboBoxDropDown(WorkflowDocument doc, FieldComboboxViewModel field, string scriptName) { }
        protected internal virtual void ProcessAfterFieldChanged(WorkflowDocument doc, IExtractionResult field, string scriptName) { }
        protected internal virtual void ProcessLookupDialogClosed(WorkflowDocument doc, string dialogName, string scriptName, SCLookupResult result) { }
        protected internal virtual void ProcessAfterDocumentSplit(WorkflowDocument newDoc, WorkflowDocument oldDoc, string scriptName, bool isClear) { }
        protected void InitializeScriptBase(ScriptBase script)
        {
            // LogMsg and LogInfo both forward to the parent's LogInformation, so scripts get no
            // separate message level.
            script.LogMsg = new Action<string>(s => { Parent.LogInformation(s); });
            script.LogInfo = new Action<string>(s => { Parent.LogInformation(s); });
            script.SourceApplication = SourceApplication;
            script.CurrentUser = Parent.ClaimsGroup.UserDisplayName;
            // The script-side claim enum is cast straight to ClaimTypesGeneral, so both enums must
            // keep matching underlying values.
            script.HasGeneralClaim = new Func<SCClaimTypesGeneral, bool>(c => Parent.HasGeneralClaim((ClaimTypesGeneral)c));
        }
        #endregion

        #region IDisposable
        public abstract void Dispose();
        #endregion
    }
}
