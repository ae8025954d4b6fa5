/*
 * Builds a GeneralBatchStruct from the process's current export documents, resolves each
 * document's field-link expressions through the IFieldPopulator, and hands the batch to
 * ExporterText or ExporterXml according to GeneralExportType. Execute drives the flow:
 * CreateDocStruct gives each document an output path and a content-type object taken from
 * ObjectCopier. The format switch then rewrites the link values in place, and ExportBatch writes
 * them. docProcess.SelectedDocument is shared state passed to the populator; each step sets it to
 * the document being resolved and puts it back to null afterwards. For the default profile,
 * Execute stops after building the structures.
 */
using System;
using System.Linq;
using System.Threading;
using Brateria.Enterprise.Activities.ExportGeneral.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.ExportGeneral.Structures;

namespace Brateria.Enterprise.Activities.ExportGeneral
{
    public class GeneralExporter : IActivity, IDisposable
    {
        /// <summary>
        /// Progress, process id and token are only stored and passed on to each ExporterText or
        /// ExporterXml this class creates.
        /// </summary>
        readonly IProgress<ProgressMessage> _progress;
        readonly int _processId;
        readonly CancellationToken _ct;

        public GeneralExporter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Add all returned documents to the Batch Structure for exporting
        /// </summary>
        /// <returns></returns>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            var batchStruct = new GeneralBatchStruct();
            var settings = baseSettings as ExportSettings;

            // The batch is registered with the process before it is filled, so it is already in
            // BatchStructures if the loop below throws.
            docProcess.BatchStructures.Add(batchStruct);

            try
            {
                // prepare the document structure
                foreach (var doc in docProcess.CurrentExportDocumentsAll)
                {
                    // Documents without dynamic fields get an empty list, so the lookup below and
                    // the GENEXPORTFILENAME entry added by GeneralDocStruct have a list to work
                    // on.
                    doc.DynamicFields ??= [];
                    // Earlier names are read before CreateDocStruct runs, because setting
                    // ExportFileName there adds another GENEXPORTFILENAME entry; with earlier
                    // entries a.xml and b.xml, exportName is a.xml|b.xml, and with none it is
                    // empty.
                    var exportFilename = doc.DynamicFields.Where(p => p.Key.Equals("GENEXPORTFILENAME"));
                    var exportName = string.Join("|", exportFilename.Select(p => p.Value));

                    var docStruct = CreateDocStruct(doc, docProcess, settings, pop);
                    // For the default profile the computed path is replaced by those earlier
                    // names, which records one more entry in the dynamic fields.
                    if (settings.IsDefault)
                    {
                        docStruct.ExportFileName = exportName;
                    }

                    batchStruct.StatsExportDocs.Add(docStruct);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building, including one from the populator, is rethrown as
                // CreateStructureException carrying the full exception text.
                throw new CreateStructureException(ex.ToString());
            }

            if (settings.IsDefault)
            {
                return true; // Pass Through WF
            }

            switch (settings.GeneralExportType)
            {
                case ExportSettings.GeneralExportFormats.TextFile:
                    foreach (GeneralDocStruct docStruct in batchStruct.StatsExportDocs)
                    {
                        // For Separate output each document's links resolve against that document;
                        // for Combined, ConvertText runs with no document selected.
                        if (settings.ExportContentType == ExportSettings.ExportContentTypes.Separate)
                        {
                            docProcess.SelectedDocument = docStruct.WorkflowDocument;
                        }
                        else
                        {
                            docProcess.SelectedDocument = null;
                        }

                        foreach (var link in docStruct.DocumentContentType.FieldLinks)
                        {
                            // The value is replaced in place on the document's content-type
                            // object, so the converted text is what the exporter receives.
                            link.Value = pop.ConvertText(link.Value, docProcess);
                        }
                        docProcess.SelectedDocument = null; // Reset
                    }
                    break;
                case ExportSettings.GeneralExportFormats.Xml:
                    foreach (GeneralDocStruct docStruct in batchStruct.StatsExportDocs)
                    {
                        // XML output always resolves links against the document itself, whatever
                        // ExportContentType says.
                        docProcess.SelectedDocument = docStruct.WorkflowDocument;
                        foreach (var link in docStruct.DocumentContentType.FieldLinks)
                        {
                            link.Value = pop.ConvertText(link.Value, docProcess);
                        }
                        docProcess.SelectedDocument = null; // Reset
                    }
                    break;
            }

            // Reached only for non-default profiles; for an unknown format ExportBatch throws
            // after the links were already converted.
            ExportBatch(batchStruct, settings, _processId, docProcess);

            return true;
        }

