/*
 * Stamps a generated barcode image onto pages of each PDF in a workflow's export documents.
 * Execute resolves the annotation text and counter file name for each document, then PrintBarcode
 * passes each medium to PrintBarcodeToPdf. That method prepares the file and picks the pages. For
 * each page it builds the text with GetNextAnnotationValue, renders it with GenerateBarcodeStream,
 * turns it with RotatePng if needed, and places it as an image stamp. One AnnotationOutputData per
 * document is shared by all its media, and the stamped copy is saved with a _bc suffix and becomes
 * the medium's file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using Aspose.BarCode.Generation;
using Aspose.Drawing;
using Aspose.Drawing.Imaging;
using Aspose.Drawing.Text;
using Aspose.Pdf;
using Brateria.Enterprise.Activities.Annotations.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Properties;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using SkiaSharp;
using Bitmap = Aspose.Drawing.Bitmap;
using Color = Aspose.Drawing.Color;
using Image = Aspose.Pdf.Image;
using Point = Aspose.Drawing.Point;
using Rectangle = Aspose.Drawing.Rectangle;

namespace Brateria.Enterprise.Activities.Annotations;

[SupportedOSPlatform("windows")]
public class AnnotationBarcodePrinter : AnnotationBasePrinter
{
	public AnnotationBarcodePrinter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
	{
	}

	public override bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
	{
		// The profile must be a BarcodeAnnotationSettings; the cast yields null otherwise and the
		// first settings access then fails.
		BarcodeAnnotationSettings settings = baseSettings as BarcodeAnnotationSettings;
		foreach (WorkflowDocument doc in docProcess.CurrentExportDocuments)
		{
			try
			{
				// ConvertText resolves fields against the selected document, so it is set only
				// while both texts are converted and cleared before printing.
				docProcess.SelectedDocument = doc;
				string annotationText = pop.ConvertText(settings.AnnotationText, docProcess);
				string cntrFileName = pop.ConvertText(settings.CounterFileName, docProcess);
				docProcess.SelectedDocument = null;
				foreach (Medium item in doc.Media)
				{
					// Created once per document and reused for every medium, so the counter and
					// barcode value stored in it carry across that document's media.
					if (doc.AnnotationOutputData == null)
					{
						doc.AnnotationOutputData = new AnnotationOutputData();
					}
					PrintBarcode(doc, item, settings, annotationText, cntrFileName, doc.AnnotationOutputData);
				}
			}
			catch (Exception ex)
			{
				// A failure is absorbed only when errors may be ignored and at least one other
				// export document exists. The document is then marked Error and the loop moves on.
				// Otherwise the exception propagates and stops the whole run.
				if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments && docProcess.AllExportDocuments.Any((WorkflowDocument p) => p != doc))
				{
					doc.DocumentState.State = DocumentState.DocumentStates.Error;
					doc.DocumentState.Note = ex.Message;
					// The report names the document's first medium, not necessarily the one that
					// failed.
					base.Progress.Report(new ProgressMessage("Error processing file: " + doc.Media[0].FileName + ". File will be ignored from further processing. Message: " + ex.Message, docProcess.ProcessId, ProgressTypes.Error));
					continue;
				}
				throw;
			}
		}
		return true;
	}

	public void PrintBarcode(WorkflowDocument wfDoc, Medium medium, BarcodeAnnotationSettings settings, string annotationText, string cntrFileName, AnnotationOutputData output)
	{
		// The extension is compared upper-cased and without its dot, so report.pdf gives PDF; a
		// file with no extension gives an empty string and throws.
		switch (Path.GetExtension(medium.FileName)?.ToUpper().Replace(".", "") ?? "")
		{
		case "PDF":
			PrintBarcodeToPdf(medium, settings, wfDoc, cntrFileName, output, annotationText);
			break;
		default:
			throw new Exception("Barcode annotations can only be applied to PDF");
		}
	}

	private string GetNextAnnotationValue(WorkflowDocument wfDoc, BarcodeAnnotationSettings settings, string annotationText, string cntrFileName, AnnotationOutputData output)
	{
		// The search is on the lower-cased text but the splice uses the same index on the original
		// text, so the placeholder matches in any letter case.
		int cecfStart = annotationText.ToLower().IndexOf("{cecounterfile}", StringComparison.Ordinal);
		if (cecfStart >= 0)
		{
			if (settings.CounterFileType == CounterFileTypes.Simple)
			{
				output.BarcodeAnnotationCntr = UpdateBarcodeCounterSimple(cntrFileName, settings.CounterOption, settings);
			}
			else
			{
				output.BarcodeAnnotationCntr = UpdateBarcodeCounterExtended(cntrFileName, settings.CounterOption, wfDoc, settings);
			}
			// 15 is the length of {cecounterfile}; for example INV-{CeCounterFile} with a counter
			// of 0042 becomes INV-0042.
			output.BarcodeAnnotationValue = annotationText.Substring(0, cecfStart) + output.BarcodeAnnotationCntr + annotationText.Substring(cecfStart + 15);
		}
		else
		{
			output.BarcodeAnnotationValue = annotationText;
		}
		switch (settings.BarcodeType)
		{
		case AnnotationBarcodeTypes.Code39Extended:
		case AnnotationBarcodeTypes.Code39Standard:
			// Code 39 values are upper-cased, stripped of braces and wrapped in asterisks, so abc
			// becomes *ABC*; existing asterisks are not doubled.
			output.BarcodeAnnotationValue = output.BarcodeAnnotationValue.ToUpper().Replace("{", "").Replace("}", "");
			if (!output.BarcodeAnnotationValue.StartsWith("*"))
			{
				output.BarcodeAnnotationValue = "*" + output.BarcodeAnnotationValue;
			}
			if (!output.BarcodeAnnotationValue.EndsWith("*"))
			{
				output.BarcodeAnnotationValue += "*";
			}
			break;
		}
		return output.BarcodeAnnotationValue;
	}

	private void PrintBarcodeToPdf(Medium medium, BarcodeAnnotationSettings settings, WorkflowDocument wfDoc, string cntrFileName, AnnotationOutputData output, string orgAnnotationText)
	{
		base.Progress.Report(new ProgressMessage("Adding barcode to file: " + Path.GetFileName(medium.FileName), base.ProcessId, ProgressTypes.Normal));
		// Adds _bc before the extension, so report.pdf is written as report_bc.pdf and the source
		// file is left in place.
		string outputPdfpath = medium.FileName.Replace(Path.GetFileName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_bc" + Path.GetExtension(medium.FileName));
		using (Document doc = new Document(medium.FileName))
		{
			try
			{
				// Converting to PDF 1.4 into a discarded stream serves as a check. On a
				// FormatException the pages are copied into a new document that overwrites the
				// source file; any other exception from the check is ignored.
				doc.Convert(new MemoryStream(), PdfFormat.v_1_4, ConvertErrorAction.Delete);
			}
			catch (Exception ex)
			{
				if (ex is FormatException)
				{
					using Document newDoc = new Document();
					foreach (Page page in doc.Pages)
					{
						newDoc.Pages.Add(page);
						page.Dispose();
					}
					newDoc.Save(medium.FileName, SaveFormat.Pdf);
				}
			}
		}
		// The path returned here replaces the medium's file name before the stamping document is
		// opened from it.
		medium.FileName = AddPageMarginsPdf(settings, medium, wfDoc);
		using (MemoryStream output2 = new MemoryStream())
		{
			using (Document pdfDocument = new Document(medium.FileName))
			{
				AddPageToPdf(settings.PageLocation, pdfDocument, medium, wfDoc);
				pdfDocument.Save(output2);
			}
			using Document pdfDocument2 = new Document(output2);
			int firstPage = 0;
			int lastPage = 0;
			// Aspose page indexes start at 1, so EveryPage runs from 1 to Count.
			if (settings.DocumentLocation.Equals(DocumentLocations.FirstPage))
			{
				firstPage = 1;
				lastPage = 1;
			}
			else if (settings.DocumentLocation.Equals(DocumentLocations.EveryPage))
			{
				firstPage = 1;
				lastPage = pdfDocument2.Pages.Count;
			}
			else if (settings.DocumentLocation.ToString().StartsWith("Page"))
			{
				// Takes the page number from the last character of the location's name, so a name
				// ending in 3 stamps only page 3, and only single digits are possible.
				firstPage = Convert.ToInt32(settings.DocumentLocation.ToString().Substring(settings.DocumentLocation.ToString().Length - 1, 1));
				lastPage = firstPage;
			}
			for (int loop = firstPage; loop <= lastPage; loop++)
			{
				// Called once per page, so with a counter placeholder every stamped page can get
				// its own value.
				string outputText = GetNextAnnotationValue(wfDoc, settings, orgAnnotationText, cntrFileName, output);
				MemoryStream ms = new MemoryStream();
				float codeSize = GenerateBarcodeStream(ms, settings, outputText);
				ms.Position = 0L;
				using SKBitmap bitmap = SKBitmap.Decode(ms.ToArray());
				// The decode reads a copy (decoding a stream disposes it), and the stamp reads from the start.
				ms.Position = 0L;
				int pageHeigth = (int)pdfDocument2.Pages[loop].MediaBox.Height;
				int pageWidth = (int)pdfDocument2.Pages[loop].MediaBox.Width;
				// For a portrait page shown at 90 or 270 degrees, width and height are swapped so
				// placement follows the displayed orientation.
				if ((pdfDocument2.Pages[loop].Rotate == Rotation.on90 || pdfDocument2.Pages[loop].Rotate == Rotation.on270) && !pdfDocument2.Pages[loop].PageInfo.IsLandscape)
				{
					pageWidth = (int)pdfDocument2.Pages[loop].MediaBox.Height;
					pageHeigth = (int)pdfDocument2.Pages[loop].MediaBox.Width;
				}
				// 2.8346457 is points per millimetre (72 / 25.4); an A4 height of 842 pt gives
				// about 297 mm.
				float pageHeightMm = pageHeigth / 2.8346457f;
				float pageWidthMm = pageWidth / 2.8346457f;
				MemoryStream rotatedBarcodeStream = null;
				ImageStamp imageStamp;
				if (settings.Rotation > 0)
				{
					rotatedBarcodeStream = RotatePng(ms, settings.Rotation);
					imageStamp = new ImageStamp(rotatedBarcodeStream);
				}
				else
				{
					rotatedBarcodeStream = ms;
					imageStamp = new ImageStamp(ms);
				}
				float barcodeH = 0f;
				float barcodeW;
				if (settings.Rotation == 90 || settings.Rotation == 270)
				{
					// This reads settings.Width after GenerateBarcodeStream may have reset it to
					// 0. Height in mm plus margins (and 8.8 mm when code text is shown) becomes
					// the width under 90/270 rotation. The other side follows the unrotated
					// bitmap's aspect ratio.
					barcodeW = settings.Height + ((settings.Width == 0f) ? (codeSize + ((settings.CodeLocation == CodeLocation.None) ? 0f : 8.8f)) : 0f);
					barcodeH = barcodeW / (float)bitmap.Height * (float)bitmap.Width;
				}
				else
				{
					// Example: Height 10, Width 0, non-QR margins 2 and 2 and no code text give 14
					// mm; a 300x100 pixel bitmap then gives a 42 mm width.
					barcodeH = settings.Height + ((settings.Width == 0f) ? (codeSize + ((settings.CodeLocation == CodeLocation.None) ? 0f : 8.8f)) : 0f);
					barcodeW = barcodeH / (float)bitmap.Height * (float)bitmap.Width;
				}
				// pageWidth / pageWidthMm equals 2.8346457, so LocX in millimetres becomes points
				// from the left edge.
				float barcodeXPoint = pageWidth / pageWidthMm * settings.LocX;
				float barcodeWidth = pageWidth / pageWidthMm * (settings.LocX + barcodeW);
				// LocY is measured from the top but PDF coordinates start at the bottom. With a
				// 297.04 mm page, LocY 10 and a 14 mm barcode, the bottom sits at 273.04 mm (about
				// 774 pt) and the stamp is about 39.7 pt tall.
				float barcodeYPoint = pageHeightMm - settings.LocY - barcodeH;
				float barcodeHeight = pageHeightMm - settings.LocY;
				float barcodeYPoint2 = barcodeYPoint * (float)(pageHeigth / pageHeightMm);
				float barcodeHeight2 = barcodeHeight * ((float)pageHeigth / pageHeightMm);
				Page page2 = pdfDocument2.Pages[loop];
				imageStamp.XIndent = barcodeXPoint;
				imageStamp.YIndent = barcodeYPoint2;
				imageStamp.Height = barcodeHeight2 - barcodeYPoint2;
				imageStamp.Width = barcodeWidth - barcodeXPoint;
				imageStamp.Opacity = 1.0;
				page2.AddStamp(imageStamp);
			}
			// The source file is not overwritten here; only the _bc copy receives the stamps.
			pdfDocument2.Save(outputPdfpath);
		}
		medium.FileName = outputPdfpath;
	}

	private int GenerateBarcodeStream(Stream ms, BarcodeAnnotationSettings settings, string barcodeText)
	{
		int marginsHeigth = 0;
		if (settings.BarcodeType == AnnotationBarcodeTypes.Code128 || settings.BarcodeType == AnnotationBarcodeTypes.DataMatrix || settings.BarcodeType == AnnotationBarcodeTypes.Pdf417 || settings.BarcodeType == AnnotationBarcodeTypes.Qr)
		{
			settings.Width = 0f;
		}
		using BarcodeGenerator generator = new BarcodeGenerator(settings.BarcodeTypeConversionAspose, barcodeText);
		float scaleFactor = 0.8f;
		generator.Parameters.AutoSizeMode = AutoSizeMode.None;
		generator.Parameters.Resolution = settings.Resolution;
		generator.Parameters.RotationAngle = 0f;
		generator.Parameters.ImageHeight.Millimeters = settings.Height;
		// Bars take 80% of the image height, and the same 0.8 factor scales the padding.
		generator.Parameters.Barcode.BarHeight.Millimeters = settings.Height * scaleFactor;
		generator.Parameters.Barcode.CodeTextParameters.Alignment = settings.CodeTextAlignment;
		generator.Parameters.Barcode.CodeTextParameters.Location = settings.CodeLocation;
		generator.Parameters.Barcode.Pdf417.AspectRatio = 2f;
		float marginsFactor = 0f;
		if (settings.BarcodeType == AnnotationBarcodeTypes.Qr)
		{
			// QR padding is scaled at half the factor, and its returned margin height uses half of
			// each margin, truncated. For example, MarginTop 3 and MarginBottom 2 give 2.
			marginsFactor = scaleFactor / 2f;
			marginsHeigth = (int)((float)settings.MarginTop / 2f + (float)settings.MarginBottom / 2f);
		}
		else
		{
			marginsFactor = scaleFactor;
			marginsHeigth = settings.MarginTop + settings.MarginBottom;
		}
		generator.Parameters.Barcode.Padding.Left.Millimeters = (float)settings.MarginLeft * marginsFactor;
		generator.Parameters.Barcode.Padding.Right.Millimeters = (float)settings.MarginRight * marginsFactor;
		generator.Parameters.Barcode.Padding.Bottom.Millimeters = (float)settings.MarginBottom * marginsFactor;
		generator.Parameters.Barcode.Padding.Top.Millimeters = (float)settings.MarginTop * marginsFactor;
		generator.Parameters.CaptionAbove.Visible = false;
		generator.Parameters.CaptionBelow.Visible = false;
		// This first rendering only provides the pixel height used for resizing in the fixed-width
		// branch.
		Bitmap bm = generator.GenerateBarCodeImage();
		if (settings.Width == 0f)
		{
			generator.Save(ms, BarCodeImageFormat.Png);
		}
		else
		{
			generator.Parameters.AutoSizeMode = AutoSizeMode.Nearest;
			// For a fixed width, the image is regenerated with Nearest auto-size. The height is
			// set from the first rendering's pixel height and the width is scaled by the ratio of
			// that height to settings.Height.
			generator.Parameters.ImageHeight.Millimeters = bm.Height;
			generator.Parameters.ImageWidth.Millimeters = settings.Width * ((float)bm.Height / settings.Height);
			generator.Save(ms, BarCodeImageFormat.Png);
		}
		// Returns margin height in millimetres, not the image size; the caller adds it to the
		// stamp height when the width is not fixed.
		return marginsHeigth;
	}

	/// <summary>
	/// Rotate a PNG stream by 90/180/270 degrees. 
	/// Output canvas is sized appropriately.
	/// </summary>
	private static MemoryStream RotatePng(Stream source, int rotation)
	{
		// Brings any integer into 0 to 359, so -90 becomes 270 and 450 becomes 90; 0 and 360 fall
		// to the exception.
		int normalizedRotation = (rotation % 360 + 360) % 360;
		switch (normalizedRotation)
		{
		case 90:
		case 180:
		case 270:
			break;
		default:
			throw new Exception("Unhandled rotation: " + rotation);
		}
		// The caller's stream may already have been read to its end, so decoding restarts from the
		// beginning.
		source.Position = 0L;
		using SKBitmap original = SKBitmap.Decode(source);
		int newWidth = ((normalizedRotation == 90 || normalizedRotation == 270) ? original.Height : original.Width);
		int newHeight = ((normalizedRotation == 90 || normalizedRotation == 270) ? original.Width : original.Height);
		using SKSurface surface = SKSurface.Create(new SKImageInfo(newWidth, newHeight, original.ColorType, original.AlphaType));
		SKCanvas canvas = surface.Canvas;
		canvas.Clear(SKColors.Transparent);
		switch (normalizedRotation)
		{
		case 90:
			// Each translate moves the origin so that, after rotating about it, the drawn bitmap
			// lands inside the resized canvas instead of off its edge.
			canvas.Translate(newWidth, 0f);
			canvas.RotateDegrees(90f);
			break;
		case 180:
			canvas.Translate(newWidth, newHeight);
			canvas.RotateDegrees(180f);
			break;
		case 270:
			canvas.Translate(0f, newHeight);
			canvas.RotateDegrees(270f);
			break;
		}
		canvas.DrawBitmap(original, 0f, 0f);
		using SKImage image = surface.Snapshot();
		using SKData encodedData = image.Encode(SKEncodedImageFormat.Png, 100);
		MemoryStream ms = new MemoryStream();
		encodedData.SaveTo(ms);
		// Rewound so ImageStamp reads the PNG from its first byte.
		ms.Position = 0L;
		return ms;
	}
}
