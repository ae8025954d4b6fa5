/*
 * Loads a compiled script assembly and relays validation events into it: document loaded and
 * validated, batch loaded and closed, plus combobox drop-down, field change, lookup close and
 * document split. Derived classes must implement the four lifecycle hooks and Dispose, while the
 * remaining hooks default to doing nothing. Initialize has to run before a derived class uses
 * scriptAssembly or Alc.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.ValidationPreview.Data.Validation;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Serilog;
using System.Reflection;
using System.Runtime.Loader;

namespace Brateria.Enterprise.ValidationPreview.Data
{
    public abstract class ScriptEventHelperBase: IDisposable
    {
        /// <summary>
        /// Null until Initialize assigns it.
        /// </summary>
        protected Assembly? scriptAssembly;

        #region Abstracts 

        protected internal abstract void ProcessDocumentLoaded(WorkflowDocument doc, string scriptName);

        protected internal abstract void ProcessDocumentValidated(WorkflowDocument doc, string scriptName);

        protected internal abstract void ProcessBatchLoaded(IDocumentProcess batch, string scriptName);

        protected internal abstract bool ProcessBatchClosed(IDocumentProcess batch, string scriptName, ActivityStates state);

        #endregion Abstracts

        public ScriptEventHelperBase(BaseBatchViewModel parent) 
        {
            Parent = parent;
        }

        public Guid CurrentProjectId { get; set; }

        protected BaseBatchViewModel Parent { get; set; }

        public IDocumentProcess? DocProcess { get; set; }

        protected HostAssemblyLoadContext? Alc { get; set; }

        protected SourceApplications SourceApplication { get; set; }

        protected internal void Initialize(string assemblyPath)
        {
            // The assembly is loaded into its own HostAssemblyLoadContext, built from the same
            // path; calling Initialize again replaces both Alc and scriptAssembly.
            Alc = new HostAssemblyLoadContext(assemblyPath);
            scriptAssembly = Alc.LoadFromAssemblyPath(assemblyPath);
        }

        public abstract void Dispose();

        #region public event handling methods

        /// <summary>
        /// These hooks are empty by default, so a derived helper overrides only the events its
        /// scripts handle.
        /// </summary>
        protected internal virtual void ProcessBeforeComboBoxDropDown(WorkflowDocument doc, FieldComboboxViewModel field, string scriptName)
        {
        }

        protected internal virtual void ProcessAfterFieldChanged(WorkflowDocument doc, IExtractionResult field, string scriptName)
        {
        }

        protected internal virtual void ProcessLookupDialogClosed(WorkflowDocument doc, string dialogName, string scriptName, SCLookupResult result)
        {
        }

        protected internal virtual void ProcessAfterDocumentSplit(WorkflowDocument newDoc, WorkflowDocument oldDoc, string scriptName, bool isClear)
        {
        }

        #endregion public event methods
    }
}
