/*
 * Classifies each document of a run against a selection-list catalog and reports the best process
 * with up to two runner-up suggestions. Execute loads the catalog from CatalogPath on every call,
 * reads each document's pages through ReadModelPages, hands them to SelectionListMatcher and turns
 * the ranked candidates into a SelectionListLocatorResult and, when there is a top candidate, an
 * IAlternative. Results is replaced at the start of each Execute, so it holds only the last call's
 * documents. When BeginDiagnosticRun has set _diagnosticRun, each result is also passed to it with
 * the catalog snapshot. SaveToXml and LoadFromXml persist the settings as one child element per
 * property under the same names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Helpers;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
	/// <summary>
	/// Classifies documents against a selection-list catalog (CatalogPath, a catalog JSON that
	/// SelectionListCatalogLoader reads) by its enriched signals, and gives one
	/// SelectionListLocatorResult per document with the best process and the next two
	/// suggestions. Pages are read through the locator's OCR profile and region; the same reading
	/// serves the model locators (ReadModelPages).
	/// </summary>
	[Serializable]
	public class SelectionListLocator : FormatLocator, IClassificationLocator
	{
		public override LocatorTypes LocatorType => LocatorTypes.SelectionList;

		public List<ILocatorField> Fields { get; set; } = new List<ILocatorField>();

		/// <summary>
		/// Results belong to a run, not to the settings, so they are left out when the locator is
		/// serialized.
		/// </summary>
		[NonSerialized]
		private List<IClassLocatorResult> _results = new List<IClassLocatorResult>();
		public List<IClassLocatorResult> Results { get => _results; set => _results = value; }

		/// <summary>
		/// The paths are stored as written; Execute resolves CatalogPath against the project with
		/// ProjectsCollection.ParseRelativePath when it runs.
		/// </summary>
		public string CatalogPath { get; set; }
		public string PreselectionPath { get; set; }
		public string GoldenSetPath { get; set; }
		public string DiagnosticOutputDirectory { get; set; }
		public string CandidateTypesExtractionFieldName { get; set; }
		public string SelectionListIdFilter { get; set; }
		public Guid CandidateTypesScriptLocatorId { get; set; }
		public bool ResolveSubprocesses { get; set; }
		public string GoldenSetTypeFilterRegex { get; set; }
		/// <summary>
		/// LoadFromXml reads this back as Disabled when the stored text is missing or is not a
		/// member of the enum.
		/// </summary>
		public SelectionListDiagnosticOutputMode DiagnosticOutputMode { get; set; }
		public int DiagnosticTopCandidateCount { get; set; }
		public string DiagnosticFeatureHashKey { get; set; }
		public int DiagnosticFeatureBucketCount { get; set; }

		/// <summary>
		/// Set by BeginDiagnosticRun; while it is null, Execute keeps results only in Results.
		/// </summary>
		[NonSerialized]
		internal SelectionListDiagnosticRun _diagnosticRun;

		/// <summary>
		/// Starts a test run: the results of every Execute until the run is disposed are kept, and
		/// Complete writes them with their evaluation to DiagnosticOutputDirectory.
		/// </summary>
		public SelectionListDiagnosticRun BeginDiagnosticRun() => _diagnosticRun = new SelectionListDiagnosticRun(this);

		/// <summary>
		/// Resolves a project-relative path the same way Execute resolves CatalogPath.
		/// </summary>
		public string ResolveProjectPath(string path) => ProjectsCollection.ParseRelativePath(path, ProjectId);

		/// <summary>
		/// Page texts of a document keyed by 1-based page number (over all media in order). Text
		/// given by the caller is taken as the pages as they are. Unless page restrictions are
		/// ignored, only the pages of Region.SearchablePages and Region.Step are kept.
		/// </summary>
		public IReadOnlyDictionary<int, string> ReadModelPages(WorkflowDocument document, IReadOnlyList<string> targetText, int processId,
			IProgress<ProgressMessage> progress, CancellationToken ct, IDocumentProcess docProcess, bool ignorePageRestrictions)
		{
			// A sorted dictionary keeps the pages in ascending page order whatever order the media
			// and OCR pages arrive in.
			var pages = new SortedDictionary<int, string>();
			if (targetText != null && targetText.Count > 0)
			{
				// Element i becomes page i+1 and a null element becomes an empty page instead of
				// being dropped, so numbering stays aligned: three strings with a null second one
				// still give pages 1, 2 and 3.
				for (var i = 0; i < targetText.Count; i++)
					pages[i + 1] = targetText[i] ?? "";
			}
			else if (document != null)
			{
				var contexts = new OcrResultProvider(processId, progress, ct)
					.GetOrGenerateOcrResults(document, OcrSettingsId, OcrSettings, LocatorOcrType, UseFirstAvailableOcrResult, docProcess, true);
				// offset turns per-medium page indexes into global page numbers: a first medium
				// with indexes 0, 1 and 2 gives pages 1 to 3 and moves offset to 3, so index 0 of
				// the next medium becomes page 4.
				var offset = 0;
				foreach (var context in contexts.OrderBy(c => c.MediaIndex))
				{
					ct.ThrowIfCancellationRequested();
					// A medium without an OCR result adds no pages and leaves offset unchanged.
					var ocrPages = context.OcrResult?.Pages ?? new List<OcrPage>();
					foreach (var page in ocrPages)
						pages[offset + page.PageIndex + 1] = page.PlainText ?? "";
					// The offset advances by the highest index plus one, not by the page count, so
					// a medium with indexes 0 and 2 reserves three page numbers.
					offset += ocrPages.Count == 0 ? 0 : ocrPages.Max(p => p.PageIndex) + 1;
				}
			}
			// The empty case must return here because Keys.Max below throws on an empty
			// dictionary.
			if (ignorePageRestrictions || pages.Count == 0 || Region == null)
				return pages;
			// The kept page numbers come from the region's searchable-page setting and step,
			// applied to the highest page number read. The result is a plain dictionary, so
			// callers should not rely on its order.
			var keep = ProcessPagesGenerator.GenerateProcessPages(Region.SearchablePages, pages.Keys.Max(), Region.Step);
			return pages.Where(p => keep.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
		}

		public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress,
			CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
		{
			// The list is replaced, not cleared, so a list taken from an earlier call keeps that
			// call's results.
			Results = new List<IClassLocatorResult>();
			// With text but no files, a single document named text.txt is made, so the loop runs
			// once and ReadModelPages takes the text as its pages.
			if (files == null && targetText?.Count > 0) files = new List<WorkflowDocument> { new WorkflowDocument("text.txt", "text.txt") };
			// No documents gives null, whereas documents with no match give an empty list; callers
			// must handle both.
			if (files == null || files.Count == 0) return null;

			// The catalog is reloaded on each call, so changes to the file apply at the next
			// Execute; an exception from the loader is not caught here.
			var snapshot = SelectionListCatalogLoader.Load(ProjectsCollection.ParseRelativePath(CatalogPath, ProjectId));
			var catalog = snapshot.Catalog;
			var matcher = new SelectionListMatcher(catalog);
			// fileCriteria is matched against the original file name, ignoring case. Documents
			// with no name always pass, and null entries are skipped.
			var filter = new Regex(fileCriteria ?? ".*", RegexOptions.IgnoreCase);
			var alternatives = new List<IAlternative>();
			foreach (var document in files.Where(d => d != null && (string.IsNullOrEmpty(d.OriginalFileName) || filter.IsMatch(d.OriginalFileName))))
			{
				ct.ThrowIfCancellationRequested();
				// The elapsed time covers page reading and matching for this document only.
				var started = DateTime.UtcNow;
				var pages = ReadModelPages(document, targetText, processId, progress, ct, docProcess, ignorePageRestrictions);
				// The matcher gets a new dictionary of the pages. Its file name and original path
				// are both the original file name, or empty when that is missing.
				var match = matcher.Match(new SelectionListDocument
				{
					FileName = document.OriginalFileName ?? "",
					OriginalPath = document.OriginalFileName ?? "",
					Pages = pages.ToDictionary(p => p.Key, p => p.Value)
				}, 3, null, false);
				// Catalog identity and the full candidate list are stored even without a
				// candidate, so an unmatched document still has a result.
				var result = new SelectionListLocatorResult
				{
					Document = document,
					FileNameFull = document.OriginalFileName,
					OriginalPath = document.OriginalFileName,
					CatalogId = catalog.CatalogId,
					CatalogVersion = catalog.CatalogVersion,
					Candidates = match.Candidates,
					ProcessDiagnostics = match.ProcessDiagnostics,
					ScoreMargin = match.ScoreMargin
				};
				// Candidates are read in the order the matcher returns them. Type, Confidence and
				// the first suggestion all come from the first one.
				var top = match.Candidates.FirstOrDefault();
				if (top != null)
				{
					result.Type = top.Process.ProcessKey;
					result.Confidence = top.Score;
					result.ProcessKey = top.Process.ProcessKey;
					result.ProcessCode = top.Process.Code;
					result.ProcessTitle = top.Process.Official?.Title;
					result.SelectionListTitle = top.Process.SelectionListTitle;
					result.SuggestedProcessKey = top.Process.ProcessKey;
					result.SuggestedProcessTitle = top.Process.Official?.Title;
				}
				// The second and third candidates fill suggestion slots 2 and 3; with fewer
				// candidates those slots stay unset.
				var second = match.Candidates.Skip(1).FirstOrDefault();
				if (second != null)
				{
					result.SuggestedProcessKey2 = second.Process.ProcessKey;
					result.SuggestedProcessTitle2 = second.Process.Official?.Title;
					result.SuggestedConfidence2 = second.Score;
				}
				var third = match.Candidates.Skip(2).FirstOrDefault();
				if (third != null)
				{
					result.SuggestedProcessKey3 = third.Process.ProcessKey;
					result.SuggestedProcessTitle3 = third.Process.Official?.Title;
					result.SuggestedConfidence3 = third.Score;
				}
				result.ElapsedMilliseconds = (DateTime.UtcNow - started).TotalMilliseconds;
				Results.Add(result);
				// The catalog snapshot is passed along with the result, so the diagnostic run gets
				// both.
				_diagnosticRun?.Add(result, snapshot);
				// A document without candidates still appears in Results but adds no alternative.
				if (top != null)
					alternatives.Add(new Alternative { Value = top.Process.ProcessKey, Confidence = top.Score });
				// stopOnFirst ends the loop after the first document that yields an alternative,
				// not after the first document read.
				if (stopOnFirst && alternatives.Any()) break;
			}
			return alternatives;
		}

		/// <summary>
		/// Each setting becomes a child element, with null written as empty text; LoadFromXml reads
		/// the same element names back.
		/// </summary>
		public override XmlElement SaveToXml(XmlDocument xml)
		{
			var xnMain = base.SaveToXml(xml);
			foreach (var (name, value) in new[] { ("CatalogPath", CatalogPath), ("PreselectionPath", PreselectionPath), ("GoldenSetPath", GoldenSetPath), ("DiagnosticOutputDirectory", DiagnosticOutputDirectory),
				("CandidateTypesExtractionFieldName", CandidateTypesExtractionFieldName), ("SelectionListIdFilter", SelectionListIdFilter),
				("CandidateTypesScriptLocatorId", CandidateTypesScriptLocatorId.ToString()), ("ResolveSubprocesses", ResolveSubprocesses.ToString()),
				("GoldenSetTypeFilterRegex", GoldenSetTypeFilterRegex), ("DiagnosticOutputMode", DiagnosticOutputMode.ToString()),
				("DiagnosticTopCandidateCount", DiagnosticTopCandidateCount.ToString()), ("DiagnosticFeatureHashKey", DiagnosticFeatureHashKey),
				("DiagnosticFeatureBucketCount", DiagnosticFeatureBucketCount.ToString()) })
			{
				var xn = xml.CreateElement(name);
				xn.InnerText = value ?? "";
				xnMain.AppendChild(xn);
			}
			return xnMain;
		}

		public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
		{
			base.LoadFromXml(xnMain, optional);
			CatalogPath = SettingsLoader.LoadString(xnMain, "CatalogPath", true);
			PreselectionPath = SettingsLoader.LoadString(xnMain, "PreselectionPath", true);
			GoldenSetPath = SettingsLoader.LoadString(xnMain, "GoldenSetPath", true);
			DiagnosticOutputDirectory = SettingsLoader.LoadString(xnMain, "DiagnosticOutputDirectory", true);
			CandidateTypesExtractionFieldName = SettingsLoader.LoadString(xnMain, "CandidateTypesExtractionFieldName", true);
			SelectionListIdFilter = SettingsLoader.LoadString(xnMain, "SelectionListIdFilter", true);
			CandidateTypesScriptLocatorId = SettingsLoader.LoadGuid(xnMain, "CandidateTypesScriptLocatorId", true);
			ResolveSubprocesses = SettingsLoader.LoadBoolean(xnMain, "ResolveSubprocesses", true);
			GoldenSetTypeFilterRegex = SettingsLoader.LoadString(xnMain, "GoldenSetTypeFilterRegex", true);
			// A missing or unrecognised mode falls back to Disabled instead of failing the load.
			DiagnosticOutputMode = Enum.TryParse(SettingsLoader.LoadString(xnMain, "DiagnosticOutputMode", true), out SelectionListDiagnosticOutputMode mode) ? mode : SelectionListDiagnosticOutputMode.Disabled;
			DiagnosticTopCandidateCount = SettingsLoader.LoadInteger(xnMain, "DiagnosticTopCandidateCount", true);
			DiagnosticFeatureHashKey = SettingsLoader.LoadString(xnMain, "DiagnosticFeatureHashKey", true);
			DiagnosticFeatureBucketCount = SettingsLoader.LoadInteger(xnMain, "DiagnosticFeatureBucketCount", true);
			return this;
		}
	}
}
