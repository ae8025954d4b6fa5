using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brateria.Enterprise.Activities.Extraction
{
    public class Extractor : IActivity, IDisposable
    {
        private readonly IProgress<ProgressMessage> _progress;
        /// <summary>
        /// Passed through to every locator Execute call; nothing in this class checks it, so
        /// cancellation takes effect only inside the locators.
        /// </summary>
        private readonly CancellationToken _ct;
        /// <summary>
        /// Tags the progress messages this class reports; the per-document error warnings use
        /// docProcess.ProcessId instead.
        /// </summary>
        private readonly int _processId;
        /// <summary>
        /// Created only by InitializeScript. Execute calls it without a null check after
        /// initializing it, while ExtractFieldsDocument and ExtractFieldsBatch use ?. so they also
        /// run when no helper exists, as when ExecuteClassExtraction is the entry point.
        /// </summary>
        private ScriptEventHelper _script;
        /// <summary>
        /// Locator types listed here are recorded in a method's local executed list after their
        /// first run, so a second field sharing the same locator reuses the stored results instead
        /// of running it again within that call. Locators of any other type run again for every
        /// field that uses them.
        /// </summary>
        private readonly List<LocatorTypes> _processedLocatorTypes = new List<LocatorTypes> { LocatorTypes.FormatLocator, LocatorTypes.TableLocator, LocatorTypes.ZoneLocator, LocatorTypes.DatabaseLocator, LocatorTypes.AmountLocator, LocatorTypes.FunctionFileLocator, LocatorTypes.Classifier, LocatorTypes.Nlp, LocatorTypes.TrainableLocator, LocatorTypes.SelectionList, LocatorTypes.MailHeader };

        public Extractor(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Read only inside InitializeScript, so it has to be set before Execute runs. When true
        /// the helper object is still created, only its Initialize call is skipped, so the later
        /// unconditional _script calls in Execute don't meet a null reference.
        /// </summary>
        public bool IgnoreScripts { get; set; }

        /// <summary>
        /// Each call replaces the previous helper, so every Execute run gets a new
        /// ScriptEventHelper.
        /// </summary>
        public void InitializeScript(string scriptName, IDocumentProcess docProcess, Guid projectId)
        {
            _script = new ScriptEventHelper();

            if (!IgnoreScripts)
            {
                _script.Initialize(scriptName, _progress, _processId, docProcess, projectId);
            }
        }

        /// <summary>
        /// Runs the full extraction for the process and returns true when it finishes; every
        /// failure that isn't absorbed by the per-document error handling leaves as an exception.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            // The profile has to be an ExtractionSettings: the as-cast gives null for any other
            // profile type, and settings is dereferenced on the next line.
            var settings = baseSettings as ExtractionSettings;

            InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);

            // Runs before ProcessBatchLoaded, so by the time the script sees the batch, each
            // matching assignable document type already lists every document-level field.
            PopulateAssignableDocTypes(docProcess, settings);
            
            _script.ProcessBatchLoaded(docProcess);

            // Batch fields are extracted before any document work and outside the try below, so a
            // required batch field that fails stops the whole Execute call whatever
            // IgnoreErrorDocuments says.
            ExtractFieldsBatch(docProcess, settings, pop);

            // First pass over all documents: it only prepares results and fires the before-extract
            // script. It has to finish for every document before ExtractZoneFieldsDocuments runs,
            // because that method looks up each document's result for a zone field with First.
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                docProcess.SelectedDocument = doc;

                // Only single-media documents are accepted; the zone pass and the progress and
                // warning messages read only the first media entry.
                if (doc.Media.Count > 1)
                {
                    throw new Exception("Extraction is not supported for documents with multiple media. Please merge media first.");
                }
                // Creates the container only when the document has none, so results of fields
                // outside the current settings survive.
                doc.ExtractionResults ??= new ExtractionResults();

                var extractionResults = doc.ExtractionResults.Results;

                // For each document-level field, every existing result with the same name,
                // ignoring case, is dropped and one fresh result is added. Example: an old result
                // for "invoiceno" and a field named "InvoiceNo" leave exactly one new, empty
                // result for "InvoiceNo". Values and alternatives from an earlier run are
                // therefore never carried into this one.
                foreach (var field in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.Document))
                {
                    extractionResults.RemoveAll(p => p.ExtractionField.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase));

                    extractionResults.Add(new ExtractionResult
                    {
                        ExtractionField = field
                    });
                }

                // The script sees the document with its freshly reset results while it is the
                // selected document.
                _script.ProcessDocument_BeforeExtract(doc);

                docProcess.SelectedDocument = null;

            }

            // Zone-located document fields are extracted here for the whole document list in one
            // go; ExtractFieldsDocument later skips them.
            ExtractZoneFieldsDocuments(docProcess, settings, pop);

            // One-based counter used only in the progress text, e.g. "(2 of 5)".
            int iDocIndex = 1;
            int docCnt = docProcess.CurrentExportDocuments.Count;
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                docProcess.SelectedDocument = doc;
                _progress.Report(new ProgressMessage($"-- Extracting document ({iDocIndex} of {docCnt}) : {Path.GetFileName(doc.Media.FirstOrDefault().FileName)}",
                        _processId, ProgressTypes.Obsolete));

                // Covers everything ExtractFieldsDocument throws, including the required-field
                // exceptions it raises per field.
                try
                {
                    ExtractFieldsDocument(docProcess, doc, settings, pop);
                }
                catch (Exception e)
                {
                    // With IgnoreErrorDocuments set, a failing document can be dropped instead of
                    // ending the run; without it the exception leaves Execute.
                    if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
                    {
                        // The document is only dropped when the process holds at least one other
                        // export document; a batch whose only document fails still ends with the
                        // exception.
                        if (docProcess.AllExportDocuments.Any(p => p != doc))
                        {
                            // The document stays in the list for the rest of this loop but is
                            // marked Error with the exception text as its note, and a warning is
                            // reported.
                            doc.DocumentState.State = DocumentState.DocumentStates.Error;
                            doc.DocumentState.Note = e.Message;

                            _progress.Report(new ProgressMessage("Error processing file: " + doc.Media[0].FileName +
                                                                ". File will be ignored from further processing. Message: " + e.Message,
                                    docProcess.ProcessId,
                                    ProgressTypes.Warning));
                        }
                        else
                        {
                            // Plain throw keeps the original exception and its stack trace.
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
                // Reached only when extraction succeeded or the error was absorbed above; a
                // rethrow leaves the document selected.
                docProcess.SelectedDocument = null;

                // Runs for failed-and-marked documents too, so each document's locator records are
                // dropped as soon as it is done unless the settings ask to keep them.
                if (!settings.IsRetainExecutedLocators)
                {
                    doc.ExecutedLocators.Clear();
                }

                iDocIndex += 1;
            }

            // Fired once after every document, including those marked Error.
            _script.ProcessBatchClosed(docProcess);

            if (!settings.IsRetainExecutedLocators)
            {
                // Second sweep over every document at all levels plus the error list; Union drops
                // documents that appear in both, so each is cleared once.
                foreach (var doc in docProcess.AllDocumentsAllLevels.Union(docProcess.AllExportDocumentsError))
                {
                    doc.ExecutedLocators.Clear();
                }
            }

            // Always true; failures are reported by exceptions only.
            return true;
        }

        /// <summary>
        /// Extracts one document on its own. Unlike Execute it doesn't initialize scripts, fill
        /// assignable document types, extract batch fields, run the zone pass or the before-extract
        /// script, and doesn't clear ExecutedLocators. Zone-located document fields therefore keep
        /// the empty result the reset below gives them. iDocIndex comes from the caller and is used
        /// only in the progress text.
        /// </summary>
        public bool ExecuteClassExtraction(WorkflowDocument doc, IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop, int iDocIndex)
        {
            var settings = baseSettings as ExtractionSettings;

            docProcess.SelectedDocument = doc;
            if (doc.Media.Count > 1)
            {
                throw new Exception("Extraction is not supported for documents with multiple media. Please merge media first.");
            }
            doc.ExtractionResults ??= new ExtractionResults();

            var extractionResults = doc.ExtractionResults.Results;

            // Same per-field reset as in Execute: old results with a matching name, ignoring case,
            // are replaced by one empty result per document field.
            foreach (var field in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.Document))
            {
                extractionResults.RemoveAll(p => p.ExtractionField.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase));

                extractionResults.Add(new ExtractionResult
                {
                    ExtractionField = field
                });
            }

            docProcess.SelectedDocument = null;
            // Counts the process's whole export list, so a caller passing 3 for a batch of 10
            // documents produces "(3 of 10)".
            int docCnt = docProcess.CurrentExportDocuments.Count;

            docProcess.SelectedDocument = doc;
            _progress.Report(new ProgressMessage($"-- Extracting document ({iDocIndex} of {docCnt}) : {Path.GetFileName(doc.Media.FirstOrDefault().FileName)}",
                    _processId, ProgressTypes.Obsolete));

            try
            {
                ExtractFieldsDocument(docProcess, doc, settings, pop);
            }
            catch (Exception e)
            {
                // Same error policy as Execute: a failure is absorbed only when
                // IgnoreErrorDocuments is set and another export document exists; otherwise it
                // leaves this method.
                if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
                {
                    if (docProcess.AllExportDocuments.Any(p => p != doc))
                    {
                        doc.DocumentState.State = DocumentState.DocumentStates.Error;
                        doc.DocumentState.Note = e.Message;

                        _progress.Report(new ProgressMessage("Error processing file: " + doc.Media[0].FileName +
                                                            ". File will be ignored from further processing. Message: " + e.Message,
                                docProcess.ProcessId,
                                ProgressTypes.Warning));
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
            docProcess.SelectedDocument = null;

            return true;
        }

        /// <summary>
        /// Adds every document-level extraction field to each assignable document type that matches
        /// a currently assigned one, so the assignable types list the fields extraction will fill.
        /// </summary>
        private void PopulateAssignableDocTypes(IDocumentProcess docProcess, ExtractionSettings settings)
        {
            foreach (var docType in docProcess.CurrentAssignedDocumentTypes)
            {
                // A match is the first assignable type with the same Id or the same name ignoring
                // case; assigned types with no match are skipped.
                var found = docProcess.AssignableDocumentTypes.FirstOrDefault(p => p.Id.Equals(docType.Id) || p.Name.Equals(docType.Name,
                    StringComparison.InvariantCultureIgnoreCase));

                if (found != null)
                {
                    foreach (var field in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.Document))
                    {
                        // Adds a field only when no field with that name, ignoring case, is
                        // already listed. Example: with "Total" already present, a field named
                        // "TOTAL" isn't added again, so repeated runs don't grow the list.
                        if (!found.AssignedFields.Any(p => p.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            found.AssignedFields.Add(field);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs each zone locator once over the documents that still need it, then copies the
        /// locator field's results into every document's result for that field.
        /// </summary>
        public void ExtractZoneFieldsDocuments(IDocumentProcess docProcess, ExtractionSettings settings, IFieldPopulator fieldPop)
        {
            // Local to this call, so the once-per-locator rule holds only within one pass.
            var executed = new List<ILocator>();
            var docs = docProcess.CurrentExportDocuments;
            foreach (var field in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.Document && p.Locator is IZoneLocator))
            {
                _progress.Report(new ProgressMessage("Extracting doc field: " + field.Name, _processId,
                ProgressTypes.Obsolete));

                // A locator shared by several zone fields, with a type in _processedLocatorTypes,
                // runs only for the first of them; the others just read its stored results below.
                if (!executed.Contains(field.Locator))
                {
                    // Documents already holding OCR results whose ProfileId equals this locator's
                    // Id are taken as processed by it.
                    var processed = docs.Where(p => p.Media.Any(q => q.OcrResults.Any(x => x.ProfileId == ((IGuidIdentified)field.Locator).Id))).ToList();
                    // The locator runs only on documents that have neither such OCR results nor an
                    // entry with the same Id in their ExecutedLocators.
                    var toprocess = docs.Except(processed).Where(p => !p.ExecutedLocators.Any(q => ((IGuidIdentified)q).Id == ((IGuidIdentified)field.Locator).Id)).ToList();

                    // When every document is already covered the locator isn't run, and the loop
                    // below works from whatever the locator field and the stored OCR results
                    // already hold.
                    if (toprocess.Any())
                    {
                        // No text lines are passed, only the document list; the return value isn't
                        // used, since results are read from the locator field afterwards.
                        field.Locator.Execute(null, toprocess, _processId, _progress, _ct, false, ".*", docProcess);
                    }

                    if (_processedLocatorTypes.Contains(field.Locator.LocatorType))
                    {
                        executed.Add(field.Locator);
                    }
                }

                // Walks the process's full document list, not only the documents just processed,
                // filling each one's result for this field.
                for (int i = 0; i < docs.Count; i++)
                {
                    docProcess.SelectedDocument = docs[i];
                    // Matches the result by reference to the same field object, which is how the
                    // reset in Execute created it. First throws when the document has no result
                    // for the field, so that reset has to run before this method.
                    var res = docs[i].ExtractionResults.Results.First(p => p.ExtractionField == field) as ExtractionResult;

                    // When the locator field holds results, entry i is taken as the alternatives
                    // for docs[i], so its Results list has to line up with the document order.
                    if (((field.LocatorField as IZoneLocatorItem).Results).Any())
                    {
                        res.Alternatives = ((field.LocatorField as IZoneLocatorItem).Results)[i];
                    }
                    else
                    {
                        // Otherwise the value is rebuilt from the first media's OCR result that
                        // was produced under this field's LocatorId.
                        var ocr = docs[i].Media[0].OcrResults.FirstOrDefault(q => q.ProfileId == field.LocatorId);
                        if (ocr != null)
                        {
                            // The line whose first word's Type equals the locator field's name
                            // becomes the single alternative; each line searched has to hold at
                            // least one word.
                            var line = ocr.Lines.FirstOrDefault(p => p.Words[0].Type.Equals(field.LocatorField.Name));
                            
                            // Any previous alternatives are replaced by exactly one, whose value
                            // and line are both null when no line matched.
                            res.Alternatives.Clear();
                            res.Alternatives.Add(new Alternative
                            {
                                Value = line?.Text,
                                Line = line
                            });
                        }
                    }

                    // The default is applied only when the result has no value and the field has a
                    // non-blank default, converted through the field populator when one is
                    // supplied.
                    if (string.IsNullOrWhiteSpace(res.Value) && !string.IsNullOrWhiteSpace(field.DefaultValue))
                    {
                        res.Value = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;
                    }

                    docProcess.SelectedDocument = null;
                }
            }
        }

        /// <summary>
        /// Fills every non-zone document-level field for one document. Each field's value comes
        /// from an import field, a fixed value, or a locator run over mail text, attachment names
        /// or the document itself, followed by a search-type-specific step that turns results into
        /// alternatives.
        /// </summary>
        public void ExtractFieldsDocument(IDocumentProcess docProcess, WorkflowDocument doc, ExtractionSettings settings, IFieldPopulator fieldPop)
        {
            // Local to this call, so a locator in _processedLocatorTypes runs at most once per
            // document.
            List<ILocator> executed = new List<ILocator>();

            foreach (var field in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.Document && !(p.Locator is IZoneLocator)))
            {
                // Set only by the locator branches below and used only by the default search-type
                // case; the specific Generate methods read results stored on the locator instead.
                List<IAlternative> results = null;
                // Looks the result up by exact, case-sensitive name, and First throws when it is
                // missing, so the results must already be prepared, as Execute and
                // ExecuteClassExtraction do.
                var res = doc.ExtractionResults.Results.First(p => p.ExtractionField.Name.Equals(field.Name)) as ExtractionResult;
                switch (field.SearchType)
                {
                    case SearchTypes.SearchDatabaseUploadFile:
                        // The fixed value holds the name of the import field to read; both it and
                        // the default pass through the field populator first when one is supplied.
                        var fixedValue = fieldPop != null ? fieldPop.ConvertText(field.FixedValue, docProcess) : field.FixedValue;
                        var defaultValue = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;
                        {
                            ImportField fimp = null;
                            if (field.FieldType == FieldTypes.Document)
                            {
                                if (doc.ImportFields != null)
                                {
                                    // The document's own import fields are searched first and the
                                    // batch import fields only when none matches. Example: fixed
                                    // value "CustomerNo" found on the document with value "4711"
                                    // gives "4711" even if the batch also has a "CustomerNo".
                                    fimp = doc.ImportFields.FirstOrDefault(p => p.Name.Equals(fixedValue, StringComparison.InvariantCultureIgnoreCase));
                                }

                                if (fimp == null && docProcess.ImportBatchFields != null)
                                {
                                    fimp = docProcess.ImportBatchFields.FirstOrDefault(p => p.Name.Equals(fixedValue, StringComparison.InvariantCultureIgnoreCase));
                                }
                                // Always overwrites the value: the import value when it is
                                // non-blank, otherwise the converted default.
                                res.Value = fimp != null && !string.IsNullOrWhiteSpace(fimp.Value) ? fimp.Value : defaultValue;
                            }
                        }
                        break;
                    case SearchTypes.SearchFixedValue:
                        var convertedText = fieldPop != null ? fieldPop.ConvertText(field.FixedValue, docProcess) : field.FixedValue;
                        var convertedDefault = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;
                        // Unlike the upload case, an existing non-blank value is kept.
                        if (string.IsNullOrWhiteSpace(res.Value))
                        {
                            // The converted fixed value wins; the default is used only when the
                            // fixed value converts to blank text.
                            res.Value = string.IsNullOrWhiteSpace(convertedText) ? convertedDefault : convertedText;
                        }
                        break;
                    default:
                        // Every other search type runs the field's locator against the chosen
                        // target, then builds alternatives according to the search type.
                        _progress.Report(new ProgressMessage("Extracting doc field: " + field.Name, _processId,
                        ProgressTypes.Obsolete));

                        switch (field.TargetType)
                        {
                            case TargetTypes.Body:
                                if (docProcess != null)
                                {
                                    // Body lines are split on the platform newline with empty
                                    // entries dropped but not trimmed. Example: "a\r\n\r\nb" on
                                    // Windows gives ["a", "b"].
                                    results = field.Locator.Execute(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).ToList(),
                                        null, _processId, _progress, _ct, false, ".*", docProcess);
                                }
                                break;
                            case TargetTypes.BodyHtml:
                                if (docProcess != null)
                                {
                                    // The whole HTML body is passed as one entry.
                                    results = field.Locator.Execute(new List<string>() { docProcess.Info.BodyHtml },
                                        null, _processId, _progress, _ct, false, ".*", docProcess);

                                }
                                break;
                            case TargetTypes.Subject:
                                if (docProcess != null)
                                {
                                    results = field.Locator.Execute(new List<string>() { docProcess.Info.Subject }, null, _processId, _progress, _ct, false, ".*", docProcess);
                                }
                                break;
                            case TargetTypes.AttachmentsFilename:
                                if (docProcess != null)
                                {
                                    var l = new List<string>();
                                    // Imported file names are preferred; the children of the
                                    // process info are used only when there are none.
                                    // Path.GetFileName strips folders, so "C:\in\x.pdf" becomes
                                    // "x.pdf".
                                    if (docProcess.OriginalImportedFiles?.Any() == true)
                                    {
                                        l.AddRange(docProcess.OriginalImportedFiles.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                                    }
                                    else
                                    {
                                        l.AddRange(docProcess.Info.Children.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                                    }
                                    results = field.Locator.Execute(l, null, _processId, _progress, _ct, false, ".*", docProcess);
                                }
                                break;
                            case TargetTypes.Document:
                                // Runs the locator on this document alone unless it already ran
                                // for an earlier field of this document; then results stays null
                                // and only the stored locator results are used.
                                if (!executed.Contains(field.Locator))
                                {
                                    var docClone = new List<WorkflowDocument>() { doc };
                                    results = field.Locator.Execute(null, docClone, _processId, _progress, _ct, false, ".*", docProcess);
                                    if (_processedLocatorTypes.Contains(field.Locator.LocatorType))
                                    {
                                        executed.Add(field.Locator);
                                    }
                                }
                                break;
                            case TargetTypes.SubjectBody:
                                if (docProcess != null)
                                {
                                    // The subject comes first, then the body lines, which here are
                                    // also trimmed.
                                    var list = new List<string>() { docProcess.Info.Subject };
                                    list.AddRange(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                                    results = field.Locator.Execute(list, null, _processId, _progress, _ct, false, ".*", docProcess);
                                }
                                break;
                            case TargetTypes.SubjectBodyAttachmentsFilename:
                                if (docProcess != null)
                                {
                                    var list = new List<string>() { docProcess.Info.Subject };
                                    list.AddRange(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                                    
                                    if (docProcess.OriginalImportedFiles?.Any() == true)
                                    {
                                        list.AddRange(docProcess.OriginalImportedFiles.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                                    }
                                    else
                                    {
                                        list.AddRange(docProcess.Info.Children.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                                    }
                                    results = field.Locator.Execute(list, null, _processId, _progress, _ct, false, ".*", docProcess);
                                }
                                break;
                            case TargetTypes.SubjectBodyAttachmentsFilenameDocument:
                                // Combines the text inputs with this document in one locator run,
                                // under the same once-per-document rule as the Document target.
                                if (!executed.Contains(field.Locator))
                                {
                                    var docClone = new List<WorkflowDocument>() { doc };
                                    var list = new List<string>() { docProcess.Info.Subject };
                                    list.AddRange(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                                    
                                    if (docProcess.OriginalImportedFiles?.Any() == true)
                                    {
                                        list.AddRange(docProcess.OriginalImportedFiles.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                                    }
                                    else
                                    {
                                        list.AddRange(docProcess.Info.Children.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                                    }

                                    results = field.Locator.Execute(list, docClone, _processId, _progress, _ct, false, ".*", docProcess);
                                    if (_processedLocatorTypes.Contains(field.Locator.LocatorType))
                                    {
                                        executed.Add(field.Locator);
                                    }
                                }
                                break;
                            default:
                                // Any other target type stops the field before alternatives are
                                // built.
                                throw new Exception("Invalid extractionfield target type");
                        }

                        // Most search types build alternatives from the locator's own stored
                        // results rather than from the returned list.
                        switch (field.SearchType)
                        {
                            case SearchTypes.SearchTable:
                                GenerateTableFieldAlternatives(field, res);
                                break;
                            case SearchTypes.SearchZone:
                                {
                                    // Fields with the zone search type belong to the zone pass;
                                    // one whose locator isn't an IZoneLocator ends up here and is
                                    // rejected.
                                    throw new Exception("Zone locator cannot be processed here");
                                }
                            case SearchTypes.SearchDatabase:
                                GenerateDatabaseFieldAlternatives(field, res);
                                break;
                            case SearchTypes.SearchInvoice:
                                GenerateInvoiceFieldAlternatives(field, res);
                                break;
                            case SearchTypes.SearchTrainable:
                                GenerateTrainableFieldAlternatives(field, res);
                                break;
                            case SearchTypes.SearchFunctionFile:
                                GenerateFunctionFileFieldAlternatives(field, res);
                                break;
                            case SearchTypes.SearchClassifier:
                                GenerateClassificationFieldAlternatives(field, res);
                                break;
                            case SearchTypes.SearchSelectionListClassification:
                                GenerateSelectionListModelFieldAlternatives(field, res);
                                break;
                            case SearchTypes.SearchOnnxClassifier:
                                GenerateOnnxClassifierFieldAlternatives(field, res);
                                break;
                            case SearchTypes.SearchSelectionList:
                                GenerateSelectionListFieldAlternatives(field, res);
                                break;
                            case SearchTypes.SearchNlp:
                                GenerateNlpFieldAlternatives(field, res);
                                break;
                            case SearchTypes.SearchMailHeader:
                                GenerateMailHeaderFieldAlternatives(field, res);
                                break;
                            default:
                                // Generic locators give their alternatives through the return
                                // value; with no results the result is left untouched here and the
                                // default below applies.
                                if (results != null && results.Any())
                                {
                                    GenerateFieldAlternatives(field, results, res);
                                }
                                break;
                        }

                        // if everything fails, set the default value
                        if (string.IsNullOrWhiteSpace(res.Value))
                        {
                            res.Value = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;                            
                        }

                        // Records the locator on the document by LocatorId, storing what
                        // ObjectCopier.Clone returns, at most once per Id. These entries are what
                        // ExtractZoneFieldsDocuments checks and what Execute clears unless
                        // retention is configured.
                        if (!doc.ExecutedLocators.Any(p => ((IGuidIdentified)p).Id.Equals(field.LocatorId)))
                        {
                            doc.ExecutedLocators.Add(ObjectCopier.Clone((field.Locator as BaseLocator)));
                        }

                        _progress.Report(new ProgressMessage("Result: " + res.Value, _processId,
                                    ProgressTypes.Obsolete));

                        break;
                }

                // The script sees the settled result before IsExtractionError is read, so anything
                // it sets on res counts for that check.
                _script?.ProcessField_AfterExtract(doc, res);

                // The exception ends this document's remaining fields; Execute or
                // ExecuteClassExtraction then decides whether the document is marked Error or the
                // run stops.
                if (res.IsExtractionError)
                {
                    throw new Exception("Field '" + res.ExtractionField.Name + "' is set as Required, but does not contain a valid value");
                }
            }

            // Fires only when every field passed without an exception.
            _script?.ProcessDocument_AfterExtract(doc);
        }

        /// <summary>
        /// Turns a locator's candidate list into the alternatives added to res. Null values become
        /// "", a prevent-extraction marker collapses the list to one empty candidate, then
        /// AlternativeIndex (1-based), MaxAlternatives (0 means no limit) and MergeAlternatives
        /// decide which candidates are appended. res.Alternatives is appended to, not cleared, and
        /// ends with at least one entry.
        /// </summary>
        private void GenerateFieldAlternatives(IExtractionField field, List<IAlternative> alternatives, ExtractionResult res)
        {
            // Null values become "" so the Equals check below can't meet a null.
            alternatives.Where(p => p.Value == null).ToList().ForEach(p => p.Value = "");

            // A single marker value anywhere blocks extraction of this field: the caller's list is
            // cleared in place, left with one empty candidate, and the result is flagged
            // NeverExtract.
            if (alternatives.Any(p => p.Value.Equals(ExtractionResult.PreventExtractionString)))
            {
                alternatives.Clear();
                alternatives.Add(new Alternative() { Value = "" });
                res.TrainingState = TrainingStates.NeverExtract;
            }
            
            // Builds a new list, so the caller's list keeps its duplicates; the candidate objects
            // themselves are shared.
            if (field.DistinctValues)
            {
                alternatives = alternatives.Distinct(new AlternativeEqualityComparer()).ToList();
            }

            // With MaxAlternatives 1 only index 1 is served; MaxAlternatives 1 with any other
            // index adds nothing and falls through to the empty placeholder.
            if (field.MaxAlternatives == 1 && field.AlternativeIndex == 1 && alternatives.Any())
            {
                res.Alternatives.Add(alternatives[0]);
            }
            else if (field.MaxAlternatives > 1 || field.MaxAlternatives == 0)
            {
                if (alternatives.Any())
                {
                    // Merging joins the candidates from AlternativeIndex up to the limit onto the
                    // one at that index. Example: index 1, MaxAlternatives 3, values A, B, C, D
                    // gives the limit min(3, 4) = 3, and the single alternative "A B C". The
                    // candidate object's Value is changed in place.
                    if (field.MergeAlternatives)
                    {
                        for (var i = field.AlternativeIndex; i < (field.MaxAlternatives == 0 ? alternatives.Count : Math.Min(field.MaxAlternatives, alternatives.Count)); i++)
                        {
                            alternatives[field.AlternativeIndex - 1].Value += (" " + alternatives[i].Value);
                        }

                        // An index past the end of the list merges and adds nothing. Example:
                        // index 5 with three candidates leaves only the placeholder.
                        if (alternatives.Count > field.AlternativeIndex - 1)
                        {
                            res.Alternatives.Add(alternatives[field.AlternativeIndex - 1]);
                        }
                    }
                    else
                    {
                        // Without merging, candidates from AlternativeIndex to the limit are added
                        // one by one. Example: index 2, MaxAlternatives 0, values A, B, C, D adds
                        // B, C and D.
                        for (var i = field.AlternativeIndex - 1; i < (field.MaxAlternatives == 0 ? alternatives.Count : Math.Min(field.MaxAlternatives, alternatives.Count)); i++)
                        {
                            res.Alternatives.Add(alternatives[i]);
                        }
                    }
                }
            }

            // Guarantees at least one alternative, which the batch code's First() checks rely on.
            if (!res.Alternatives.Any())
            {
                res.Alternatives.Add(new Alternative());
            }
        }

        /// <summary>
        /// Table fields take their candidates from the table locator field's Results.
        /// </summary>
        private void GenerateTableFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            var tableField = field.LocatorField as TableLocatorField;

            GenerateFieldAlternatives(field, tableField.Results, res);
        }

        private void GenerateMailHeaderFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            var locator = (field.Locator as MailHeaderLocator);
            // The field's position in the mail header locator's field list chooses the part: 0 is
            // the mail address, 1 to 5 are name parts 1 to 5.
            var fieldIndex = locator.Fields.IndexOf(field.LocatorField);

            // With no locator results an empty list is still passed on, so the field gets the
            // empty placeholder alternative.
            if (locator.Results.Any())
            {
                var alternatives = new List<IAlternative>();
                foreach (var item in locator.Results)
                {
                    // Each header result contributes at most one candidate; parts that are null
                    // are skipped.
                    switch (fieldIndex)
                    {
                        case 0:
                            if (item.MailAddress != null)
                            {
                                alternatives.Add(item.MailAddress);
                            }
                            break;
                        case 1:
                            if (item.NamePart1 != null)
                            {
                                alternatives.Add(item.NamePart1);
                            }
                            break;
                        case 2:
                            if (item.NamePart2 != null)
                            {
                                alternatives.Add(item.NamePart2);
                            }
                            break;
                        case 3:
                            if (item.NamePart3 != null)
                            {
                                alternatives.Add(item.NamePart3);
                            }
                            break;
                        case 4:
                            if (item.NamePart4 != null)
                            {
                                alternatives.Add(item.NamePart4);
                            }
                            break;
                        case 5:
                            if (item.NamePart5 != null)
                            {
                                alternatives.Add(item.NamePart5);
                            }
                            break;
                        default:
                            // Any other position, including -1 when the field isn't in the
                            // locator's list, is rejected.
                            throw new Exception("Unhandled MailHeaderLocator field index: " + fieldIndex);
                    }
                    
                }
                GenerateFieldAlternatives(field, alternatives, res);
            }
            else
            {
                GenerateFieldAlternatives(field, new List<IAlternative>(), res);
            }
        }

        /// <summary>
        /// Builds exactly one alternative for an invoice field, from the first result of the
        /// invoice locator, and may flag it trainable. It doesn't go through
        /// GenerateFieldAlternatives, so MaxAlternatives, AlternativeIndex and DistinctValues don't
        /// apply.
        /// </summary>
        private void GenerateInvoiceFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            var invoiceLocatorField = (field.Locator as InvoiceLocator);
            // Only the first invoice result is used, and First throws when the locator has none.
            var loc = invoiceLocatorField.Results.First();

            // Clears earlier alternatives, so the single one added below is the only entry.
            res.Alternatives.Clear();

            // The locator field's name is used as a property name on the invoice result, read by
            // reflection; a property that isn't an IAlternative gives null and the empty
            // placeholder below.
            var subField = loc.GetType().GetProperty(field.LocatorField.Name).GetValue(loc, null) as IAlternative;

            if (subField != null)
            {
                var alt = subField;
                // Only an alternative that has a line but no initial training template can be
                // flagged, and only when the auto-train switch for its kind of field is on.
                if (alt.TrainingInitialTemplate == null)
                {
                    if (alt.Line != null)
                    {
                        // Net amounts 0 to 3 and tax amounts 1 to 3 each share one switch; names
                        // not listed leave the training state unchanged.
                        switch (field.LocatorField.Name)
                        {
                            case "InvoiceNumber":
                                if (invoiceLocatorField.AutoTrainInvoiceNumber)
                                {
                                    res.TrainingState = TrainingStates.CanBeTrained;
                                }
                                break;
                            case "InvoiceDate":
                                if (invoiceLocatorField.AutoTrainInvoiceDate)
                                {
                                    res.TrainingState = TrainingStates.CanBeTrained;
                                }
                                break;
                            case "Currency":
                                if (invoiceLocatorField.AutoTrainCurrency)
                                {
                                    res.TrainingState = TrainingStates.CanBeTrained;
                                }
                                break;
                            case "Total":
                                if (invoiceLocatorField.AutoTrainTotal)
                                {
                                    res.TrainingState = TrainingStates.CanBeTrained;
                                }
                                break;
                            case "SubTotal":
                                if (invoiceLocatorField.AutoTrainSubTotal)
                                {
                                    res.TrainingState = TrainingStates.CanBeTrained;
                                }
                                break;
                            case "TaxTotal":
                                if (invoiceLocatorField.AutoTrainTaxTotal)
                                {
                                    res.TrainingState = TrainingStates.CanBeTrained;
                                }
                                break;
                            case "NetAmount0":
                            case "NetAmount1":
                            case "NetAmount2":
                            case "NetAmount3":
                                if (invoiceLocatorField.AutoTrainNetAmounts)
                                {
                                    res.TrainingState = TrainingStates.CanBeTrained;
                                }
                                break;
                            case "TaxAmount1":
                            case "TaxAmount2":
                            case "TaxAmount3":
                                if (invoiceLocatorField.AutoTrainTaxAmounts)
                                {
                                    res.TrainingState = TrainingStates.CanBeTrained;
                                }
                                break;
                        }
                    }
                }

                // The prevent marker is replaced by "" and the field is flagged NeverExtract, as
                // in GenerateFieldAlternatives.
                if (alt.Value.Equals(ExtractionResult.PreventExtractionString))
                {
                    alt.Value = "";
                    res.TrainingState = TrainingStates.NeverExtract;
                }

                res.Alternatives.Add(alt);
            }
            else
            {
                res.Alternatives.Add(new Alternative());
            }
        }

        /// <summary>
        /// Trainable fields take the locator field's Results as they are: if any holds the prevent
        /// marker, every value is emptied and the field is flagged NeverExtract. No count, index or
        /// merge rules apply and no placeholder is added.
        /// </summary>
        private void GenerateTrainableFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            var templateField = (field.LocatorField as TrainableLocatorField);
            if (templateField.Results.Any(p => p.Value != null && p.Value.Equals(ExtractionResult.PreventExtractionString)))
            {
                templateField.Results.ForEach(p => p.Value = "");
                res.TrainingState = TrainingStates.NeverExtract;
            }
            // Replaces res.Alternatives as a whole, so anything added earlier is dropped.
            res.Alternatives = templateField.Results;            
        }

        private void GenerateDatabaseFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            // Each database result row gives one candidate, read at the position this field has in
            // the database locator's field list.
            var dbLocator = (field.Locator as DatabaseLocator);
            // Clears earlier alternatives, which is why the batch code doesn't reset them before
            // calling this.
            res.Alternatives.Clear();
            // The field's LocatorField has to be one of dbLocator.Fields; every row is read at
            // that same index.
            var fieldIndex = dbLocator.Fields.IndexOf(field.LocatorField as IDatabaseLocatorField);

            if (dbLocator.Results.Any())
            {
                var alternatives = new List<IAlternative>();
                foreach (var item in dbLocator.Results)
                {
                    // The row's confidence becomes the candidate's confidence, the row's key at
                    // this field's index becomes its value, and the line of that cell's first
                    // alternative, if any, becomes its line.
                    alternatives.Add(new Alternative()
                    {
                        Confidence = (double)item.Confidence,
                        Value = item.Fields[fieldIndex].Key,
                        Line = item.Fields[fieldIndex].Alternatives?.FirstOrDefault()?.Line,
                    });
                }
                GenerateFieldAlternatives(field, alternatives, res);
            }
            else
            {
                GenerateFieldAlternatives(field, new List<IAlternative>(), res);
            }
        }

        /// <summary>
        /// Function file results give one candidate per result, all with confidence 100, picking a
        /// property by the field's position in the locator's list.
        /// </summary>
        private void GenerateFunctionFileFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            var locator = (field.Locator as FunctionFileLocator);
            var fieldIndex = locator.Fields.IndexOf(field.LocatorField);

            if (locator.Results.Any())
            {
                var alternatives = new List<IAlternative>();
                foreach (var item in locator.Results)
                {
                    var alternative = new Alternative() { Confidence = 100};
                    // Positions 0 to 3 map to Type, SubType, ConditionString and ActionSet; any
                    // other position throws.
                    switch (fieldIndex)
                    {
                        case 0: // Type
                            alternative.Value = item.Type;
                            break;
                        case 1:
                            alternative.Value = item.SubType;
                            break;
                        case 2:
                            alternative.Value = item.ConditionString;
                            break;
                        case 3:
                            alternative.Value = item.ActionSet;
                            break;
                        default:
                            throw new Exception("Unhandled FunctionFileLocator field index: " + fieldIndex);
                    }
                    alternatives.Add(alternative);
                }
                GenerateFieldAlternatives(field, alternatives, res);
            }
            else
            {
                GenerateFieldAlternatives(field, new List<IAlternative>(), res);
            }
        }

        /// <summary>
        /// Classifier results give one candidate per result with confidence 100: position 0 takes
        /// the class type, position 1 the result's confidence as text.
        /// </summary>
        private void GenerateClassificationFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            var locator = (field.Locator as ClassLocator);
            var fieldIndex = locator.Fields.IndexOf(field.LocatorField);

            if (locator.Results.Any())
            {
                var alternatives = new List<IAlternative>();
                foreach (var item in locator.Results)
                {
                    var alternative = new Alternative() { Confidence = 100 };
                    switch (fieldIndex)
                    {
                        case 0: // Type
                            alternative.Value = item.Type;
                            break;
                        case 1: // Confidence
                            // The confidence is written with the current culture's number format.
                            alternative.Value = item.Confidence.ToString();
                            break;
                        default:
                            throw new Exception("Unhandled ClassLocator field index: " + fieldIndex);
                    }
                    alternatives.Add(alternative);
                }
                GenerateFieldAlternatives(field, alternatives, res);
            }
            else
            {
                GenerateFieldAlternatives(field, new List<IAlternative>(), res);
            }
        }

        /// <summary>
        /// Builds one candidate per selection list result from the value under this field's name,
        /// dropping blank values.
        /// </summary>
        private void GenerateSelectionListFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            // A locator of any other type, or a missing locator field, still yields the empty
            // placeholder alternative.
            if (!(field.Locator is SelectionListLocator locator) || field.LocatorField == null)
            {
                GenerateFieldAlternatives(field, new List<IAlternative>(), res);
                return;
            }

            // Results of other types are skipped by OfType, and each candidate keeps the
            // confidence of its result.
            var alternatives = locator.Results
                .OfType<SelectionListLocatorResult>()
                .Select(result => new Alternative
                {
                    Confidence = result.Confidence,
                    Value = result.GetValue(field.LocatorField.Name)
                })
                .Where(alternative => !string.IsNullOrWhiteSpace(alternative.Value))
                .ToList<IAlternative>();

            GenerateFieldAlternatives(field, alternatives, res);
        }

        /// <summary>
        /// Same pattern as the selection list, for the selection list model locator, with every
        /// candidate at confidence 100.
        /// </summary>
        private void GenerateSelectionListModelFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            var locator = field.Locator as SelectionListModelLocator;
            var alternatives = locator == null || field.LocatorField == null
                ? new List<IAlternative>()
                : locator.Results
                    .OfType<SelectionListModelLocatorResult>()
                    .Select(result => new Alternative
                    {
                        Confidence = 100,
                        Value = result.GetValue(field.LocatorField.Name)
                    })
                    .Where(a => !string.IsNullOrWhiteSpace(a.Value))
                    .ToList<IAlternative>();

            GenerateFieldAlternatives(field, alternatives, res);
        }

        /// <summary>
        /// Same pattern for the ONNX classifier locator: values by field name, blanks dropped,
        /// confidence 100.
        /// </summary>
        private void GenerateOnnxClassifierFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            var locator = field.Locator as OnnxClassifierLocator;
            var alternatives = locator == null || field.LocatorField == null
                ? new List<IAlternative>()
                : locator.Results
                    .OfType<OnnxClassifierResult>()
                    .Select(result => new Alternative
                    {
                        Confidence = 100,
                        Value = result.GetValue(field.LocatorField.Name)
                    })
                    .Where(a => !string.IsNullOrWhiteSpace(a.Value))
                    .ToList<IAlternative>();

            GenerateFieldAlternatives(field, alternatives, res);
        }

        /// <summary>
        /// NLP fields take their candidates from the NLP locator field's Results.
        /// </summary>
        private void GenerateNlpFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            var nlpLocator = (field.LocatorField as NlpLocatorField);
            
            GenerateFieldAlternatives(field, nlpLocator.Results, res);
        }

        /// <summary>
        /// Fills batch-level fields on the process itself. Results are created only when missing,
        /// so values from an earlier run stay and affect the fixed-value branch. After each field
        /// its alternatives lose their page, media and line positions, the script is told with a
        /// null document, and a failed required field throws.
        /// </summary>
        public void ExtractFieldsBatch(IDocumentProcess docProcess, ExtractionSettings settings, IFieldPopulator fieldPop)
        {
            // Local to this call: a locator in _processedLocatorTypes runs at most once across all
            // batch fields.
            List<ILocator> executed = new List<ILocator>();
            docProcess.ExtractionResults ??= new ExtractionResults();

            var extractionResults = docProcess.ExtractionResults.Results;

            // Unlike the document reset in Execute, existing batch results are kept and only
            // missing ones are added, matching names ignoring case.
            foreach (var field in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.Batch))
            {
                if (!extractionResults.Any(p => p.ExtractionField.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    extractionResults.Add(new ExtractionResult
                    {
                        ExtractionField = field
                    });
                }
            }

            foreach (var field in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.Batch))
            {
                // Case-insensitive lookup; the result always exists because of the loop above.
                var res = extractionResults.First(p => p.ExtractionField.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase)) as ExtractionResult;

                switch (field.SearchType)
                {
                    case SearchTypes.SearchDatabaseUploadFile:
                        {
                            var fixedValue = fieldPop != null ? fieldPop.ConvertText(field.FixedValue, docProcess) : field.FixedValue;
                            var defaultValue = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;

                            // Only batch import fields are searched; when there are none, or none
                            // match, the converted default is used.
                            var fimp = docProcess.ImportBatchFields?.FirstOrDefault(p => p.Name.Equals(fixedValue, StringComparison.InvariantCultureIgnoreCase));
                            res.Value = fimp != null && !string.IsNullOrWhiteSpace(fimp.Value) ? fimp.Value : defaultValue;
                        }
                        break;
                    case SearchTypes.SearchFixedValue:
                        {
                            var convertedFixedValue = fieldPop != null ? fieldPop.ConvertText(field.FixedValue, docProcess) : field.FixedValue;
                            var convertedDefaultValue = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;

                            // A non-blank fixed value always overwrites the result.
                            if (!string.IsNullOrWhiteSpace(convertedFixedValue))
                            {
                                res.Value = convertedFixedValue;
                            }
                            else if (res.Alternatives.Count <= 1 && string.IsNullOrWhiteSpace(res.Value) &&
                                     res.Alternatives.FirstOrDefault()?.Line == null)
                            {
                                // The default applies only when the result has no value, at most
                                // one alternative and no located line, so a result that was
                                // already located keeps its empty value. With no alternatives the
                                // line test passes through ?.
                                res.Value = convertedDefaultValue;
                            }
                        }
                        break;
                    default:
                        _progress.Report(new ProgressMessage("Extracting batch field: " + field.Name, _processId,
                        ProgressTypes.Obsolete));
                        
                        List<IAlternative> results = null;

                        switch (field.TargetType)
                        {
                            case TargetTypes.Body:
                                if (docProcess != null)
                                {
                                    // Unlike the document path, body lines are trimmed here as
                                    // well.
                                    results = field.Locator.Execute(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                                        null, _processId, _progress, _ct, false, ".*", docProcess);
                                }
                                break;
                            case TargetTypes.BodyHtml:
                                if (docProcess != null)
                                {
                                    results = field.Locator.Execute(new List<string>() { docProcess.Info.BodyHtml },
                                        null, _processId, _progress, _ct, false, ".*", docProcess);
                                }
                                break;
                            case TargetTypes.Subject:
                                if (docProcess != null)
                                {
                                    results = field.Locator.Execute(new List<string>() { docProcess.Info.Subject }, null, _processId, _progress, _ct, false, ".*", docProcess);
                                }
                                break;
                            case TargetTypes.AttachmentsFilename:
                                if (docProcess != null)
                                {
                                    var list = new List<string>();
                                    if (docProcess.OriginalImportedFiles?.Any() == true)
                                    {
                                        list.AddRange(docProcess.OriginalImportedFiles.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                                    }
                                    else
                                    {
                                        list.AddRange(docProcess.Info.Children.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                                    }
                                    results = field.Locator.Execute(list, null, _processId, _progress, _ct, false, ".*", docProcess);
                                }
                                break;
                            case TargetTypes.Document:
                                if (!executed.Contains(field.Locator))
                                {
                                    // The locator runs on all current export documents at once,
                                    // not on one document.
                                    results = field.Locator.Execute(null, docProcess.CurrentExportDocuments, _processId, _progress, _ct, false, ".*", docProcess);
                                    if (_processedLocatorTypes.Contains(field.Locator.LocatorType))
                                    {
                                        executed.Add(field.Locator);
                                    }
                                }
                                break;
                            case TargetTypes.SubjectBody:
                                if (docProcess != null)
                                {
                                    var list = new List<string>() { docProcess.Info.Subject };
                                    list.AddRange(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                                    results = field.Locator.Execute(list, null, _processId, _progress, _ct, false, ".*", docProcess);
                                }
                                break;
                            case TargetTypes.SubjectBodyAttachmentsFilename:
                                if (docProcess != null)
                                {
                                    var list = new List<string>() { docProcess.Info.Subject };
                                    list.AddRange(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                                    
                                    if (docProcess.OriginalImportedFiles?.Any() == true)
                                    {
                                        list.AddRange(docProcess.OriginalImportedFiles.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                                    }
                                    else
                                    {
                                        list.AddRange(docProcess.Info.Children.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                                    }
                                     
                                    results = field.Locator.Execute(list, null, _processId, _progress, _ct, false, ".*", docProcess);
                                }
                                break;
                            case TargetTypes.SubjectBodyAttachmentsFilenameDocument:
                                if (!executed.Contains(field.Locator))
                                {
                                    var list = new List<string>() { docProcess.Info.Subject };
                                    list.AddRange(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                                    
                                    if (docProcess.OriginalImportedFiles?.Any() == true)
                                    {
                                        list.AddRange(docProcess.OriginalImportedFiles.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                                    }
                                    else
                                    {
                                        list.AddRange(docProcess.Info.Children.Select(p => Path.GetFileName(p.OriginalFileName)).ToList());
                                    }
                                     
                                    results = field.Locator.Execute(list, docProcess.CurrentExportDocuments, _processId, _progress, _ct, false, ".*", docProcess);
                                    if (_processedLocatorTypes.Contains(field.Locator.LocatorType))
                                    {
                                        executed.Add(field.Locator);
                                    }
                                }
                                break;
                            default:
                                throw new Exception("Invalid extractionfield target type");
                        }

                        // Most cases reset alternatives, build them, then either apply the default
                        // when the first alternative is blank or move the result to the end of the
                        // results list.
                        switch (field.SearchType)
                        {
                            case SearchTypes.SearchTable:
                                res.Alternatives = new List<IAlternative>();
                                GenerateTableFieldAlternatives(field, res);

                                // Judged by the first alternative: none, or a blank first value,
                                // means the default is applied.
                                if (!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value))
                                {
                                    SetDefaultValue(docProcess, fieldPop, extractionResults, field, res);
                                }
                                else
                                {
                                    // res is itself in the list, so removing every result with
                                    // this name ignoring case and adding res back moves it to the
                                    // end and drops any duplicates of the name.
                                    extractionResults.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                                    extractionResults.Add(res);
                                    
                                    _progress.Report(new ProgressMessage("Result: " + res?.Value, _processId,
                                            ProgressTypes.Obsolete));
                                }
                                break;
                            case SearchTypes.SearchZone:
                                {
                                    // Zone search types are rejected for batch fields.
                                    throw new Exception("Zonelocator is not allow here");
                                }
                            case SearchTypes.SearchDatabase:
                                // No reset before this call: the database generator clears
                                // alternatives itself.
                                GenerateDatabaseFieldAlternatives(field, res);

                                if (!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value))
                                {
                                    SetDefaultValue(docProcess, fieldPop, extractionResults, field, res);                                    
                                }
                                else
                                {
                                    extractionResults.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                                    extractionResults.Add(res);
                                    _progress.Report(new ProgressMessage("Result: " + res?.Value, _processId,
                                                    ProgressTypes.Obsolete));
                                }
                                break;
                            case SearchTypes.SearchInvoice:
                                // The invoice generator also clears alternatives itself and adds
                                // exactly one.
                                GenerateInvoiceFieldAlternatives(field, res);
                                
                                if (!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value))
                                {
                                    SetDefaultValue(docProcess, fieldPop, extractionResults, field, res);
                                }
                                else
                                {
                                    extractionResults.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                                    extractionResults.Add(res);
                                    _progress.Report(new ProgressMessage("Result: " + res?.Value, _processId,
                                            ProgressTypes.Obsolete));
                                }
                                break;
                            case SearchTypes.SearchTrainable:
                                // The trainable generator replaces the alternatives list as a
                                // whole.
                                GenerateTrainableFieldAlternatives(field, res);
                                if (!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value))
                                {
                                    SetDefaultValue(docProcess, fieldPop, extractionResults, field, res);
                                }
                                else
                                {
                                    extractionResults.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                                    extractionResults.Add(res);
                                    _progress.Report(new ProgressMessage("Result: " + res?.Value, _processId,
                                            ProgressTypes.Obsolete));
                                }
                                break;
                            case SearchTypes.SearchFunctionFile:
                                res.Alternatives = new List<IAlternative>();
                                GenerateFunctionFileFieldAlternatives(field, res);

                                if (!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value))
                                {
                                    SetDefaultValue(docProcess, fieldPop, extractionResults, field, res);
                                }
                                else
                                {
                                    extractionResults.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                                    extractionResults.Add(res);
                                    _progress.Report(new ProgressMessage("Result: " + res?.Value, _processId,
                                            ProgressTypes.Obsolete));
                                }
                                break;
                            case SearchTypes.SearchMailHeader:
                                res.Alternatives = new List<IAlternative>();
                                GenerateMailHeaderFieldAlternatives(field, res);

                                if (!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value))
                                {
                                    SetDefaultValue(docProcess, fieldPop, extractionResults, field, res);
                                }
                                else
                                {
                                    extractionResults.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                                    extractionResults.Add(res);
                                    _progress.Report(new ProgressMessage("Result: " + res?.Value, _processId,
                                            ProgressTypes.Obsolete));
                                }
                                break;
                            case SearchTypes.SearchClassifier:
                                res.Alternatives = new List<IAlternative>();
                                GenerateClassificationFieldAlternatives(field, res);
                                
                                if (!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value))
                                {
                                    SetDefaultValue(docProcess, fieldPop, extractionResults, field, res);
                                }
                                else
                                {
                                    extractionResults.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                                    extractionResults.Add(res);
                                    _progress.Report(new ProgressMessage("Result: " + res?.Value, _processId,
                                            ProgressTypes.Obsolete));
                                }
                                break;
                            case SearchTypes.SearchSelectionListClassification:
                                // Selection list model and ONNX fields stop after building
                                // alternatives; no default is applied and the result isn't moved.
                                res.Alternatives = new List<IAlternative>();
                                GenerateSelectionListModelFieldAlternatives(field, res);
                                break;
                            case SearchTypes.SearchOnnxClassifier:
                                res.Alternatives = new List<IAlternative>();
                                GenerateOnnxClassifierFieldAlternatives(field, res);
                                break;
                            case SearchTypes.SearchSelectionList:
                                res.Alternatives = new List<IAlternative>();
                                GenerateSelectionListFieldAlternatives(field, res);

                                if (!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value))
                                {
                                    SetDefaultValue(docProcess, fieldPop, extractionResults, field, res);
                                }
                                else
                                {
                                    extractionResults.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                                    extractionResults.Add(res);
                                    _progress.Report(new ProgressMessage("Result: " + res?.Value, _processId,
                                            ProgressTypes.Obsolete));
                                }
                                break;
                            case SearchTypes.SearchNlp:
                                res.Alternatives = new List<IAlternative>();
                                GenerateNlpFieldAlternatives(field, res);

                                if (!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value))
                                {
                                    SetDefaultValue(docProcess, fieldPop, extractionResults, field, res);
                                }
                                else
                                {
                                    extractionResults.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                                    extractionResults.Add(res);
                                    _progress.Report(new ProgressMessage("Result: " + res?.Value, _processId,
                                            ProgressTypes.Obsolete));
                                }
                                break;
                            default:
                                // The generic case uses the returned list; when it is empty or
                                // null alternatives stay as they were, and the value check below
                                // still applies the default.
                                if (results != null && results.Any())
                                {
                                    res.Alternatives = new List<IAlternative>();
                                    GenerateFieldAlternatives(field, results, res);
                                    extractionResults.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                                    extractionResults.Add(res);
                                    _progress.Report(new ProgressMessage("Result: " + res?.Value, _processId,
                                            ProgressTypes.Obsolete));
                                }
                                // Checked on the value itself, so it also covers generic fields
                                // whose alternatives produced a blank value.
                                if (string.IsNullOrWhiteSpace(res.Value))
                                {
                                    SetDefaultValue(docProcess, fieldPop, extractionResults, field, res);
                                }
                                break;
                        }

                        break;
                }
                // Batch values aren't tied to a place in any document, so every alternative loses
                // its line and its page and media positions, for every batch field including fixed
                // and imported ones.
                foreach (var a in res.Alternatives)
                {
                    a.Line = null;
                    a.PageIndex = 0;
                    a.MediaIndex = 0;
                }
                // A null document tells the script this is a batch-level field.
                _script?.ProcessField_AfterExtract(null, res);

                // Batch extraction is outside the per-document error handling in Execute, so this
                // exception stops the whole run.
                if (res.IsExtractionError)
                {
                    throw new Exception("Field '" + res.ExtractionField.Name + "' is set as Required, but does not contain a value");
                }
            }
        }

        /// <summary>
        /// Always overwrites the value with the default, converted through the field populator when
        /// one is supplied, even when the default is blank, and reports it as a default result.
        /// </summary>
        private void SetDefaultValue(IDocumentProcess docProcess, IFieldPopulator fieldPop, List<IExtractionResult> results, IExtractionField field, IExtractionResult res)
        {
            var defaultValue = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;
            res.Value = defaultValue;
            _progress.Report(new ProgressMessage("Result: Default: " + defaultValue, _processId,
                                            ProgressTypes.Obsolete));
        }
        
        public void Dispose()
        {
        }
    }
}
