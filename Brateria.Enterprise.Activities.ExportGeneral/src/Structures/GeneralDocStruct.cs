/*
 * Extends StatsExportDoc with a file name that is also recorded on the workflow document, and with
 * the content type whose links are resolved for this document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Brateria.Enterprise.Activities.ExportGeneral.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.ExportGeneral.Structures
{
    [Serializable]
    public class GeneralDocStruct : StatsExportDoc
    {
        [NotMapped]
        public string ExportFileName
        {
            get => ExportName;
            set
            {
                ExportName = value;
                // Each assignment adds another GENEXPORTFILENAME entry, and none is added when the
                // document or its dynamic fields are null.
                WorkflowDocument?.DynamicFields?.Add(new KeyValuePair<string, string>("GENEXPORTFILENAME", value));
            }
        }
        [NotMapped]
        public CeContentType DocumentContentType { get; set; }

        #region Constructors
        public GeneralDocStruct()
        {
        }

        public GeneralDocStruct(WorkflowDocument doc)
            : base(doc)
        {
            DocumentContentType = new CeContentType();
        }
        #endregion
    }
}