        /// <summary>
        /// Hands the batch to the exporter for the configured format
        /// </summary>
        private void ExportBatch(StatsExportBatch batchStruct, ExportSettings settings, int processId, IDocumentProcess docProcess)
        {
            // A new exporter is created per call with this activity's progress and token but the
            // processId argument; any other format value throws.
            switch (settings.GeneralExportType)
            {
                case ExportSettings.GeneralExportFormats.TextFile:
                    new ExporterText(_progress, processId, _ct).ExportBatch(batchStruct as GeneralBatchStruct, settings, processId, docProcess);
                    break;
                case ExportSettings.GeneralExportFormats.Xml:
                    new ExporterXml(_progress, processId, _ct).ExportBatch(batchStruct as GeneralBatchStruct, settings, processId, docProcess);
                    break;
                default:
                    throw new Exception("Unknown General Export Type: " + settings.GeneralExportType);
            }
        }

        /// <summary>
        /// Runs a test export of the batch with the exporter for the configured format
        /// </summary>
        public string ImportTestBatch(StatsExportBatch batchStruct, IExportSettings iSettings)
        {
            var settings = iSettings as ExportSettings;

            // Returns on the first document with the whole batch, so the exporter runs at most
            // once; an empty batch returns an empty string without checking the format.
            foreach (var docStruct in batchStruct.StatsExportDocs)
            {
                switch (settings.GeneralExportType)
                {
                    case ExportSettings.GeneralExportFormats.TextFile:
                        return new ExporterText(_progress, _processId, _ct).ImportTestBatch(batchStruct as GeneralBatchStruct, settings);
                    case ExportSettings.GeneralExportFormats.Xml:
                        return new ExporterXml(_progress, _processId, _ct).ImportTestBatch(batchStruct as GeneralBatchStruct, settings);
                    default:
                        throw new Exception("Unknown General Export Type: " + settings.GeneralExportType);
                }
            }
            return "";
        }

        protected GeneralDocStruct CreateDocStruct(WorkflowDocument doc, IDocumentProcess docProcess, ExportSettings settings, IFieldPopulator pop)
        {
            var docStruct = new GeneralDocStruct(doc);

            // The document is selected while the folder and file-name expressions are converted,
            // so they can use its values.
            docProcess.SelectedDocument = docStruct.WorkflowDocument;

            // For a file-system destination, the folder and name expressions go through
            // ConvertText when ParseValuesAsText is set and through ConvertPath otherwise.
            if (settings.ExportDestination == ExportSettings.ExportDestinations.FileSystem)
            {
                // Create the output file name
                var filePath = settings.ParseValuesAsText ? pop.ConvertText(settings.ExportFolder, docProcess) : pop.ConvertPath(settings.ExportFolder, docProcess);
                var fileName = settings.ParseValuesAsText ? pop.ConvertText(settings.ExportFileName, docProcess) : pop.ConvertPath(settings.ExportFileName, docProcess);

                docStruct.ExportFileName = System.IO.Path.Combine(filePath, fileName) + ".xml";
            }
            else
            {
                // To be archived into documentserver we first need to save to file.
                // here we create just a random name in source system documents
                docStruct.ExportFileName = System.IO.Path.Combine(docProcess.AttachmentWorkingFolder, Guid.NewGuid() + ".xml");

                // For the document collection the file gets a GUID name in the attachment working
                // folder; with text settings, .xml is swapped for FileExtension, so abc.xml
                // becomes abc.csv with the defaults.
                if (settings.ExportTypeSettings is ExportTypeSettingsText textsettings)
                {
                    docStruct.ExportFileName = System.IO.Path.ChangeExtension(docStruct.ExportFileName, textsettings.FileExtension);
                }
            }

            // Use cloned objects so we can do multiple levels of replacement
            docStruct.DocumentContentType = ObjectCopier.Clone(settings.DocumentContentType as CeContentType);

            // Reset
            docProcess.SelectedDocument = null;

            return docStruct;
        }

        /// <summary>
        /// Holds nothing to release; exporters are created per call and not kept.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
