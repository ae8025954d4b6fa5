/*
 * Wraps a workflow document as a tree node and derives its name, captions, note, exclusion state
 * and CSS class from the document and its owning process. The base class keeps the document,
 * parent batch, process and settings it is constructed with. It rebuilds SelectedClass whenever
 * the active or search-match flag changes. The validation subclass resolves settings for each
 * document and renders caption templates through a FieldPopulator. Disposal drops the held
 * references.
 */
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation.StructureViewModels
{
    /// <summary>
    /// Has its own dispose pattern and does not derive from TreeBaseViewModel; derived classes
    /// supply the three captions and a factory.
    /// </summary>
    public abstract class TreeDocumentViewModel : IDisposable
    {
        protected FieldPopulator fieldPop;

        private bool _isSearchMatchVisibility = false;
        private bool _isActive = false;

        private bool _isDisposed = false;

        /// <summary>
        /// Factory for a node of the same concrete type; the validation subclass builds one from
        /// the same four arguments.
        /// </summary>
        protected abstract TreeDocumentViewModel CreateTreeDocument(WorkflowDocument doc, BaseBatchViewModel parent, BaseDocumentProcess docProcess, SettingsProfile settings);
        public TreeDocumentViewModel(WorkflowDocument doc, BaseBatchViewModel parent, BaseDocumentProcess docProcess, SettingsProfile settings)
        {
            DocProcess = docProcess;
            BaseSettings = settings;
            Document = doc;
            BaseParent = parent;
            fieldPop = new FieldPopulator();
        }
        /// <summary>
        /// Same string as Id: the document's zero-based position in
        /// DocProcess.CurrentExportDocuments, searched again on each read.
        /// </summary>
        public string Name
        {
            get { return Id; }
        }

        protected BaseDocumentProcess DocProcess { get; set; }

        internal BaseBatchViewModel BaseParent { get; set; }
        internal SettingsProfile BaseSettings { get; set; }

        public WorkflowDocument Document { get; set; }

        /// <summary>
        /// True only when the parent batch's documents menu is expanded and this node is selected;
        /// it needs BaseParent, so it fails after Dispose.
        /// </summary>
        public bool IsSelectedVisibility
        {
            get => BaseParent.IsDocumentsMenuExpanded && IsSelected;
        }

        public bool IsSearchMatchVisibility
        {
            get { return _isSearchMatchVisibility; }
            set
            {
                _isSearchMatchVisibility = value;
                SelectedClass = _isActive ? "treeview-doc-active" : "";
                SelectedClass += _isSearchMatchVisibility ? " bgorange" : "";
            }
        }

        public bool IsSelected { get; set; }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                SelectedClass = _isActive ? "treeview-doc-active" : "";
                SelectedClass += IsSearchMatchVisibility ? " bgorange" : "";
            }
        }

        public abstract string DocumentCaption1 { get; }

        public abstract string DocumentCaption2 { get; }

        public abstract string DocumentCaption3 { get; }

        public string SelectedClass { get; set; }

        public string Note
        {
            // Returns an empty string instead of null, while the setter writes straight to the
            // document.
            get { return Document.Note is null ? "" : Document.Note; }
            set { Document.Note = value; }
        }

        public bool IsExcluded { get => Document.DocumentState.State == DocumentState.DocumentStates.Excluded; }

        public string Id
        {
            get
            {
                return DocProcess.CurrentExportDocuments.IndexOf(Document).ToString();
            }
        }

        internal virtual void ShowDocumentNote()
        {
        }

        internal void ToggleExcludeDocument()
        {
        }

        protected internal virtual void MergeToPrevious()
        {
        }

        protected internal void DuplicateDocument()
        {
        }

        protected internal void RemoveDocument()
        {
        }

        protected internal void ShowDocumentProps()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls return at once; the first call with disposing true drops the process,
            // document, parent and populator, after which members that read them fail.
            if (_isDisposed) { return; }
            if (disposing)
            {
                DocProcess = null;
                Document = null;
                BaseParent = null;
                fieldPop = null;
            }
            _isDisposed = true;
        }
    }

    public class TreeDocumentViewModelV : TreeDocumentViewModel
    {
        public TreeDocumentViewModelV(WorkflowDocument doc, BaseBatchViewModel parent, BaseDocumentProcess docProcess, SettingsProfile settings) : base(doc, parent, docProcess, settings)
        {
        }

        /// <summary>
        /// The as casts yield null when the parent batch or settings are of another type.
        /// </summary>
        internal ValidationBatchViewModel Parent { get => BaseParent as ValidationBatchViewModel; }
        internal Activities.Validation.Settings.ValidationSettings Settings { get => BaseSettings as Activities.Validation.Settings.ValidationSettings; }
        internal Activities.Validation.Settings.ValidationSettings SettingsSpecific
        {
            get
            {
                // Computed on every read, and each caption reads it several times. A Single
                // profile uses the activity settings directly. Otherwise the first mapping whose
                // DocumentType matches any of the document's type names, ignoring case, wins, e.g.
                // type "Invoice" matches mapping "invoice". With no match a default
                // ValidationSettings is returned.
                var s = DocProcess.ExternalActivitySettings as Activities.Validation.Settings.ValidationSettings;
                Activities.Validation.Settings.ValidationSettings v = null;
                if (s.ProfileType == Activities.Validation.Settings.ValidationProfileTypes.Single)
                {
                    v = s;
                }
                else
                {
                    v = s.ProfileMappings.FirstOrDefault(p => Document.DocumentTypes.Any(q => q.Name.Equals(p.DocumentType, StringComparison.InvariantCultureIgnoreCase)))?.Profile;
                }
                if (v is null) { v = new Activities.Validation.Settings.ValidationSettings(); }
                return v;
            }
        }

        public override string DocumentCaption1
        {
            get
            {
                if ((SettingsSpecific != null) && (!string.IsNullOrWhiteSpace(SettingsSpecific.DocumentCaption1)))
                {
                    // ConvertText renders the template against the process's SelectedDocument, so
                    // it points at this document only for the call and is reset to null
                    // afterwards; all three captions follow this order.
                    DocProcess.SelectedDocument = Document;
                    var c1 = fieldPop.ConvertText(SettingsSpecific.DocumentCaption1, DocProcess);
                    DocProcess.SelectedDocument = null;
                    return c1;
                }
                else
                {
                    // Without a template: one-based position plus type display names, e.g. the
                    // third document with types Invoice and Receipt gives "3 - Invoice, Receipt".
                    return (DocProcess.CurrentExportDocuments.IndexOf(Document) + 1).ToString() + " - " + string.Join(", ", Document.DocumentTypes.Select(p => p.DisplayName));
                }
            }
        }

        public override string DocumentCaption2
        {
            get
            {
                if ((SettingsSpecific != null) && (!string.IsNullOrWhiteSpace(SettingsSpecific.DocumentCaption2)))
                {
                    DocProcess.SelectedDocument = Document;
                    var c2 = fieldPop.ConvertText(SettingsSpecific.DocumentCaption2, DocProcess);
                    DocProcess.SelectedDocument = null;
                    return c2;
                }
                else
                {
                    // Captions 2 and 3 have no fallback, so a blank template yields null.
                    return null;
                }
            }
        }

        public override string DocumentCaption3
        {
            get
            {
                if ((SettingsSpecific != null) && (!string.IsNullOrWhiteSpace(SettingsSpecific.DocumentCaption3)))
                {
                    DocProcess.SelectedDocument = Document;
                    var c3 = fieldPop.ConvertText(SettingsSpecific.DocumentCaption3, DocProcess);
                    DocProcess.SelectedDocument = null;
                    return c3;
                }
                else
                {
                    return null;
                }
            }
        }

        protected override TreeDocumentViewModel CreateTreeDocument(WorkflowDocument doc, BaseBatchViewModel parent, BaseDocumentProcess docProcess, SettingsProfile settings)
        {
            return new TreeDocumentViewModelV(doc, parent, docProcess, settings);
        }
    }
}
