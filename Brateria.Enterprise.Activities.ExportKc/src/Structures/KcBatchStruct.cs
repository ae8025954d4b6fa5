/*
 * Kofax batch data for export, built on StatsExportBatch. BatchClass, BatchName and BatchId store
 * into the base Export members and also write KCBATCHCLASS, KCBATCHNAME and KCBATCHID as dynamic
 * fields on every document currently in StatsExportDocs. GetFieldValue reads such fields back from
 * the first document. Documents added to StatsExportDocs after a setter runs do not receive that
 * field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Principal;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.ExportKc.Structures
{
    [Serializable()]
    public class KcBatchStruct : StatsExportBatch
    {
        private List<FieldLink> _fields = new List<FieldLink>();
        private List<FieldLink> _fieldsFolder = new List<FieldLink>();

        [NotMapped]
        public string BatchClass
        {
            // batch class must match KCBATCHCLASS field
            get => ExportClass;
            set
            {
                ExportClass = value;
                // SetFieldValue appends rather than replaces, so setting the class twice leaves
                // two KCBATCHCLASS entries on each document; GetFieldValue returns the newest.
                this.SetFieldValue("KCBATCHCLASS", value);
            }
        }

        [NotMapped]
        public string BatchName
        {
            // batch name must match KCBATCHNAME field
            get => ExportName;

            set
            {
                // remove the last KCBATCHNAME if one already exists
                if (!string.IsNullOrEmpty(ExportName))
                {
                    foreach (StatsExportDoc s in StatsExportDocs)
                    {
                        var lastField = s.WorkflowDocument.DynamicFields.Last(p => p.Key.Equals("KCBATCHNAME"));
                        
                        s.WorkflowDocument.DynamicFields.Remove(lastField);
                    }
                }
                
                ExportName = value;
                this.SetFieldValue("KCBATCHNAME", value);
            }
        }

        [NotMapped]
        public string BatchNameNoCurrentDateTime { get; set; }

        [NotMapped]
        public bool KcIsNewBatch { get; set; }

        [NotMapped]
        public int BatchId
        {
            get => ExportId;

            set
            {
                ExportId = value;
                // For example, setting BatchId to 5 and then 7 leaves "5" and "7" under KCBATCHID
                // on each document, and GetFieldValue("KCBATCHID") returns "7".
                this.SetFieldValue("KCBATCHID", value.ToString());
            }
        }

        [NotMapped]
        public bool EnableAutomaticSepAndFormId { get; set; }

        [NotMapped]
        public string BatchDescription { get; set; }

        [NotMapped]
        public List<FieldLink> Fields { 
            get => _fields;

            set => _fields = value; 
        }

        [NotMapped]
        public List<FieldLink> FieldsFolder {
            get => _fieldsFolder;

            set => _fieldsFolder = value;
        }

        [NotMapped]
        public int Priority { get; set; }
        [NotMapped]
        public List<int> KcDocuments { get; set; }
        /// <summary>
        /// The documents sent to the export helper and back: a trimmed copy of StatsExportDocs
        /// while StatsExportDocs is left out of the message.
        /// </summary>
        [NotMapped]
        public List<StatsExportDoc> StatsExportDocsList { get; set; }
        [NotMapped]
        public List<int> KcFolders { get; set; }

        [NotMapped]
        public List<int> KcLoosePages { get; set; }

        protected override object GetFieldValue(string fieldName)
        {
            try
            {
                // With no documents nothing can be read, and the method throws "Invalid batch
                // structure".
                if (StatsExportDocs.Count > 0)
                {
                    // Note: the field needs to be Last() item in the list because we want the most recent setting (if it's been set already)
                    var resultField = StatsExportDocs.First().WorkflowDocument.DynamicFields.LastOrDefault(p => p.Key.Equals(fieldName));

                    // If no key matches, LastOrDefault gives a default pair whose Value is null,
                    // so null is returned rather than an exception. Any exception raised while
                    // reading the first document is rethrown as a missing-field error.
                    return resultField.Value;
                }
            }
            catch (Exception)
            {
                throw new Exception($"Dynamic field '{fieldName}' does not exist");
            }
            throw new Exception("Invalid batch structure");
        }

        protected override void SetFieldValue(string fieldName, string value)
        {
            // Each document gets its own appended pair, and a null DynamicFields list is created
            // first so the add succeeds. With an empty StatsExportDocs the call has no effect.
            foreach (var s in StatsExportDocs)
            {
                if (s.WorkflowDocument.DynamicFields == null)
                { 
                    s.WorkflowDocument.DynamicFields = new List<KeyValuePair<string, string>>();
                }

                s.WorkflowDocument.DynamicFields.Add(new KeyValuePair<string, string>(fieldName, value));
            }
        }
    }
}
