/*
 * Wraps a WorkflowDocument so scripts can read and change it through a narrower surface. Every
 * member reads or writes through the Document property, so a wrapper built from anything other
 * than a WorkflowDocument has a null Document and its members cannot be used. Collection
 * properties build a new read-only list on each read and wrap each underlying item in a fresh SC
 * object. Setters and Remove methods act on the wrapped document directly. Related documents such
 * as children, parent and export documents come back as new SCDocument wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Scripting.Objects
{
    public sealed class SCDocument
    {
        /// <summary>
        /// Internal, so only this assembly can swap the wrapped document; Object hands the same
        /// instance to scripts as an untyped value.
        /// </summary>
        internal WorkflowDocument Document { get; set;}
        public object Object { get { return Document; } }
       

        /// <summary>
        /// The as cast yields null instead of throwing when doc is not a WorkflowDocument or is
        /// null, so the problem only shows when a member is later used.
        /// </summary>
        public SCDocument(object doc)
        {
            Document = doc as WorkflowDocument;    
        }

        public SCDocument()
        {
            Document = new WorkflowDocument((string) null, "");
            // Media is emptied right after construction, so a script-created document starts with
            // no media whatever the constructor put there.
            Document.Media.Clear();
        }

        /// <summary>
        /// Stored on the wrapper, not on Document, so every new wrapper over the same document,
        /// such as one taken from Children, starts with no dialog.
        /// </summary>
        public SCLookupDialog ActiveDialog { get; set; }
       
        public IReadOnlyCollection<String> DocumentTypes { get { return Document.DocumentTypes.Select(p =>p.Name).ToList().AsReadOnly(); } }
       
        /// <summary>
        /// Removes every type whose name matches ignoring case, then keeps the list non-empty: with
        /// Invoice and Order, removing "order" leaves Invoice, and removing "invoice" next adds
        /// Unclassified. An empty list is refilled even when nothing matched.
        /// </summary>
        public void RemoveDocumentType(String docTypeName)
        {
            Document.DocumentTypes.RemoveAll(p => p.Name.Equals(docTypeName, StringComparison.InvariantCultureIgnoreCase));
            if (!Document.DocumentTypes.Any())
                Document.DocumentTypes.Add(new DocumentType("Unclassified"));
        }
       
        public IReadOnlyCollection<SCMedium> Media
        {
            get { return Document.Media.Select(p => new SCMedium() { Medium = p }).ToList().AsReadOnly(); }
        }

        public IReadOnlyCollection<SCLocator> ExecutedLocators
        {
            get { return Document.ExecutedLocators.Select(p => new SCLocator() { Locator = p }).ToList().AsReadOnly(); }
        }
       
        public void RemoveMedium(int index)
        {
            Document.Media.RemoveAt(index);
        }

        /// <summary>
        /// A null ImportFields list is read as empty, so scripts always get a collection.
        /// </summary>
        public IReadOnlyCollection<SCImportField> ImportFields { get { return (Document.ImportFields ?? new List<ImportField>()).Select(p => new SCImportField() { Field = p }).ToList().AsReadOnly(); } }
       
        public IReadOnlyCollection<SCExtractionResult> ExtractionResults
        {
            get
            {
                // A null ExtractionResults object yields an empty collection instead of an
                // exception.
                return (Document.ExtractionResults != null ? Document.ExtractionResults.Results.Select(p => new SCExtractionResult() { ExtractionResult = p }) : new List<SCExtractionResult>()).ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Unlike the other collections this is a read-only view over the live list, not a copy, so
        /// it shows later changes; when the list is null an empty one is used and not stored back.
        /// </summary>
        public IReadOnlyCollection<KeyValuePair<String, String>> DynamicFields { get { return (Document.DynamicFields ?? new List<KeyValuePair<string, string>>()).AsReadOnly(); } }

        public enum MailAttachmentTypes { Regular, Inline }
        public enum OriginTypes { Other, Body, BodyReply, Msg, MsgReply, Folder, InsertedFile, DuplicatedFile, PackagedFile, GeneratedExportFile, EmbeddedMsg, Archive }
        /// <summary>
        /// The casts map the two enums by number, so both must keep the same members in the same
        /// order.
        /// </summary>
        public OriginTypes OriginType { get { return (OriginTypes)Document.OriginType; } set { Document.OriginType = (Brateria.Enterprise.Common.OriginTypes)value; } }
        /// <summary>
        /// Error and Excluded share one State field, so the flags exclude each other; setting
        /// either to false writes None, which also clears the other state.
        /// </summary>
        public bool IsErrorState
        {
            get { return Document.DocumentState.State == Common.Structures.DocumentState.DocumentStates.Error; }
            set { Document.DocumentState.State = value? Common.Structures.DocumentState.DocumentStates.Error: Common.Structures.DocumentState.DocumentStates.None; }
        }
        public bool IsExcludedState
        {
            get { return Document.DocumentState.State == Common.Structures.DocumentState.DocumentStates.Excluded; }
            set { Document.DocumentState.State = value ? Common.Structures.DocumentState.DocumentStates.Excluded : Common.Structures.DocumentState.DocumentStates.None; }
        }

        /// <summary>
        /// The setter writes the note and blanks the activity name, so after setting "Bad date" on
        /// a.pdf the getter returns "Activity:  - Filename: a.pdf - Message: Bad date".
        /// </summary>
        public String ErrorStateDescription { get { return "Activity: " + Document.DocumentState.ActivityName + " - Filename: " + Document.OriginalFileName + " - Message: " + Document.DocumentState.Note; } set { Document.DocumentState.Note = value; Document.DocumentState.ActivityName = ""; } }

        public List<String> DocumentTags
        {
            get { return Document.DocumentTags; }
            set { Document.DocumentTags = value; }
        }
        public String StoredName { get { return Document.StoredName; } }
        public String StoredFullName { get { return Document.StoredFullName; } }
        public String OriginalFileName { get { return Document.OriginalFileName; } }
        public String OriginalRelativePath { get { return Document.OriginalRelativePath; } }
        public String OriginalStoredFileName { get { return Document.OriginalStoredFileName; } }
        public String UserFileNameNoExtension {get{return Document.UserFileName;} set{Document.UserFileName = value;}}
        public SCAnnotationOutputData AnnotationOutputData { get { return new SCAnnotationOutputData() { Data = Document.AnnotationOutputData }; } }
        public IReadOnlyCollection<SCDocument> Children { get { return Document.Children.Select(p => new SCDocument(p)).ToList().AsReadOnly(); } }
        /// <summary>
        /// Always returns a wrapper; when Document.Parent is null that wrapper's Document is null.
        /// </summary>
        public SCDocument Parent { get { return new SCDocument(Document.Parent); } }
        public SCSeparationData SeparationData { get { return new SCSeparationData() { Data = Document.SeparationData }; } }
        public bool IsExternalProcessValid { get { return Document.IsExternalProcessValid; } }
        public IReadOnlyCollection<SCDocument> ExportDocuments { get { return Document.ExportDocuments.Select(p => new SCDocument(p)).ToList().AsReadOnly(); } }
        public IReadOnlyCollection<string> ArchivedMedia { get { return (Document.ArchivedMedia.Select(p => p.ArchivedDoc)).ToList().AsReadOnly(); } }
        public MailAttachmentTypes AttachmentType { get { return (MailAttachmentTypes)Document.MailAttachmentType; } }
        public Guid DocumentId { get { return Document.DocumentId; } }

        public DateTime ExtInfoDateReceived { get { return Document.ExtInfoDateReceived; } set { Document.ExtInfoDateReceived = value; } }

        /// <summary>
        /// Takes the first result whose field name matches ignoring case; null when nothing matches
        /// or the document has no extraction results.
        /// </summary>
        public SCExtractionResult GetFieldResultByNameOptional(String name)
        {
            var list = Document.ExtractionResults == null ? new List<IExtractionResult>() : Document.ExtractionResults.Results;
            var er = list.FirstOrDefault(p => p.ExtractionField.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (er != null)
                return new SCExtractionResult() { ExtractionResult = er };
            return null;
        }
        /// <summary>
        /// Same lookup as GetFieldResultByNameOptional, but a missing field throws ScriptException
        /// unless Common.Global.ExecutingAssembly is Unknown, in which case null is returned.
        /// </summary>
        public SCExtractionResult GetFieldResultByName(String name)
        {
            var list = Document.ExtractionResults == null ? new List<IExtractionResult>() : Document.ExtractionResults.Results;
            var er = list.FirstOrDefault(p => p.ExtractionField.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (er != null)
                return new SCExtractionResult() { ExtractionResult = er };
            if(Common.Global.ExecutingAssembly != Common.ExecutingAssembly.Unknown)
                throw new ScriptException("Field '" + name + "' does not exist in this document");
            return null;
        }
    }
}
