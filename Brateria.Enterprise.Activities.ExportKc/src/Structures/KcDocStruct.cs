/*
 * Kofax view of one exported document built on StatsExportDoc; it maps the document id, class and
 * form type onto the base ExportId, ExportClass and ExportSubClass.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Structures;
using System.ComponentModel.DataAnnotations.Schema;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.ExportKc.Structures
{
    [Serializable()]
    public class KcDocStruct : StatsExportDoc
    {
        private List<FieldLink> _fields = new List<FieldLink>();

        public KcDocStruct() { }

        public KcDocStruct(WorkflowDocument doc) : base(doc) { }

        [NotMapped]
        public int DocumentId
        {
            get => ExportId;

            set
            {
                ExportId = value;
                // Also appends a KCDOCUMENTID dynamic field, but only when WorkflowDocument and
                // its DynamicFields both exist; each set adds another entry rather than replacing
                // the old one.
                WorkflowDocument?.DynamicFields?.Add(new KeyValuePair<string, string>("KCDOCUMENTID", value.ToString()));
            }
        }

        [NotMapped]
        public string DocumentClass
        {
            get => ExportClass;
            set => ExportClass = value;
        }

        [NotMapped]
        public string FormType
        {
            get => ExportSubClass;
            set => ExportSubClass = value;
        }

        [NotMapped]
        public List<FieldLink> Fields
        {
            get => _fields;

            set => _fields = value;
        }

        /// <summary>
        /// Unlike the other members of this class, these carry no NotMapped attribute.
        /// </summary>
        public int KcPageCount { get; set; }
        public int PageIndex { get; set; }
    }
}
