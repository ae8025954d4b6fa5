/*
 * Merges workflow documents and their PDF media using Aspose.Pdf. Execute picks a grouping rule
 * from MergeSettings.MergeType, and for each document that should be folded into another it calls
 * MergeToPrevious. That call moves extraction results, dynamic and import fields, and media into
 * the target, then prunes the source from its parent tree or from the attachment list. When
 * MergeMedia is set, or MergeType is MergeMedia, each document with several media then has its
 * PDFs combined into one medium by MergePdf, with validation pages and OCR results shifted by page
 * offsets. MergePdfAfterRecognition chooses between that full page merge and MergePdfResults,
 * which merges only metadata onto an existing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using Aspose.Pdf;
using Aspose.Pdf.Text;
using Brateria.Enterprise.Activities.Merge.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Merge
{
	/// <summary>
	/// Progress messages from every step go to the reporter given at construction, tagged with the
	/// process id.
	/// </summary>
	public class Merger : IActivity, IDisposable
	{
		public Merger(IProgress<ProgressMessage> progress, int processId, System.Threading.CancellationToken ct)
		{
			_progress = progress;
			_processId = processId;
			_ct = ct;
		}

		public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
		{
			var settings = baseSettings as MergeSettings;
			// The extension check runs only when the MergeMedia flag is set, and it covers every
			// medium of every export document before any merging starts. A single non-PDF aborts
			// the whole call.
			if (settings!.MergeMedia)
			{
				foreach (var wfd in docProcess.CurrentExportDocuments)
				{
					foreach (var medium in wfd.Media)
					{
						if (!Path.GetExtension(medium.FileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
						{
							throw new Exception("Only pdf files can be merged");
						}
					}
				}
			}
			switch (settings.MergeType)
			{
				// Documents carrying DocumentTypeName act as anchors. Each following document
				// without that type is merged into the most recent anchor, so the first document
				// must itself be an anchor.
				case MergeTypes.MergeToSpecific:
					{
						WorkflowDocument currDoc = null;
						foreach (var d in docProcess.CurrentExportDocuments)
						{
							if (currDoc == null)
							{
								currDoc = d;
								if (!d.DocumentTypes.Any(q => (q.Name.Equals(settings.DocumentTypeName, StringComparison.InvariantCultureIgnoreCase))))
								{
									throw new Exception("First document in the collection must be of type: " + settings.DocumentTypeName);
								}
							}
							if (!d.DocumentTypes.Any(x => (x.Name.Equals(settings.DocumentTypeName, StringComparison.InvariantCultureIgnoreCase))))
							{
								MergeToPrevious(d, currDoc, settings, docProcess.Attachments);
								continue;
							}
							currDoc = d;
						}
						break;
					}
				// This is the inverse of MergeToSpecific. Documents carrying DocumentTypeName are
				// merged into the most recent document that lacks it. The first document may
				// neither carry that type name nor the fixed type Id.
				case MergeTypes.MergeTypeToPrevious:
					{
						WorkflowDocument currDoc = null;
						foreach (var d in docProcess.CurrentExportDocuments)
						{
							if (currDoc == null)
							{
								currDoc = d;
								if (d.DocumentTypes.Any(x => (x.Name.Equals(settings.DocumentTypeName, StringComparison.InvariantCultureIgnoreCase)) || x.Id.Equals(Guid.Parse("11111111-1111-1111-1111-111111111111"))))
								{
									throw new Exception("First document in the collection must be of a type other then: " + settings.DocumentTypeName);
								}
							}
							if (d.DocumentTypes.Any(x => (x.Name.Equals(settings.DocumentTypeName, StringComparison.InvariantCultureIgnoreCase))))
							{
								MergeToPrevious(d, currDoc, settings, docProcess.Attachments);
								continue;
							}
							currDoc = d;
						}
						break;
					}
				// Every document is merged into the first one. With RestrictToParent, each change
				// of Parent (compared by reference) makes the current document the new target, so
				// each run of siblings collapses into its own first member.
				case MergeTypes.MergeToFirst:
					{
						var currDoc = docProcess.CurrentExportDocuments.FirstOrDefault();

						WorkflowDocument currParentDoc = null;

						foreach (var d in docProcess.CurrentExportDocuments)
						{
							if (settings.RestrictToParent)
							{
								if (currParentDoc != d.Parent)
								{
									currDoc = d;
									currParentDoc = d.Parent;
								}
							}

							if (currDoc == null)
							{
								if (d.DocumentTypes.Any(x => x.Id.Equals(Guid.Parse("11111111-1111-1111-1111-111111111111"))))
								{
									throw new Exception("First document in the collection cannot be unclassified");
								}
							}
							if (d != currDoc)
							{
								MergeToPrevious(d, currDoc, settings, docProcess.Attachments);
							}
						}
						break;
					}
				case MergeTypes.MergeSameType:
					{
						WorkflowDocument currDoc = null;
						WorkflowDocument currParentDoc = null;

						// The walk runs from the end of the list. Each document is merged into the
						// last other document sharing at least one type name, and with
						// RestrictToParent that document must also share the same Parent.
						for (var i = docProcess.CurrentExportDocuments.Count - 1; i >= 0; i--)
						{
							var currDoc2 = docProcess.CurrentExportDocuments[i];
							if (settings.RestrictToParent)
							{
								currDoc = docProcess.CurrentExportDocuments.LastOrDefault(p => p != currDoc2 &&
																						p.Parent == currDoc2.Parent &&
																						IsDocumentTypeMatch(p.DocumentTypes, currDoc2.DocumentTypes));
							}
							else
							{
								currDoc = docProcess.CurrentExportDocuments.LastOrDefault(p => p != currDoc2 &&
																						IsDocumentTypeMatch(p.DocumentTypes, currDoc2.DocumentTypes));
							}

							if (currDoc != null)
							{
								MergeToPrevious(currDoc2, currDoc, settings, docProcess.Attachments);
							}
						}
						break;
					}
				case MergeTypes.MergeEveryX:
					{
						var list = docProcess.CurrentExportDocuments;
						// Documents are grouped into runs of MergeCount, and each run collapses
						// into its first member. For 8 documents and MergeCount 3, remainder is 2.
						// The trailing pair merges 7 into 6, then the main loop merges 5→4, 4→3,
						// 2→1 and 1→0, leaving groups {0,1,2}, {3,4,5} and {6,7}.
						var remainder = list.Count % settings.MergeCount;
						var curIndex = list.Count;

						if (!settings.AllowMergeCountMismatch && remainder > 0)
						{
							throw new Exception($"Merge count mismatch: Documentcount {docProcess.CurrentExportDocuments.Count} invalid for merge count {settings.MergeCount}");
						}
						if (remainder > 0)
						{
							// The walk goes backwards so each document is merged into its
							// predecessor before that predecessor is merged further. Media and
							// fields therefore accumulate down the chain into the group's first
							// document.
							for (var i = list.Count - 1; i > curIndex - remainder; i--)
							{
								var currDoc = list[i];
								var prevDoc = list[i - 1];
								MergeToPrevious(currDoc, prevDoc, settings, docProcess.Attachments);
							}
						}

						var curIndex2 = curIndex - remainder - 1;
						for (var i = curIndex2; i > 0; i--)
						{
							// Indices divisible by MergeCount are group heads and are not merged
							// away.
							if (i % settings.MergeCount > 0)
							{
								var currDoc = list[i];
								var prevDoc = list[i - 1];
								MergeToPrevious(currDoc, prevDoc, settings, docProcess.Attachments);
							}
						}
						break;
					}
				case MergeTypes.MergeMedia:
					{
						foreach (var wfd in docProcess.CurrentExportDocuments)
						{
							if (wfd.Media.Count > 1)
							{
								_progress.Report(new ProgressMessage("Merging media (" + wfd.Media.Count + ") of document: " + Path.GetFileName(wfd.Media.FirstOrDefault()!.FileName), _processId, ProgressTypes.Normal));
								MergePdf(settings, wfd);
							}
						}
						// Returns here so that the MergeMedia flag block below does not merge the
						// same documents a second time.
						return true;
					}
			}
			if (settings.MergeMedia)
			{
				foreach (var wfd in docProcess.CurrentExportDocuments)
				{
					if (wfd.Media.Count > 1)
					{
						_progress.Report(new ProgressMessage("Merging media (" + wfd.Media.Count + ") of document: " + Path.GetFileName(wfd.Media.FirstOrDefault()!.FileName), _processId, ProgressTypes.Normal));
						MergePdf(settings, wfd);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Matches when at least one type name in the first list also appears in the second,
		/// compared case-insensitively. If either list is empty, the result is false.
		/// </summary>
		private bool IsDocumentTypeMatch(List<DocumentType> types1, List<DocumentType> types2)
		{
			foreach (var t1 in types1)
			{
				if (types2.Any(x => x.Name.Equals(t1.Name, StringComparison.InvariantCultureIgnoreCase)))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Folds currDoc into prevDoc and detaches currDoc. The documentCollection argument is used
		/// only to remove a root that has become empty. The return value is false on every path.
		/// </summary>
		public bool MergeToPrevious(WorkflowDocument currDoc, WorkflowDocument prevDoc, MergeSettings settings, List<WorkflowDocument> documentCollection)
		{
			_progress.Report(new ProgressMessage("Merging structure of document: " + Path.GetFileName(currDoc.Media.FirstOrDefault()!.FileName) + " with document: " + Path.GetFileName(prevDoc.Media.FirstOrDefault()!.FileName), _processId, ProgressTypes.Normal));
			var prevExtractionResults = prevDoc.ExtractionResults?.Results;

			// This count must be read before currDoc's media are appended at the end. Alternatives
			// then point past prevDoc's own media: with 2 existing media, MediaIndex 0 becomes 2.
			var mediaIndexOffset = prevDoc.Media.Count;

			if (currDoc.ExtractionResults != null)
			{
				if (prevExtractionResults == null)
				{
					foreach (var f in currDoc.ExtractionResults.Results)
					{
						f.Alternatives.ForEach(p => { p.MediaIndex += mediaIndexOffset; });
					}
					// prevDoc had no extraction results, so it takes over currDoc's results
					// object, with the indices already shifted.
					prevDoc.ExtractionResults = currDoc.ExtractionResults;
				}
				else
				{
					foreach (var f in currDoc.ExtractionResults.Results)
					{
						// Fields with the same name (exact, case-sensitive match) receive
						// currDoc's alternatives. Unknown fields are added as they are.
						var field = prevExtractionResults.FirstOrDefault(p => p.ExtractionField.Name.Equals(f.ExtractionField.Name));
						f.Alternatives.ForEach(p => { p.MediaIndex += mediaIndexOffset; });
						if (field != null)
						{
							field.Alternatives.AddRange(f.Alternatives);
						}
						else
						{
							prevExtractionResults.Add(f);
						}
					}
				}
			}

			if (currDoc.DynamicFields != null)
			{
				foreach (var f in currDoc.DynamicFields)
				{
					var idx = prevDoc.DynamicFields.FindIndex(p => p.Key.Equals(f.Key));
					if (idx >= 0)
					{
						// Values for an existing key are joined with a semicolon unless the
						// previous value is blank: "A" and "B" give "A;B", while "" and "B" give
						// "B".
						prevDoc.DynamicFields[idx] = new KeyValuePair<string, string>(f.Key, prevDoc.DynamicFields[idx].Value + (string.IsNullOrWhiteSpace(prevDoc.DynamicFields[idx].Value) ? "" : ";") + f.Value);
					}
					else
					{
						prevDoc.DynamicFields.Add(f);
					}
				}
			}

			if (currDoc.ImportFields != null)
			{
				foreach (var f in currDoc.ImportFields)
				{
					var field = prevDoc.ImportFields.FirstOrDefault(p => p.Name.Equals(f.Name));
					if (field != null)
					{
						// Import fields use the same semicolon join, but only an empty or null
						// value skips the separator; a whitespace value keeps it.
						field.Value = field.Value + (string.IsNullOrEmpty(field.Value) ? "" : ";") + f.Value;
					}
					else
					{
						prevDoc.ImportFields.Add(f);
					}
				}
			}

			prevDoc.Media.AddRange(currDoc.Media);

			var parent = currDoc.Parent;
			if (parent != null)
			{
				parent.Children.Remove(currDoc);
				// Walks up the tree removing every ancestor left without children. An emptied root
				// is removed from documentCollection.
				while (parent.Children.Count == 0)
				{
					if (parent.Parent == null)
					{
						documentCollection.Remove(parent);
						break;
					}
					parent.Parent.Children.Remove(parent);
					parent = parent.Parent;
				}
			}
			else
			{
				documentCollection.Remove(currDoc);
			}
			return false;
		}

		/// <summary>
		/// If any medium was regenerated, the PDFs are merged page by page and the result can then
		/// be compressed. Otherwise only metadata is merged onto the _sep-stripped file.
		/// </summary>
		public Medium MergePdfAfterRecognition(WorkflowDocument doc, bool enhancedCompression = false)
		{
			var settings = new MergeSettings();
			settings.MergeType = MergeTypes.MergeMedia;
			if (doc.Media.Any(p => p.IsPdfRegenerated))
			{
				var merged = MergePdf(settings, doc);
				OptimizeMergedPdfAfterRecognition(merged, enhancedCompression);
				return merged;
			}

			return MergePdfResults(settings, doc);
		}
		public Medium MergePdf(MergeSettings settings, WorkflowDocument wfd)
		{
			var pdfs = new List<Aspose.Pdf.Document>();
			var lst = wfd.Media;

			// Captures the digits between "_m" and ".pdf" of the first medium. For
			// "scan_m0003.pdf" the new name becomes "scan_m0004.pdf" (the whole path lowercased);
			// without a match, "scan.pdf" becomes "scan_m0000.pdf".
			var idx = Regex.Match(lst[0].FileName, @"(?<=_m)(\d+)(?=.pdf)", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
			Medium? combinedMedium = null;
			if (idx != null && idx.Length > 0)
			{
				combinedMedium = new Medium(lst[0].FileName.ToLower().Replace($"_m{idx}.pdf", $"_m{(int.Parse(idx.Value) + 1):D4}.pdf"));
			}
			else
			{
				combinedMedium = new Medium(lst[0].FileName.Replace(Path.GetFileName(lst[0].FileName), Path.GetFileNameWithoutExtension(lst[0].FileName) + "_m0000.pdf"));
			}

			// Only the first medium's OCR results are cloned. Results of later media are added or
			// appended below as they are, after their page indices are shifted.
			combinedMedium.OcrResults.AddRange(ObjectCopier.Clone(lst[0].OcrResults));
			combinedMedium.OcrResults = combinedMedium.OcrResults.Distinct().ToList();
			combinedMedium.ValidationPages.AddRange(lst[0].ValidationPages);
			// Each flag is true on the combined medium only when every source medium has it set.
			combinedMedium.IsForceHighQualityValidationImages = lst.All(p => p.IsForceHighQualityValidationImages) == true ? true : false;
			combinedMedium.IsGenerated = lst.All(p => p.IsGenerated) == true ? true : false;
			combinedMedium.IsPdfRegenerated = lst.All(p => p.IsPdfRegenerated) == true ? true : false;
			combinedMedium.IsPreventPdfGeneration = lst.All(p => p.IsPreventPdfGeneration) == true ? true : false;
			combinedMedium.RecognitionExportType = GetMergedRecognitionExportType(lst);
			combinedMedium.IsZonesUpdated = lst.All(p => p.IsZonesUpdated) == true ? true : false;
			combinedMedium.FileNameUnmodified = lst[0].FileNameUnmodified;
			combinedMedium.FileNameUnredacted = lst[0].FileNameUnredacted;

			// This is tri-state: all true gives true, all null gives null, and any other mix gives
			// false.
			if (lst.All(p => p.IsForceStandardTextExtraction == true))
			{
				combinedMedium.IsForceStandardTextExtraction = true;
			}
			else if (lst.All(p => p.IsForceStandardTextExtraction == null))
			{
				combinedMedium.IsForceStandardTextExtraction = null;
			}
			else
			{
				combinedMedium.IsForceStandardTextExtraction = false;
			}

			_progress.Report(new ProgressMessage("Merging media to " + Path.GetFileName(combinedMedium.FileName), _processId, ProgressTypes.Normal));
			using (var combinedPdf = new Aspose.Pdf.Document(lst[0].FileName))
			{
				// The offset starts at the first file's page count and grows by each appended
				// file. With files of 3, 2 and 4 pages, the second file's indices shift by 3 and
				// the third's by 5.
				int pageOffset = combinedPdf.Pages.Count;

				lst[0].PageCount = combinedPdf.Pages.Count;
				combinedMedium.PageCount = combinedPdf.Pages.Count;
				for (var i = 1; i < lst.Count; i++)
				{
					_progress.Report(new ProgressMessage("Adding file: " + Path.GetFileName(lst[i].FileName), _processId, ProgressTypes.Normal));
					var pdf = new Aspose.Pdf.Document(lst[i].FileName);
					lst[i].PageCount = pdf.Pages.Count;
					pdfs.Add(pdf);
					lst[i].ValidationPages.ForEach(p => { p.Index += pageOffset; });
					combinedMedium.ValidationPages.AddRange(lst[i].ValidationPages);
					foreach (var res in lst[i].OcrResults)
					{
						// OCR results are merged per ProfileId. A profile already present gets the
						// shifted pages appended; a new profile is added whole.
						var result = combinedMedium.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(res.ProfileId));
						if (result != null)
						{
							res.UpdatePageIndices(pageOffset);
							result.Pages.AddRange(res.Pages);
						}
						else
						{
							res.UpdatePageIndices(pageOffset);
							combinedMedium.OcrResults.Add(res);
						}
					}
					pageOffset += pdf.Pages.Count;
					combinedPdf.Pages.Add(pdf.Pages);
				}
				combinedMedium.PageCount = combinedPdf.Pages.Count;
				_progress.Report(new ProgressMessage("Saving merged file", _processId, ProgressTypes.Normal));
				combinedPdf.Save(combinedMedium.FileName);
			}
			// The opened source documents are disposed only after the combined document has been
			// saved.
			pdfs.ForEach(p => p.Dispose());

			combinedMedium.MarkdownFile = MergeMarkdownFiles(lst, combinedMedium.FileName);
			foreach (var m in lst)
			{
				// Source files whose name contains "_" but not "_dup" are deleted after merging.
				// Other sources are left on disk.
				if (Path.GetFileName(m.FileName).Contains("_") && Path.GetFileName(m.FileName).Contains("_dup") == false)
				{
					File.Delete(m.FileName);
				}
			}

			DeleteTemporaryMarkdownFiles(lst, combinedMedium.MarkdownFile);
			wfd.MergeAlternatives();
			// The document now holds just the combined medium.
			wfd.Media = new List<Medium> { combinedMedium };
			return combinedMedium;
		}

		public Medium MergePdfResults(MergeSettings settings, WorkflowDocument wfd)
		{
			var lst = wfd.Media;

			// The name is derived the same way as in MergePdf, but it is replaced by f at the end.
			var idx = Regex.Match(lst[0].FileName, @"(?<=_m)(\d+)(?=.pdf)", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));

			// Remove _sep element
			var seqPattern = @"(_sep\d{1,5})(?=.pdf)";
			// Strips a trailing "_sep" with one to five digits before ".pdf": "doc_sep12.pdf"
			// becomes "doc.pdf". That stripped file is opened and becomes the result's file name.
			var f = Regex.Replace(lst[0].FileName, seqPattern, "", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));

			Medium? combinedMedium = null;
			if (idx != null && idx.Length > 0)
			{
				combinedMedium = new Medium(lst[0].FileName.ToLower().Replace($"_m{idx}.pdf", $"_m{(int.Parse(idx.Value) + 1):D4}.pdf"));
			}
			else
			{
				combinedMedium = new Medium(lst[0].FileName.Replace(Path.GetFileName(lst[0].FileName), Path.GetFileNameWithoutExtension(lst[0].FileName) + "_m0000.pdf"));
			}

			combinedMedium.OcrResults.AddRange(ObjectCopier.Clone(lst[0].OcrResults));
			combinedMedium.OcrResults = combinedMedium.OcrResults.Distinct().ToList();
			combinedMedium.ValidationPages.AddRange(lst[0].ValidationPages);
			combinedMedium.IsForceHighQualityValidationImages = lst.All(p => p.IsForceHighQualityValidationImages) == true ? true : false;
			combinedMedium.IsGenerated = lst.All(p => p.IsGenerated) == true ? true : false;
			combinedMedium.IsPdfRegenerated = lst.All(p => p.IsPdfRegenerated) == true ? true : false;
			combinedMedium.IsPreventPdfGeneration = lst.All(p => p.IsPreventPdfGeneration) == true ? true : false;
			combinedMedium.RecognitionExportType = GetMergedRecognitionExportType(lst);
			combinedMedium.IsZonesUpdated = lst.All(p => p.IsZonesUpdated) == true ? true : false;
			combinedMedium.FileNameUnmodified = lst[0].FileNameUnmodified;
			combinedMedium.FileNameUnredacted = lst[0].FileNameUnredacted;

			if (lst.All(p => p.IsForceStandardTextExtraction == true))
			{
				combinedMedium.IsForceStandardTextExtraction = true;
			}
			else if (lst.All(p => p.IsForceStandardTextExtraction == null))
			{
				combinedMedium.IsForceStandardTextExtraction = null;
			}
			else
			{
				combinedMedium.IsForceStandardTextExtraction = false;
			}

			// The stripped file is opened only to read its page count. No pages are added and
			// nothing is saved here.
			using (var combinedPdf = new Aspose.Pdf.Document(f))
			{
				lst[0].PageCount = combinedPdf.Pages.Count;
				combinedMedium.PageCount = combinedPdf.Pages.Count;
				for (var i = 1; i < lst.Count; i++)
				{
					// Each later medium is shifted by its list position rather than by counted
					// pages: the second medium's indices move by 1, the third's by 2.
					var pageOffset = i;
					lst[i].ValidationPages.ForEach(p => { p.Index += pageOffset; });
					combinedMedium.ValidationPages.AddRange(lst[i].ValidationPages);
					foreach (var res in lst[i].OcrResults)
					{
						var result = combinedMedium.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(res.ProfileId));
						if (result != null)
						{
							res.UpdatePageIndices(pageOffset);
							result.Pages.AddRange(res.Pages);
						}
						else
						{
							res.UpdatePageIndices(pageOffset);
							combinedMedium.OcrResults.Add(res);
						}
					}
				}
			}


			combinedMedium.MarkdownFile = MergeMarkdownFiles(lst, f);
			foreach (var m in lst)
			{
				if (Path.GetFileName(m.FileName).Contains("_") && Path.GetFileName(m.FileName).Contains("_dup") == false)
				{
					File.Delete(m.FileName);
				}
			}

			DeleteTemporaryMarkdownFiles(lst, combinedMedium.MarkdownFile);
			wfd.MergeAlternatives();
			wfd.Media = new List<Medium> { combinedMedium };
			combinedMedium.FileName = f;
			return combinedMedium;
		}

		/// <summary>
		/// Concatenates the existing, non-blank markdown files of the media, each trimmed, with a
		/// "---" line between blank lines. It writes the result next to the target PDF with an .md
		/// extension ("a_m0001.pdf" gives "a_m0001.md"). It returns null when no markdown file
		/// exists.
		/// </summary>
		private static string MergeMarkdownFiles(IEnumerable<Medium> media, string targetPdfFileName)
		{
			var markdownFiles = media
				.Select(p => p.MarkdownFile)
				.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
				.ToList();
			if (markdownFiles.Count == 0)
			{
				return null!;
			}

			var parts = new List<string>();
			foreach (var markdownFile in markdownFiles)
			{
				var content = File.ReadAllText(markdownFile);
				if (!string.IsNullOrWhiteSpace(content))
				{
					parts.Add(content.Trim());
				}
			}

			var targetFile = Path.ChangeExtension(targetPdfFileName, ".md");
			var merged = string.Join(Environment.NewLine + Environment.NewLine + "---" + Environment.NewLine + Environment.NewLine, parts);
			File.WriteAllText(targetFile, merged, Encoding.UTF8);
			return targetFile;
		}

		private static RecognitionExportTypes GetMergedRecognitionExportType(IEnumerable<Medium> media)
		{
			var exportTypes = media
				.Select(p => p.RecognitionExportType)
				.Distinct()
				.ToList();

			// A single shared export type is kept; any mix falls back to Pdf.
			return exportTypes.Count == 1 ? exportTypes[0] : RecognitionExportTypes.Pdf;
		}

		/// <summary>
		/// Replaces the PDF with a size-optimized copy only if the copy is non-empty and smaller.
		/// Failures are reported as progress messages instead of thrown, and the "_sizeopt"
		/// temporary file is deleted in every case.
		/// </summary>
		private void OptimizeMergedPdfAfterRecognition(Medium medium, bool enhancedCompression)
		{
			if (!enhancedCompression || medium == null || string.IsNullOrWhiteSpace(medium.FileName) || !File.Exists(medium.FileName))
			{
				return;
			}

			var tempFileName = Path.Combine(
				Path.GetDirectoryName(medium.FileName)!,
				Path.GetFileNameWithoutExtension(medium.FileName) + "_sizeopt.pdf");

			try
			{
				_progress.Report(new ProgressMessage("Optimizing merged recognition PDF", _processId, ProgressTypes.Normal));
				var optimizer = new PdfSizeOptimizer();
				optimizer.Optimize(medium.FileName, tempFileName);

				if (!File.Exists(tempFileName))
				{
					return;
				}

				var originalSize = new FileInfo(medium.FileName).Length;
				var optimizedSize = new FileInfo(tempFileName).Length;
				if (optimizedSize > 0 && optimizedSize < originalSize)
				{
					File.Copy(tempFileName, medium.FileName, true);
				}
			}
			catch (Exception ex)
			{
				_progress.Report(new ProgressMessage("Enhanced compression failed: " + ex.Message, _processId, ProgressTypes.Normal));
			}
			finally
			{
				if (File.Exists(tempFileName))
				{
					File.Delete(tempFileName);
				}
			}
		}

		/// <summary>
		/// Uses the same "_" and no "_dup" rule as the PDF deletion, applied to each medium's PDF
		/// name. It skips missing files and never deletes the merged markdown file, comparing full
		/// paths case-insensitively.
		/// </summary>
		private static void DeleteTemporaryMarkdownFiles(IEnumerable<Medium> media, string mergedMarkdownFile)
		{
			foreach (var medium in media)
			{
				if (string.IsNullOrWhiteSpace(medium.MarkdownFile) || File.Exists(medium.MarkdownFile) == false)
				{
					continue;
				}

				var fullPath = Path.GetFullPath(medium.MarkdownFile);
				if (!string.IsNullOrWhiteSpace(mergedMarkdownFile) &&
					fullPath.Equals(Path.GetFullPath(mergedMarkdownFile), StringComparison.InvariantCultureIgnoreCase))
				{
					continue;
				}

				if (Path.GetFileName(medium.FileName).Contains("_") && Path.GetFileName(medium.FileName).Contains("_dup") == false)
				{
					File.Delete(fullPath);
				}
			}
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// This reporter receives every status message; each message carries _processId.
		/// </summary>
		private readonly IProgress<ProgressMessage> _progress;
		private readonly int _processId;
		private readonly System.Threading.CancellationToken _ct;
	}
}
