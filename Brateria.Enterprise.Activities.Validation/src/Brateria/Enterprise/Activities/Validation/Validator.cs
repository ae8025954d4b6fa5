/*
 * Runs the validation step for a batch. For each document that has extraction results, it picks a
 * validation profile, pads table columns to equal row counts, and runs formatters and validation
 * rules; it then does the same for batch-level fields. The combined outcome decides what happens
 * next: the batch is reserved, partially released, handed to an external validation module, or
 * rejected with an exception listing the invalid fields. Handing off to the module means
 * regenerating page images, clearing cached resources and serializing the process to a JSON file.
 * Script events fire at batch load, document load, document validation and batch close. Public
 * helpers separately edit PDF media by removing, reinserting, moving, splitting and merging pages
 * through .tmp files.
 */
using Aspose.Pdf;
using ImageMagick;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brateria.Enterprise.Activities.Validation
{
    /// <summary>
    /// Holds the progress sink, cancellation token and process id for the whole run, and passes
    /// them to every formatter, rule, converter and script call.
    /// </summary>
    public class Validator : IActivity, IDisposable
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly CancellationToken _ct;
        private readonly int _processId;
        private WorkflowDocument _currentDoc;
        /// <summary>
        /// Multi-field rules already run in the current ValidateFields call, so a rule shared by
        /// several fields runs once per result set; ValidateFields clears this at its start.
        /// </summary>
        private List<Settings.ValidationRules.ValidationRuleBase> _processedMultiValidationRules;
        /// <summary>
        /// Replaced by InitializeScript whenever the active profile changes, so each script event
        /// is raised in the context of the profile currently in use.
        /// </summary>
        private ScriptEventHelper _script;

        public static event Func<List<SettingsProfile>> GetRecognitionSettings;

        public Validator(IProgress<ProgressMessage> progress, int processId = 0, CancellationToken ct = default)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        public void InitializeScript(string scriptName, IDocumentProcess docProcess, Guid projectId)
        {
            // A fresh helper is created on every call, so the events raised afterwards belong to
            // the given script name and project only.
            _script = new ScriptEventHelper();
            _script.Initialize(scriptName, _progress, _processId, docProcess, projectId);
        }

        /// <summary>
        /// Always returns true; the outcome is reported through Process.ActivityState or by
        /// throwing. Valid batches and partial releases end Reserved; batches sent to the
        /// validation module end Completed; any other invalid batch throws.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            _processedMultiValidationRules = new List<Settings.ValidationRules.ValidationRuleBase>();

            string profileTag = "";
            string profileTagExtra = "";

            // Works on the object returned by ObjectCopier.Clone rather than on baseSettings
            // directly; if baseSettings is not ValidationSettings, the cast yields null before
            // cloning.
            ValidationSettings settings = ObjectCopier.Clone(baseSettings as ValidationSettings);
            InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);

            bool isInvalid = false;
            bool isFirstMappedDocument = true;
            // The structure is flattened before the batch-loaded event, so scripts and the loop
            // below see CurrentExportDocuments in flattened form.
            docProcess.FlattenDocumentStructure();
            _script.ProcessBatchLoaded(docProcess);

            int iDocUpdateProgress = 1;
            // Counts only documents with extraction results, so the "n of m" progress text matches
            // the documents the loop actually visits.
            int iDocCount = docProcess.CurrentExportDocuments.Where(p => p.ExtractionResults != null).Count();
            foreach (WorkflowDocument doc in docProcess.CurrentExportDocuments.Where(p => (p.ExtractionResults != null)))
            {
                _progress.Report(new ProgressMessage($"-- Validating document ({iDocUpdateProgress} of {iDocCount}) : " + System.IO.Path.GetFileName(doc.Media.FirstOrDefault().FileName), _processId, ProgressTypes.Normal));
                ValidationSettings settingsToUse = settings;
                if (settings.ProfileType == ValidationProfileTypes.Multi)
                {
                    // In a Multi profile, the first mapping whose DocumentType equals any of the
                    // document's type names (case-insensitive) wins. If nothing matches,
                    // settingsToUse becomes null and the document goes to the unmapped branch.
                    settingsToUse = settings.ProfileMappings.FirstOrDefault(p => doc.DocumentTypes.Any(q => q.Name.Equals(p.DocumentType, StringComparison.InvariantCultureIgnoreCase)))?.Profile;
                }
                if (settingsToUse != null)
                {
                    // Validation needs exactly one PDF medium with one validation page per page. A
                    // document with two media, or a .tif medium, stops the whole run here.
                    if (doc.Media.Count != 1 || !System.IO.Path.GetExtension(doc.Media[0].FileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
                    {
                        throw new Exception("Validation requires a single medium for each document in PDF format");
                    }
                    if (doc.Media[0].PageCount != doc.Media[0].ValidationPages.Count)
                    {
                        throw new Exception($"Validation requires all pages to be processed by Advanced Recognition with validation page generation. Pagecount: {doc.Media[0].PageCount} - Validation pages: {doc.Media[0].ValidationPages.Count}");
                    }
                    // Process tags come only from the first document that found a profile.
                    // ProfileTag and ProfileTagExtra are expanded through the field populator, and
                    // ProcessTag1 falls back to the profile name when it is still blank.
                    if (isFirstMappedDocument)
                    {
                        if (!string.IsNullOrWhiteSpace(settingsToUse.ProfileTag))
                        {
                            docProcess.ProcessTag1 = pop.ConvertText(settingsToUse.ProfileTag, docProcess);
                        }
                        if (!string.IsNullOrWhiteSpace(settingsToUse.ProfileTagExtra))
                        {
                            docProcess.ProcessTag2 = pop.ConvertText(settingsToUse.ProfileTagExtra, docProcess);
                        }
                        if (string.IsNullOrWhiteSpace(docProcess.ProcessTag1))
                        {
                            docProcess.ProcessTag1 = settingsToUse.Name;
                        }
                        isFirstMappedDocument = false;
                    }
                    // Re-initialized with the document's own profile, so document events run under
                    // the mapped profile rather than the base profile.
                    InitializeScript(settingsToUse.Name, docProcess, settingsToUse.ProjectId);
                    _script.ProcessDocumentLoaded(doc);
                    // Table columns must be padded to equal row counts before validation, because
                    // the rules and confirmation checks read every alternative of each column.
                    GenerateTableAlternatives(settingsToUse, doc.ExtractionResults);
                    // ValidateFields returns true when something is invalid. The partial flag is
                    // on only when partial release is configured and the process does not prevent
                    // it; in that case ValidateFields records the per-document result.
                    if (ValidateFields(settingsToUse, doc.ExtractionResults, doc, settingsToUse.DocumentValFields, settings.PartialRelease && !docProcess.PartialValidationPrevention, docProcess))
                    {
                        isInvalid = true;
                    }
                    // A true result from the document-validated script event also makes the batch
                    // invalid. Under partial release it marks this document as not valid for
                    // release.
                    if (_script.ProcessDocumentValidated(doc))
                    {
                        isInvalid = true;
                        if (settings.PartialRelease && !docProcess.PartialValidationPrevention)
                        {
                            doc.IsPartialValidationValid = false;
                        }
                    }
                }
                else
                {
                    if (!settings.AllowUnmappedDocuments)
                    {
                        throw new Exception("Document with type '" + string.Join(";", doc.DocumentTypes.Select(p => p.Name).ToArray()) + "' has no mapped validation template");
                    }
                }
                iDocUpdateProgress++;
            }
            // Batch-level fields are validated against the top-level settings with no document, so
            // no per-document partial flag is set for them.
            GenerateTableAlternatives(settings, docProcess.ExtractionResults);
            if (ValidateFields(settings, docProcess.ExtractionResults, null, settings.BatchValFields, (settings.PartialRelease && !docProcess.PartialValidationPrevention), docProcess) || isInvalid)
            {
                // The batch is handled as a whole unless partial release is active and at least
                // one export document is neither completed nor marked invalid. Only in that case
                // does the else branch release the valid part.
                if (!settings.PartialRelease || docProcess.PartialValidationPrevention || !(settings.PartialRelease && !docProcess.PartialValidationPrevention && docProcess.AllExportDocuments.Any(p => (p.IsPartialValidationValid != false && !p.IsProcessCompleted))))
                {
                    // Per-document partial flags are reset, so a batch sent on as a whole carries
                    // no partial release state.
                    docProcess.AllExportDocuments.ForEach(p => p.IsPartialValidationValid = null);
                    if (settings.InvalidValidationAction == InvalidValidationActions.SendToValidationModule)
                    {
                        docProcess.Process.ActivityState = ActivityStates.Completed;
                        {
                            InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);
                            _script.ProcessBatchClosed(docProcess, docProcess.Process.ActivityState);
                        }
                        // Export to the external module is skipped when running inside the
                        // designer; the activity state and close event above still apply.
                        if (Global.ExecutingAssembly != ExecutingAssembly.Designer)
                        {
                            ExportToModule(docProcess, settings, profileTag, profileTagExtra);
                        }
                    }
                    else
                    {
                        // The message lists batch-level invalid fields first, then document-level
                        // ones indented by one space. Fields flagged always valid are left out.
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        sb.AppendLine("Validation contains invalid fields:");
                        foreach (var item in docProcess.ExtractionResults.Results.Where(p => (!p.IsValidationValid && !p.IsValidationAlwaysValid)))
                        {
                            sb.AppendLine($"{item.ExtractionField.Name} : {item.ErrDescription}");
                        }
                        foreach (var doc in docProcess.CurrentExportDocuments.Where(p => (p.ExtractionResults != null)))
                        {
                            foreach (var item in doc.ExtractionResults.Results.Where(p => (!p.IsValidationValid && !p.IsValidationAlwaysValid)))
                            {
                                sb.AppendLine($" {item.ExtractionField.Name} : {item.ErrDescription}");
                            }
                        }
                        throw new Exception(sb.ToString());
                    }
                }
                else
                {
                    // Partial release leaves the process Reserved, like a fully valid batch; the
                    // documents' IsPartialValidationValid flags mark which ones passed.
                    _progress.Report(new ProgressMessage("Partial release initiated", _processId, ProgressTypes.Normal));
                    docProcess.Process.ActivityState = ActivityStates.Reserved;
                    {
                        InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);
                        _script.ProcessBatchClosed(docProcess, docProcess.Process.ActivityState);
                    }
                }
            }
            else
            {
                docProcess.Process.ActivityState = ActivityStates.Reserved;
                {
                    InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);
                    _script.ProcessBatchClosed(docProcess, docProcess.Process.ActivityState);
                }
            }
            return true;
        }

        /// <summary>
        /// Works in three passes over the results. The first settles empty optional tables and
        /// guarantees at least one alternative. The second sets flags and runs formatters. The
        /// third runs rules and decides confirmation. Returns true if any field is invalid or needs
        /// confirmation.
        /// </summary>
        public bool ValidateFields(ValidationSettings settings, IExtractionResults results, WorkflowDocument doc, List<ValidationField> valFields, bool isPartialRelease, IDocumentProcess docProcess)
        {
            if (_processedMultiValidationRules == null)
            {
                _processedMultiValidationRules = new List<Settings.ValidationRules.ValidationRuleBase>();
            }
            // Cleared on every call, so a multi-field rule runs again for each document's result
            // set, but only once within a single set.
            _processedMultiValidationRules.Clear();
            bool isInvalid = false;
            HashSet<IExtractionResult> fieldsAlwaysValid = new HashSet<IExtractionResult>();
            // Every visible validation field must match an extraction result by name
            // (case-insensitive), otherwise validation stops. For batch-level calls doc is null
            // and the message shows an empty name.
            foreach (var valField in valFields.Where(p => p.IsVisible))
            {
                if (!results.Results.Any(p => p.ExtractionField.Name.Equals(valField.Name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new Exception($"Document {doc?.StoredName} has a visible validation field defined for extraction field '{valField.Name}' but it doesn't exist");
                }
            }


            foreach (var field in results.Results)
            {
                // The batch template is searched first, so a field name found there is never
                // looked up in the document template.
                Settings.ValidationFormFields.ValidationFormTable table = settings.BatchTemplate.GetFieldTable(field.ExtractionField.Name);
                if (table == null)
                {
                    table = settings.DocumentTemplate.GetFieldTable(field.ExtractionField.Name);
                }
                // In a table that allows being empty, a field is skipped by every later pass if
                // every column of its table holds exactly one alternative with a blank value. One
                // column with two rows, or a single non-blank value, keeps the whole table in
                // validation.
                if (table != null && table.AllowEmptyTable)
                {
                    bool isEmpty = true;
                    if (isEmpty)
                    {
                        foreach (var txtField in table.Fields)
                        {
                            // Columns are matched case-sensitively with First, which throws if no
                            // result carries the column's name.
                            var field2 = results.Results.First(p => p.ExtractionField.Name.Equals(txtField.Name));
                            if (field2.Alternatives.Count != 1 || !string.IsNullOrWhiteSpace(field2.Alternatives.First().Value))
                            {
                                isEmpty = false;
                            }
                        }
                    }
                    if (isEmpty)
                    {
                        field.IsValidationConfirmed = true;
                        fieldsAlwaysValid.Add(field);
                        continue;
                    }
                }

                // Guarantees at least one alternative, because later steps read
                // field.Alternatives.FirstOrDefault() and formatters work on the field's values.
                if (!field.Alternatives.Any())
                {
                    field.Alternatives.Add(new Alternative());
                }

            }
            foreach (var field in results.Results)
            {
                if (fieldsAlwaysValid.Contains(field))
                {
                    continue;
                }
                ValidationField valField = valFields.FirstOrDefault(p => p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                if (valField != null)
                {
                    // Invisible fields count as always valid only when invalid batches go to the
                    // validation module, since nobody could correct them there. With any other
                    // action, an invisible invalid field still fails the batch.
                    field.IsValidationAlwaysValid = valField.IsAlwaysValid || (!valField.IsVisible && settings.InvalidValidationAction == InvalidValidationActions.SendToValidationModule);
                    field.IsValidationConfirmUntrained = !field.IsValidationAlwaysValid && valField.IsConfirmUntrained;
                    if (valField.Formatter != null)
                    {
                        try
                        {
                            // A formatter failure does not stop validation; it only marks the
                            // result invalid, and then only for fields not flagged always valid.
                            valField.Formatter.Execute(doc, field, _processId, _progress, _ct, SrcApplications.ValidationActivity);

                        }
                        catch (Exception)
                        {
                            if (!field.IsValidationAlwaysValid)
                            {
                                isInvalid = true;
                            }
                        }
                    }
                }
                else
                {
                    // Results with no matching validation field are treated as confirmed, so they
                    // never block the batch.
                    field.IsValidationConfirmed = true;
                }
            }
            foreach (var field in results.Results)
            {
                if (fieldsAlwaysValid.Contains(field))
                {
                    continue;
                }
                ValidationField valField = valFields.FirstOrDefault(p => p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                if (valField != null)
                {
                    if (valField.ValidationRule != null)
                    {
                        var multiValidationRule = valField.ValidationRule as IValidationRuleMulti;
                        if (multiValidationRule != null)
                        {
                            // A multi-field rule receives all results at once and runs only for
                            // the first field that references it. Later fields sharing the rule
                            // reuse that single run.
                            if (!_processedMultiValidationRules.Contains(valField.ValidationRule))
                            {
                                _processedMultiValidationRules.Add(valField.ValidationRule);
                                multiValidationRule.ExecuteMulti(doc, results.Results, docProcess, _processId, _progress, _ct, settings, 0);
                            }
                        }
                        else
                        {
                            valField.ValidationRule.Execute(doc, field, _processId, _progress, _ct, SrcApplications.ValidationActivity, docProcess);
                        }
                    }

                    if (valField.ValidationRule2 != null)
                    {
                        // The second rule runs only if the field is still valid after the first
                        // rule, so it adds checks without overwriting the first rule's error.
                        if (field.IsValidationValid)
                        {
                            var multiValidationRule2 = valField.ValidationRule2 as IValidationRuleMulti;
                            if (multiValidationRule2 != null)
                            {
                                if (!_processedMultiValidationRules.Contains(valField.ValidationRule2))
                                {
                                    _processedMultiValidationRules.Add(valField.ValidationRule2);
                                    multiValidationRule2.ExecuteMulti(doc, results.Results, docProcess, _processId, _progress, _ct, settings, 0);
                                }
                            }
                            else
                            {
                                valField.ValidationRule2.Execute(doc, field, _processId, _progress, _ct, SrcApplications.ValidationActivity, docProcess);
                            }
                        }
                    }
                    field.IsValidationFieldRequired = valField.IsRequired;
                    // Confirmation is required when the field is always confirmed or was not
                    // confirmed initially. Only visible, editable fields that are not always valid
                    // are then left unconfirmed and make the set invalid. Read-only or hidden
                    // fields are confirmed automatically.
                    if (valField.IsConfirm || !field.IsValidationConfirmedInitial)
                    {
                        if (valField.IsVisible && !valField.IsReadOnly)
                        {
                            if (!field.IsValidationAlwaysValid)
                            {
                                field.IsValidationConfirmed = false;
                                isInvalid = true;
                            }
                        }
                        else
                        {
                            field.IsValidationConfirmed = true;
                        }
                    }
                    else
                    {
                        field.IsValidationConfirmed = true;
                    }
                    // A rule failure adds to the confirmation result. The progress message shows
                    // the first alternative's error description, which may be empty.
                    if (!field.IsValidationValid && !field.IsValidationAlwaysValid)
                    {
                        _progress.Report(new ProgressMessage("Batch marked for manual validation. Invalid field '" + field.ExtractionField.Name + "' : " + field.Alternatives.FirstOrDefault()?.ErrDescription, _processId, ProgressTypes.Normal));
                        isInvalid = true;
                    }
                }
            }
            if (isPartialRelease)
            {
                // Only document-level calls record the partial outcome; the batch-level call
                // passes a null document and leaves the flags as they are.
                if (doc != null) { doc.IsPartialValidationValid = !isInvalid; }
            }
            return isInvalid;
        }

        /// <summary>
        /// Prepares the batch for the external validation module. It sets training states,
        /// regenerates page images, drops cached locators, databases, rules and formatters, moves
        /// OCR results into separate files, and finally writes the process to
        /// {ValidationWorkingFolder}/{processId}.json, whose path is stored on the process.
        /// </summary>
        private void ExportToModule(IDocumentProcess docProcess, ValidationSettings settings, string profileTag, string profileTagExtra)
        {
            string sfProcess = Path.Combine(docProcess.ValidationWorkingFolder, _processId + ".json");

            // Every supported format is selected, with Tif as the target. These settings are used
            // only for media whose extension the page converters below do not handle.
            Brateria.Enterprise.Activities.FileConverter.Settings.ConvertSettings convertSettings = new Activities.FileConverter.Settings.ConvertSettings()
            {
                SelectedFileFormats = new List<SupportedFileFormats>(Enum.GetValues(typeof(SupportedFileFormats)).Cast<SupportedFileFormats>().ToList()),
                GeneralSettings =
                {
                    ConversionFormat = Activities.FileConverter.Settings.ConversionFormats.Tif,
                },
            };


            docProcess.Attachments.ForEach(p => p.ClearArchivedMedia());
            foreach (WorkflowDocument doc in docProcess.CurrentExportDocuments.Where(p => (p.ExtractionResults != null)))
            {
                foreach (var res in doc.ExtractionResults.Results)
                {
                    ILocator locator = res.ExtractionField.Locator;
                    ITrainable trainable = locator as ITrainable;
                    // For a combo locator, training depends on the first combo item whose locator
                    // is trainable; a combo with no such item is skipped.
                    if (res.ExtractionField.Locator is Activities.Extraction.Settings.Locators.ComboLocator)
                    {
                        trainable = (res.ExtractionField.Locator as Activities.Extraction.Settings.Locators.ComboLocator).ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.Locator as ITrainable;
                    }
                    if (trainable != null)
                    {
                        ValidationField valField = settings.DocumentValFields.FirstOrDefault(p => p.Name.Equals(res.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                        // Only visible, editable document fields whose first alternative has a
                        // line get a training state. A field already marked CanBeTrained keeps
                        // that state; otherwise it becomes HasBeenTrained when the first
                        // alternative has an initial training template, or Extracted when it does
                        // not.
                        if (valField != null && !valField.IsReadOnly && valField.IsVisible && res.Alternatives.Any() && res.Alternatives.First().Line != null)
                        {
                            if (res.TrainingState != TrainingStates.CanBeTrained)
                            {
                                res.TrainingState = ((res.Alternatives.FirstOrDefault()?.TrainingInitialTemplate != null) ? TrainingStates.HasBeenTrained : TrainingStates.Extracted);
                            }
                        }
                    }
                }
            }
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                List<Brateria.Enterprise.Common.Structures.ValidationPage> pages = new List<Common.Structures.ValidationPage>();
                foreach (var medium in doc.Media)
                {
                    // Existing page images are reused when the first one still exists on disk and
                    // its path contains MsgWorkingFolder; the medium is left unchanged.
                    if (medium.ValidationPages.Any() && System.IO.File.Exists(medium.ValidationPages[0].FileName) && medium.ValidationPages[0].FileName.Contains(docProcess.MsgWorkingFolder))
                    {
                        // pages are already validation pages and still exist.
                        _currentDoc = doc;
                        continue;
                    }
                    medium.ValidationPages.Clear();
                    // A .jpeg medium of at most 200,000 bytes is used directly as a single page.
                    // Larger ones are re-encoded by the image converter like other images. The
                    // extension check is case-sensitive.
                    if (!System.IO.Path.GetExtension(medium.FileName).StartsWith(".jpeg") || new System.IO.FileInfo(medium.FileName).Length > (200 * 1000))
                    {
                        string x = Path.GetExtension(medium.FileName);
                        // The output prefix is {folder}/{name}_vc_{guid}_, and the image converter
                        // appends the page index and .jpg. For example, scan.tif with two frames
                        // gives scan_vc_{guid}_0.jpg and scan_vc_{guid}_1.jpg.
                        string outFile = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_vc_" + Guid.NewGuid().ToString() + "_");
                        switch (x.ToLower())
                        {
                            case ".tif":
                            case ".jpg":
                            case ".png":
                            case ".bmp":
                            case ".tiff":
                            case ".jpeg":
                                pages = ConvertImageToJpg(settings.ExportQuality, medium.FileName, outFile); ;
                                break;
                            case ".pdf":
                                pages = ConvertPdfToJpg(settings.ExportQuality, medium.FileName, outFile);
                                break;
                            default:
                                { 
                                    var conv = new Activities.FileConverter.FileConverter(_progress, _processId, _ct);

                                    // The first file produced by the file converter is passed to
                                    // the PDF page creator, and the prefix is derived from the
                                    // converted file's name.
                                    string fileConverted = conv.ConvertFile(medium.FileName, convertSettings, doc, medium, null).Item1.First();
                                    outFile = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(fileConverted) + "_vc_" + Guid.NewGuid().ToString() + "_");
                                    pages = ConvertPdfToJpg(settings.ExportQuality, fileConverted, outFile);
                                    break;
                                }
                        }
                    }
                    else
                    {
                        pages.Add(new ValidationPage(medium.FileName, 0));
                    }
                    // PageCount is reset to the number of generated images, so it agrees with
                    // ValidationPages for the module.
                    medium.ValidationPages = pages;
                    medium.PageCount = pages.Count;
                    _currentDoc = doc;
                }
            }
            // Cached resources are cleared and databases unloaded before serialization, so the
            // process file holds settings and results without loaded resource data.
            docProcess.StoredLocators.Clear();
            docProcess.StoredDatabases.Clear();
            docProcess.StoredValidationRules.Clear();
            docProcess.StoredFormatters.Clear();
            Activities.Extraction.Settings.DatabasesCollection.AllItems.ForEach(p => p.UnloadDatabase());
            if (settings.ProfileType == ValidationProfileTypes.Multi)
            {
                // In Multi mode every mapped profile is stored with the process, so the module can
                // find each document's profile.
                settings.ProfileMappings.ForEach(p => docProcess.StoredProfiles.Add(p.Profile));
            }
            // for validation external module
            docProcess.StoreProcessId();
            docProcess.Process.ExternalProcessObjectPath = sfProcess;
            docProcess.Process.ProcessState = ProcessStates.Validating;
            docProcess.CurrentExportDocuments.ForEach(p => p.ActiveProfileType = ActiveProfileType.Validation);
            if (settings.ResourceDatabase != null)
            {
                settings.ResourceDatabase.LoadDatabasePreview();
                settings.ResourceDatabase.LoadDataList();
                docProcess.Translations = new Dictionary<string, TranslationSet>();
                // Caption 0 is the key column; each later caption names one TranslationSet. For
                // captions [Key, en, de], a row [Yes, Yes, Ja] adds Yes→Yes to "en" and Yes→Ja to
                // "de".
                for (int i = 1; i < settings.ResourceDatabase.DataListPreviewCaptions.Count; i++)
                {
                    docProcess.Translations.Add(settings.ResourceDatabase.DataListPreviewCaptions[i], new TranslationSet());
                }
                for (int i = 0; i < settings.ResourceDatabase.DataList.Count; i++)
                {
                    for (int i2 = 1; i2 < settings.ResourceDatabase.DataListPreviewCaptions.Count; i2++)
                    {
                        docProcess.Translations[settings.ResourceDatabase.DataListPreviewCaptions[i2]].Values.Add(settings.ResourceDatabase.DataList[i].Fields[0].Key, settings.ResourceDatabase.DataList[i].Fields[i2].Key);
                    }
                }
                // The loaded lists are cleared once the translations are copied, so the resource
                // data is not serialized a second time inside the settings.
                settings.ResourceDatabase.DataList.Clear();
                settings.ResourceDatabase.DataListPreviewCaptions.Clear();
            }
            docProcess.ConfigId = Global.LoadedConfigId;
            Activities.Extraction.Settings.LocatorsCollection.DatabaseLocators.ForEach(p => (p as IDatabaseLocator).Results?.Clear());
            docProcess.ExternalActivitySettingsId = settings.Id;
            // Each medium's OCR results are written to their own Guid-named file in the validation
            // folder and then dropped from memory, so the main process file stays small;
            // OcrResultsExportFile records where they went.
            foreach (var doc in docProcess.AllDocumentsAllLevels)
            {
                foreach (var medium in doc.Media.Where(p => p.OcrResults != null))
                {
                    string path = Path.Combine(docProcess.ValidationWorkingFolder, Guid.NewGuid().ToString());
                    Crypto.SerializeOcrResults(path, medium.OcrResults, docProcess.ProcessId);
                    medium.OcrResultsExportFile = path;
                    medium.OcrResults.Clear();
                    medium.OcrResults = null;
                }
            }
            // Executed locators are reset unless the profile retains them, which keeps them out of
            // the serialized process.
            if (!settings.IsRetainExecutedLocators)
            {
                foreach (var doc in docProcess.AllDocumentsAllLevels)
                {
                    doc.ExecutedLocators = new List<ILocator>();
                }
            }
            Crypto.SerializeDocProcess(sfProcess, docProcess);
        }


        /// <summary>
        /// Runs up to four attempts, waiting two seconds after each failure. The fourth attempt
        /// uses Low quality. If all four fail, the loop ends and the final exception is thrown
        /// without the inner message.
        /// </summary>
        public List<ValidationPage> ConvertPdfToJpg(ValidationExportQuality quality, string inFile, string outFile)
        {
            int retry = 0;
            ValidationExportQuality usedQuality = quality;
            while (retry < 4)
            {
                try
                {
                    _progress.Report(new ProgressMessage("Converting " + Path.GetFileName(inFile) + " to validation pages", _processId, ProgressTypes.Normal));
                    using (AsposeValidationPageCreator pageCreator = new AsposeValidationPageCreator())
                    {
                        // The page creator is disposed on both success and failure, so a failed
                        // attempt releases its resources before the retry.
                        return pageCreator.ProcessPdf(inFile, outFile, usedQuality);
                    }
                }
                catch (Exception ex)
                {
                    if (retry >= 4)
                    {
                        throw new Exception("Error generating validation export file for '" + Path.GetFileName(inFile) + "' : " + ex.Message);
                    }
                    else
                    {
                        Thread.Sleep(2000);
                        retry++;
                        if (retry == 3)
                        {
                            usedQuality = ValidationExportQuality.Low;
                        }
                    }
                }
            }
            throw new Exception("Error generating validation export file for '" + Path.GetFileName(inFile) + "'");
        }

        public List<ValidationPage> ConvertImageToJpg(ValidationExportQuality quality, string inFile, string outFile)
        {
            List<ValidationPage> result = new List<ValidationPage>();
            try
            {
                // The frame count is read first; each frame is then loaded on its own with
                // FrameIndex and FrameCount = 1, so only one page is held in memory at a time.
                int pages = MagickImageInfo.ReadCollection(inFile).Count();
                for (int i = 0; i < pages; i++)
                {
                    MagickReadSettings settings = new MagickReadSettings
                    {
                        FrameIndex = (uint)Math.Max(0, i),
                        FrameCount = 1u
                    };
                    using (var image = new MagickImage(inFile, settings))
                    {
                        _progress.Report(new ProgressMessage("Cleaning page " + (i + 1) + " of " + pages, _processId, ProgressTypes.Normal));
                        // High keeps the original resolution at quality 80. Normal resamples to
                        // 200 × 200 dpi at quality 50. Low resamples to 200 dpi, reduces to 1-bit
                        // depth and sets Group4 compression.
                        switch (quality)
                        {
                            case ValidationExportQuality.High:
                                image.Quality = 80;
                                image.Settings.Compression = CompressionMethod.JPEG;
                                break;
                            case ValidationExportQuality.Normal:
                                image.Quality = 50;
                                image.Resample(200, 200);
                                image.Settings.Compression = CompressionMethod.JPEG;

                                break;
                            case ValidationExportQuality.Low:
                                image.Quality = 10;
                                image.Resample(200, 200);
                                image.Depth = 1;
                                image.Settings.Compression = CompressionMethod.Group4;
                                break;
                            default:
                                throw new Exception("Unhandled validation export quality: " + quality.ToString());
                        }

                        image.Write(outFile + i.ToString() + ".jpg");
                        result.Add(new ValidationPage(outFile + i.ToString() + ".jpg", i)); // jpg does not support several pages in a file
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an unknown quality, is rethrown with the input file name,
                // and the pages written so far are not returned.
                throw new Exception("Error generating validation export file for '" + Path.GetFileName(inFile) + "' : " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Works in two modes. Without pageTmp, it removes zero-based page iPage and saves that
        /// page alone as "tmpPage" next to the medium. With pageTmp, it inserts the first page of
        /// that file at position iPage and deletes pageTmp. Both modes return the tmpPage path.
        /// </summary>
        public string UpdateDocumentPdf(Medium medium, int iPage, string pageTmp = null)
        {
            string tmpFile;
            Aspose.Pdf.Document document1 = null;

            // A medium already in a .tmp file is rewritten in place. Otherwise a new
            // {guid}.pdf.tmp is written and the medium repointed to it, leaving its source file
            // unchanged.
            if (medium.FileName.EndsWith(".tmp"))
            {
                tmpFile = medium.FileName;
            }
            else
            {
                tmpFile = Path.Combine(Path.GetDirectoryName(medium.FileName), Guid.NewGuid().ToString() + ".pdf.tmp");
                if (File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
            }

            using (Aspose.Pdf.Document doc = new Document(medium.FileName))
            {
                if (string.IsNullOrWhiteSpace(pageTmp))
                {
                    document1 = new Document();
                    // Aspose page collections start at 1, hence the iPage + 1 used for add, delete
                    // and insert.
                    document1.Pages.Add(doc.Pages[iPage + 1]);

                    if (File.Exists(Path.Combine(Path.GetDirectoryName(medium.FileName), "tmpPage")))
                    {
                        File.Delete(Path.Combine(Path.GetDirectoryName(medium.FileName), "tmpPage"));
                    }
                    // A leftover tmpPage is deleted first, so the saved page is always the one
                    // just removed.
                    document1.Save(Path.Combine(Path.GetDirectoryName(medium.FileName), "tmpPage"));

                    doc.Pages.Delete(iPage + 1);
                }
                else
                {
                    document1 = new Document(pageTmp);
                    doc.Pages.Insert(iPage + 1, (document1.Pages[1]));
                }


                // When rewriting in place, the open .tmp file cannot be the save target, so the
                // document is saved to tmp + ".pdf", the old file is deleted and the new one
                // renamed back.
                if (medium.FileName.Equals(tmpFile, StringComparison.InvariantCultureIgnoreCase))
                {
                    doc.Save(tmpFile + ".pdf");
                    File.Delete(tmpFile);
                    File.Move(tmpFile + ".pdf", tmpFile);
                }
                else
                {
                    doc.Save(tmpFile);
                    medium.FileName = tmpFile;
                }
            }

            document1?.Dispose();

            if (!string.IsNullOrWhiteSpace(pageTmp))
            {
                File.Delete(pageTmp);
            }

            return Path.Combine(Path.GetDirectoryName(medium.FileName), "tmpPage");
        }

        /// <summary>
        /// Page numbers are passed to Aspose unchanged. In both branches, the page at the smaller
        /// number is inserted at the larger number and then deleted at the smaller one. With pages
        /// A B C D and numbers 1 and 3, the result is B A C D.
        /// </summary>
        public void MovePagesPdf(Medium medium, int iPage, int iPageTarget)
        {
            string tmpFile;

            if (medium.FileName.EndsWith(".tmp"))
            {
                tmpFile = medium.FileName;
            }
            else
            {
                tmpFile = Path.Combine(Path.GetDirectoryName(medium.FileName), Guid.NewGuid().ToString() + ".pdf.tmp");
                if (File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
            }

            using (Aspose.Pdf.Document doc = new Document(medium.FileName))
            {
                if (iPage < iPageTarget)
                {
                    Aspose.Pdf.Page page = doc.Pages[iPage];
                    doc.Pages.Insert(iPageTarget, page);
                    doc.Pages.Delete(iPage);
                }
                else
                {
                    Aspose.Pdf.Page page = doc.Pages[iPageTarget];
                    doc.Pages.Insert(iPage, page);
                    doc.Pages.Delete(iPageTarget);
                }

                if (medium.FileName.Equals(tmpFile, StringComparison.InvariantCultureIgnoreCase))
                {
                    doc.Save(tmpFile + ".pdf");
                    File.Delete(tmpFile);
                    File.Move(tmpFile + ".pdf", tmpFile);
                }
                else
                {
                    doc.Save(tmpFile);
                    medium.FileName = tmpFile;
                }
            }
        }


        /// <summary>
        /// Pages after iPageSplit stay out of mediumOrg and go into a new file for mediumSplit. For
        /// 5 pages and iPageSplit 2, the original keeps pages 1–2 and the split gets 3–5. Both
        /// media are repointed to .tmp files.
        /// </summary>
        public void SplitDocumentPdf(Medium mediumOrg, Medium mediumSplit, int iPageSplit)
        {
            string tmpFile;
            string tmpFile2;

            if (mediumOrg.FileName.EndsWith(".tmp"))
            {
                tmpFile = mediumOrg.FileName;
                tmpFile2 = Path.Combine(Path.GetDirectoryName(mediumOrg.FileName), Guid.NewGuid().ToString() + ".pdf.tmp");
            }
            else
            {
                tmpFile = Path.Combine(Path.GetDirectoryName(mediumOrg.FileName), Guid.NewGuid().ToString() + ".pdf.tmp");
                if (File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
                tmpFile2 = Path.Combine(Path.GetDirectoryName(mediumOrg.FileName), Guid.NewGuid().ToString() + ".pdf.tmp");
            }

            if (File.Exists(tmpFile2))
            {
                File.Delete(tmpFile2);
            }

            using (Aspose.Pdf.Document doc = new Document(mediumOrg.FileName))
            {
                using (Aspose.Pdf.Document doc2 = new Document())
                {
                    for (int i = iPageSplit + 1; i <= doc.Pages.Count; i++)
                    {
                        doc2.Pages.Add(doc.Pages[i]);
                    }

                    int i2 = doc.Pages.Count;
                    // Pages are deleted from the last one down, so the numbers still to be deleted
                    // keep pointing at the same pages.
                    for (int i = i2; i >= iPageSplit + 1; i--)
                    {
                        doc.Pages.Delete(i);
                    }

                    if (mediumOrg.FileName.EndsWith(".tmp"))
                    {
                        doc.Save(tmpFile + ".pdf");
                        File.Delete(mediumOrg.FileName);
                        File.Move(tmpFile + ".pdf", tmpFile);
                    }
                    else
                    {
                        doc.Save(tmpFile);
                    }

                    // The split part always gets a fresh {guid}.pdf.tmp, even when the original is
                    // rewritten in place.
                    doc2.Save(tmpFile2);
                }
            }

            mediumOrg.FileName = tmpFile;
            mediumSplit.FileName = tmpFile2;
        }

        /// <summary>
        /// Appends all pages of mediumToMerge to mediumOrg. The merged file is either the original
        /// .tmp rewritten in place or {name}_m.pdf.tmp beside it.
        /// </summary>
        public void MergeDocumentPdf(Medium mediumOrg, Medium mediumToMerge)
        {
            string tmpFile;
            if (mediumOrg.FileName.EndsWith(".tmp"))
            {
                tmpFile = mediumOrg.FileName;
            }
            else
            {
                tmpFile = Path.Combine(Path.GetDirectoryName(mediumOrg.FileName), Path.GetFileNameWithoutExtension(mediumOrg.FileName) + "_m.pdf.tmp");
                if (File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
            }

            using (Aspose.Pdf.Document doc = new Document(mediumOrg.FileName))
            {
                using (Aspose.Pdf.Document doc2 = new Document(mediumToMerge.FileName))
                {
                    foreach (Page p in doc2.Pages)
                    {
                        doc.Pages.Add(p);
                    }

                    if (mediumOrg.FileName.EndsWith(".tmp"))
                    {
                        doc.Save(tmpFile + ".pdf");
                        File.Delete(mediumOrg.FileName);
                        File.Move(tmpFile + ".pdf", tmpFile);
                    }
                    else
                    {
                        doc.Save(tmpFile);
                    }
                }
            }

            // The merged-in source is deleted only when it is itself a .tmp file;
            // mediumToMerge.FileName is not changed.
            if (mediumToMerge.FileName.EndsWith(".tmp"))
            {
                File.Delete(mediumToMerge.FileName);
            }

            mediumOrg.FileName = tmpFile;
        }

        /// <summary>
        /// Groups results into their template tables (batch template first), but only fields that
        /// have a validation field in either list. It records the largest alternative count per
        /// table so GenerateTable can give every column the same number of rows.
        /// </summary>
        private void GenerateTableAlternatives(ValidationSettings settings, IExtractionResults results)
        {
            List<ValidationTable> tables = new List<ValidationTable>();
            foreach (var field in results.Results)
            {
                // A field without alternatives gets one empty alternative first, so every grouped
                // column counts at least one row.
                if (!field.Alternatives.Any())
                {
                    field.Alternatives.Add(new Alternative());
                }
                var valField = settings.DocumentValFields.Union(settings.BatchValFields).FirstOrDefault(p => p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                if (valField != null)
                {
                    Settings.ValidationFormFields.ValidationFormTable table = settings.BatchTemplate.GetFieldTable(field.ExtractionField.Name);
                    if (table == null)
                    {
                        table = settings.DocumentTemplate.GetFieldTable(field.ExtractionField.Name);
                    }
                    if (table != null)
                    {
                        ValidationTable table2 = tables.FirstOrDefault(p => p.TableId == table.Id);
                        if (table2 == null)
                        {
                            table2 = new ValidationTable(table.Id);
                            table2.Fields.Add(field);
                            table2.AltCount = field.Alternatives.Count;
                            tables.Add(table2);
                        }
                        else
                        {
                            table2.Fields.Add(field);
                            table2.AltCount = Math.Max(table2.AltCount, field.Alternatives.Count);
                        }
                    }
                }
            }
            tables.ForEach(p => p.GenerateTable());
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Collects the extraction results that form one template table, plus the largest row count
        /// among them; GenerateTable pads each column to that count.
        /// </summary>
        internal class ValidationTable
        {
            public ValidationTable(Guid id)
            {
                TableId = id;
                Fields = new List<IExtractionResult>();
            }

            internal Guid TableId { get; set; }

            internal int AltCount { get; set; }

            internal List<IExtractionResult> Fields { get; set; }

            /// <summary>
            /// A column with one alternative is filled with copies of it, so a single value repeats
            /// in every row. A longer column is padded with empty alternatives. For AltCount 3, [X]
            /// becomes [X, X, X] and [A, B] becomes [A, B, empty].
            /// </summary>
            internal void GenerateTable()
            {
                foreach (var field in Fields)
                {
                    int altCount = field.Alternatives.Count;
                    if (altCount == 0)
                    {
                        for (int i = 0; i < AltCount; i++)
                        {
                            field.Alternatives.Add(new Alternative());
                        }
                    }
                    if (altCount == 1)
                    {
                        for (int i = 1; i < AltCount; i++)
                        {
                            // Cloned rather than shared, so editing one row's value does not
                            // change the other rows.
                            field.Alternatives.Add(ObjectCopier.Clone(field.Alternatives[0] as Alternative));
                        }
                    }
                    if (altCount > 1)
                    {
                        for (int i = altCount; i < AltCount; i++)
                        {
                            field.Alternatives.Add(new Alternative());
                        }
                    }
                }
            }
        }

    }
}
