/*
 * Runs the document review step of a batch and provides PDF page operations for its media. Execute
 * clones the review settings, makes sure each reviewed document has one PDF medium with a
 * validation page per page, and sets the batch process tags from the first document. It validates
 * each document through both the settings and the script helper. Training-only mode marks
 * documents for the class trainer and returns early. Otherwise invalid batches, or all batches
 * when AlwaysShowBatches is set, are either exported to the review module as serialized JSON or
 * rejected with an error listing. UpdateDocumentPdf, SplitDocumentPdf and MergeDocumentPdf rewrite
 * a medium's PDF into a ".tmp" file and repoint its FileName there.
 */
using System.Collections.Generic;
using System.Threading;
using Brateria.Enterprise.Activities;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Extraction.Settings;

using System.IO;
using Brateria.Enterprise.Activities.FileConverter.Settings;

using System.Text;
using ScriptEventHelper = Brateria.Enterprise.Activities.Validation.ScriptEventHelper;

namespace Brateria.Enterprise.Activities.DocReview;

	public class DocReviewer(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
		: IActivity, IDisposable {
		private readonly CancellationToken _ct = ct;
		private readonly int _processId = processId;
		private WorkflowDocument _currentDoc;
		/// <summary>
		/// Recreated by InitializeScript, so each profile or batch event uses a helper initialized
		/// for the current settings name.
		/// </summary>
		private ScriptEventHelper _script;

		#region Events

		public static event Func<List<SettingsProfile>> GetRecognitionSettings;

		#endregion

		#region Public Methods

		public void InitializeScript(string scriptName, IDocumentProcess docProcess, Guid projectId) {
			_script = new ScriptEventHelper();
			_script.Initialize(scriptName, progress, _processId, docProcess, projectId);
		}

		public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop) {
			var profileTag = "";
			var profileTagExtra = "";
			// The settings are cloned so changes during this run do not touch the shared base
			// profile.
			var settings = ObjectCopier.Clone(baseSettings as DocReviewSettings);
			InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);
			var invalidPages = false;

			// The structure is flattened first so CurrentExportDocuments can be walked as a flat
			// list.
			docProcess.FlattenDocumentStructure();

			_script.ProcessBatchLoaded(docProcess);

			var first = true;
			var pcount = 1;
			// Only documents that already carry extraction results are reviewed; the count feeds
			// the "n of count" progress text.
			var count =
				docProcess.CurrentExportDocuments.Where(p => p.ExtractionResults is not null)
					.Count();
			foreach (var doc in docProcess.CurrentExportDocuments.Where(p => p.ExtractionResults is not null))
			{
				progress.Report(
					new ProgressMessage(
						$"-- Docreviewing document ({pcount} of {count}) : {Path.GetFileName(doc.Media.FirstOrDefault().FileName)}",
						_processId, ProgressTypes.Normal));
				var cselection = settings;

				if (cselection is not null)
				{
					// Review works on exactly one medium per document, which the validation page
					// steps below rely on as Media[0].
					if (doc.Media.Count != 1)
					{
						throw new Exception(
							"Document review requires a single medium for each document in PDF format");
					}

				// Validation pages are generated only in a real (non-simulation) run outside the
				// Windows service, when the page count and validation page count differ, and not
				// in training-only mode.
				if (!SimulationExecutionScope.IsActive
					&& Global.ExecutingAssembly is not ExecutingAssembly.WinService
					&& doc.Media[0].PageCount != doc.Media[0].ValidationPages.Count && !cselection.IsTrainingOnlyMode)
				{
						//we create the validationpages
						var destDfolder =
							Path.Combine(
								Path.GetDirectoryName(doc.Media[0].FileName),
								Path.GetFileNameWithoutExtension(doc.Media[0].FileName) + "_vc_" +
								Guid.NewGuid() + "_");

						using (var vc =
							new Common.Helpers.AsposeValidationPageCreator())
						{
							doc.Media[0].ValidationPages = vc.ProcessPdf(
								doc.Media[0].FileName, destDfolder,
								1500, 90);

							// Generation must yield one validation page per PDF page; any mismatch
							// aborts the batch.
							if (doc.Media[0].ValidationPages.Count !=
								doc.Media[0].PageCount)
							{
								throw new Exception(
									$"Document review requires all pages to be processed by Advanced Recognition with validation page and thumbnail generation. Pagecount: {doc.Media[0].PageCount} - Validation pages: {doc.Media[0].ValidationPages.Count}");
							}
						}
					}


					// The process tags are set once per batch, from the first reviewed document;
					// ProfileTag and ProfileTagExtra are expanded through the field populator, and
					// the settings name is the fallback for ProcessTag1.
					if (first)
					{
						//we need to set to processtag to the profile of the page.
						if (!string.IsNullOrWhiteSpace(cselection.ProfileTag))
						{
							docProcess.ProcessTag1 =
								pop.ConvertText(cselection.ProfileTag, docProcess);
						}

						if (!string.IsNullOrWhiteSpace(cselection.ProfileTagExtra))
						{
							docProcess.ProcessTag2 = pop.ConvertText(cselection.ProfileTagExtra, docProcess);
						}

						if (string.IsNullOrWhiteSpace(docProcess.ProcessTag1))
						{
							docProcess.ProcessTag1 = cselection.Name;
						}

						first = false;
					}

					//we initialize the script for this profile
					InitializeScript(cselection.Name, docProcess,
						cselection.ProjectId);
					_script.ProcessDocumentLoaded(doc);

					// The audit is initialized before validation so the validation results that
					// follow are recorded against it.
					DocReviewFeedback.InitializeAudit(doc, cselection);

					    // A document marks the batch invalid either when the settings validation
					    // fails or when the script's validated event returns true.
					    if (!cselection.ValidateDoc(doc))
					    {
						    invalidPages = true;
					    }

					    if (_script.ProcessDocumentValidated(doc))
					    {
						    invalidPages = true;
					    }
					}
					else
					{
						// Without review settings a document can pass only when unclassified
						// documents are allowed; otherwise its type names are listed in the error.
						if (!settings.AllowUnclassifiedDocuments)
						{
							throw new Exception("Document with type '" +
																			string.Join(";",
								doc.DocumentTypes.Select(p => p.Name)) + "' has no mapped validation template");
					}
				}

				pcount += 1;
			}

			// Training-only mode ends here: documents are marked for the class trainer and set
			// valid, and the batch is neither closed nor exported.
			if (settings.IsTrainingOnlyMode)
			{
				foreach (var document in docProcess.CurrentExportDocuments)
				{
					if (document.DocumentReviewTypeSelections.Any())
					{
						// Unclassified selections are skipped, and the medium is marked only if at
						// least one selection was marked.
						foreach (var selection in document.DocumentReviewTypeSelections.Where(p => !p.IsUnclassified))
						{
							selection.IsMarkedForClassTrainer = true;
							selection.FeedbackSource = ClassificationFeedbackSource.DocReview;
							selection.IsIndependentLabelReview = false;
						}
						document.Media[0].IsMarkedforClassTrainer = document.DocumentReviewTypeSelections.Any(p => p.IsMarkedForClassTrainer);
						document.IsDocReviewValid = true;
					}
					else if (!document.HasDocumentType(Guid.Parse("11111111-1111-1111-1111-111111111111"), docProcess.AssignableDocumentTypes))
					{
						document.Media[0].IsMarkedforClassTrainer = true;
						document.ClassificationFeedbackSource = ClassificationFeedbackSource.DocReview;
						document.IsIndependentClassificationReview = false;
						document.IsDocReviewValid = true;
					}
				}
				return true;
			}
			// A batch goes to review when validation found problems or when AlwaysShowBatches
			// forces every batch to be shown.
			if (invalidPages || settings.AlwaysShowBatches)
			{
				if (settings.InvalidDocReviewAction == InvalidDocReviewActions.SendToDocReviewModule)
				{
					// The state is set to Completed before the script's batch-closed event so the
					// script receives that state.
					docProcess.Process.ActivityState = ActivityStates.Completed;
					//we initialize the script for this profile
					InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);
					_script.ProcessBatchClosed(docProcess, docProcess.Process.ActivityState);
					// The export to the review module is skipped in simulation and inside the
					// Windows service, as with validation page generation.
					if (!SimulationExecutionScope.IsActive
						&& Global.ExecutingAssembly is not ExecutingAssembly.WinService) {
						ExportToModule(docProcess, settings, profileTag, profileTagExtra);
					}
				}
				else
				{
					// Any other action rejects the batch, listing invalid, not always-valid
					// results from the batch level first and then from each document (indented).
					var errvals = new StringBuilder();
					errvals.AppendLine("Document review contains invalid documents:");
					foreach (var result in docProcess.ExtractionResults.Results.Where(p => !p.IsValidationValid && !p.IsValidationAlwaysValid))
					{
						errvals.AppendLine($"{result.ExtractionField.Name} : {result.ErrDescription}");
					}
					foreach (var document in docProcess.CurrentExportDocuments)
					{
						foreach (var result in document.ExtractionResults.Results.Where(p => !p.IsValidationValid && !p.IsValidationAlwaysValid))
						{
							errvals.AppendLine($" {result.ExtractionField.Name} : {result.ErrDescription}");
						}

					}


					throw new Exception(errvals.ToString());
				}
			}
			else
			{
				docProcess.Process.ActivityState = ActivityStates.Completed;

				//we initialize the script for this profile
				InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);

				_script.ProcessBatchClosed(docProcess, docProcess.Process.ActivityState);
			}

			return true;
		}

		private void ExportToModule(IDocumentProcess docProcess, DocReviewSettings settings, string profileTag, string profileTagExtra) {
			// The export file is named after the process id inside the document review working
			// folder and becomes the process's ExternalProcessObjectPath.
			var exportJson = Path.Combine(docProcess.DocumentReviewWorkingFolder, _processId + ".json");

			var fileConvertSettings = new ConvertSettings();

			fileConvertSettings.SelectedFileFormats = Enum.GetValues(typeof(SupportedFileFormats)).Cast<SupportedFileFormats>().ToList();
			fileConvertSettings.GeneralSettings.ConversionFormat = ConversionFormats.Pdf;


			docProcess.Attachments.ForEach(p => p.ClearArchivedMedia());

			foreach (var doc in docProcess.CurrentExportDocuments.ToArray())
			{
				foreach (var medium in doc.Media)
				{
					// Each medium needs a validation page with a thumbnail, and its first
					// validation page file must exist under the message working folder; otherwise
					// the export stops.
					if (!medium.ValidationPages.Any(p => !string.IsNullOrWhiteSpace(p.Thumbnail)) ||
						!File.Exists(medium.ValidationPages[0].FileName) ||
						!medium.ValidationPages[0].FileName.Contains(docProcess.MsgWorkingFolder))
					{
						throw new Exception(
							"Document '" + doc.StoredFullName + "' does not have a validationpage");
					}

					_currentDoc = doc;
				}
			}

			//Clear all savedatabases, as they have been loaded shortly after retrieval.
			docProcess.StoredLocators.Clear();
			docProcess.StoredDatabases.Clear();
			docProcess.StoredValidationRules.Clear();
			docProcess.StoredFormatters.Clear();
			// Stored lookup data and loaded databases are dropped so they are not written into the
			// exported process.
			DatabasesCollection.AllItems.ForEach(p => p.UnloadDatabase());

			//We populate the ProcessId, which is used later to open this DocProcess
			docProcess.StoreProcessId();

			docProcess.Process.ExternalProcessObjectPath = exportJson;
			// The process is set to Validating and linked to the export file so it can be reopened
			// from that path.
			docProcess.Process.ProcessState = ProcessStates.Validating;

			docProcess.ConfigId = Global.LoadedConfigId;

			LocatorsCollection.DatabaseLocators.ForEach(p => (p as IDatabaseLocator).Results?.Clear());


			docProcess.ExternalActivitySettingsId = settings.Id;

			// OCR results are written to separate files, named by new GUIDs, and detached from
			// each medium, so the main JSON holds only the file reference in OcrResultsExportFile.
			foreach (var doc in docProcess.AllDocumentsAllLevels)
			{
				foreach (var med in doc.Media.Where(p => p.OcrResults != null))
				{
					var newfile = Path.Combine(docProcess.DocumentReviewWorkingFolder,
						Guid.NewGuid().ToString());
					Crypto.SerializeOcrResults(newfile, med.OcrResults, docProcess.ProcessId);

					med.OcrResultsExportFile = newfile;
					med.OcrResults.Clear();
					med.OcrResults = null;
				}
			}

			foreach (var p in docProcess.AllDocumentsAllLevels)
			{
				// Executed locator lists are emptied on every document before the final
				// serialization.
				p.ExecutedLocators = [];
			}

			Crypto.SerializeDocProcess(exportJson, docProcess);
		}

		/// <summary>
		/// Moves a single page in two calls. With an empty pageTmp, page iPage+1 (Aspose pages are
		/// 1-based, so iPage 0 is the first page) is cut into a file named "tmpPage" next to the
		/// medium, and that path is returned. With pageTmp set, that file's first page is inserted
		/// at position iPage+1 and the file is deleted.
		/// </summary>
		public string UpdateDocumentPdf(Medium medium, int iPage, string pageTmp) {
			string tmpStorePdf;
			Aspose.Pdf.Document monTmpPdf = null;

			// A medium already on a ".tmp" file is edited in place; otherwise a new GUID-named
			// ".pdf.tmp" file receives the result and becomes the medium's FileName.
			if (medium.FileName.EndsWith(".tmp")) {
				tmpStorePdf = medium.FileName;
			} else {
				tmpStorePdf = Path.Combine(Path.GetDirectoryName(medium.FileName), Guid.NewGuid() + ".pdf.tmp");
				if (File.Exists(tmpStorePdf)) {
					File.Delete(tmpStorePdf);
				}
			}
		
			using (var monPdf = new Aspose.Pdf.Document(medium.FileName))
		{
			if (string.IsNullOrWhiteSpace(pageTmp))
			{
				monTmpPdf = new Aspose.Pdf.Document();

				monTmpPdf.Pages.Add(monPdf.Pages[iPage + 1]);


				if (File.Exists(Path.Combine(Path.GetDirectoryName(medium.FileName), "tmpPage")))
				{
					File.Delete(Path.Combine(Path.GetDirectoryName(medium.FileName), "tmpPage"));
					}

					monTmpPdf.Save(Path.Combine(Path.GetDirectoryName(medium.FileName), "tmpPage"));

					monPdf.Pages.Delete(iPage + 1);
					
				}
				else
			{
				monTmpPdf = new Aspose.Pdf.Document(pageTmp);
				monPdf.Pages.Insert(iPage + 1, monTmpPdf.Pages[1]);
			}

			//If working on a tmp, then we need to create a new file.

			if (medium.FileName.Equals(tmpStorePdf, StringComparison.InvariantCultureIgnoreCase))
			{
				monPdf.Save(tmpStorePdf + ".pdf");
				File.Delete(tmpStorePdf);
				File.Move(tmpStorePdf + ".pdf", tmpStorePdf);

			}
			else
			{
				monPdf.Save(tmpStorePdf);
				medium.FileName = tmpStorePdf;
			}


		}

		monTmpPdf?.Dispose();

		//We need to delete the page as they will otherwise get saved.
		if (!string.IsNullOrWhiteSpace(pageTmp))
		{
			File.Delete(pageTmp);
		}

		return Path.Combine(Path.GetDirectoryName(medium.FileName), "tmpPage");
	}

	/// <summary>
	/// Splits after page iPageSplit. Example: 5 pages with iPageSplit 2 leaves pages 1-2 in
	/// mediumOrg, and pages 3-5 go to a new ".pdf.tmp" file assigned to mediumSplit.
	/// </summary>
	public void SplitDocumentPdf(Medium mediumOrg, Medium mediumSplit, int iPageSplit)
	{


		string monPdfTmpFile, monPdfSplittedTmpFile;

		if (mediumOrg.FileName.EndsWith(".tmp"))
		{
			monPdfTmpFile = mediumOrg.FileName;

			monPdfSplittedTmpFile = Path.Combine(Path.GetDirectoryName(mediumOrg.FileName),
				Guid.NewGuid() + ".pdf.tmp");
			}
			else
			{
				monPdfTmpFile = Path.Combine(Path.GetDirectoryName(mediumOrg.FileName),
					Guid.NewGuid() + ".pdf.tmp");

				if (File.Exists(monPdfTmpFile))
				{
					File.Delete(monPdfTmpFile);
				}
			
			monPdfSplittedTmpFile = Path.Combine(Path.GetDirectoryName(mediumOrg.FileName), Guid.NewGuid() + ".pdf.tmp");
		}

		if (File.Exists(monPdfSplittedTmpFile)) {
			File.Delete(monPdfSplittedTmpFile);
		}

		using (Aspose.Pdf.Document monPdf = new Aspose.Pdf.Document(mediumOrg.FileName)) {
			using (Aspose.Pdf.Document monPdf2 = new Aspose.Pdf.Document()) {
				// Inserer les pages a splitter
				for (var i = iPageSplit + 1; i <= monPdf.Pages.Count; i++) {
					monPdf2.Pages.Add(monPdf.Pages[i]);
				}

				// Pages are deleted from the last one backwards so the remaining page numbers stay
				// valid while deleting.
				for (int i = monPdf.Pages.Count, loopTo = iPageSplit + 1; i >= loopTo; i -= 1) {
					monPdf.Pages.Delete(i);
				}

				// As in UpdateDocumentPdf, a ".tmp" original is replaced through a sibling file; a
				// non-tmp original is left untouched, and the new file is used instead.
				if (mediumOrg.FileName.EndsWith(".tmp")) {
					monPdf.Save(monPdfTmpFile + ".pdf");
					File.Delete(mediumOrg.FileName);
					File.Move(monPdfTmpFile + ".pdf", monPdfTmpFile);
				} else {
					monPdf.Save(monPdfTmpFile);
				}

				// Sauvegarder

				monPdf2.Save(monPdfSplittedTmpFile);
			}
		}

		mediumOrg.FileName = monPdfTmpFile;

		mediumSplit.FileName = monPdfSplittedTmpFile;
		
	}

	/// <summary>
	/// Appends every page of mediumToMerge after mediumOrg's pages. The result goes to a
	/// "_m.pdf.tmp" file, unless mediumOrg is already a ".tmp" file, and becomes mediumOrg's
	/// FileName.
	/// </summary>
	public void MergeDocumentPdf(Medium mediumOrg, Medium mediumToMerge) {
		string monPdfTmpFile;
		if (mediumOrg.FileName.EndsWith(".tmp")) {
			monPdfTmpFile = mediumOrg.FileName;
		} else {
			monPdfTmpFile = Path.Combine(Path.GetDirectoryName(mediumOrg.FileName),
				Path.GetFileNameWithoutExtension(mediumOrg.FileName) + "_m.pdf.tmp");
			if (File.Exists(monPdfTmpFile)) {
				File.Delete(monPdfTmpFile);
			}
		}

		using (var monPdf = new Aspose.Pdf.Document(mediumOrg.FileName)) {
			using (var monPdf2 = new Aspose.Pdf.Document(mediumToMerge.FileName)) {
				foreach (var p in monPdf2.Pages) {
					monPdf.Pages.Add(p);
				}

				if (mediumOrg.FileName.EndsWith(".tmp")) {
					monPdf.Save(monPdfTmpFile + ".pdf");
					File.Delete(mediumOrg.FileName);
					File.Move(monPdfTmpFile + ".pdf", monPdfTmpFile);
				} else {
					monPdf.Save(monPdfTmpFile);
				}
			}
		}



		//Make sure that the file gets deleted
		if (mediumToMerge.FileName.EndsWith(".tmp")) {
			File.Delete(mediumToMerge.FileName);
		}

		mediumOrg.FileName = monPdfTmpFile;
	}

	#endregion

	#region IDisposable

	public void Dispose() {
	}

	#endregion
}
