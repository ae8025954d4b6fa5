using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Export batch of a process. The export activities derive their batch structures from it
    /// (GeneralBatchStruct, KcBatchStruct, PluginBatchStruct); StatsExportBatchType is the
    /// discriminator column that tells them apart in the table.
    /// </summary>
    [Serializable]
    public abstract class StatsExportBatch
    {
        public StatsExportBatch()
        {
            StatsExportDocs = new HashSet<StatsExportDoc>();
        }

        public int Id { get; set; }

        public int ExportId { get; set; }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string ExportName { get; set; }

        [StringLength(100, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 100 characters")]
        public string ExportClass { get; set; }

        [StringLength(100, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 100 characters")]
        public string PluginName { get; set; }

        public int DocCount { get; set; }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string ArchivedMessageFileName { get; set; }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string ArchivedMessageReplyFileName { get; set; }

        public string StatsExportBatchType { get; set; }

        public int? StatsProcessId { get; set; }

        [XmlIgnore]
        public virtual StatsProcess StatsProcess { get; set; }

        public virtual ICollection<StatsExportDoc> StatsExportDocs { get; set; }

        /// <summary>
        /// Batch-level field of the export (e.g. KCBATCHNAME). A batch structure that keeps such
        /// fields (KcBatchStruct keeps them as dynamic fields of its documents) overrides these;
        /// the base keeps none: it reads null and ignores a write.
        /// </summary>
        protected virtual object GetFieldValue(string fieldName)
        {
            return null;
        }

        protected virtual void SetFieldValue(string fieldName, string value)
        {
        }
    }
}
