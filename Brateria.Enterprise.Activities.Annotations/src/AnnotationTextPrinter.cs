/*
 * Stamps a text annotation onto each page location chosen in the settings, for every PDF in a
 * workflow's export batch. Execute resolves the annotation text and counter file name once per
 * document, then hands each medium to PrintText, which accepts only PDF files. PrintTextToPdf
 * rewrites a PDF that fails a format check, applies margins and an added page, and then stamps the
 * text on the chosen pages. A {cecounterfile} token is replaced per stamped page from a counter
 * file, and the result is recorded in the document's shared AnnotationOutputData. The stamped file
 * is saved beside the source with a "_txt" suffix, and the medium is repointed to it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Aspose.BarCode.Generation;
using Aspose.Pdf;
using Aspose.Pdf.Text;
using Brateria.Enterprise.Activities.Annotations.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using DocumentLocations = Brateria.Enterprise.Activities.Annotations.Settings.DocumentLocations;
using Font = Aspose.Pdf.Text.Font;

namespace Brateria.Enterprise.Activities.Annotations
{
	/// <summary>
	/// Print Text Annotation on a document.
	/// </summary>
	public class AnnotationTextPrinter : AnnotationBasePrinter
	{
		public AnnotationTextPrinter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
		{
		}

		/// <summary>
		/// Returns true if every document completes. A failing document is skipped only when the
		/// workflow ignores error documents and another document is still in the batch; otherwise
		/// the exception propagates.
		/// </summary>
		public override bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
		{
			var settings = baseSettings as TextAnnotationSettings;
			foreach (var doc in docProcess.CurrentExportDocuments)
			{
				try
				{
					// The populator resolves fields against the selected document, so it is set
					// just for the two conversions and cleared before printing.
					docProcess.SelectedDocument = doc;
					string annotationText = pop.ConvertText(settings.AnnotationText, docProcess);
					string cntrFileName = pop.ConvertText(settings.CounterFileName, docProcess);
					docProcess.SelectedDocument = null;
					for (int i = 0; i < doc.Media.Count; i++)
					{
						// One AnnotationOutputData is created per document and shared by all of
						// its media, so its counter and value fields end up holding the last page
						// stamped.
						if (doc.AnnotationOutputData == null) doc.AnnotationOutputData = new AnnotationOutputData();

						PrintText(doc, doc.Media[i], settings, annotationText, cntrFileName, doc.AnnotationOutputData);
					}
				}
				catch (Exception ex)
				{
					if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
					{
						//check if only document in queue
						if (docProcess.AllExportDocuments.Any(p => p != doc))
						{
							//Set document state to error so workflow continue without it
							doc.DocumentState.State = DocumentState.DocumentStates.Error;
							doc.DocumentState.Note = ex.Message;
							Progress.Report(new ProgressMessage("Error processing file: " + doc.Media[0].FileName + ". File will be ignored from further processing. Message: " + ex.Message, docProcess.ProcessId, ProgressTypes.Error));
						}
						else throw;
					}
					else throw;
				}
			}
			return true;
		}

		/// <summary>
		/// Prints the text onto the passed in media.
		/// </summary>
		/// <param name="wfDoc"></param>
		/// <param name="medium"></param>
		/// <param name="settings"></param>
		/// <param name="annotationText"></param>
		/// <param name="cntrFileName"></param>
		/// <param name="output"></param>
		public void PrintText(WorkflowDocument wfDoc, Medium medium, TextAnnotationSettings settings, string annotationText, string cntrFileName, AnnotationOutputData output )
		{
			var ext = Path.GetExtension(medium.FileName).ToUpper().Replace(".", "");

			if (ext.Equals("PDF"))
			{
				PrintTextToPdf(medium, settings, wfDoc, cntrFileName, output, annotationText);
			}
			else
			{
				throw new Exception("Text annotations can only be applied to PDF");
			}
		}

		/// <summary>
		/// Runs once per stamped page, so a counter token advances the counter for each page and
		/// not once per document.
		/// </summary>
		private string GetNextAnnotationValue(WorkflowDocument wfDoc, TextAnnotationSettings settings, string annotationText, string cntrFileName, AnnotationOutputData output)
		{
			// The search is case-insensitive because the lowered text is scanned for a lowercase
			// token.
			int posi = annotationText.ToLower().IndexOf("{cecounterfile}");
			if (posi >= 0)
			{
				if (settings.CounterFileType == CounterFileTypes.Simple) output.TextAnnotationCntr = UpdateBarcodeCounterSimple(cntrFileName, settings.CounterOption, settings);
				else output.TextAnnotationCntr = UpdateBarcodeCounterExtended(cntrFileName, settings.CounterOption, wfDoc, settings);
				// The number 15 is the length of "{cecounterfile}". For "Box {CECounterFile} A"
				// with counter 42, posi is 4 and the result is "Box 42 A".
				output.TextAnnotationValue = annotationText.Substring(0, posi) + output.TextAnnotationCntr + annotationText.Substring(posi + 15, annotationText.Length - (posi + 15));
			}
			else
			{
				output.TextAnnotationValue = annotationText;
			}

			return output.TextAnnotationValue;
		}

		public void PrintTextToPdf(Medium medium, TextAnnotationSettings settings, WorkflowDocument wfDoc, string cntrFileName, AnnotationOutputData output, string orgAnnotationText)
		{
			Progress.Report(new ProgressMessage("Adding text to file: " + Path.GetFileName(medium.FileName), ProcessId, ProgressTypes.Normal));

			// For "C:\in\a.pdf" this gives "C:\in\a_txt.pdf".
			var tmpFile = medium.FileName.Replace(Path.GetFileName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_txt" + Path.GetExtension(medium.FileName));

			//Docgen fails when loading the document, so if the document is corrupt we need to fix it
			using (var doc = new Document(medium.FileName))
			{
				try
				{
					// The conversion goes to a throwaway stream and only serves to detect a
					// FormatException. When one occurs, the pages are copied into a new document
					// that is saved over the original file.
					doc.Convert(new MemoryStream(), PdfFormat.v_1_7, ConvertErrorAction.Delete);
				}
				catch (Exception e)
				{
					if (e is FormatException)
					{
						using (var doc1 = new Document())
						{
							foreach (var page in doc.Pages)
							{
								doc1.Pages.Add(page);
								page.Dispose();
							}

							doc1.Save(medium.FileName, SaveFormat.Pdf);
						}
					}
				}
			}

			// The returned path replaces the medium's file, so later steps read the
			// margin-adjusted PDF.
			medium.FileName = AddPageMarginsPdf(settings, medium, wfDoc);

			using (Stream stream = new MemoryStream())
			{
				using (var doc = new Document(medium.FileName))
				{
					AddPageToPdf(settings.PageLocation, doc, medium, wfDoc);

					// Saving and reloading from memory means the page count used for EveryPage
					// includes any page added above.
					doc.Save(stream);
				}

				using (var doc = new Document(stream))
				{
					int firstPage = 0;
					int lastPage = 0;
					if (settings.DocumentLocation.Equals(DocumentLocations.FirstPage))
					{
						firstPage = 1;
						lastPage = 1;
					}
					else if (settings.DocumentLocation.Equals(DocumentLocations.EveryPage))
					{
						firstPage = 1;
						lastPage = doc.Pages.Count;
					}
					else if (settings.DocumentLocation.ToString().StartsWith("Page"))
					{
						// The last character of the location name is the 1-based page number, so
						// "Page3" stamps page 3 only.
						firstPage = Convert.ToInt32(settings.DocumentLocation.ToString().Substring(settings.DocumentLocation.ToString().Length - 1, 1));
						lastPage = firstPage;
					}

					for (int i = firstPage; i <= lastPage; i++)
					{
						string annotationText = GetNextAnnotationValue(wfDoc, settings, orgAnnotationText, cntrFileName, output);

						var height = (int)doc.Pages[i].MediaBox.Height;
						var width = (int)doc.Pages[i].MediaBox.Width;

						//Page size in millimeters
						float heightMm = height / 2.8346457f;
						float widthMm = width / 2.8346457f;

						float x = width / widthMm * settings.LocX;
						// LocY is measured in mm from the top, while PDF y runs from the bottom.
						// The font height in points times 0.35277778 gives mm. On an 842 pt page
						// with LocY 20 and Height 12: 297.04 − 20 − 4.23 = 272.81 mm, which is
						// about 773.3 pt.
						float yMm = heightMm - settings.LocY - 0.35277778f * settings.Height;
						float y = yMm * (height / heightMm);

						//Keep the text on the page
						x = x < 0f ? 0f : x > width ? width : x;
						y = y < 0f ? 0f : y > height ? height : y;

						var text = new TextStamp(annotationText)
						{
							Background = false,
							Opacity = 1,
							XIndent = x,
							YIndent = y
						};
						// Settings values 90 and 270 map to the opposite stamp rotations, on270
						// and on90.
						text.Rotate = settings.Rotation switch
						{
							0 => Rotation.None,
							90 => Rotation.on270,
							180 => Rotation.on180,
							270 => Rotation.on90,
							_ => throw new Exception($"Invalid text rotation '{settings.Rotation}'. Only 0, 90, 180, 270 are valid.")
						};
						text.TextState.Font = FontRepository.FindFont("Arial");
						text.TextState.FontSize = settings.Height;
						text.TextState.ForegroundColor = Aspose.Pdf.Color.FromRgb(System.Drawing.Color.Black);
						doc.Pages[i].AddStamp(text);
					}

					doc.Save(tmpFile);
				}
				medium.FileName = tmpFile;
			}
		}
	}
}
