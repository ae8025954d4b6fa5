using System;
using System.Linq;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core
{
    /// <summary>
    /// Hands the import fields marked MaterializeAsExtractionResult (batch fields and the fields of
    /// each document) to the extraction results of the same field name, so that the workflow's
    /// activities read them as extracted values. A result that already holds a value keeps it.
    /// </summary>
    public static class ImportedMetadataMaterializer
    {
        public static void Materialize(BaseDocumentProcess docProcess)
        {
            if (docProcess?.AllExportDocuments == null)
                return;

            foreach (var doc in docProcess.AllExportDocuments)
            {
                var fields = (docProcess.ImportBatchFields ?? new()).Concat(doc.ImportFields ?? new())
                    .Where(p => p.MaterializeAsExtractionResult);
                var results = doc.ExtractionResults?.Results;
                if (results == null)
                    continue;

                foreach (var field in fields)
                {
                    var target = results.FirstOrDefault(r => string.Equals(r.ExtractionField?.Name, field.Name, StringComparison.OrdinalIgnoreCase));
                    if (target != null && string.IsNullOrEmpty(target.Value))
                        target.Value = field.Value;
                }
            }
        }
    }
}
