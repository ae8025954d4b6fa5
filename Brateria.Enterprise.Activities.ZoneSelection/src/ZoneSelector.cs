/*
 * Runs one zone-selection pass over every export document of a document process. It cleans the
 * extracted alternatives, applies black and white lists, extrapolates confident values to other
 * positions, optionally merges all positioned alternatives into a container field, validates each
 * field, flags overlapping zones and tags documents. The outcome goes into
 * docProcess.Process.ActivityState. When a batch needs manual work, ExportToModule renders JPEG
 * validation pages, moves OCR results into separate files and serializes the whole process to a
 * JSON file for the external zone-selection step. The script helper is re-created before the
 * batch-loaded, per-document and batch-closed script events, so no script state carries between
 * them.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.ExtInfoExport.Settings;
using Brateria.Enterprise.Activities.FileConverter;
using Brateria.Enterprise.Activities.FileConverter.Settings;
using Brateria.Enterprise.Activities.ZoneSelection.BwListing;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.IO;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;

namespace Brateria.Enterprise.Activities.ZoneSelection
{
    /// <summary>
    /// Activity implementation built around Execute. It keeps only the progress sink, process id,
    /// cancellation token, current script helper and last exported document as state, so one
    /// instance handles one process at a time.
    /// </summary>
    public class ZoneSelector : IActivity, IDisposable
    {
        /// <summary>
        /// ExportToModule calls this handler directly and adds every profile it returns to
        /// docProcess.StoredProfiles. As with any multicast Func, only the last subscriber's list
        /// is returned.
        /// </summary>
        public static event Func<List<Common.Settings.SettingsProfile>> GetRecognitionSettings;

        /// <summary>
        /// Called only when a subscriber exists. Its profiles are appended to StoredProfiles after
        /// the recognition profiles.
        /// </summary>
        public static event Func<List<Common.Settings.SettingsProfile>> GetExportExtInfoSettings;

        /// <summary>
        /// Every progress report of this class goes here, tagged with _processId.
        /// </summary>
        private readonly IProgress<ProgressMessage> _progress;
        /// <summary>
        /// Handed to the black/white listing service and the file converter. The locator searches
        /// in ExtrapolateFields use CancellationToken.None instead.
        /// </summary>
        private readonly CancellationToken _ct;
        private readonly int _processId;
        /// <summary>
        /// Set in ExportToModule to the document whose media were just prepared.
        /// </summary>
        private WorkflowDocument _currentDoc;
        /// <summary>
        /// Replaced on every InitializeScript call. Each script event therefore runs on a freshly
        /// initialized helper.
        /// </summary>
        private ScriptEventHelper _script;

        /// <summary>
        /// Only stores its arguments. Scripts are set up later through InitializeScript, and
        /// Execute calls it itself.
        /// </summary>
        public ZoneSelector(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Builds a new ScriptEventHelper each time instead of reusing _script. Execute relies on
        /// this before batch load, before each document and before batch close.
        /// </summary>
        public void InitializeScript(string scriptName, IDocumentProcess docProcess, Guid projectId)
        {
            _script = new ScriptEventHelper();
            _script.Initialize(scriptName, _progress, _processId, docProcess, projectId);
        }

        /// <summary>
        /// Runs the whole pipeline and returns true whenever it does not throw. The real result is
        /// the ActivityState it sets: Completed plus export when validationFailed is set, Ready
        /// otherwise. It throws when any document lacks exactly one medium, or when merging is on
        /// and a document has no container field.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, Common.Settings.SettingsProfile baseSettings, IFieldPopulator pop)
        {
            docProcess.UpdateExtInfoDbPageCountInit();

            // Filled after the document loop and passed to ExportToModule. The per-batch
            // ProcessTag1/ProcessTag2 are set separately inside the loop.
            var profileTag = "";
            var profileTagExtra = "";

            //copy all settings
            var settings = ObjectCopier.Clone<ZoneSelectionSettings>(baseSettings as ZoneSelectionSettings);

            // Later code indexes doc.Media[0] and builds one set of validation pages per document,
            // so documents with zero or several media are rejected before anything is changed.
            if (docProcess.CurrentExportDocuments.Any(p => p.Media.Count != 1))
            {
                throw new Exception("Zone selection activity requires each document to have exactly 1 medium");
            }

            //remove empty alternatives
            foreach (var doc in docProcess.CurrentExportDocuments.Where(p => p.ExtractionResults != null))
                foreach (var exRes in doc.ExtractionResults.Results)
                    exRes.Alternatives.RemoveAll(p => p.Line != null && !p.Line.Words.Any());

            // Becomes true when any document needs manual validation. It then selects the
            // Completed-and-export path at the end.
            var validationFailed = false;

            // The helper is initialized before ProcessBatchLoaded. When batch editing is allowed,
            // flattening runs first, so the script sees the merged structure.
            InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);
            //setup document validation session for batch and merge ocr results from all subdocs in batch
            if (settings.AllowBatchEditing)
                docProcess.FlattenDocumentStructure();
            // Raised once per batch, before any listing or merging changes the alternatives.
            _script.ProcessBatchLoaded(docProcess);

            //set profile tags
            bool initializeTags = true;

            // Documents without results get an empty ExtractionResults, so every later loop can
            // dereference doc.ExtractionResults.Results. The empty-alternative cleanup above
            // skipped these documents.
            foreach (var doc in docProcess.CurrentExportDocuments.Where(p => p.ExtractionResults == null))
            {
                doc.ExtractionResults = new ExtractionResults();
            }

            // One-based counter used only in progress text. It is incremented once per document
            // near the end of the loop.
            var docCount = 1;

            var docTotalCount = docProcess.CurrentExportDocuments.Count;

            // Assign initial description value to all zones
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                foreach (var ext in doc.ExtractionResults.Results)
                {
                    // The first validation field whose name matches case-insensitively wins.
                    // Results without a configured field keep their description values.
                    var valField = settings.DocumentValFields.FirstOrDefault(p => p.Name.Equals(ext.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (valField != null && !string.IsNullOrWhiteSpace(valField.InitialDescriptionValue))
                    {
                        // Only positioned alternatives (those with a Line) get the initial
                        // description. MergeZones later uses these same values as its priority
                        // list.
                        foreach (var alternative in ext.Alternatives.Where(p => p.Line != null))
                        {
                            alternative.DescriptionValue = valField.InitialDescriptionValue;
                        }
                    }
                }
            }


            // The whitelist always runs here. The blacklist runs here too, unless the mode is
            // MergeWithBlacklistAfter. The call after merging runs the blacklist again in every
            // mode, so in the other modes it runs twice.
            ExecuteBlackWhiteListing(docProcess, settings, pop, isExecuteWhiteList: true, isExecuteBlackList: settings.MergeZonesLogic != Settings.MergeZonesLogic.MergeWithBlacklistAfter);

            if (settings.MergeZonesLogic != Settings.MergeZonesLogic.MergeWithBlacklistAfter)
            {
                // Same split as the list call above: with MergeWithBlacklistAfter the general
                // blacklist runs only after merging, otherwise both before and after.
                ExecuteBlacklistGeneral(docProcess, settings, pop);
            }

            // Runs after the first blacklist pass, so values already removed cannot seed
            // extrapolation. It also runs before thresholds are copied and before merging.
            ExtrapolateFields(docProcess, settings);


            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                foreach (var field in doc.ExtractionResults.Results)
                {
                    // These per-field thresholds drive the confidence normalization in
                    // MergeAllFields. They must be set before MergeAllFields runs.
                    var valField = settings.DocumentValFields.FirstOrDefault(p => p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (valField != null)
                    {
                        field.ValidationMinConfidenceLower = valField.ValidConfidenceLower;
                        field.ValidationMinConfidenceUpper = valField.ValidConfidenceUpper;
                    }
                    else
                    {
                        // Fields without configuration get 50/50. In MergeAllFields any of their
                        // alternatives at 50 or more is raised to 100. Below 50 the alternative
                        // becomes 0 if it is at or above the container's lower bound, and is left
                        // unchanged otherwise.
                        field.ValidationMinConfidenceLower = 50;
                        field.ValidationMinConfidenceUpper = 50;
                    }
                }
            }

            // MergeAllFields needs a result named ZoneSelectionContainerFieldName in every
            // document. It looks it up with First.
            if (settings.MergeZonesLogic != Settings.MergeZonesLogic.NoMerging)
            {
                MergeAllFields(docProcess, settings);
            }

            // The second list pass touches only the blacklist, so it also filters the zones
            // created by merging.
            ExecuteBlackWhiteListing(docProcess, settings, pop, isExecuteWhiteList: false, isExecuteBlackList: true);

            ExecuteBlacklistGeneral(docProcess, settings, pop);

            // Runs last among the filters, so the confidence of 40 it sets is not changed again by
            // merging. ValidateFields and the overlap check see it.
            ExecuteLowConfGeneral(docProcess, settings, pop);

            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                _progress.Report(new ProgressMessage("-- Validating document (" + docCount + " of " + docTotalCount + ") : " + Path.GetFileName(doc.Media.FirstOrDefault()?.FileName), _processId, ProgressTypes.Normal));


                // Media[0] is guaranteed by the medium check at the start. The current file name
                // is kept before any export work happens.
                doc.Media[0].FileNameUnmodified = doc.Media[0].FileName;


                //set profile tags for batch transfer
                if (initializeTags)
                {
                    // Runs only on the first document, because initializeTags is cleared below.
                    // The tags are batch-level values, converted through the field populator with
                    // docProcess as context.
                    if (!string.IsNullOrWhiteSpace(settings.ProfileTag))
                        docProcess.ProcessTag1 = pop.ConvertText(settings.ProfileTag, docProcess);

                    if (!string.IsNullOrWhiteSpace(settings.ProfileTagExtra))
                        docProcess.ProcessTag2 = pop.ConvertText(settings.ProfileTagExtra, docProcess);

                    // ProcessTag1 falls back to the profile name when no tag text is configured or
                    // the text converts to blank.
                    if (string.IsNullOrWhiteSpace(docProcess.ProcessTag1))
                        docProcess.ProcessTag1 = settings.Name;

                    initializeTags = false;
                }

                //validate all fields of all results
                InitializeScript(settings.Name, docProcess, settings.ProjectId);
                // Runs on the helper just created for this document, before ValidateFields reads
                // the document.
                _script.ProcessDocumentLoaded(doc);

                // ValidateFields also adds placeholder alternatives and confirmation flags. It
                // must run before the script's validated event and before the overlap check.
                if (ValidateFields(settings, doc.ExtractionResults, doc, settings.DocumentValFields, docProcess))
                    validationFailed = true;

                // The script can force manual validation, but it cannot clear a flag already set.
                if (_script.ProcessDocumentValidated(doc))
                    validationFailed = true;

                // With any confirm type other than ZoneSelectionPage, every document sets the
                // flag, so the batch is always exported. Only ZoneSelectionPage can end as Ready,
                // and only if neither ValidateFields nor the script flagged a document.
                if (settings.ConfirmType != ValidationConfirmTypes.ZoneSelectionPage)
                    validationFailed = true;


                // Overlapping fields restrictions
                if (!string.IsNullOrWhiteSpace(settings.ZoneSelectionContainerFieldName) && settings.ZoneOverlapRestrictionLevel != ZoneOverlapRestrictionLevels.None)
                {
                    // Collects the zones checked for overlap, across all configured fields of this
                    // document.
                    var invalidateFields = new List<IAlternative>();

                    var applyValidationFields = settings.DocumentValFields.ToList();
                    
                    foreach (var valField in applyValidationFields)
                    {
                        var allField = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(valField.Name, StringComparison.InvariantCultureIgnoreCase));

                        if (allField != null)
                        {
                            foreach (var alt in allField.Alternatives.Where(p => p.Line != null))
                            {
                                // The level decides which zones count. High takes only
                                // alternatives at or above the field's upper bound, Medium those
                                // at or above the lower bound, and Low every positioned one. With
                                // lower 40 and upper 80, a zone at 60 counts under Medium and Low
                                // but not High.
                                switch (settings.ZoneOverlapRestrictionLevel)
                                {
                                    case ZoneOverlapRestrictionLevels.High:
                                        if (alt.Confidence >= valField.ValidConfidenceUpper)
                                            invalidateFields.Add(alt);
                                        break;
                                    case ZoneOverlapRestrictionLevels.Medium:
                                        if (alt.Confidence >= valField.ValidConfidenceLower)
                                            invalidateFields.Add(alt);
                                        break;
                                    case ZoneOverlapRestrictionLevels.Low:
                                        invalidateFields.Add(alt);
                                        break;
                                }
                            }
                        }
                    }

                    if (invalidateFields.Any())
                    {
                        // Media and pages are walked by index from 0 to the highest index present.
                        // DefaultIfEmpty(-1) makes a medium without candidates skip its page loop.
                        var maxMedia = invalidateFields.Max(p => p.MediaIndex);

                        for (int iMedia = 0; iMedia <= maxMedia; iMedia++)
                        {
                            var maxPage = invalidateFields.Where(p => p.MediaIndex == iMedia).Select(p => p.PageIndex).DefaultIfEmpty(-1).Max();

                            for (int iPage = 0; iPage <= maxPage; iPage++)
                            {
                                // Sorting by Top orders the pairs. The test itself is symmetric,
                                // so every pair on the page is still compared once.
                                var listElements = invalidateFields.Where(p => p.MediaIndex == iMedia && p.PageIndex == iPage).OrderBy(p => p.Line.Top).ToList();

                                for (int i = 0; i < listElements.Count - 1; i++)
                                {
                                    for (int j = i + 1; j < listElements.Count; j++)
                                    {
                                        // Inclusive rectangle intersection test. Boxes that only
                                        // touch count as overlapping: Right 50 against Left 50
                                        // intersects if the vertical ranges also meet.
                                        if (listElements[i].Line.Left <= listElements[j].Line.Right && listElements[i].Line.Right >= listElements[j].Line.Left && listElements[i].Line.Top <= listElements[j].Line.Bottom && listElements[i].Line.Bottom >= listElements[j].Line.Top)
                                        {
                                            // Both zones of an overlapping pair are flagged. A
                                            // zone can be flagged by several pairs, and no flag is
                                            // cleared here.
                                            listElements[i].IsValidationZoneInvalid = true;
                                            listElements[j].IsValidationZoneInvalid = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Counts the document as done before tagging, so the next progress line shows the
                // next index.
                docCount++;


                //tag document if automated tagging is activated
                if (settings.IsDocumentTaggingAutomated)
                {
                    // Stops at the first result with a positioned alternative. fieldFound is true
                    // when any zone with a Line exists in the document.
                    bool fieldFound = false;
                    foreach (var field in doc.ExtractionResults.Results)
                    {
                        fieldFound = field != null && field.Alternatives.Any(p => p.Line != null);
                        if (fieldFound)
                        {
                            break;
                        }
                    }

                    // The dictionary is looked up by id in the global collection and loaded before
                    // use. Tagging happens only if it has at least two entries. Entry 0's key is
                    // used when no zone was found, entry 1's when one was, and the key replaces
                    // all existing tags of the document.
                    var taggingDic = DatabasesCollection.Dictionaries.FirstOrDefault(d => d.Id == settings.DocumentTagValueDictionaryId);
                    if (taggingDic is not null)
                    {
                        taggingDic.LoadDataList();
                        var dic = (Extraction.Settings.Databases.Dictionary)taggingDic;
                        if (dic.DictionaryDataList.Count > 1)
                        {
                            doc.DocumentTags = [dic.DictionaryDataList[fieldFound ? 1 : 0].Key];
                        }
                    }

                }
            }

            // Converted again after the loop for the export call. The profile name is the fallback
            // when the conversion gives blank text.
            profileTag = pop.ConvertText(settings.ProfileTag, docProcess);
            profileTagExtra = pop.ConvertText(settings.ProfileTagExtra, docProcess);

            if (string.IsNullOrWhiteSpace(profileTag))
            {
                profileTag = settings.Name;
            }

            initializeTags = false;

            if (validationFailed)
            {
                // Completed is set before ProcessBatchClosed, so the script sees the final state.
                // Any changes the script makes are then included in the serialized export.
                docProcess.Process.ActivityState = ActivityStates.Completed;

                //call script
                InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);
                _script.ProcessBatchClosed(docProcess, docProcess.Process.ActivityState);


                // Export is skipped when running inside the designer. The state and script call
                // above still happen there.
                if (Global.ExecutingAssembly != ExecutingAssembly.Designer)
                {
                    ExportToModule(docProcess, settings, profileTag, profileTagExtra);
                }
            }
            else
            {
                // No document needed manual validation. The batch is closed without generating
                // validation pages or a process file.
                docProcess.Process.ActivityState = ActivityStates.Ready;

                //call script
                InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);
                _script.ProcessBatchClosed(docProcess, docProcess.Process.ActivityState);
            }
            return true;
        }

        /// <summary>
        /// Does nothing when no list path is configured. Each call builds its own service with time
        /// stamps ignored and marks the run as dossier-manager origin when the process has an
        /// external id.
        /// </summary>
        private void ExecuteBlackWhiteListing(IDocumentProcess docProcess, ZoneSelectionSettings settings, IFieldPopulator pop, bool isExecuteWhiteList, bool isExecuteBlackList)
        {
            if (string.IsNullOrWhiteSpace(settings.BwListsPath))
                return;

            var bwListService = new BwListingService(pop) { IsIgnoreTimeStamps = true };

            var param = new BwListingParameters
            {
                DocProcess = docProcess,
                Settings = settings,
                IsOriginDossierManager = docProcess.ProcessIdExternal != null,
                Documents = docProcess.CurrentExportDocuments,
                CancellationToken = _ct,
                ProgressCallback = (docIndex) =>
                {
                    // docIndex comes from the service. The total is read from the live document
                    // list at report time.
                    _progress.Report(new ProgressMessage($"Processing document {docIndex} of {docProcess.CurrentExportDocuments.Count} for black/white listing", _processId, ProgressTypes.Normal));
                },
            };

            //execute whitelist                                

            if (isExecuteWhiteList)
            {
                // Whitelist results are applied before the blacklist step starts. When both flags
                // are set, the blacklist sees the whitelisted changes.
                var bwListingResult = bwListService.ExtrapolateDossier(param);
                bwListService.ApplyTempBwListChanges(unconfidentOnly: false, bwListingResult.Results);
            }

            if (isExecuteBlackList)
            {
                // execute blacklist
                var bwListingResult = bwListService.DeleteFieldDossier(param);
                bwListService.ApplyTempBwListChanges(unconfidentOnly: false, bwListingResult.Results);
            }
        }

        private void ExecuteBlacklistGeneral(IDocumentProcess docProcess, ZoneSelectionSettings settings, IFieldPopulator pop)
        {
            // The folder text may contain placeholders resolved by the populator. A blank or
            // missing folder skips the step silently, but a listed file missing from an existing
            // folder throws before any document is changed.
            string blFolder = pop.ConvertText(settings.BlacklistGeneralFolder, docProcess);
            if (!string.IsNullOrWhiteSpace(blFolder) && Directory.Exists(blFolder))
            {
                List<FileInfo> files = new List<FileInfo>();

                // Get file infos
                foreach (var fileName in settings.BlacklistGeneralFileNames.Split(";", StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!(File.Exists(Path.Combine(blFolder, fileName.Trim()))))
                        throw new Exception("Blacklist file " + fileName + " does not exist in folder " + blFolder);

                    files.Add(new FileInfo(Path.Combine(blFolder, fileName.Trim())));
                }

                foreach (var file in files)
                {
                    _progress.Report(new ProgressMessage("Processing general blacklist " + file.Name + " on all documents", _processId, ProgressTypes.Normal));

                    // Each line is normalized by deleting the Global.AnonIgnoreChars characters
                    // and lowercasing. Alternative values go through the same steps, so a line
                    // "Smith" removes a value "SMITH", since both become "smith". Matching
                    // compares whole values, not substrings.
                    var lines = EncodingTextFileHelper.ReadAllLines(file.FullName).Select(p => String.Join("", p.Split(Global.AnonIgnoreChars))).Select(p => p.ToLower()).ToList();

                    foreach (var doc in docProcess.CurrentExportDocuments)
                    {
                        // Add an extraction result with the name of the blacklist to the document for statistics etc.
                        docProcess.GenerateDocumentFieldResult(doc, Path.GetFileNameWithoutExtension(file.Name));

                        foreach (var res in doc.ExtractionResults.Results)
                        {
                            // Only positioned, non-blank alternatives can be removed. Alternatives
                            // without a Line stay even when their value matches.
                            res.Alternatives.RemoveAll(p => (p.Line != null) && !String.IsNullOrWhiteSpace(p.Value) && (lines.Contains(String.Join("", p.Value.Split(Global.AnonIgnoreChars)).ToLower())));
                        }
                    }
                }
            }
        }

        private void ExecuteLowConfGeneral(IDocumentProcess docProcess, ZoneSelectionSettings settings, IFieldPopulator pop)
        {
            // Same folder and file discovery as the general blacklist, but matching alternatives
            // are kept and downgraded instead of removed.
            string blFolder = pop.ConvertText(settings.LowConfGeneralFolder, docProcess);
            if (!string.IsNullOrWhiteSpace(blFolder) && Directory.Exists(blFolder))
            {
                List<FileInfo> files = new List<FileInfo>();

                // Get file infos
                foreach (var fileName in settings.LowConfGeneralFileNames.Split(";", StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!(File.Exists(Path.Combine(blFolder, fileName.Trim()))))
                        throw new Exception("Low confidence blacklist file " + fileName + " does not exist in folder " + blFolder);

                    files.Add(new FileInfo(Path.Combine(blFolder, fileName.Trim())));
                }

                foreach (var file in files)
                {
                    _progress.Report(new ProgressMessage("Processing general blacklist " + file.Name + " on all documents", _processId, ProgressTypes.Normal));

                    // Unlike the general blacklist, lines are not normalized. A match needs the
                    // exact, case-sensitive whole value.
                    var lines = EncodingTextFileHelper.ReadAllLines(file.FullName);

                    foreach (var doc in docProcess.CurrentExportDocuments)
                    {
                        // Add an extraction result with the name of the blacklist to the document for statistics etc.
                        docProcess.GenerateDocumentFieldResult(doc, Path.GetFileNameWithoutExtension(file.Name));

                        foreach (var res in doc.ExtractionResults.Results)
                        {
                            foreach (var alt in res.Alternatives)
                            {
                                if ((alt.Line != null) && (lines.Contains(alt.Value)))
                                {
                                    // Fixed value below typical thresholds. It runs after merging,
                                    // so it decides how ValidateFields and the overlap check treat
                                    // these zones.
                                    alt.Confidence = 40;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches each document for text that matches values already found with high confidence,
        /// and adds every hit to the field that supplied the value. Whole values are searched as
        /// fixed text. For parts fields, name-like variants are built first and searched as
        /// patterns. Hits inside an existing positioned zone on the same page are dropped.
        /// </summary>
        private void ExtrapolateFields(IDocumentProcess docProcess, ZoneSelectionSettings settings)
        {
            // Check if it is neccessary at all
            if (!settings.DocumentValFields.Any(p => p.IsExtrapolateFull || p.IsExtrapolateParts))
                return;

            // Generate distinct lists of already confident alternatives
            Dictionary<string, IExtractionField> listExtrapolationFull = new Dictionary<string, IExtractionField>();
            // Keys are normalized values. The value is the field instance that first produced the
            // key, and later duplicates from any field are ignored.
            Dictionary<string, IExtractionField> listExtrapolationParts = new Dictionary<string, IExtractionField>();

            _progress.Report(new ProgressMessage("Generating distinct extrapolation lists", _processId, ProgressTypes.Normal));

            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                // A field with both flags goes only to the parts list.
                foreach (var field in settings.DocumentValFields.Where(p => p.IsExtrapolateFull && (!p.IsExtrapolateParts)))
                {
                    // Matches names with OrdinalIgnoreCase, while the rest of the class uses
                    // InvariantCultureIgnoreCase.
                    var allField = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
                    if (allField != null)
                    {
                        foreach (var alt in allField.Alternatives.Where(p => (p.Line != null) && (p.Confidence >= field.ValidConfidenceUpper)))
                        {
                            // For full search, dots and the other listed punctuation are stripped
                            // and the result trimmed: "Smith, J." becomes "Smith J".
                            string value = String.Join("", alt.Value.Split(['.', ',', ';', ':', '?', '!', '"', '\'', '|'])).Trim();
                            if (!listExtrapolationFull.ContainsKey(value))
                            {
                                listExtrapolationFull.Add(value, allField.ExtractionField);
                            }
                        }
                    }
                }

                foreach (var field in settings.DocumentValFields.Where(p => p.IsExtrapolateParts))
                {
                    var allField = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
                    if (allField != null)
                    {
                        foreach (var alt in allField.Alternatives.Where(p => (p.Line != null) && (p.Confidence >= field.ValidConfidenceUpper)))
                        {
                            // Dots are kept here because GetPartType splits on them: "Smith, J."
                            // becomes "Smith J.".
                            string value = String.Join("", alt.Value.Split([',', ';', ':', '?', '!', '"', '\'', '|'])).Trim();
                            if (!listExtrapolationParts.ContainsKey(value))
                            {
                                listExtrapolationParts.Add(value, allField.ExtractionField);
                            }
                        }
                    }
                }

            }

            _progress.Report(new ProgressMessage($"Extrapolation lists generated: ListExtrapolationFull:  {listExtrapolationFull.Count} - ListExtrapolationParts: {listExtrapolationParts.Count}", _processId, ProgressTypes.Normal));


            // Configure format locator
            FormatLocator locator = new FormatLocator();

            // A single reused locator. Its first pattern is overwritten with each key, so searches
            // run one after another, not in parallel.
            locator.UseFirstAvailableOcrResult = true;
            locator.LocatorOcrType = LocatorOcrTypes.UseAdvancedIfNoTextExists;

            // Case-sensitive, whole-word, fixed-text search that ignores the listed punctuation.
            // SearchPattern is filled per key below.
            locator.Patterns[0] = new Pattern(true) { SearchPattern = "", IgnoreCase = false, IgnoreChars = ".,;:!-\"'", IsFixedText = true, WholeWord = true, IgnoreSpaces = false };


            int docCount = 1;


            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                _progress.Report(new ProgressMessage($"Processing ListExtrapolateFull on doc {docCount}", _processId, ProgressTypes.Normal));

                foreach (var item in listExtrapolationFull)
                {
                    // Keys shorter than two characters are skipped, to avoid searching for single
                    // letters.
                    if (item.Key != null && item.Key.Length < 2)
                        continue;

                    locator.Patterns[0].SearchPattern = item.Key;

                    // Runs on this one document only, with a throwaway progress sink and no
                    // cancellation.
                    var result = locator.Execute(null, [doc], 0, new Progress<ProgressMessage>(), CancellationToken.None);

                    foreach (var res in result)
                    {
                        bool add = true;

                        // Ensure not overwriting recognition results
                        foreach (var recFields in doc.ExtractionResults.Results)
                        {
                            // A hit is dropped when its box lies fully inside a positioned
                            // alternative of any field on the same page index; partial overlap
                            // does not block it. Hits added earlier in this loop count too, so a
                            // repeated hit is not added twice.
                            var overlapping = recFields.Alternatives.Where(p => (p.Line != null) &&
                                                                                (p.Line.Left <= res.Line.Left) && (p.Line.Right >= res.Line.Right) &&
                                                                                (p.Line.Top <= res.Line.Top) && (p.Line.Bottom >= res.Line.Bottom) &&
                                                                                (p.Line.PageIndex == res.Line.PageIndex));

                            if (overlapping.Any())
                                add = false;
                        }

                        if (add)
                        {
                            // Compares with ==, which for this interface type is reference
                            // identity. Every document must hold a result with the same field
                            // instance that produced the key, or First throws out of Execute.
                            doc.ExtractionResults.Results.First(p => p.ExtractionField == item.Value).Alternatives.Add(res);
                        }

                    }
                }

                docCount++;
            }



            // Search parts
            _progress.Report(new ProgressMessage($"Generating extrapolation parts...", _processId, ProgressTypes.Normal));

            // Part patterns are searched as non-fixed text. The "|" joins and the "\s?" fragment
            // built by GetPartValues are written in regular-expression syntax.
            locator.Patterns[0].IsFixedText = false;

            var parts = new Dictionary<string, IExtractionField>();

            foreach (var item in listExtrapolationParts)
            {
                // Keys containing "+" or a backslash are skipped, and PartType.Other yields no
                // values. Identical joined patterns keep the first field that produced them.
                var partType = GetPartType(item.Key);

                if (!item.Key.Contains('+') && !item.Key.Contains(@"\"))
                {
                    var values = new List<string>();

                    if (partType != PartType.Other)
                        GetPartValues(partType, item.Key, values);

                    if (values.Any() && !parts.ContainsKey(string.Join("|", values)))
                        parts.Add(string.Join("|", values), item.Value);
                }
            }

            docCount = 1;

            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                _progress.Report(new ProgressMessage($"Processing ListExtrapolateParts on doc {docCount} - ValueParts: {parts.Count}", _processId, ProgressTypes.Normal));

                foreach (var item in parts)
                {
                    // Unlike the full-value loop, a failing pattern is reported and skipped, and
                    // the remaining patterns and documents still run.
                    try
                    {
                        locator.Patterns[0].SearchPattern = item.Key;

                        _progress.Report(new ProgressMessage("Extrapolating doc " + docCount + " - pattern parts: " + item.Key, _processId, ProgressTypes.Normal));

                        var result = locator.Execute(null, [doc], 0, new Progress<ProgressMessage>(), CancellationToken.None);

                        foreach (var res in result)
                        {
                            bool add = true;

                            // Ensure not overwriting recognition results
                            foreach (var recFields in doc.ExtractionResults.Results)
                            {
                                var overlapping = recFields.Alternatives.Where(p => (p.Line != null) &&
                                                                                    (p.Line.Left <= res.Line.Left) && (p.Line.Right >= res.Line.Right) &&
                                                                                    (p.Line.Top <= res.Line.Top) && (p.Line.Bottom >= res.Line.Bottom) &&
                                                                                    (p.Line.PageIndex == res.Line.PageIndex));

                                if (overlapping.Any())
                                    add = false;
                            }

                            if (add)
                            {
                                doc.ExtractionResults.Results.First(p => p.ExtractionField == item.Value).Alternatives.Add(res);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _progress.Report(new ProgressMessage("Error Extrapolating: " + ex.Message, _processId, ProgressTypes.Normal));
                    }
                }

                docCount++;
            }
        }

        /// <summary>
        /// Shapes of a value as judged by GetPartType. Each shape except Other has its own variant
        /// rules in GetPartValues.
        /// </summary>
        private enum PartType
        {
            Single,
            SingleSpaceSingle,
            SingleDotSingle,
            FNameCommaLName,
            FNameCommaLNameMName,
            Other
        }

        /// <summary>
        /// Splits on commas first. "Smith" is Single. "John Smith" and "J.Smith" are
        /// SingleSpaceSingle. "Smith,John" is FNameCommaLName and "Smith,John van" is
        /// FNameCommaLNameMName. "Smith, John" is Other because the second part starts with a
        /// space, and three words without a comma are also Other.
        /// </summary>
        private PartType GetPartType(string s)
        {
            var splitComma = s.Split(",", StringSplitOptions.RemoveEmptyEntries);

            if (splitComma.Length == 1)
            {
                var splitSpaceDot = s.Split([" ", "."], StringSplitOptions.RemoveEmptyEntries);
                if (splitSpaceDot.Length == 1)
                {
                    return PartType.Single;
                }
                else if (splitSpaceDot.Length == 2)
                {
                    return PartType.SingleSpaceSingle;
                }
            }
            else if (splitComma.Length == 2)
            {
                // Both comma parts must start with an uppercase character, or the value falls
                // through to Other.
                if (Char.IsUpper(splitComma[0][0]) && Char.IsUpper(splitComma[1][0]))
                {
                    return splitComma[1].Contains(" ") ? PartType.FNameCommaLNameMName : PartType.FNameCommaLName;
                }
            }

            return PartType.Other;
        }



        /// <summary>
        /// Appends search variants for the given shape to values. PartType.Other is not handled and
        /// adds nothing.
        /// </summary>
        private void GetPartValues(PartType partType, string s, List<string> values)
        {
            switch (partType)
            {
                case PartType.FNameCommaLNameMName:
                    var splitComma = s.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    var lName = splitComma[0];
                    var fNames = "";
                    var mNames = "";

                    var fmSplit = splitComma[1].Split(" ",StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < fmSplit.Length; i++)
                    {
                        if (Char.IsUpper(fmSplit[i][0]))
                        {
                            // Only the first letter of each word is kept: uppercase-initial words
                            // give the fNames initials, lowercase-initial words the mNames
                            // initials.
                            fNames += (String.IsNullOrWhiteSpace(fNames) ? "" : " ") + fmSplit[i][0];
                        }                        
                    }

                    for (int i = 0; i < fmSplit.Length; i++)
                    {
                        if (Char.IsLower(fmSplit[i][0]))
                        {
                            mNames += (String.IsNullOrWhiteSpace(mNames) ? "" : " ") + fmSplit[i][0];
                        }                        
                    }
                    
                    // "Smith,John van" gives lName "Smith", fNames "J" and mNames "v". The
                    // variants are "Smith v J", "v J Smith" and "v J", plus "Smith" because it has
                    // at least four letters.
                    values.Add(lName + " " + mNames + " " + fNames);
                    values.Add(mNames + " " + fNames + " " + lName);
                    values.Add(mNames + " " + fNames);

                    if (lName.Length >= 4)
                    {
                        values.Add(lName);
                    }
                    break;
                case PartType.Single:
                    // Single values shorter than four characters produce no pattern, so "Bob" is
                    // never extrapolated.
                    if (s.Length >= 4)
                    {
                        values.Add(s);
                    }
                    break;
                case PartType.SingleSpaceSingle:
                case PartType.FNameCommaLName:
                    var split = s.Split([" ", ".", ","], StringSplitOptions.RemoveEmptyEntries);

                    // "John Smith" (combined length 9) gives "John Smith", "Smith John" and
                    // "J\s?Smith", then "John" and "Smith" on their own as each has four or more
                    // letters. "Al Bo" (length 4) gives no pair variants.
                    if (split[0].Length + split[1].Length >= 5)
                    {
                        values.Add(split[0] + " " + split[1]);
                        values.Add(split[1] + " " + split[0]);
                        values.Add(split[0][0] + @"\s?" + split[1]);
                    }

                    if (split[0].Length >= 4)
                    {
                        values.Add(split[0]);
                    }

                    if (split[1].Length >= 4)
                    {
                        values.Add(split[1]);
                    }
                    break;
            }
        }

        /// <summary>
        /// For each document, normalizes confidences against per-field thresholds, moves every
        /// positioned alternative of every field into three buckets split by the container's
        /// bounds, and merges each bucket back into the container. The unconfident duplicates that
        /// merging leaves behind are then removed. Alternatives without a Line stay in their own
        /// fields.
        /// </summary>
        private void MergeAllFields(IDocumentProcess docProcess, ZoneSelectionSettings settings)
        {
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                // First throws when a document has no container field. MergeAllFields is only
                // called when merging is enabled.
                var docMergeContainer = doc.ExtractionResults.Results.First(p => p.ExtractionField.Name.Equals(settings.ZoneSelectionContainerFieldName, StringComparison.InvariantCultureIgnoreCase));

                var removeAlternatives = new List<int>();
                var mergeAlternativesUpper = new List<IAlternative>();
                var mergeAlternativesMiddle = new List<IAlternative>();
                var mergeAlternativesLower = new List<IAlternative>();

                var confUpper = docMergeContainer.ValidationMinConfidenceUpper;
                var confLower = docMergeContainer.ValidationMinConfidenceLower;

                // Example with field bounds 80/50 and container lower 30: 85 becomes 100, 60
                // becomes 30, 40 becomes 0, 20 stays 20. A value already at 100 is left as it is.
                foreach (var field in doc.ExtractionResults.Results)
                {
                    foreach (var alternative in field.Alternatives.Where(p => p.Line != null))
                    {
                        if (alternative.Confidence != 100)
                        {
                            if (alternative.Confidence >= field.ValidationMinConfidenceUpper)
                            {
                                alternative.Confidence = 100;
                            }
                            else if (alternative.Confidence < field.ValidationMinConfidenceUpper && alternative.Confidence >= field.ValidationMinConfidenceLower)
                            {
                                alternative.Confidence = docMergeContainer.ValidationMinConfidenceLower;
                            }
                            else if (alternative.Confidence < field.ValidationMinConfidenceLower && alternative.Confidence >= confLower)
                            {
                                alternative.Confidence = 0;
                            }
                        }
                    }
                }

                foreach (var res in doc.ExtractionResults.Results)
                {
                    removeAlternatives.Clear();

                    var alts = res.Alternatives;

                    // Every positioned alternative lands in exactly one bucket and is scheduled
                    // for removal. The buckets are per document and collect across all fields,
                    // including the container itself.
                    for (int i = 0; i < alts.Count; i++)
                    {
                        if (alts.ElementAt(i).Line != null)
                        {
                            if (alts.ElementAt(i).Confidence >= confUpper)
                            {
                                mergeAlternativesUpper.Add(alts.ElementAt(i));
                                removeAlternatives.Add(i);
                            }
                            else if (alts.ElementAt(i).Confidence >= confLower)
                            {
                                mergeAlternativesMiddle.Add(alts.ElementAt(i));
                                removeAlternatives.Add(i);
                            }
                            else
                            {
                                mergeAlternativesLower.Add(alts.ElementAt(i));
                                removeAlternatives.Add(i);
                            }
                        }

                    }

                    // Indices are removed from highest to lowest, so earlier indices stay valid
                    // while the list shrinks.
                    removeAlternatives.OrderByDescending(p => p).ToList().ForEach(p => res.Alternatives.RemoveAt(p));
                }

                // Priority follows the order of DocumentValFields. Only fields with an initial
                // description value contribute.
                var descriptionValuePriority = settings.DocumentValFields.Where(p => !string.IsNullOrWhiteSpace(p.InitialDescriptionValue)).Select(p => p.InitialDescriptionValue).ToList();

                // Confident and middle zones are merged first. The first duplicate pass then drops
                // zones below the upper bound that lie within a confident zone, before the low
                // bucket is added and filtered against the lower bound.
                MergeZones(docProcess, docMergeContainer, mergeAlternativesUpper, descriptionValuePriority);
                MergeZones(docProcess, docMergeContainer, mergeAlternativesMiddle, descriptionValuePriority);

                RemoveDuplicateUnconfident(docMergeContainer, confUpper);

                MergeZones(docProcess, docMergeContainer, mergeAlternativesLower, descriptionValuePriority);

                RemoveDuplicateUnconfident(docMergeContainer, confLower);

            }
        }

        /// <summary>
        /// Sorts zones into reading order and groups runs on the same media and page with exactly
        /// equal Top whose Left does not pass the group's furthest Right. Each group becomes one
        /// alternative added to fieldTarget via docProcess.MergeAlternatives. Zones (Left 10, Right
        /// 40), (35, 70) and (80, 90) at one Top give two groups, since 35 ≤ 40 but 80 &gt; 70.
        /// </summary>
        private void MergeZones(IDocumentProcess docProcess, IExtractionResult fieldTarget, List<IAlternative> alts, List<string> descriptionValuePriority)
        {
            var altsSorted = alts.OrderBy(p => p.MediaIndex).ThenBy(p => p.PageIndex).ThenBy(p => p.Line.Top).ThenBy(p => p.Line.Left).ToList();

            // An empty bucket adds nothing. A single zone still goes through MergeAlternatives as
            // a group of one.
            if (!altsSorted.Any())
                return;

            List<IAlternative> mergeAlts = new List<IAlternative> { altsSorted[0] };

            double currentMergeMaxX = altsSorted[0].Line.Right;

            for (int i = 1; i < altsSorted.Count; i++)
            {
                var last = mergeAlts.Last();

                // Top must match exactly. Zones on one visual line with slightly different Top
                // values stay separate.
                if (last.MediaIndex == altsSorted[i].MediaIndex && last.PageIndex == altsSorted[i].PageIndex && last.Line.Top == altsSorted[i].Line.Top && currentMergeMaxX >= altsSorted[i].Line.Left)
                {
                    mergeAlts.Add(altsSorted[i]);
                    currentMergeMaxX = Math.Max(currentMergeMaxX, altsSorted[i].Line.Right);
                }
                else
                {
                    fieldTarget.Alternatives.Add(docProcess.MergeAlternatives(mergeAlts, descriptionValuePriority));
                    mergeAlts.Clear();

                    mergeAlts.Add(altsSorted[i]);
                    currentMergeMaxX = altsSorted[i].Line.Right;
                }
            }

            // Flushes the last open group, which the loop never closes itself.
            if (mergeAlts.Any())
            {
                fieldTarget.Alternatives.Add(docProcess.MergeAlternatives(mergeAlts, descriptionValuePriority));
            }
        }

        /// <summary>
        /// Walks positioned alternatives in reading order and removes each one below minConfidence
        /// whose horizontal span lies within the last qualifying zone on the same media, page and
        /// Top. Its visual detections are first merged into that zone when it is an Alternative.
        /// Example with minimum 80: a zone at 30 spanning 20–60 is removed under a zone at 90
        /// spanning 10–100.
        /// </summary>
        private void RemoveDuplicateUnconfident(IExtractionResult fieldTarget, int minConfidence)
        {
            // Works on a snapshot so removal can happen after the scan, not while iterating the
            // live list.
            var altsToLoop = fieldTarget.Alternatives.ToList();

            var filtered = altsToLoop.Where(p => p.Line != null).ToList();

            var filteredSorted = filtered.OrderBy(p => p.MediaIndex).ThenBy(p => p.PageIndex).ThenBy(p => p.Line.Top).ThenBy(p => p.Line.Left).ToList();

            if (!filteredSorted.Any())
                return;

            var removeAlts = new List<IAlternative>();

            // The first zone serves as reference even below minConfidence. After that, only zones
            // meeting the minimum replace it, so an unconfident zone that is not contained does
            // not reset the reference.
            var prev = filteredSorted[0];

            for (int i = 1; i < filteredSorted.Count; i++)
            {
                if (filteredSorted[i].Confidence < minConfidence && prev.MediaIndex == filteredSorted[i].MediaIndex && prev.PageIndex == filteredSorted[i].PageIndex && prev.Line.Top == filteredSorted[i].Line.Top && prev.Line.Right >= filteredSorted[i].Line.Right && prev.Line.Left <= filteredSorted[i].Line.Left)
                {
                    (prev as Common.Structures.Alternative)?.MergeVisualDetections(new List<IAlternative> { filteredSorted[i] });

                    removeAlts.Insert(0, filteredSorted[i]);
                }
                else if (filteredSorted[i].Confidence >= minConfidence)
                {
                    prev = filteredSorted[i];
                }
            }

            if (removeAlts.Any())
            {
                foreach (var alt in removeAlts)
                {
                    fieldTarget.Alternatives.Remove(alt);
                }
            }
        }

        /// <summary>
        /// Ensures every result has at least one alternative, applies configured thresholds, sets
        /// confirmation flags by ConfirmType and reports each configured field that is neither
        /// valid nor always valid. Returns true if any was reported. All fields are checked without
        /// an early exit, so every invalid field is logged.
        /// </summary>
        private bool ValidateFields(ZoneSelectionSettings settings, IExtractionResults results, WorkflowDocument doc, List<ZoneSelectionField> valFields, IDocumentProcess docProcess)
        {
            var checkManual = false;

            // Add empty extraction alternative for document fields
            foreach (var field in results.Results)
            {
                // A field with no alternatives gets a blank placeholder, so it still exists as an
                // entry for later steps and the exported process.
                if (!field.Alternatives.Any())
                    field.Alternatives.Add(new Common.Structures.Alternative());
            }

            // Set validation confidence levels
            foreach (var field in results.Results)
            {
                var val = valFields.FirstOrDefault(p => p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                if (val != null)
                {
                    field.ValidationMinConfidenceLower = val.ValidConfidenceLower;
                    field.ValidationMinConfidenceUpper = val.ValidConfidenceUpper;
                }
            }

            // Validate all fields with mnimum confidences and regex patterns
            foreach (var field in results.Results)
            {
                var val = valFields.FirstOrDefault(p => p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
                if (val != null)
                {

                    // The field-level types confirm each alternative at or above the chosen bound
                    // and unconfirm the others. Every other type confirms the field as a whole.
                    switch (settings.ConfirmType)
                    {
                        case ValidationConfirmTypes.ZoneSelectionFieldUnconfidentUpper:
                            field.Alternatives.ForEach(p => p.IsValidationConfirmed = p.Confidence >= val.ValidConfidenceUpper);
                            break;
                        case ValidationConfirmTypes.ZoneSelectionFieldUnconfidentLower:
                            field.Alternatives.ForEach(p => p.IsValidationConfirmed = p.Confidence >= val.ValidConfidenceLower);
                            break;
                        default:
                            field.IsValidationConfirmed = true;
                            break;
                    }

                    // Only fields with a validation configuration are checked. Unconfigured fields
                    // never force manual validation.
                    if (!field.IsValidationValid && !field.IsValidationAlwaysValid)
                    {
                        _progress.Report(new ProgressMessage("Batch marked for manual validation. Invalid field '" + field.ExtractionField.Name + "' : " + field.Alternatives.FirstOrDefault()?.ErrDescription, _processId, ProgressTypes.Normal));
                        checkManual = true;
                    }
                }
            }

            return checkManual;
        }



        /// <summary>
        /// Prepares the batch for the external zone-selection module. Each medium gets JPEG
        /// validation pages, confirmation flags follow ConfirmType, and supporting databases,
        /// profiles and ids are stored. OCR results move to separate serialized files, then the
        /// whole process goes to ZoneSelectionWorkingFolder/&lt;processId&gt;.json. The step order
        /// matters: OCR data is detached before the final serialization so it is not written into
        /// the process file.
        /// </summary>
        private void ExportToModule(IDocumentProcess docProcess, ZoneSelectionSettings settings, string profileTag, string profileTagExtra)
        {
            //generate pages and change filenames
            var process_File = Path.Combine(docProcess.ZoneSelectionWorkingFolder, _processId + ".json");

            // Used only for unsupported inputs. Every supported format is selected, with PDF as
            // the target, so the result can be rendered like a native PDF.
            var conv = new FileConverter.FileConverter(_progress, _processId, _ct);
            var convSettings = new ConvertSettings()
            {
                SelectedFileFormats = Enum.GetValues(typeof(SupportedFileFormats)).Cast<SupportedFileFormats>().ToList(),
                GeneralSettings = { ConversionFormat = ConversionFormats.Pdf }
            };

            docProcess.Attachments.ForEach(p => p.ClearArchivedMedia());

            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                //generate qc pics for currentdoc 
                var vPages = new List<ValidationPage>();
                foreach (var item in doc.Media)
                {
                    // Existing pages are reused only when the first file exists, lies inside
                    // MsgWorkingFolder and some OCR result has as many pages as there are
                    // validation pages. Otherwise all pages are rebuilt.
                    if (item.ValidationPages.Any() &&
                        File.Exists(item.ValidationPages[0].FileName) &&
                        item.ValidationPages[0].FileName.Contains(docProcess.MsgWorkingFolder) &&
                        item.OcrResults.Any(p => p.Pages.Count == item.ValidationPages.Count)) // Check for existing validation pages
                    {
                        // Nothing to do
                    }
                    else // Generate new validation pages
                    {
                        item.ValidationPages.Clear();

                        // A file whose extension starts with ".jpeg" (case-sensitive) and is at
                        // most 200000 bytes becomes the single page 0 without conversion. Larger
                        // files and ".jpg" go through the switch.
                        if (Path.GetExtension(item.FileName).StartsWith(".jpeg") && new FileInfo(item.FileName).Length <= 200000)
                        {
                            vPages.Add(new ValidationPage(item.FileName, 0));
                        }
                        else
                        {
                            var fileExtension = Path.GetExtension(item.FileName);

                            var fileDir = Path.GetDirectoryName(item.FileName);

                            // A GUID keeps names unique. The converters append the page index and
                            // ".jpg", giving names like "scan_vc_<guid>_0.jpg".
                            var newFile = Path.Combine(fileDir, Path.GetFileNameWithoutExtension(item.FileName) + "_vc_" + Guid.NewGuid().ToString() + "_");


                            switch (fileExtension.ToLower())
                            {
                                case ".tif":
                                case ".jpg":
                                case ".png":
                                case ".bmp":
                                case ".tiff":
                                case ".jpeg":
                                    vPages = ConvertImageToJpg(settings.ExportQuality, item.FileName, newFile);
                                    break;

                                case ".pdf":
                                    vPages = ConvertPdfToJpg(settings.ExportQuality, item.FileName, newFile);
                                    break;

                                default:
                                    var tempFile = conv.ConvertFile(item.FileName, convSettings, doc, item, docProcess).Item1.First();
                                    // The name is rebuilt from the converted file, but still in
                                    // the original directory, so the rendered pages sit beside the
                                    // source.
                                    newFile = Path.Combine(fileDir, Path.GetFileNameWithoutExtension(tempFile) + "_vc_" + Guid.NewGuid().ToString() + "_"); // Generate new naming for the JPEG conversion output file
                                    vPages = ConvertPdfToJpg(settings.ExportQuality, tempFile, newFile);
                                    break;
                            }

                        }

                        item.ValidationPages = vPages;
                    }

                    _currentDoc = doc;

                    // Set the initial validation confirmation according to the QC confirmation settings
                    switch (settings.ConfirmType)
                    {
                        case ValidationConfirmTypes.ZoneSelectionDocument:
                            // Document-level confirmation only resets the first page, so at least
                            // one validation page must exist.
                            item.ValidationPages[0].IsZoneSelectionConfirmed = false;
                            break;

                        case ValidationConfirmTypes.ZoneSelectionPage:
                        case ValidationConfirmTypes.ZoneSelectionFieldUnconfidentUpper:
                        case ValidationConfirmTypes.ZoneSelectionFieldUnconfidentLower:
                            // Page and field confirmation types require every page to be confirmed
                            // again.
                            item.ValidationPages.ForEach(p => p.IsZoneSelectionConfirmed = false);
                            break;

                        case ValidationConfirmTypes.InvalidField:
                            // Already sent as default
                            break;
                    }
                }
            }

            // Store info for revalidation in script environment
            docProcess.StoredLocators.Clear();
            docProcess.StoredDatabases.Clear();
            docProcess.StoredValidationRules.Clear();
            docProcess.StoredFormatters.Clear();

            // Databases are unloaded, and only the description and tag dictionaries are stored
            // with the process.
            DatabasesCollection.AllItems.ForEach(p => p.UnloadDatabase());

            // If available, store description value priority settings
            if (settings.DescriptionValueDictionary != null)
                docProcess.StoredDatabases.Add(settings.DescriptionValueDictionary);

            if (settings.DocumentTagValueDictionary != null)
                docProcess.StoredDatabases.Add(settings.DocumentTagValueDictionary);

            // Profiles are added without clearing StoredProfiles first, unlike the other stored
            // lists cleared above.
            GetRecognitionSettings().ForEach(p => docProcess.StoredProfiles.Add(p));

            if (GetExportExtInfoSettings != null)
                GetExportExtInfoSettings().ForEach(p => docProcess.StoredProfiles.Add(p));

            // Store the process id also in the process file
            docProcess.StoreProcessId();

            // Records where the process file will be written and moves the process into the
            // Validating state before serialization, so the stored copy carries both.
            docProcess.Process.ExternalProcessObjectPath = process_File;
            docProcess.Process.ProcessState = ProcessStates.Validating;
            docProcess.CurrentExportDocuments.ForEach(p => p.ActiveProfileType = ActiveProfileType.ZoneSelection);
            docProcess.ConfigId = Global.LoadedConfigId;

            LocatorsCollection.DatabaseLocators.ForEach(p => (p as IDatabaseLocator).Results?.Clear());

            docProcess.ExternalActivitySettingsId = settings.Id;

            //save ocr results of all attached docs
            foreach (var doc in docProcess.AllDocumentsAllLevels)
            {
                foreach (var item in doc.Media.Where(p => p.OcrResults != null))
                {
                    // Each medium's OCR results go to their own GUID-named file, serialized with
                    // the process id. Only the file path stays on the medium.
                    var ocrResultsFile = Path.Combine(docProcess.ZoneSelectionWorkingFolder, Guid.NewGuid().ToString());
                    Crypto.SerializeOcrResults(ocrResultsFile, item.OcrResults, docProcess.ProcessId);
                    item.OcrResultsExportFile = ocrResultsFile;
                    item.OcrResults.Clear();
                    item.OcrResults = null;
                }
            }

            //clear executed locators before export to save space
            foreach (var item in docProcess.AllDocumentsAllLevels)
            {
                // Executed locators are reset on every document at every level, so none are
                // written into the process file.
                item.ExecutedLocators = new List<ILocator>();
            }

            Crypto.SerializeDocProcess(process_File, docProcess);
        }

        /// <summary>
        /// Renders one page to destFile + page + ".jpg". For example, destFile "a_" with page 3
        /// gives "a_3.jpg". It makes two attempts half a second apart, each with the protection
        /// fallback, then throws wrapping the last failure.
        /// </summary>
        public string GenerateHighQualityImage(string srcFile, string destFile, int iPage)
        {
            const int maxTries = 2;
            var myTries = 0;
            var newFile = destFile + iPage.ToString() + ".jpg"; // Resulting file name
            Exception failEx = null;

            while (myTries < maxTries)
            {
                try
                {
                    return this.ExecuteWithPdfProtectionFallback(srcFile,
                        retrySourceFile => GenerateHighQualityImageCore(retrySourceFile, newFile, iPage),
                        Path.GetFileName(srcFile));
                }
                catch (Exception ex)
                {
                    failEx = ex;
                    myTries += 1;

                    if (myTries < maxTries)
                        Thread.Sleep(500); // Wait 0.5 second

                    continue;
                }
            }

            throw new Exception("Error generating validation export file for '" + Path.GetFileName(srcFile) + "'", failEx);
        }

        /// <summary>
        /// Makes up to four attempts two seconds apart. After the third failure, quality drops to
        /// Low for the last try. Trace: failures set myTries to 1, 2, 3, and at 3 (maxTries − 1)
        /// calculateQuality becomes Low. A fourth failure throws with the last message.
        /// </summary>
        public List<ValidationPage> ConvertPdfToJpg(ValidationExportQuality quality, string inFile, string outFile)
        {
            const int maxTries = 4;
            var myTries = 0;

            Exception failEx = null;
            var calculateQuality = quality;

            while (myTries < maxTries)
            {
                try
                {
                    return this.ExecuteWithPdfProtectionFallback(inFile,
                        retrySourceFile =>
                        {
                            _progress.Report(new ProgressMessage("Converting " + Path.GetFileName(inFile) + " to validation pages", _processId, ProgressTypes.Normal));
                            // A new page creator is built and disposed on each attempt, so a
                            // failed attempt leaves no creator behind.
                            using (AsposeValidationPageCreator pageCreator = new AsposeValidationPageCreator())
                                return pageCreator.ProcessPdf(retrySourceFile, outFile, calculateQuality);
                        },
                        Path.GetFileName(inFile));
                }
                catch (Exception ex)
                {
                    failEx = ex;
                    myTries += 1;

                    if (myTries < maxTries)
                    {
                        Thread.Sleep(2000); // Wait 2 second

                        if (myTries == maxTries - 1)
                            calculateQuality = ValidationExportQuality.Low;
                    }

                    continue;
                }
            }

            throw new Exception("Error generating validation export file for '" + Path.GetFileName(inFile) + "' : " + failEx?.Message, failEx);
        }

        /// <summary>
        /// Aspose page collections are one-based, hence pageIndex + 1. A page holding exactly one
        /// image and no non-whitespace text has its embedded image (also one-based) saved directly.
        /// Any other page is rendered at 200 dpi with JPEG quality 100.
        /// </summary>
        private static string GenerateHighQualityImageCore(string sourceFile, string outputFile, int pageIndex)
        {
            using (var document = new Aspose.Pdf.Document(sourceFile))
            using (var page = document.Pages[pageIndex + 1])
            {
                if (page.Resources.Images.Count == 1)
                {
                    var textFragmentAbsorber = new Aspose.Pdf.Text.TextFragmentAbsorber("[\\S]+", new Aspose.Pdf.Text.TextSearchOptions(true));
                    page.Accept(textFragmentAbsorber);
                    if (textFragmentAbsorber.TextFragments.Count == 0)
                    {
                        using (var outStream = new FileStream(outputFile, FileMode.Create))
                        {
                            page.Resources.Images[1].Save(outStream);
                            return outputFile;
                        }
                    }
                }

                var jpgDevice = new Aspose.Pdf.Devices.JpegDevice(new Aspose.Pdf.Devices.Resolution(200), 100);
                jpgDevice.Process(page, outputFile);
                return outputFile;
            }
        }

        /// <summary>
        /// Runs the operation on the source file. Only exceptions that PdfProtectionFallback
        /// recognizes cause one retry on an unprotected temporary copy, and other errors go
        /// straight to the caller's retry loop. The copy is deleted in the finally block whether
        /// the retry succeeds or fails.
        /// </summary>
        private T ExecuteWithPdfProtectionFallback<T>(string sourceFile, Func<string, T> operation, string context)
        {
            try
            {
                return operation(sourceFile);
            }
            catch (Exception ex) when (PdfProtectionFallback.IsPdfProtectionException(ex))
            {
                _progress.Report(new ProgressMessage(
                    $"PDF password/protection error while generating ZoneSelection images for {context}. Removing signatures and protection from a temporary copy and retrying.",
                    _processId,
                    ProgressTypes.Normal));

                var unprotectedPath = PdfProtectionFallback.CreateUnprotectedCopy(sourceFile);

                try
                {
                    return operation(unprotectedPath);
                }
                finally
                {
                    PdfProtectionFallback.TryDelete(unprotectedPath);
                }
            }
        }

        /// <summary>
        /// Writes each frame of a possibly multi-frame image as outFile + index + ".jpg". High
        /// keeps the resolution at quality 80. Normal resamples to 200 at quality 50. Low also
        /// resamples, reduces depth to 1 bit and uses Group4 compression. Any failure is rethrown
        /// with the file name and original message.
        /// </summary>
        public List<ValidationPage> ConvertImageToJpg(ValidationExportQuality quality, string inFile, string outFile)
        {
            var vPages = new List<ValidationPage>();
            try
            {
                var totalPages = ImageMagick.MagickImageInfo.ReadCollection(inFile).Count();

                for (int i = 0; i < totalPages; i++)
                {
                    // Reads one frame at a time, so large multi-page images are not loaded into
                    // memory all at once.
                    var image = new ImageMagick.MagickReadSettings
                    {
                        FrameIndex = (uint)Math.Max(0, i),
                        FrameCount = 1
                    };

                    using (var img = new ImageMagick.MagickImage(inFile, image))
                    {
                        _progress.Report(new ProgressMessage("Cleaning page " + (i + 1) + " of " + totalPages, _processId, ProgressTypes.Normal));

                        switch (quality)
                        {
                            case ValidationExportQuality.High:
                                img.Quality = 80;
                                img.Settings.Compression = ImageMagick.CompressionMethod.JPEG;
                                break;
                            case ValidationExportQuality.Normal:
                                img.Quality = 50;
                                img.Resample(200, 200);
                                img.Settings.Compression = ImageMagick.CompressionMethod.JPEG;
                                break;
                            case ValidationExportQuality.Low:
                                img.Quality = 10;
                                img.Resample(200, 200);
                                img.Depth = 1;
                                img.Settings.Compression = ImageMagick.CompressionMethod.Group4;
                                break;
                            default:
                                throw new Exception("Unhandled validation export quality: " + quality.ToString());
                        }

                        img.Write(outFile + i + ".jpg");
                        vPages.Add(new ValidationPage(outFile + i + ".jpg", i));
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error generating validation export file for '" + Path.GetFileName(inFile) + "' : " + ex.Message);
            }

            return vPages;
        }

        /// <summary>
        /// Does nothing. Disposing an instance releases nothing and leaves _script as it is.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
