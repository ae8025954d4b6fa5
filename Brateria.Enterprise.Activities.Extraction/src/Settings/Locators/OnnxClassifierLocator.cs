/*
 * Runs a document classifier backed by an ONNX BERT model that is loaded from a project folder and
 * produces a ranked document type for each workflow document. ReadText turns each document's pages
 * into one normalised string after dropping pages that a separate exclusion locator reports, and
 * ExecuteCore sends those strings to the model in batches. The predictions are written to Results
 * and to each document's first medium. ExecuteForFusion also collects raw votes in an
 * OnnxClassifierVotes object. The remaining members save, load, validate and copy the settings,
 * including the reference to the exclusion locator.
 */
using Newtonsoft.Json;
using Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public class OnnxClassifierLocator : FormatLocator, IClassificationLocator, ILocator
    {
        /// <summary>
        /// Not serialized, so it is null after deserialization; each execution path creates it
        /// lazily before locking.
        /// </summary>
        [NonSerialized]
        private object executionLock;
        public override LocatorTypes LocatorType => LocatorTypes.Classifier;
        public string ModelFolder { get; set; }
        /// <summary>
        /// Name of the model subfolder inside the model folder; LoadFromXml resets a blank value to
        /// this same default.
        /// </summary>
        public string ActiveModel { get; set; } = "active";
        public List<ILocatorField> Fields { get; set; } = CreateFields();
        public List<IClassLocatorResult> Results { get; set; } = new List<IClassLocatorResult>();

        public Guid LocatorPageIgnoreId { get; set; }

        public string GoldenSetPath { get; set; }

        /// <summary>
        /// Looks up the exclusion locator in the global collection first and falls back to the copy
        /// kept in StoredComponents, for example after a paste. It returns null when neither holds
        /// the id.
        /// </summary>
        public ILocator LocatorPageIgnore
        {
            get
            {
                var ignore = LocatorsCollection.GetItem(LocatorPageIgnoreId);
                if (ignore != null) return ignore;
                return StoredComponents?.OfType<BaseLocator>()
                    .FirstOrDefault(item => item.Id == LocatorPageIgnoreId);
            }
        }

        /// <summary>
        /// Exposes StoredComponents to JSON under the key StoredLocatorComponents, so that stored
        /// copies travel with a serialized locator.
        /// </summary>
        [JsonProperty("StoredLocatorComponents")]
        private List<IItemsCopyPaste> SerializedComponents
        {
            get { return StoredComponents; }
            set { StoredComponents = value; }
        }

        private ILocator StoredPageIgnore { get; set; }

        /// <summary>
        /// ModelFolder may be relative; it is resolved against this locator's project before any
        /// model access.
        /// </summary>
        public string ResolvedModelFolder => ProjectsCollection.ParseRelativePath(ModelFolder, ProjectId);

        /// <summary>
        /// Builds a fingerprint of everything that shapes the text given to the model: the reading
        /// settings, through a model-style reader, and the exclusion locator. The exclusion locator
        /// is identified by its full XML when it resolves to a BaseLocator, and otherwise by its
        /// id. ExecuteCore compares this value before and after inference.
        /// </summary>
        public string TextProfile(bool ignorePageRestrictions = false, IDocumentProcess process = null)
        {
            SelectionListModelLocator reader = new SelectionListModelLocator
            {
                Region = Region,
                OcrSettingsId = OcrSettingsId,
                LocatorOcrType = LocatorOcrType,
                UseFirstAvailableOcrResult = UseFirstAvailableOcrResult
            };
            // The exclusion locator is resolved in this order: the stored copy, then the process's
            // locators, then the global lookup. ReadText uses the same order, so both see the same
            // locator.
            ILocator ignore = StoredPageIgnore
                ?? process?.StoredLocators?.FirstOrDefault(l => l.Id == LocatorPageIgnoreId)
                ?? LocatorPageIgnore;
            string ignoreIdentity = ignore is BaseLocator stored
                ? stored.SaveToXml(new XmlDocument()).OuterXml
                : LocatorPageIgnoreId.ToString();
            return "brateria-bert-text-v1:" + SelectionListModel.ModelJson.Hash(reader.TextProfile(ignorePageRestrictions) + "\n" + ignoreIdentity);
        }

        /// <summary>
        /// By default only existing text on pages 1-2 is read. Region.SearchablePages later picks
        /// the sampled pages after exclusion, not the pages that are read.
        /// </summary>
        public OnnxClassifierLocator()
        {
            Region = new Region { SearchablePages = "1-2" };
            LocatorOcrType = LocatorOcrTypes.ExistingTextOnly;
            UseFirstAvailableOcrResult = true;
        }

        /// <summary>
        /// Reads every page (1-N), removes the pages the exclusion locator finds, and only then
        /// applies Region's page selection, counted over the pages that remain. The result is a
        /// single line in which each kept page is prefixed with a [PAGEnnnn] marker.
        /// </summary>
        public string ReadText(WorkflowDocument document, IProgress<ProgressMessage> progress,
            CancellationToken ct, int processId = 0, IDocumentProcess docProcess = null,
            IReadOnlyList<string> targetText = null, bool ignorePageRestrictions = false)
        {
            ct.ThrowIfCancellationRequested();
            SelectionListLocator reader = new SelectionListLocator
            {
                OcrSettingsId = OcrSettingsId,
                LocatorOcrType = LocatorOcrType,
                UseFirstAvailableOcrResult = UseFirstAvailableOcrResult,
                Region = new Region { SearchablePages = "1-N" }
            };
            IReadOnlyDictionary<int, string> pages = reader.ReadModelPages(document, targetText,
                processId, progress, ct, docProcess, true);
            ILocator ignore = StoredPageIgnore
                ?? docProcess?.StoredLocators?.FirstOrDefault(l => l.Id == LocatorPageIgnoreId)
                ?? LocatorPageIgnore;
            // An exclusion locator that is this classifier, or any classifier, would call back
            // into classification and text reading without end. A set id that does not resolve is
            // also refused.
            if (LocatorPageIgnoreId != Guid.Empty && (ignore == null || ignore.Id == Id || ignore is IClassificationLocator))
                throw new InvalidOperationException("The page exclusion locator is missing or recursive.");
            // Alternatives carry zero-based PageIndex values, so 1 is added to match the one-based
            // page keys. Pages that were not read are ignored, and without an exclusion locator
            // the set is empty.
            HashSet<int> excluded = ignore?.Execute(null, new List<WorkflowDocument> { document },
                    processId, progress, ct, true, ".*", docProcess)
                ?.Select(a => a.PageIndex + 1).Where(pages.ContainsKey).ToHashSet() ?? new HashSet<int>();
            List<KeyValuePair<int, string>> keptPages = pages.OrderBy(p => p.Key)
                .Where(p => !excluded.Contains(p.Key)).ToList();
            // Sampling works on renumbered pages. For pages 1-5 with page 2 excluded, the count is
            // 5-1=4, and "1-2" then selects original pages 1 and 3.
            HashSet<int> sample = ProcessPagesGenerator.GenerateProcessPages(
                    ignorePageRestrictions ? "1-N" : Region.SearchablePages,
                    pages.Keys.DefaultIfEmpty(0).Max() - excluded.Count,
                    ignorePageRestrictions ? 1 : Math.Max(1, Region.Step))
                .ToHashSet();

            StringBuilder trainingText = new StringBuilder();
            foreach (KeyValuePair<int, string> page in keptPages)
            {
                ct.ThrowIfCancellationRequested();
                // Renumbers a page by subtracting the excluded pages before it. For example, page
                // 3 with page 2 excluded becomes index 2, so sample indices and [PAGE] markers
                // match the renumbered pages.
                int inventoryIndex = page.Key - excluded.Count(p => p < page.Key);
                if (sample.Contains(inventoryIndex) && !string.IsNullOrWhiteSpace(page.Value))
                    trainingText.Append($"[PAGE{inventoryIndex:D4}] ").Append(page.Value.Trim()).AppendLine();
            }

            // Splits the text into lines, trims each one, drops lines of one character or less,
            // collapses runs of whitespace, and joins the lines with single spaces.
            return string.Join(" ", trainingText.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim()).Where(line => line.Length > 1)
                .Select(line => Regex.Replace(line, @"\s+", " "))).Trim();
        }

        /// <summary>
        /// Always returns null; the classifications are stored in Results and in each medium's
        /// ClassifierResults.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs,
            int processId, IProgress<ProgressMessage> progress, CancellationToken ct,
            bool ignorePageRestrictions = false, string fileCriteria = ".*",
            IDocumentProcess docProcess = null, bool stopOnFirst = false)
            => ExecuteCore(targetText, docs, processId, progress, ct,
                ignorePageRestrictions, fileCriteria, docProcess, null);

        /// <summary>
        /// Runs the same inference but also records the model identity, the labels, the text
        /// profile and per-document predictions, so that the caller can combine them with other
        /// votes.
        /// </summary>
        public OnnxClassifierVotes ExecuteForFusion(List<string> targetText, List<WorkflowDocument> docs,
            int processId, IProgress<ProgressMessage> progress, CancellationToken ct,
            bool ignorePageRestrictions = false, string fileCriteria = ".*",
            IDocumentProcess docProcess = null, bool captureTrainingHistory = false)
        {
            OnnxClassifierVotes votes = new OnnxClassifierVotes
            {
                CaptureTrainingHistory = captureTrainingHistory
            };
            ExecuteCore(targetText, docs, processId, progress, ct,
                ignorePageRestrictions, fileCriteria, docProcess, votes);
            return votes;
        }

        /// <summary>
        /// Shared by both entry points. The whole run holds executionLock because it replaces
        /// Results and writes to the documents' media.
        /// </summary>
        private List<IAlternative> ExecuteCore(List<string> targetText, List<WorkflowDocument> docs,
            int processId, IProgress<ProgressMessage> progress, CancellationToken ct,
            bool ignorePageRestrictions, string fileCriteria, IDocumentProcess docProcess,
            OnnxClassifierVotes votes)
        {
            // Only the first thread to get here installs a lock object; the others see it and use
            // the same one.
            Interlocked.CompareExchange(ref executionLock, new object(), null);
            lock (executionLock)
            {
                Results = new List<IClassLocatorResult>();
                // Text without documents still needs a document to read from, so a placeholder
                // document is created and ReadText receives targetText.
                if (docs == null && targetText?.Count > 0) docs = new List<WorkflowDocument> { new WorkflowDocument("text.txt", "text.txt") };
                if (docs == null || docs.Count == 0) return null;

                BertModelSnapshot model = null;
                try
                {
                    // The model is built once per run, used for every batch, and disposed in the
                    // finally block even when reading or prediction throws.
                    BertModelSnapshot.PreloadNative();
                    model = new BertModelSnapshot(ResolvedModelFolder, ActiveModel, progress, processId);
                    if (votes != null)
                    {
                        votes.ModelIdentity = model.ContentIdentity;
                        votes.TextProfile = TextProfile(ignorePageRestrictions, docProcess);
                        votes.Labels = BertModelContractInspector.InspectActiveModelFolder(model.Folder).Labels.ToArray();
                        votes.ActiveLabels = model.ActiveLabels;
                        votes.ModelFolder = model.Folder;
                        if (votes.CaptureTrainingHistory)
                        {
                            string statePath = Path.Combine(model.Folder, ".training-state.json");
                            votes.TrainingStateJson = File.Exists(statePath) ? File.ReadAllText(statePath) : null;
                        }
                    }
                    // fileCriteria is matched case-insensitively. Documents with no original file
                    // name bypass the filter, and null documents are skipped.
                    Regex filter = new Regex(fileCriteria, RegexOptions.IgnoreCase);
                    foreach (WorkflowDocument[] batch in docs.Where(d => d != null
                        && (string.IsNullOrEmpty(d.OriginalFileName) || filter.IsMatch(d.OriginalFileName)))
                        .Chunk(32))
                    {
                        var pending = new List<(WorkflowDocument Document, string Text)>();
                        foreach (WorkflowDocument doc in batch)
                        {
                            ct.ThrowIfCancellationRequested();
                            // The result is attached to Media[0], so documents with zero or
                            // several media are rejected and the whole run stops.
                            if (doc.Media.Count != 1) throw new InvalidOperationException("Classifier locator requires one media file per document.");
                            // This locator's earlier results are cleared up front, so documents
                            // skipped as ".none" or lacking text end up with no result from this
                            // locator.
                            doc.Media[0].ClassifierResults?.RemoveAll(r => r.LocatorId == Id);
                            if (Path.GetExtension(doc.StoredFullName).Equals(".none", StringComparison.OrdinalIgnoreCase)) continue;
                            string text = ReadText(doc, progress, ct, processId, docProcess, targetText,
                                ignorePageRestrictions);
                            if (!string.IsNullOrWhiteSpace(text)) pending.Add((doc, text));
                            else progress?.Report(new ProgressMessage(
                                $"Classifier '{Name}': no text for '{Path.GetFileName(doc.StoredFullName)}'.",
                                processId, ProgressTypes.Warning));
                        }
                        if (pending.Count == 0) continue;
                        // The predictions come back in the same order as pending, which is why
                        // index i pairs each prediction with its document.
                        var predictions = model.PredictBatch(
                            pending.Select(p => p.Text).ToArray(), progress, processId);
                        ct.ThrowIfCancellationRequested();
                        for (int i = 0; i < pending.Count; i++)
                        {
                            WorkflowDocument doc = pending[i].Document;
                            if (votes != null)
                            {
                                // Both dictionaries are keyed by document reference, and Add
                                // throws if the same document appears twice in one run.
                                votes.Predictions.Add(doc, predictions[i].ToArray());
                                votes.TextHashes.Add(doc, SelectionListModel.ModelJson.Hash(pending[i].Text));
                            }
                            OnnxClassifierResult result = OnnxClassifierResult.FromPredictions(doc, predictions[i]);
                            if (result != null) Results.Add(result);
                            Medium medium = doc.Media[0];
                            medium.ClassifierResults ??= new List<ClassifierResult>();
                            doc.Media[0].ClassifierResults.RemoveAll(r => r.LocatorId == Id);
                            // The result stores confidence as a fraction: ConfidencePercent 87.5
                            // becomes 0.875.
                            if (result != null) doc.Media[0].ClassifierResults.Add(new ClassifierResult
                            {
                                LocatorId = Id,
                                MediaFileName = doc.Media[0].FileName,
                                DocumentType = result.Type,
                                Confidence = result.ConfidencePercent / 100d
                            });
                        }
                    }
                    // A model or text-setting change between the start and the end of the run
                    // would mix incompatible votes, so the run fails instead of returning them.
                    if (votes != null && (votes.ModelIdentity != model.ContentIdentity
                        || votes.TextProfile != TextProfile(ignorePageRestrictions, docProcess)))
                        throw new IOException("Classifier model or text settings changed during combined inference.");
                    return null;
                }
                finally { model?.Dispose(); }
            }
        }

        /// <summary>
        /// Monitor locks are reentrant, so the nested lock inside ExecuteCore succeeds on the same
        /// thread. Holding the lock here stops another run from replacing Results before the first
        /// result is read.
        /// </summary>
        public IClassLocatorResult ExecuteClassification(WorkflowDocument document, int processId,
            IProgress<ProgressMessage> progress, CancellationToken ct, IDocumentProcess process)
        {
            Interlocked.CompareExchange(ref executionLock, new object(), null);
            lock (executionLock)
            {
                Execute(null, new List<WorkflowDocument> { document }, processId, progress, ct,
                    docProcess: process);
                return Results.FirstOrDefault();
            }
        }

        /// <summary>
        /// Reads the document's text with normal page restrictions and passes it to the training
        /// workspace under the given label. If a previous prediction from this locator exists on
        /// Media[0], its type and confidence go along with it.
        /// </summary>
        public string ExportTraining(WorkflowDocument document, string label,
            IProgress<ProgressMessage> progress, CancellationToken ct, int processId = 0,
            IDocumentProcess docProcess = null)
        {
            string text = ReadText(document, progress, ct, processId, docProcess);
            ClassifierResult source = document.Media[0].ClassifierResults?.FirstOrDefault(r => r.LocatorId == Id);
            return ClassBuilderBert.BuilderWorkspace.ImportText(ResolvedModelFolder, label, text,
                source?.DocumentType, source?.Confidence);
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement node = base.SaveToXml(xml);
            // Each setting becomes a child element, and null values are written as empty text.
            foreach ((string name, string value) in new[] { ("ModelFolder", ModelFolder), ("ActiveModel", ActiveModel),
                ("LocatorPageIgnoreId", LocatorPageIgnoreId.ToString()), ("GoldenSetPath", GoldenSetPath) })
            {
                XmlElement child = xml.CreateElement(name); child.InnerText = value ?? ""; node.AppendChild(child);
            }
            return node;
        }

        /// <summary>
        /// Fields and Results are rebuilt rather than loaded, so a reloaded locator always has the
        /// standard field set and no stale results.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode node, bool optional)
        {
            base.LoadFromXml(node, optional);
            ModelFolder = SettingsLoader.LoadString(node, "ModelFolder", true);
            ActiveModel = SettingsLoader.LoadString(node, "ActiveModel", true);
            if (string.IsNullOrWhiteSpace(ActiveModel)) ActiveModel = "active";
            LocatorPageIgnoreId = SettingsLoader.LoadGuid(node, "LocatorPageIgnoreId", true);
            GoldenSetPath = SettingsLoader.LoadString(node, "GoldenSetPath", true);
            Fields = CreateFields();
            Results = new List<IClassLocatorResult>();
            return this;
        }

        /// <summary>
        /// Problems with the model folder are reported as validation messages rather than thrown.
        /// The exclusion locator must resolve and must not be a classifier, which matches the check
        /// in ReadText.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> result = base.Validate();
            try
            {
                BertModelContractInspector.InspectActiveModelFolder(ClassBuilderModelLayout.ResolveActiveModelFolder(ResolvedModelFolder, ActiveModel));
            }
            catch (Exception ex) { result.Add(new ValidateResult($"Classifier: {ex.Message}")); }
            if (LocatorPageIgnoreId != Guid.Empty &&
                (LocatorPageIgnore == null || LocatorPageIgnore is IClassificationLocator))
                result.Add(new ValidateResult("Select a valid non-classifier page exclusion locator."));
            return result;
        }

        /// <summary>
        /// Guid.Empty never counts as a component, so an unset exclusion id does not match.
        /// </summary>
        public override bool HasComponentId(Guid id) => id != Guid.Empty && (base.HasComponentId(id) || LocatorPageIgnoreId == id);
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        { base.ReplaceComponentId(oldId, newId); if (oldId != Guid.Empty && LocatorPageIgnoreId == oldId) LocatorPageIgnoreId = newId; }

        /// <summary>
        /// Adds the resolved exclusion locator to StoredComponents once, after storing its own
        /// items, so that a copy of this locator carries it along.
        /// </summary>
        public override void StoreItems()
        {
            base.StoreItems();
            if (LocatorPageIgnore is BaseLocator locator && !StoredComponents.Contains(locator))
            { locator.StoreItems(); StoredComponents.Add(locator); }
        }

        public override void UnStoreItems()
        {
            base.UnStoreItems();
            (StoredPageIgnore as IItemsCopyPaste)?.UnStoreItems();
            StoredPageIgnore = null;
        }

        /// <summary>
        /// Registers the stored exclusion locator globally, replacing it for Overwrite and
        /// otherwise adding it (duplicated when requested). It then points LocatorPageIgnoreId at
        /// that locator's current id before updating the locator's own stored items.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            base.UpdateFromStored(logic);
            if (StoredPageIgnore is not BaseLocator locator) return;
            if (logic == RulePasteLogic.Overwrite) LocatorsCollection.ReplaceItemGlobal(locator);
            else LocatorsCollection.AddItemGlobal(locator, logic == RulePasteLogic.Duplicate);
            LocatorPageIgnoreId = locator.Id;
            locator.UpdateFromStored(logic);
        }

        /// <summary>
        /// Produces the same eleven output fields, with stable ids, on every call. Index 0 and
        /// index 1 have fixed ids, and each later index fills the last id group, so index 2 ends in
        /// 000000000002.
        /// </summary>
        private static List<ILocatorField> CreateFields()
        {
            string[] names = { "Type", "Confidence", "IsConfident", "DecisionScore", "Threshold",
                "ThresholdKind", "SuggestedType", "SuggestedType2", "SuggestedType3",
                "SuggestedConfidence2", "SuggestedConfidence3" };
            return names.Select((name, index) => (ILocatorField)new ClassLocatorField
            {
                Name = name,
                Id = index == 0 ? new Guid("936FA57E-2DEC-4E16-81A3-89FB40C71BC0")
                    : index == 1 ? new Guid("85A177F8-B14E-4133-AAC9-3F67FDA4CF62")
                    : new Guid("18d53c15-94af-4ec3-ab40-" + index.ToString("D12"))
            }).ToList();
        }
    }

    /// <summary>
    /// Holds one fusion run's outputs: raw per-document predictions and text hashes, plus the model
    /// and text-profile identity that they were produced under.
    /// </summary>
    public sealed class OnnxClassifierVotes
    {
        internal bool CaptureTrainingHistory { get; init; }
        public string TrainingStateJson { get; internal set; }
        public string ModelIdentity { get; internal set; }
        public string ModelFolder { get; internal set; }
        public string TextProfile { get; internal set; }
        public string[] Labels { get; internal set; } = Array.Empty<string>();
        public string[] ActiveLabels { get; internal set; } = Array.Empty<string>();
        public Dictionary<WorkflowDocument, ClassificationResultOnnx[]> Predictions { get; } = new();
        public Dictionary<WorkflowDocument, string> TextHashes { get; } = new();
    }
}
