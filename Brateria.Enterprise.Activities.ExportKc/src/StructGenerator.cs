/*
 * Turns the documents awaiting export and the export settings into a KcBatchStruct, ready to be
 * serialized for the export helper. Each document becomes a KcDocStruct, optionally tagged with a
 * document class and form type. Batch, folder and document field values are filled through the
 * field populator. Document-level fields are resolved with each document set in turn as the
 * process's selected document.
 */
using Brateria.Enterprise.Activities.ExportKc.Settings;
using Brateria.Enterprise.Activities.ExportKc.Structures;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Threading;

namespace Brateria.Enterprise.Activities.ExportKc
{
    class StructGenerator
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;

        public StructGenerator(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// The batch is registered with docProcess before it is filled, so the process already
        /// holds it while the rest is being built.
        /// </summary>
        public KcBatchStruct GenerateBatchStruct(IDocumentProcess docProcess, ExportSettings exportSettings, IFieldPopulator pop)
        {

            KcBatchStruct batch = new KcBatchStruct();

            docProcess.BatchStructures.Add(batch);

            // Without a document class, pages go in untagged; with one, class and form type are
            // attached only when both names are set.
            if (exportSettings.DocumentClass == null)
            {
                ImportAsLoosePages(docProcess, batch);
            }
            else
            {
                ImportWithDocument(docProcess, batch, exportSettings);
            }

            batch.BatchClass = exportSettings.BatchClass.Name;
            batch.BatchName = pop.ConvertText(exportSettings.BatchNameFormat, docProcess);
            // Upper-cases the whole format before removing the date and time tokens, so
            // "Batch_{CeCurrentDate}" becomes "BATCH_" before conversion, and the rest of the name
            // is upper case too.
            batch.BatchNameNoCurrentDateTime = pop.ConvertText(exportSettings.BatchNameFormat.ToUpper().Replace("{CECURRENTDATE}", "").Replace("{CECURRENTTIME}", ""), docProcess);
            batch.BatchDescription = pop.ConvertText(exportSettings.BatchDescription, docProcess);
            batch.Priority = exportSettings.BatchPriority;
            batch.EnableAutomaticSepAndFormId = exportSettings.EnableAutomaticSeparationAndFormId;
            AddFieldLinks(batch, exportSettings, pop, docProcess);


            return batch;

        }

        private void ImportAsLoosePages(IDocumentProcess docProcess, KcBatchStruct batch)
        {
            foreach (var wfd in docProcess.CurrentExportDocumentsAll)
            {
                batch.StatsExportDocs.Add(GeneratePageStruct(wfd, null, null));
            }

        }

        private void ImportWithDocument(IDocumentProcess docProcess, KcBatchStruct batch, ExportSettings exportSettings)
        {
            string docClass = null;
            string formType = null;

            // Both names must be non-empty; otherwise every document gets a null class and form
            // type, as in loose-page import.
            if (exportSettings.DocumentClass != null && !string.IsNullOrEmpty(exportSettings.DocumentClass.Name) && exportSettings.FormType != null && !string.IsNullOrEmpty(exportSettings.FormType.Name))
            {
                docClass = exportSettings.DocumentClass.Name;
                formType = exportSettings.FormType.Name;
            }

            foreach (var wfd in docProcess.CurrentExportDocumentsAll)
            {
                batch.StatsExportDocs.Add(GeneratePageStruct(wfd, docClass, formType));
            }

        }

        private KcDocStruct GeneratePageStruct(WorkflowDocument doc, string docClass, string formType)
        {
            return new KcDocStruct(doc)
            {
                DocumentClass = docClass,
                FormType = formType
            };
        }

        private void AddFieldLinks(KcBatchStruct batch, ExportSettings exportSettings, IFieldPopulator pop, IDocumentProcess docProcess)
        {
            foreach (var fl in exportSettings.BatchClass.FieldLinks)
            {
                // Batch field values are resolved against the whole process, without a selected
                // document.
                batch.Fields.Add(new FieldLink(fl.Name, pop.ConvertText(fl.Value, docProcess)));
            }

            if (exportSettings.FolderClass != null)
            {
                foreach (var fl in exportSettings.FolderClass.FieldLinks)
                {
                    batch.FieldsFolder.Add(new FieldLink(fl.Name, pop.ConvertText(fl.Value, docProcess)));
                }
            }

            if (exportSettings.DocumentClass != null)
            {
                foreach (var fl in exportSettings.DocumentClass.FieldLinks)
                {
                    foreach (KcDocStruct doc in batch.StatsExportDocs)
                    {
                        // Selecting the document lets the populator resolve fields for that
                        // document; the selection is cleared after each field, so none is left
                        // selected.
                        docProcess.SelectedDocument = doc.WorkflowDocument;
                        doc.Fields.Add(new FieldLink(fl.Name, pop.ConvertText(fl.Value, docProcess)));
                        docProcess.SelectedDocument = null;
                    }
                }
            }


        }

    }
}
