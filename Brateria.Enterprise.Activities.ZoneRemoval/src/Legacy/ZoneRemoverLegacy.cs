/*
 * Marks or erases the zones found by extraction on a document's single PDF medium and points the
 * medium at the rewritten file. Execute runs EraseFields for each export document that has
 * extraction results, in parallel. EraseFields gathers each alternative's line as a zone, removes
 * those zones from the OCR pages, and then calls AnnotateZonesPdf in mark-only mode or
 * EraseZonesPdf otherwise. Both PDF routines either edit the whole file at once or split it into
 * one temporary PDF per page, handle each page by a recursive call in parallel, and merge the
 * results. GeneratePreviews builds a grey-bordered preview through AnnotateZonesPdf, and the
 * remaining methods find text and image regions, compare text positions and write zone locations
 * to JSON.
 */
using Aspose.Pdf;
using Aspose.Pdf.Annotations;
using Aspose.Pdf.Devices;
using ImageMagick;
using ImageMagick.Drawing;
using Brateria.Enterprise.Activities.ZoneRemoval.Common;
using Brateria.Enterprise.Activities.ZoneRemoval.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Pdf.Text;
using TextFragmentAbsorber = Aspose.Pdf.Text.TextFragmentAbsorber;
using TextFragmentCollection = Aspose.Pdf.Text.TextFragmentCollection;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Legacy
{
  /// <summary>
  /// Holds the progress sink, process id and cancellation token for one run; all output files are
  /// written next to the input medium and carry a suffix.
  /// </summary>
  class ZoneRemoverLegacy
  {
    /// <summary>
    /// Not readonly because GeneratePreviews swaps in a reporter that discards messages, and that
    /// reporter stays for every later call on this instance.
    /// </summary>
    private IProgress<ProgressMessage> _progress;
    private readonly CancellationToken _ct;
    /// <summary>
    /// Stamped on progress messages as their process id, except the ignored-document error in
    /// EraseFields, which uses the process's own id.
    /// </summary>
    private readonly int _processId;

    /// <summary>
    /// Creates a new zone remover
    /// </summary>
    /// <param name="progress"></param>
    /// <param name="processId"></param>
    /// <param name="ct"></param>
    public ZoneRemoverLegacy(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
      _progress = progress;
      _processId = processId;
      _ct = ct;
    }

    /// <summary>
    /// Erases all the zones from a documeny and creates modified destination documents
    /// </summary>
    /// <param name="docProcess"></param>     
    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
      // baseSettings must be a ZoneRemovalSettings; otherwise the cast yields null and reading
      // MaxDegreeOfParallelism two lines down throws a NullReferenceException.
      var settings = baseSettings as ZoneRemovalSettings;

      // Documents without extraction results are skipped, since EraseFields reads
      // ExtractionResults.Results without a null check.
      var docs = docProcess.CurrentExportDocuments.Where(p => p.ExtractionResults != null);

      ParallelOptions options = new ParallelOptions();
      // Zero or a negative setting becomes -1, which Parallel.ForEach treats as no limit; for
      // example 0 gives -1 and 4 gives 4.
      options.MaxDegreeOfParallelism = settings.MaxDegreeOfParallelism <= 0 ? -1 : settings.MaxDegreeOfParallelism;
      // Each document is handled on its own worker, and exceptions rethrown by EraseFields come
      // out of Parallel.ForEach wrapped in an AggregateException.
      Parallel.ForEach(docs, options, doc =>
      {
        EraseFields(settings, doc, pop, docProcess);
      });
      // Reaching this line means no document threw, so the result is true whenever the method
      // returns.
      return true;
    }

    /// <summary>
    /// Returns the path of a "_rzp.pdf" preview with grey outlines and labels for each zone whose
    /// alternative reaches the chosen confidence; validConfLevel 0 uses the upper validation bound,
    /// 1 the lower bound, and any other value keeps every alternative.
    /// </summary>
    public string GeneratePreviews(WorkflowDocument doc, int validConfLevel)
    {
      // Progress messages from the preview run are dropped, and this reporter replaces the one
      // given to the constructor for the rest of this instance's life.
      _progress = new ConsoleProgress<ProgressMessage>(data => { });
      // Fixed preview settings: grey border, mark-only mode and at most three pages handled at
      // once if the file is split.
      ZoneRemovalSettings settings = new ZoneRemovalSettings() { BorderColor = ZoneRemovalColors.Grey, MaxDegreeOfParallelism = 3, ZoneRemovalMode = ZoneRemovalModes.MarkOnlyLegacy };

      // Only a single medium is supported, because zones carry page indexes into one file.
      if (doc.Media.Count != 1) throw new Exception("Zone erasing is not supported for documents with multiple media. Please merge media first.");
      // Upper-cases the extension and strips the dot, so "scan.pdf" becomes "PDF" and "scan.tif"
      // becomes "TIF".
      string ext = Path.GetExtension(doc.Media[0].FileName).ToUpper().Replace(".", "");
      if (!ext.Equals("PDF")) throw new Exception("Zone removal can only be applied to PDF");
      //Annotate the zones and add text affected into them

      List<RemovalZone> zones = new List<RemovalZone>();
      foreach (var extResult in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
      {
        // With validConfLevel 0 and an upper bound of 80, an alternative at 75 is skipped; with 1
        // and a lower bound of 50, it is kept.
        var minConfidence = validConfLevel == 0 ? extResult.ValidationMinConfidenceUpper : validConfLevel == 1 ? extResult.ValidationMinConfidenceLower : 0;

        // An alternative with no line, or a line with Left 0, Right 100, Top 0 and Bottom 100,
        // yields no zone.
        foreach (var alternative in extResult.Alternatives.Where(p => p.Line != null && p.Confidence >= minConfidence && (p.Line.Left != 0 || p.Line.Right != 100 || p.Line.Top != 0 || p.Line.Bottom != 100)))
        {
          // Cloning keeps the extraction result's own line from taking on the description text set
          // on the next line.
          var line = ObjectCopier.Clone(alternative.Line);
          // A blank description becomes a single space; text stamps are only made for lines that
          // are not null or white space, so such a zone is outlined but not labelled.
          line.Text = string.IsNullOrWhiteSpace(alternative.DescriptionValue) ? " " : alternative.DescriptionValue;
          zones.Add(new RemovalZone { Line = line, IsPreventZoneShrinking = alternative.IsPreventZoneRemovalShrink });
        }
      }
      if (zones.Any())
      {
        bool isOrgPdf = false;
        // && binds tighter than ||, so a generated medium counts as an original PDF even without
        // an original file name; otherwise the original name must end in ".pdf" in any case.
        if (!string.IsNullOrWhiteSpace(doc.OriginalFileName) && Path.GetExtension(doc.OriginalFileName).Equals(".PDF", StringComparison.InvariantCultureIgnoreCase) || doc.Media[0].IsGenerated) isOrgPdf = true;
        // Passing true as the last argument makes AnnotateZonesPdf draw labels even though the
        // mode is mark-only.
        return AnnotateZonesPdf(settings, zones, doc.Media[0], isOrgPdf, true);
      }
      else
      {
        bool isOrgPdf = false;
        if (!string.IsNullOrWhiteSpace(doc.OriginalFileName) && Path.GetExtension(doc.OriginalFileName).Equals(".PDF", StringComparison.InvariantCultureIgnoreCase) || doc.Media[0].IsGenerated) isOrgPdf = true;
        return AnnotateZonesPdf(settings, zones, doc.Media[0], isOrgPdf, true);
      }
    }
    /// <summary>
    /// Erases all zones of the document from its media
    /// </summary>
    /// <param name="settings"></param>
    /// <param name="doc"></param>
    /// <param name="pop"></param>
    /// <param name="docProcess"></param>
    private void EraseFields(ZoneRemovalSettings settings, WorkflowDocument doc, IFieldPopulator pop, IDocumentProcess docProcess)
    {
      // Reported before any checks, so a document that then fails the media or extension checks
      // still shows this message.
      _progress.Report(new ProgressMessage("Removing zones from document " + doc.StoredName, _processId, ProgressTypes.Normal));

      // Same preconditions as GeneratePreviews: exactly one medium, and its file must have a PDF
      // extension.
      if (doc.Media.Count != 1) throw new Exception("Zone erasing is not supported for documents with multiple media. Please merge media first.");
      string ext = Path.GetExtension(doc.Media[0].FileName).ToUpper().Replace(".", "");
      if (!ext.Equals("PDF")) throw new Exception("Zone removal can only be applied to PDF");
      //Annotate the zones and add text affected into them

      List<RemovalZone> zones = new List<RemovalZone>();
      // Unlike GeneratePreviews, every alternative's line is taken regardless of confidence; the
      // same clone and placeholder-text rules apply.
      foreach (var extResult in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
      {
        foreach (var alternative in extResult.Alternatives.Where(p => p.Line != null && (p.Line.Left != 0 || p.Line.Right != 100 || p.Line.Top != 0 || p.Line.Bottom != 100)))
        {
          var line = ObjectCopier.Clone(alternative.Line);
          line.Text = string.IsNullOrWhiteSpace(alternative.DescriptionValue) ? " " : alternative.DescriptionValue;
          zones.Add(new RemovalZone { Line = line, IsPreventZoneShrinking = alternative.IsPreventZoneRemovalShrink });
        }
      }
      if (zones.Any())
      {
        foreach (var ocrResult in doc.Media[0].OcrResults)
        {
          foreach (var page in ocrResult.Pages)
          {
            // The zones are removed from every OCR page before the file is rewritten, so the OCR
            // results are changed even if the file work below throws.
            page.RemoveZones(zones.Select(p => p.Line).ToList());
          }
        }


        //Erase the zones and save file
        bool isOrgPdf = false;
        // Decides whether the PDF routines always split the file into pages; see AnnotateZonesPdf
        // for how this flag enters the split condition.
        if (!string.IsNullOrWhiteSpace(doc.OriginalFileName) && Path.GetExtension(doc.OriginalFileName).Equals(".PDF", StringComparison.InvariantCultureIgnoreCase) || doc.Media[0].IsGenerated) isOrgPdf = true;

        try
        {
          if (Path.GetExtension(doc.Media[0].FileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
          {
            if (settings.ZoneRemovalMode == ZoneRemovalModes.MarkOnlyLegacy)
            {
              // The medium's FileName is replaced by the new file's path, so later steps read the
              // annotated "_rzp.pdf" and not the input.
              doc.Media[0].FileName = AnnotateZonesPdf(settings, zones, doc.Media[0], isOrgPdf);
            }
            else
            {
              // Any mode other than MarkOnlyLegacy takes the redaction path, which writes a
              // "_rz.pdf" file.
              doc.Media[0].FileName = EraseZonesPdf(settings, zones, doc.Media[0], isOrgPdf);
            }

          }
          else
          {
            //Images
            doc.Media[0].FileName = EraseZonesImage(settings, zones.Select(p => p.Line).ToList(), doc.Media[0].FileName);
          }
        }
        catch (Exception ex)
        {
          //add to the ignoreddocument list

          if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
          {
            // The failure is swallowed only if the export set holds some other document; the
            // failing document is marked as an error and processing goes on, and otherwise the
            // exception is rethrown.
            if (docProcess.AllExportDocuments.Any(p => p != doc))
            {
              // The state and note let later workflow steps leave this document out.
              doc.DocumentState.State = DocumentState.DocumentStates.Error;
              doc.DocumentState.Note = ex.Message;
              _progress.Report(new ProgressMessage("Error processing file: " + doc.Media[0].FileName + ". File will be ignored from further processing. Message: " + ex.Message, docProcess.ProcessId, ProgressTypes.Error));
            }
            else
              throw;

          }
          else
          {

            // When error documents are not ignored, the message carries the stack trace and the
            // exception is rethrown to Execute's Parallel.ForEach.
            _progress.Report(new ProgressMessage($"Error processing doc '{doc.Media[0].FileName}' : {ex.Message} {ex.StackTrace}", _processId, ProgressTypes.Error));

            throw;
          }

        }
      }
      // Reached only when no exception escaped, including documents that had no zones.
      _progress.Report(new ProgressMessage("Finished removing zones from document " + doc.StoredName, _processId, ProgressTypes.Normal));

    }
    /// <summary>
    /// Converts the <see cref="ZoneRemovalColors"/> to to <see cref="Aspose.Pdf.Color"/>
    /// </summary>
    /// <param name="color"></param>
    /// <returns></returns>
    private Aspose.Pdf.Color GetAsposeColor(ZoneRemovalColors color)
    {
      // Maps the settings color to a PDF color; Grey and DarkGrey are built from RGB values, and
      // None or any other value reaches the exception.
      switch (color)
      {
        case ZoneRemovalColors.Black:
          return Aspose.Pdf.Color.Black;
        case ZoneRemovalColors.Blue:
          return Aspose.Pdf.Color.Blue;
        case ZoneRemovalColors.Green:
          return Aspose.Pdf.Color.Green;
        case ZoneRemovalColors.Grey:
          return Aspose.Pdf.Color.FromArgb(191, 191, 191);
        case ZoneRemovalColors.Orange:
          return Aspose.Pdf.Color.Orange;
        case ZoneRemovalColors.Red:
          return Aspose.Pdf.Color.Red;
        case ZoneRemovalColors.White:
          return Aspose.Pdf.Color.White;
        case ZoneRemovalColors.Yellow:
          return Aspose.Pdf.Color.Yellow;
        case ZoneRemovalColors.DarkGrey:
          return Aspose.Pdf.Color.FromArgb(165, 165, 166);
        default:
          throw new Exception("Unhandled zone removal color: " + color.ToString());
      }
    }
    /// <summary>
    /// Draws the rectangles and adds text to pdf media
    /// </summary>
    /// <param name="settings"></param>
    /// <param name="zones"></param>
    /// <param name="medium"></param>
    internal string AnnotateZonesPdf(ZoneRemovalSettings settings, List<RemovalZone> zones, Medium medium, bool isOrgPdf, bool isZoneSelectionPreview = false)
    {
      // The output sits next to the input with "_rzp" added, for example "/in/a.pdf" becomes
      // "/in/a_rzp.pdf"; a second run on the same input overwrites it.
      var outFile = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_rzp.pdf");

      // True only on the first attempt; after a failure it is set to false, so retries no longer
      // dispose each page after processing it.
      bool saystry = true;
      int attempts = 0;
      // Retry loop: each failure is reported and retried, and after the fourth failure attempts
      // becomes 4, which is more than 3, so the exception is rethrown.
      while (true)
      {
        try
        {
          // Distinct 0-based page indexes that carry at least one zone.
          var pages = zones.Select(p => p.Line.PageIndex).Distinct().ToList();

          List<TextStampZone> textStamps = new List<TextStampZone>();
          int totExportZoneFrag = 0;

          // Counts pages with more than 15 zones; if more than 20 such pages exist, the file is
          // split into single pages.
          foreach (var p in pages)
          {
            if (zones.Count(q => q.Line.PageIndex == p) > 15)
            {
              totExportZoneFrag++;

            }
          }

          bool anyRotate = false;
          // Opens the file once just to see whether any page has a rotation set; the first rotated
          // page ends the scan.
          using (Aspose.Pdf.Document doc = new Aspose.Pdf.Document(medium.FileName))
            foreach (var page in doc.Pages)
            {
              if (page.Rotate != Rotation.None)
              {
                anyRotate = true;
                break;
              }
            }
          // Splits per page if any page is rotated, more than 20 pages each hold over 15 zones,
          // zones span more than 4 pages with more than 50 zones in total, or the caller flagged
          // an original PDF; for example 5 pages with 51 zones split, while 4 pages with 200 zones
          // do not.
          if (anyRotate || totExportZoneFrag > 20 || (pages.Count > 4 && zones.Count > 50) || isOrgPdf)
          {
            // Maps each 0-based page index to the path of its one-page temporary PDF, and later to
            // that page's processed output.
            Dictionary<int, string> dict = new Dictionary<int, string>();

            List<Aspose.Pdf.Document> docs = new List<Aspose.Pdf.Document>();
            using (Document doc = new Document(medium.FileName))
            {
              // Aspose page collections are 1-based, so page i here matches zone page index i - 1.
              for (int i = 1; i <= doc.Pages.Count; i++)
              {
                // Rotated pages are rendered to a raster image and rebuilt as an unrotated image
                // page instead of being copied.
                if (doc.Pages[i].Rotate != Rotation.None)
                {
                  TiffDevice tiffDevice = null;
                  //as pdf with annotations is rotated in default settings, we need to convert it to tiff and back to pdf
                  string tiffFile = medium.FileName + "_" + i + ".tif";
                  //Aspose Doc convert to tiff
                  tiffDevice = new TiffDevice(new Aspose.Pdf.Devices.Resolution(900));
                  // Renders only page i at a resolution of 900 into a TIFF beside the input file.
                  tiffDevice.Process(doc, i, i, tiffFile);
                  using (Aspose.Pdf.Document tiffAsPdf = new Aspose.Pdf.Document())
                  {
                    //Make pdf with the tiff image
                    Page page = tiffAsPdf.Pages.Add();
                    using (FileStream fs = new FileStream(tiffFile, FileMode.Open, FileAccess.Read))
                    {
                      Byte[] bytes = new Byte[fs.Length];
                      // Reads the whole TIFF into memory; Convert.ToInt32 throws if the file
                      // length exceeds Int32.MaxValue.
                      fs.ReadExactly(bytes, 0, Convert.ToInt32(fs.Length));
                      using (MemoryStream outStream = new MemoryStream(bytes))
                      {
                        //Check tiff dimension
                        int tiffW;
                        int tiffH;
                        // SkiaSharp only reads the pixel size; if the codec cannot be created,
                        // width and height fall back to 0.
                        using (var codec = SKCodec.Create(outStream))
                        {
                          tiffW = codec?.Info.Width ?? 0;
                          tiffH = codec?.Info.Height ?? 0;

                          //Write the pdf with dimension same as the tiff image
                          page.PageInfo.Margin.Bottom = 0;
                          page.PageInfo.Margin.Top = 0;
                          page.PageInfo.Margin.Left = 0;
                          page.PageInfo.Margin.Right = 0;
                          Aspose.Pdf.Image _image = new Aspose.Pdf.Image();
                          // Pixel size divided by 96, then times 25.4 and 2.834; for 9000 pixels
                          // that is 9000 / 96 * 25.4 = 2381.25, times 2.834 gives about 6748.5.
                          var iWidth = tiffW / 96.0 * 25.4;
                          var iHeight = tiffH / 96.0 * 25.4;
                          iWidth *= 2.834;
                          iHeight *= 2.834;
                          double pageWidth = 0;
                          double pageHeight = 0;
                          // A wider-than-tall image gets an A2 page with width and height swapped,
                          // that is, landscape.
                          if (iWidth > iHeight)
                          {
                            pageHeight = Aspose.Pdf.PageSize.A2.Width;
                            pageWidth = Aspose.Pdf.PageSize.A2.Height;
                          }
                          else
                          {
                            pageHeight = Aspose.Pdf.PageSize.A2.Height;
                            pageWidth = Aspose.Pdf.PageSize.A2.Width;
                          }
                          tiffAsPdf.PageInfo.Height = pageHeight;
                          tiffAsPdf.PageInfo.Width = pageWidth;
                          // Shrinks the computed size to the page while keeping the aspect ratio,
                          // first by height and then by width; for example 6748.5 wide on a
                          // narrower A2 width w gives height scaled by w / 6748.5.
                          if (iHeight > pageHeight)
                          {
                            iWidth = iWidth / iHeight * pageHeight;
                            iHeight = pageHeight;
                          }
                          if (iWidth > pageWidth)
                          {
                            iHeight = iHeight / iWidth * pageWidth;
                            iWidth = pageWidth;
                          }
                          page.PageInfo.Width = pageWidth;
                          page.PageInfo.Height = pageHeight;
                          page.Paragraphs.Add(_image);
                          // The image takes its data from the in-memory stream, which must stay
                          // open until the save below has read it.
                          _image.ImageStream = outStream;
                          // The rebuilt page is saved under the same "_<i>.pdf" name a copied page
                          // would use, so the merge step treats both kinds alike.
                          tiffAsPdf.Save(medium.FileName + "_" + i + ".pdf");
                          outStream.Close();
                        }

                      }
                    }
                    // The TIFF is only needed to build the image page and is removed once that
                    // page is saved.
                    File.Delete(tiffFile);
                  }
                  // Stored under the 0-based index so zone page indexes select it directly.
                  dict.Add(i - 1, medium.FileName + "_" + i + ".pdf");
                  // Skips the plain page copy below, which is only for pages without rotation.
                  continue;
                }
                using (Aspose.Pdf.Document newDoc = new Aspose.Pdf.Document())
                {
                  // Unrotated pages are copied as they are into a new one-page document.
                  newDoc.Pages.Add(doc.Pages[i]);
                  newDoc.Save(medium.FileName + "_" + i + ".pdf");
                  dict.Add(i - 1, medium.FileName + "_" + i + ".pdf");
                }
              }
            }


            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = settings.MaxDegreeOfParallelism <= 0 ? -1 : settings.MaxDegreeOfParallelism;

            // The loop runs over a copy so that entries of dict can be replaced with output paths
            // while it is being enumerated.
            var tdict = ObjectCopier.Clone(dict);
            Parallel.ForEach(tdict, options, kv =>
            {
              List<RemovalZone> tzone = new List<RemovalZone>();
              // Zones for this page are cloned and moved to page index 0, because the temporary
              // file has only one page.
              foreach (var zone in zones.Where(p => p.Line.PageIndex == kv.Key))
              {
                var tstzone = ObjectCopier.Clone(zone);
                tstzone.Line.PageIndex = 0;
                tzone.Add(tstzone);
              }
              // Pages without zones keep their temporary file, which is merged unchanged.
              if (tzone.Count > 0)
              {
                // Copies the medium's flags to a medium for the one-page file; with isOrgPdf false
                // and a single page, the recursive call splits again only if that page still
                // reports a rotation.
                var tmedium = new Medium(kv.Value) { IsGenerated = medium.IsGenerated, IsOriginalPdfTagged = medium.IsOriginalPdfTagged, IsZonesUpdated = medium.IsZonesUpdated, IsForceHighQualityValidationImages = medium.IsForceHighQualityValidationImages, IsForceStandardTextExtraction = medium.IsForceStandardTextExtraction, IsPreventPdfGeneration = medium.IsPreventPdfGeneration};
                // The recursive call writes "<temp>_rzp.pdf"; its path replaces the entry and the
                // input temporary file is deleted.
                dict[kv.Key] = AnnotateZonesPdf(settings, tzone, tmedium, false, isZoneSelectionPreview);
                File.Delete(kv.Value);
              }
            });
            // Merges in key order, starting from page 0 and appending pages 1 to Count - 1; this
            // relies on the keys being exactly 0 to Count - 1.
            using (Aspose.Pdf.Document newDoc = new Aspose.Pdf.Document(dict[0]))
            {
              int cnt = 1;
              for (; cnt < dict.Count; cnt++)
              {
                _progress?.Report(new ProgressMessage("Adding file: " + Path.GetFileName(dict[cnt]), _processId, ProgressTypes.Normal));
                Aspose.Pdf.Document tzdoc = new Aspose.Pdf.Document(dict[cnt]);
                docs.Add(tzdoc);
                newDoc.Pages.Add(tzdoc.Pages);
              }
              newDoc.Save(outFile);
            }
            // The appended documents are disposed only after the merged file is saved, since their
            // pages were added to it.
            docs.ForEach(p => p.Dispose());
            // Every path left in dict, whether unchanged copies or processed pages, is deleted
            // once the merged file exists.
            foreach (var kv in dict)
            {
              File.Delete(kv.Value);
            }

          }
          else
          {


            using (Aspose.Pdf.Document doc = new Aspose.Pdf.Document(medium.FileName))
            {
              foreach (var iPage in pages)
              {
                // MediaBox sizes in points turn the zone fractions into page coordinates.
                double pageWidth = doc.Pages[iPage + 1].MediaBox.Width;
                double pageHeight = doc.Pages[iPage + 1].MediaBox.Height;

                // Existing annotations on pages that have zones are dropped before the new
                // outlines are added.
                doc.Pages[iPage + 1].Annotations.Clear();
                if (doc.Pages[iPage + 1].Rotate != Rotation.None) throw new Exception("Page rotation is not implemented");

                foreach (var zone in zones.Where(p => p.Line.PageIndex == iPage))
                {
                  var line = zone.Line;

                  // A zone counts as relative when all four values are at most 1; otherwise they
                  // are treated as percentages of the page.
                  bool isRelative = line.Left <= 1 && line.Top <= 1 && line.Width <= 1 && line.Height <= 1;
                  double left, top, width, height;

                  left = Math.Max(line.Left, 0);
                  top = Math.Max(line.Top, 0);
                  width = line.Width;
                  height = line.Height;
                  if (isRelative)
                  {
                    left = Math.Max(line.Left, 0);
                    top = Math.Max(line.Top, 0);
                    width = line.Width;
                    height = line.Height;
                    height = Math.Min(height, 1 - top);
                    width = Math.Min(width, 1 - left);
                  }
                  else
                  {
                    // Percentages are clipped so the zone stays on the page and are then turned
                    // into fractions; Left 10, Top 20, Width 30, Height 5 become 0.10, 0.20, 0.30
                    // and 0.05.
                    height = (Math.Min(height, 100 - top) / 100);
                    width = (Math.Min(width, 100 - left) / 100);
                    left = left / 100;
                    top = top / 100;
                  }

                  double left1, top1, right1, bottom1;

                  // PDF coordinates start at the bottom left, so the top edge is flipped; on a 600
                  // by 800 page the zone above gives left 60, right 240, top 640 and bottom 600.
                  left1 = (pageWidth * left);
                  bottom1 = ((pageHeight) * (1 - top - height));
                  right1 = ((pageWidth) * (left + width));
                  top1 = (pageHeight * (1 - top));

                  // Zones with the single-space placeholder text get no text stamp.
                  if (!string.IsNullOrWhiteSpace(line.Text))
                  {
                    textStamps.Add(new TextStampZone { Text = line.Text, Llx = left1, Lly = bottom1, Ury = top1, Urx = right1, PageIndex = iPage + 1 });
                  }

                  if (settings.BorderColor != ZoneRemovalColors.None)
                  {
                    // In mark-only mode the outline grows by one point on each side so it
                    // surrounds the zone instead of touching its edge.
                    int dia = 0;
                    if (settings.ZoneRemovalMode == ZoneRemovalModes.MarkOnlyLegacy) dia = 1;
                    SquareAnnotation sq = new SquareAnnotation(doc.Pages[iPage + 1], new Aspose.Pdf.Rectangle(left1 - dia, bottom1 - dia, right1 + dia, top1 + dia, true))
                    {
                      Color = GetAsposeColor(settings.BorderColor),
                      Opacity = 1,
                      ZIndex = -1000
                    };

                    // A one-point border; the square is added at ZIndex -1000.
                    sq.Border = new Aspose.Pdf.Annotations.Border(sq) { Width = 1 };
                    doc.Pages[iPage + 1].Annotations.Add(sq);
                  }

                }
              }
              // Counts pages from 1, matching the 1-based PageIndex stored in each text stamp
              // zone.
              int pageIndex = 0;
              var font = FontRepository.FindFont("Arial");
              foreach (Page page in doc.Pages)
              {
                pageIndex++;
                // In mark-only mode text is stamped only for previews; every other mode stamps it.
                if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy || isZoneSelectionPreview)
                {
                  foreach (var textStamp in textStamps.Where(p => p.PageIndex == pageIndex))
                  {

                    TextStamp stamp = new TextStamp(textStamp.Text);
                    stamp.Background = false;
                    stamp.Opacity = 1;
                    // Width is the zone width less 3 points, capped at 3 points per character; a
                    // 180-point zone with "Invoice" (7 characters) gives min(177, 21) = 21.
                    stamp.Width = Math.Min(textStamp.Urx - textStamp.Llx - 3, textStamp.Text.Length * 3); // min((Urx-Llx-3), text length)
                    // Height is the zone height less 2 points, capped at 4; a 40-point zone gives
                    // 4.
                    stamp.Height = Math.Min(textStamp.Ury - textStamp.Lly - 2, 4);
                    stamp.Scale = false;
                    stamp.TreatYIndentAsBaseLine = false;
                    stamp.XIndent = textStamp.Llx + 2;
                    // Places the stamp near the top of the zone but not below its bottom; Lly 600
                    // and Ury 640 give max(601, 633) = 633.
                    stamp.YIndent = Math.Max(textStamp.Lly + 1, textStamp.Ury - 5 - 2); // max(Lly+1, Ury-5-2);



                    int size = 5;

                    // Measures the text at size 5 in Arial to see whether it fits in the stamp
                    // width.
                    double cwidth = font.MeasureString(textStamp.Text, size);

                    // Too-wide text or a height under 4 makes the stamp scale; if the height is
                    // also under 2, the width is halved.
                    if (cwidth > stamp.Width || stamp.Height < 4)
                    {
                      stamp.Scale = true;
                      if (stamp.Height < 2)
                      {
                        stamp.Width = stamp.Width / 2;
                      }

                    }
                    // Stamps with a height of 1 or less are dropped; a zone 2.5 points tall gives
                    // height 0.5 and so no label.
                    if (stamp.Height > 1)
                    {
                      stamp.TextState.Font = FontRepository.FindFont("Arial");
                      stamp.TextState.FontSize = size;
                      if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy)
                      {
                        stamp.TextState.ForegroundColor = GetAsposeColor(settings.TextColor);
                      }
                      else if (isZoneSelectionPreview)
                      {
                        // Preview labels are white on the border color and moved up 8 and left 3
                        // points, so they sit near the top-left corner of the outline.
                        stamp.TextState.BackgroundColor = GetAsposeColor(settings.BorderColor);
                        stamp.YIndent += 8;
                        stamp.XIndent -= 3;
                        stamp.TextState.ForegroundColor = Aspose.Pdf.Color.White;
                      }
                      page.AddStamp(stamp);
                    }
                  }
                }

                // Pages are disposed after processing only on the first attempt.
                if (saystry)
                  page.Dispose();
              }
              // The output is saved only after all pages are processed; an exception before this
              // leaves no output from this attempt.
              doc.Save(outFile);
            }
          }
          return outFile;
        }
        catch (Exception ex)
        {
          // Sets the first-attempt flag to false, reports the failure with its stack trace, and
          // counts it toward the four attempts.
          saystry = false;
          _progress?.Report(new ProgressMessage($"Attempt {attempts + 1} failed to process doc '{medium.FileName}' : {ex.Message} {ex.StackTrace}", _processId, ProgressTypes.Error));
          attempts++;
          if (attempts > 3)
            throw;

        }
      }
    }
    /// <summary>
    /// Erases the zones from media (only for PDF so far)
    /// </summary>
    /// <param name="settings"></param>
    /// <param name="zones"></param>
    /// <param name="medium"></param>
    internal string EraseZonesPdf(ZoneRemovalSettings settings, List<RemovalZone> zones, Medium medium, bool isOrgPdf)
    {      
      // Output sits next to the input with "_rz" added, for example "/in/a.pdf" becomes
      // "/in/a_rz.pdf".
      var outFile = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_rz.pdf");

      // True only for the first attempt; retries do not dispose pages, as in AnnotateZonesPdf.
      bool tryAgain = true;
      int attempts = 0;
      while (true)
      {
        try
        {
          var pages = zones.Select(p => p.Line.PageIndex).Distinct().ToList();

          var textStamps = new List<TextStampZone>();
          // Full-size zone boxes that later get filled or outlined squares: zones whose redaction
          // area was shrunk, and every zone in mark-only mode.
          var zonesChanged = new List<TextStampZone>();
          int totExportZoneFrag = 0;
          
          foreach (var p in pages)
          {
            if (zones.Count(q => q.Line.PageIndex == p) > 15)
            {
              totExportZoneFrag++;
              
            }
          }
          bool anyRotate = false;
          using (Aspose.Pdf.Document doc = new Aspose.Pdf.Document(medium.FileName))
            foreach (var page in doc.Pages)
            {
              if (page.Rotate != Rotation.None)
              {
                anyRotate = true;
                break;
              }
            }
          // Same split condition as AnnotateZonesPdf: rotation, many crowded pages, many zones
          // over more than 4 pages, or an original PDF.
          if (anyRotate || totExportZoneFrag > 20 || (pages.Count > 4 && zones.Count > 50) || isOrgPdf)
          {
            // Maps 0-based page index to a one-page temporary file, then to that page's "_rz.pdf"
            // output; rotated pages are rasterized exactly as in AnnotateZonesPdf.
            Dictionary<int, string> dict = new Dictionary<int, string>();

            List<Aspose.Pdf.Document> docs = new List<Aspose.Pdf.Document>();
            using (Document doc = new Document(medium.FileName))
            {
              for (int i = 1; i <= doc.Pages.Count; i++)
              {
                if (doc.Pages[i].Rotate != Rotation.None)
                {
                  TiffDevice tiffDevice = null;             
                  //as pdf with annotations is rotated in default settings, we need to convert it to tiff and back to pdf
                  string tiffFile = medium.FileName + "_" + i + ".tif";
                  //Aspose Doc convert to tiff
                  tiffDevice = new TiffDevice(new Aspose.Pdf.Devices.Resolution(900));
                  tiffDevice.Process(doc, i, i, tiffFile);
                  using (Aspose.Pdf.Document tiffAsPdf = new Aspose.Pdf.Document())
                  {
                    //Make pdf with the tiff image
                    Page page = tiffAsPdf.Pages.Add();
                    using (FileStream fs = new FileStream(tiffFile, FileMode.Open, FileAccess.Read))
                    {
                      Byte[] bytes = new Byte[fs.Length];
                      fs.ReadExactly(bytes, 0, Convert.ToInt32(fs.Length));
                      using (MemoryStream outStream = new MemoryStream(bytes))
                      {
                        //Check tiff dimension
                        int tiffW;
                        int tiffH;
                        using (var codec = SKCodec.Create(outStream))
                        {
                          tiffW = codec?.Info.Width ?? 0;
                          tiffH = codec?.Info.Height ?? 0;

                          //Write the pdf with dimension same as the tiff image
                          page.PageInfo.Margin.Bottom = 0;
                          page.PageInfo.Margin.Top = 0;
                          page.PageInfo.Margin.Left = 0;
                          page.PageInfo.Margin.Right = 0;
                          Aspose.Pdf.Image _image = new Aspose.Pdf.Image();
                          var iWidth = tiffW / 96.0 * 25.4;
                          var iHeight = tiffH / 96.0 * 25.4;
                          iWidth *= 2.834;
                          iHeight *= 2.834;
                          double pageWidth = 0;
                          double pageHeight = 0;
                          if (iWidth > iHeight)
                          {
                            pageHeight = Aspose.Pdf.PageSize.A2.Width;
                            pageWidth = Aspose.Pdf.PageSize.A2.Height;
                          }
                          else
                          {
                            pageHeight = Aspose.Pdf.PageSize.A2.Height;
                            pageWidth = Aspose.Pdf.PageSize.A2.Width;
                          }
                          tiffAsPdf.PageInfo.Height = pageHeight;
                          tiffAsPdf.PageInfo.Width = pageWidth;
                          if (iHeight > pageHeight)
                          {
                            iWidth = iWidth / iHeight * pageHeight;
                            iHeight = pageHeight;
                          }
                          if (iWidth > pageWidth)
                          {
                            iHeight = iHeight / iWidth * pageWidth;
                            iWidth = pageWidth;
                          }
                          page.PageInfo.Width = pageWidth;
                          page.PageInfo.Height = pageHeight;
                          page.Paragraphs.Add(_image);
                          _image.ImageStream = outStream;
                          tiffAsPdf.Save(medium.FileName + "_" + i + ".pdf");
                          outStream.Close();
                        }

                      }
                    }

                    File.Delete(tiffFile);
                  }
                  dict.Add(i - 1, medium.FileName + "_" + i + ".pdf");
                  continue;
                }
                using (Aspose.Pdf.Document newDoc = new Aspose.Pdf.Document())
                {
                  newDoc.Pages.Add(doc.Pages[i]);
                  newDoc.Save(medium.FileName + "_" + i + ".pdf");
                  dict.Add(i - 1, medium.FileName + "_" + i + ".pdf");
                }
              }
            }


            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = settings.MaxDegreeOfParallelism <= 0 ? -1 : settings.MaxDegreeOfParallelism;

            var tdict = ObjectCopier.Clone(dict);
            // Runs the one-page recursion over a copy of the map so entries can be replaced during
            // the loop.
            Parallel.ForEach(tdict, options, kv =>
            {
              List<RemovalZone> tzone = new List<RemovalZone>();
              foreach (var zone in zones.Where(p => p.Line.PageIndex == kv.Key))
              {
                var tstzone = ObjectCopier.Clone(zone);
                tstzone.Line.PageIndex = 0;
                tzone.Add(tstzone);
              }
              if (tzone.Count > 0)
              {
                var tmedium = new Medium(kv.Value) { IsGenerated = medium.IsGenerated, IsOriginalPdfTagged = medium.IsOriginalPdfTagged, IsZonesUpdated = medium.IsZonesUpdated, IsForceHighQualityValidationImages = medium.IsForceHighQualityValidationImages, IsForceStandardTextExtraction = medium.IsForceStandardTextExtraction, IsPreventPdfGeneration = medium.IsPreventPdfGeneration };
                // Each page with zones is redacted by a recursive call with isOrgPdf false, and
                // its input temporary file is removed.
                dict[kv.Key] = EraseZonesPdf(settings, tzone, tmedium, false);
                File.Delete(kv.Value);
              }
            });
            // Merges pages 0 to Count - 1 in key order, then saves to the "_rz.pdf" path and
            // deletes every temporary file.
            using (Aspose.Pdf.Document newDoc = new Aspose.Pdf.Document(dict[0]))
            {
              int cnt = 1;
              for (; cnt < dict.Count; cnt++)
              {
                _progress.Report(new ProgressMessage("Adding file: " + Path.GetFileName(dict[cnt]), _processId, ProgressTypes.Normal));
                Aspose.Pdf.Document tzdoc = new Aspose.Pdf.Document(dict[cnt]);
                docs.Add(tzdoc);
                newDoc.Pages.Add(tzdoc.Pages);
              }
              _progress.Report(new ProgressMessage("Saving merged file", _processId, ProgressTypes.Normal));
              newDoc.Save(outFile);
            }            
            docs.ForEach(p => p.Dispose());
            foreach (var kv in dict)
            {
              File.Delete(kv.Value);
            }
          }
          else
          {
            // Both absorbers are created on first use by the helper methods and then reused for
            // every page through ref.
            TextFragmentAbsorber absorber = null;
            ImagePlacementAbsorber imgPlaceABS = null;
            using (Aspose.Pdf.Document doc = new Aspose.Pdf.Document(medium.FileName))
            {
              foreach (var iPage in pages)
              {
                double pageWidth = doc.Pages[iPage + 1].MediaBox.Width;
                double pageHeight = doc.Pages[iPage + 1].MediaBox.Height;

                doc.Pages[iPage + 1].Annotations.Clear();
                if (doc.Pages[iPage + 1].Rotate != Rotation.None) throw new Exception("Page rotation is not implemented");
                var imageRegions = new List<Rectangle>();

                // Mark-only mode never checks the text layer, so pageHasText stays false there.
                bool pageHasText = settings.ZoneRemovalMode == ZoneRemovalModes.MarkOnlyLegacy ? false : HasPageText(ref absorber, doc.Pages[iPage + 1]);
                // Image regions are collected only for pages that are not generated and have a
                // text layer, since only those zones get the image overlap test.
                if (!medium.IsGenerated && settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy)
                {
                  if (pageHasText)
                  {
                    _progress.Report(new ProgressMessage($"Page {Path.GetFileName(medium.FileName)} - {iPage} has a text layer", _processId, ProgressTypes.Normal));
                    imageRegions = GetPageImageRegions(ref imgPlaceABS, doc.Pages[iPage + 1]);
                  }
                }
                foreach (var zone in zones.Where(p => p.Line.PageIndex == iPage))
                {
                  var line = zone.Line;

                  // Converts the zone to PDF points exactly as AnnotateZonesPdf does: relative or
                  // percent input, clipped to the page, with the top edge flipped.
                  bool isRelative = line.Left <= 1 && line.Top <= 1 && line.Width <= 1 && line.Height <= 1;
                  double left, top, width, height;

                  left = Math.Max(line.Left, 0);
                  top = Math.Max(line.Top, 0);
                  width = line.Width;
                  height = line.Height;
                  if (isRelative)
                  {
                    left = Math.Max(line.Left, 0);
                    top = Math.Max(line.Top, 0);
                    width = line.Width;
                    height = line.Height;
                    height = Math.Min(height, 1 - top);
                    width = Math.Min(width, 1 - left);
                  }
                  else
                  {
                    height = (Math.Min(height, 100 - top) / 100);
                    width = (Math.Min(width, 100 - left) / 100);
                    left = left / 100;
                    top = top / 100;
                  }

                  double left1, top1, right1, bottom1;

                  left1 = (pageWidth * left);
                  bottom1 = ((pageHeight) * (1 - top - height));
                  right1 = ((pageWidth) * (left + width));
                  top1 = (pageHeight * (1 - top));

                  // Text to restamp after redaction, skipping the single-space placeholder.
                  if (!string.IsNullOrWhiteSpace(line.Text))
                  {
                    textStamps.Add(new TextStampZone { Text = line.Text, Llx = left1, Lly = bottom1, Ury = top1, Urx = right1, PageIndex = iPage + 1 });
                  }
                  if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy)
                  {
                    // Starts from the full zone rectangle; it may be shrunk below before the
                    // redaction is made.
                    var aspoRect = new Aspose.Pdf.Rectangle(left1, bottom1, right1, top1, true);

                    bool intersectsWithImages = false;
                    // The overlap test runs only for non-generated text pages where the zone may
                    // be shrunk; on other pages intersectsWithImages stays false.
                    if (!medium.IsGenerated && pageHasText && !zone.IsPreventZoneShrinking)
                    {
                      foreach (var imageRegion in imageRegions)
                      {
                        // Two overlap checks; the second counts rectangles that only share an
                        // edge, for example a zone ending at x = 100 and an image starting at x =
                        // 100.
                        if (aspoRect.IsIntersect(imageRegion))
                        {
                          intersectsWithImages = true;
                          break;
                        }

                        if (aspoRect.LLX <= imageRegion.URX &&
                          aspoRect.URX >= imageRegion.LLX &&
                          aspoRect.URY >= imageRegion.LLY &&
                          aspoRect.LLY <= imageRegion.URY)
                        {
                          intersectsWithImages = true;
                          break;
                        }
                      }
                    }
                    // The redaction area is shrunk for generated media, or for text pages where
                    // the zone does not touch an image, unless the zone forbids shrinking.
                    if (medium.IsGenerated || (pageHasText && !intersectsWithImages))
                    {
                      if (!zone.IsPreventZoneShrinking)
                      {
                        // Keeps the middle third in height and trims the sides by 5.5% and 12% of
                        // the height; a zone 30 points tall loses 10 at top and bottom, 1.65 on
                        // the left and 3.6 on the right.
                        double spaceHeight = (top1 - bottom1) / 3;
                        double spaceWidth = ((top1 - bottom1) * .055);
                        double spaceWidth1 = ((top1 - bottom1) * .12);
                        aspoRect = new Aspose.Pdf.Rectangle(left1 + spaceWidth, bottom1 + spaceHeight, right1 - spaceWidth1, top1 - spaceHeight, true);
                        // The full box is kept so the later square can cover the whole zone around
                        // the smaller redaction.
                        zonesChanged.Add(new TextStampZone { Llx = left1, Lly = bottom1, Ury = top1, Urx = right1, PageIndex = iPage + 1 });
                      }

                    }

                    // The redaction is filled with the fill color; with no border color set, the
                    // border uses the fill color too.
                    RedactionAnnotation redactionAnnotation = new RedactionAnnotation(doc.Pages[iPage + 1], aspoRect)
                    {
                      FillColor = GetAsposeColor(settings.FillColor),
                      BorderColor = settings.BorderColor != ZoneRemovalColors.None ? GetAsposeColor(settings.BorderColor) : GetAsposeColor(settings.FillColor),
                      Color = GetAsposeColor(settings.TextColor),
                      TextAlignment = Aspose.Pdf.HorizontalAlignment.Left
                    };
                    doc.Pages[iPage + 1].Annotations.Add(redactionAnnotation);
                  }
                  else
                  {
                    // Mark-only zones are only outlined later, with no redaction.
                    zonesChanged.Add(new TextStampZone { Llx = left1, Lly = bottom1, Ury = top1, Urx = right1, PageIndex = iPage + 1 });
                  }

                }
              }
              // Second pass over every page: applies redactions, repairs text placement, draws
              // squares, flattens and stamps text.
              int pageIndex = 0;
              var font = FontRepository.FindFont("Arial");
              bool needsPdfA3uc = false;
              foreach (Page page in doc.Pages)
              {
                // Captures the absorber's fragment collection from its last pass before the
                // absorber is reset and run on this page below.
                var fragments = absorber?.TextFragments;
                pageIndex++;
                var font1 = FontRepository.FindFont("Arial");
                if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy)
                {
                  // Walks annotations from last to first and clamps the index on each step,
                  // because applying a redaction can change the annotation count.
                  for (int index = page.Annotations.Count; index >= 1; index--)
                  {
                    index = Math.Min(index, page.Annotations.Count);
                    var redaction = page.Annotations[index] as RedactionAnnotation;
                    if (redaction != null)
                    {

                      // Applies the redaction to the page's content.
                      redaction.Redact();

                      // Outlines redactions only when no zone went into zonesChanged; otherwise
                      // the squares drawn later carry the border.
                      if (!zonesChanged.Any() && settings.FillColor != settings.BorderColor && settings.BorderColor != ZoneRemovalColors.None)
                      {
                        SquareAnnotation sq = new SquareAnnotation(page, redaction.Rect)
                        {
                          Color = GetAsposeColor(settings.BorderColor),
                          Opacity = 0
                        };
                        sq.Border = new Aspose.Pdf.Annotations.Border(sq) { Width = 1 };
                        page.Annotations.Add(sq);
                      }
                    }
                  }
                  if (absorber != null)
                  {
                    // Collects the page's text again after the redactions so it can be compared
                    // with the fragments captured earlier.
                    absorber.Reset();
                    absorber.Visit(page);
                    for(int i = 1;i< absorber.TextFragments.Count;i++) 
                    {
                      TextFragment fr = absorber.TextFragments[i];
                      // First looks for an earlier fragment with the same truncated X and Y, page
                      // and text; an exact match is removed from the earlier list so it cannot
                      // match twice.
                      TextFragment realFragment = fragments.FirstOrDefault(p => (int)p.Position.YIndent == (int)fr.Position.YIndent && (int)p.Position.XIndent == (int)fr.Position.XIndent && p.Page == fr.Page && p.Text.Equals(fr.Text));
                      if (realFragment == null)
                      {
                        // No exact match: looks on the same row for the same text at any X.
                        var realFrg = fragments.Where(p => (int)p.Position.YIndent == (int)fr.Position.YIndent && p.Text.Equals(fr.Text) && p.Page == fr.Page).ToList();
                        bool fixFrg = false;
                        foreach (var rFrg in realFrg)
                        {
                          // X gaps of 1 to 6 count as the same fragment, and for gaps of 2 or 3
                          // the earlier position is copied; X 100.4 against 103.9 truncates to 100
                          // and 103, a gap of 3, so the position is copied.
                          int diff = Math.Abs((int)rFrg.Position.XIndent - (int)fr.Position.XIndent);
                          if (diff == 0)
                          {
                            fixFrg = true;
                          }
                          else if (diff > 0 && diff < 7)
                          {                                
                            if (diff > 1 && diff < 4)                                
                            {
                              fr.Position = rFrg.Position;
                            }
                            fragments.Remove(realFragment);
                            fixFrg = true;
                            break;                                
                          }
                        }
                        if (!fixFrg)
                        {                              
                          // Still unmatched: takes the first same-row fragment with the same text
                          // that lies further right and moves the new fragment to it.
                          realFragment = fragments.FirstOrDefault(p => (int)p.Position.YIndent == (int)fr.Position.YIndent && (int)p.Position.XIndent > (int)fr.Position.XIndent && p.Page == fr.Page && p.Text.Equals(fr.Text));
                          if (realFragment != null && (int)realFragment.Position.XIndent > (int)fr.Position.XIndent)
                          {
                            fr.Position = realFragment.Position;
                            fixFrg = true;
                          }
                        }
                        if (fixFrg)
                        {
                          // For a repaired fragment, other fragments on the same row with an "f"
                          // in the text have their font looked up.
                          absorber.TextFragments.Where(p => p.Text.Contains("f") && (int)p.Position.YIndent == (int)fr.Position.YIndent && p.Page == fr.Page && !((int)p.Position.XIndent == (int)fr.Position.XIndent)).ToList().ForEach(p =>
                          {
                            bool changed = false;
                            try
                            {
                              // Looks up the fragment's font by name whenever it differs from the
                              // last font found; an exception from the lookup leaves changed
                              // false.
                              if (font1 != null && font1.FontName != p.TextState.Font.FontName)
                              {
                                font1 = FontRepository.FindFont(p.TextState.Font.FontName);

                              }
                            
                              changed = font1 != null;
                              // A fragment in this font marks the document for PDF/A-3u conversion
                              // before saving.
                              if (p.TextState.Font.FontName == "AdobeDevanagariRegular")
                              {
                                needsPdfA3uc = true;
                              }
                            }
                            catch (Exception)
                            {

                            }
                            if (!changed)
                            {
                              // A font that is not found is reported as a warning; only this one
                              // font name is then replaced.
                              _progress.Report(new ProgressMessage($"Font '{p.TextState.Font.FontName}' not found for '{p.Text}'", _processId, ProgressTypes.Warning));
                              try
                              {
                                if (p.TextState.Font.FontName == "AdobeDevanagariRegular")
                                {
                                  // Uses Times New Roman one point smaller in its place; a failure
                                  // is only reported.
                                  p.TextState.Font = FontRepository.FindFont("TimesNewRoman");
                                  p.TextState.FontSize = p.TextState.FontSize - 1f;
                                }

                              }
                              catch (Exception)
                              {
                                _progress.Report(new ProgressMessage($"Failed to subsitute the missing font with TimesNewRoman", _processId, ProgressTypes.Warning));

                              }

                            }
                          });
                        }
                      }
                      else
                      {
                        fragments.Remove(realFragment);
                      }
                    }
                  }
                }
                

                // Draws the squares for zones in zonesChanged on this page; the PageIndex here is
                // 1-based.
                foreach (var textStamp in zonesChanged.Where(p => p.PageIndex == pageIndex))
                {
                  if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy)
                  {
                    // A square 1 point larger on every side is filled with the fill color,
                    // covering the full zone around the smaller redaction.
                    SquareAnnotation sq = new SquareAnnotation(page, new Aspose.Pdf.Rectangle(textStamp.Llx - 1, textStamp.Lly - 1, textStamp.Urx + 1, textStamp.Ury + 1, true))
                    {
                      Color = GetAsposeColor(settings.FillColor),
                      InteriorColor = GetAsposeColor(settings.FillColor)
                    };

                    sq.Border = new Aspose.Pdf.Annotations.Border(sq) { Width = 1 };
                    page.Annotations.Add(sq);
                    // A second square with opacity 0 in the border color is added only if the
                    // border color is set and differs from the fill color.
                    if (settings.FillColor != settings.BorderColor && settings.BorderColor != ZoneRemovalColors.None)
                    {
                      SquareAnnotation sq1 = new SquareAnnotation(page, new Aspose.Pdf.Rectangle(textStamp.Llx - 1, textStamp.Lly - 1, textStamp.Urx + 1, textStamp.Ury + 1, true))
                      {
                        Color = GetAsposeColor(settings.BorderColor),
                        Opacity = 0
                      };

                      sq1.Border = new Aspose.Pdf.Annotations.Border(sq1) { Width = 1 };
                      page.Annotations.Add(sq1);
                    }
                  }
                  else
                  {
                    // Mark-only outline: 2 points wider on each side, 1 point below and 2 above
                    // the zone.
                    SquareAnnotation sq1 = new SquareAnnotation(page, new Aspose.Pdf.Rectangle(textStamp.Llx - 2, textStamp.Lly - 1, textStamp.Urx + 2, textStamp.Ury + 2, true))
                    {
                      Color = GetAsposeColor(settings.BorderColor),
                      Opacity = 0
                    };

                    sq1.Border = new Aspose.Pdf.Annotations.Border(sq1) { Width = 1 };
                    page.Annotations.Add(sq1);
                  }
                }
                
                // Flattening merges the annotations into the page content, so the text stamps
                // added next are drawn on top of the filled areas.
                page.Flatten();
                if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy)
                {
                  foreach (var textStamp in textStamps.Where(p => p.PageIndex == pageIndex))
                  {
                    TextStamp stamp = new TextStamp(textStamp.Text);
                    stamp.Background = false;
                    stamp.Opacity = 1;
                    // Same stamp sizing as AnnotateZonesPdf except 2 points of width slack and 1
                    // point of indent: a 180-point zone with 7 characters gives min(178, 21) = 21.
                    stamp.Width = Math.Min(textStamp.Urx - textStamp.Llx - 2, textStamp.Text.Length * 3);
                    stamp.Height = Math.Min(textStamp.Ury - textStamp.Lly - 2, 4);
                    stamp.Scale = false;
                    stamp.TreatYIndentAsBaseLine = false;
                    stamp.XIndent = textStamp.Llx + 1;

                    stamp.YIndent = Math.Max(textStamp.Lly + 1, textStamp.Ury - 5 - 2); // max(Lly+1, Ury-5-2);

                    int size = 5;

                    double cwidth = font.MeasureString(textStamp.Text, size);

                    if (cwidth > stamp.Width || stamp.Height < 4)
                    {
                      stamp.Scale = true;
                      if (stamp.Height < 2)
                      {
                        stamp.Width = stamp.Width / 2;
                      }

                    }
                    // Stamps 1 point tall or less are dropped; others use Arial size 5 in the text
                    // color.
                    if (stamp.Height > 1)
                    {
                      stamp.TextState.Font = FontRepository.FindFont("Arial");
                      stamp.TextState.FontSize = size;
                      stamp.TextState.ForegroundColor = GetAsposeColor(settings.TextColor);
                      page.AddStamp(stamp);
                    }
                  }
                }
                // Disposes pages only on the first attempt, as in AnnotateZonesPdf.
                if (tryAgain)
                  page.Dispose();

              }
              // Converts to PDF/A-3u only if a fragment used that one font, with conversion logs
              // written next to the input file.
              if (needsPdfA3uc)
              {
                var option = doc.PdfFormat;
                try
                {
                  // If conversion returns false, the document is converted back to its own format;
                  // if conversion throws, the same fallback runs after a warning.
                  bool res = doc.Convert(medium.FileName + "_log1.xml", PdfFormat.PDF_A_3U, Aspose.Pdf.ConvertErrorAction.Delete);
                  if (!res)
                  {
                    res = doc.Convert(medium.FileName + "_log2.xml", option, Aspose.Pdf.ConvertErrorAction.Delete);
                  }
                }
                catch (Exception)
                {
                  _progress.Report(new ProgressMessage($"Failed to save '{medium.FileName}' as PDF/A-3u", _processId, ProgressTypes.Warning));
                  doc.Convert(medium.FileName + "_log3.xml", option, Aspose.Pdf.ConvertErrorAction.Delete);
                }
              }
              // The redacted file is written to outFile, and its path is returned to the caller.
              doc.Save(outFile);
            }
          }
          return outFile;
        }
        catch (Exception ex)
        {
          // The same retry rule as AnnotateZonesPdf applies: after the fourth failure the
          // exception is rethrown.
          tryAgain = false;
          _progress.Report(new ProgressMessage($"Attempt {attempts+1} failed to process doc '{medium.FileName}' : {ex.Message} {ex.StackTrace}", _processId, ProgressTypes.Error));
          attempts++;
          if (attempts > 3)
            throw;

        }

        
      }
    }
    /// <summary>
    /// Checks, if page has text associated. If there is no text or there only images, the function return false.
    /// </summary>
    /// <param name="page"></param>
    public bool HasPageText(ref TextFragmentAbsorber absorber, Aspose.Pdf.Page page)
    {

      // The absorber is made once with the pattern "[\S]+", which matches each run of
      // non-whitespace characters; the true argument turns on regular expressions.
      if (absorber == null)
      {
        absorber = new TextFragmentAbsorber("[\\S]+", new TextSearchOptions(true));

      }
      else
      {
        // A reused absorber is reset so fragments from the previous page are cleared.
        absorber.Reset();
      }


      page.Accept(absorber);
      
      // Needs at least two matches, so a page with a single word counts as having no text.
      return absorber.TextFragments.Count > 1;

    }

    /// <summary>
    /// Gets rectangles of all images, which are placed on the page
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    public List<Aspose.Pdf.Rectangle> GetPageImageRegions(ref ImagePlacementAbsorber abs, Aspose.Pdf.Page page)
    {
      // Returns the rectangle of each image placement on the page in page coordinates; a page
      // without images gives an empty list.
      var result = new List<Aspose.Pdf.Rectangle>();

      // The absorber is created on the first call and reused on later calls through ref.
      if (abs == null) abs = new ImagePlacementAbsorber();

      page.Accept(abs);
      foreach (var imagePlacement in abs.ImagePlacements)
      {
        result.Add(imagePlacement.Rectangle);
      }
      return result;
    }
    /// <summary>
    /// Erases the zones from all pages of the media (only for images so far)
    /// </summary>
    /// <param name="settings"></param>
    /// <param name="zones"></param>
    /// <param name="fileName"></param>
    public string EraseZonesImage(ZoneRemovalSettings settings, List<OcrLine> zones, string fileName)
    {
      // The output keeps the input's extension with "_rz" added, for example "a.tif" becomes
      // "a_rz.tif".
      var outFile = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "_rz" + Path.GetExtension(fileName));

      // The frame count decides how many pages are read one by one below.
      var magicInfo = MagickImageInfo.ReadCollection(fileName);
      var pagesCnt = magicInfo.Count();

      List<string> tifPages = new List<string>();
      for (int i = 0; i < pagesCnt; i++)
      {
        // Each page is read as a single frame by its 0-based index, matching the zone page
        // indexes.
        var readSettings = new MagickReadSettings();
        readSettings.FrameIndex = (uint)Math.Max(0, i);
        readSettings.FrameCount = 1;
        using (MagickImage image = new MagickImage(fileName, readSettings))
        {
          foreach (var ocrLine in zones.Where(p => p.PageIndex == i))
          {
            //Check, if zone is relative
            double left = ocrLine.Left;
            double top = ocrLine.Top;
            double width = ocrLine.Width;
            double height = ocrLine.Height;
            // Here a zone is relative when width and height are both below 1; Left and Top are not
            // checked.
            if (ocrLine.Width < 1 && ocrLine.Height < 1)
            {
              left = ocrLine.Left;
              top = ocrLine.Top;
              width = ocrLine.Width;
              height = ocrLine.Height;
            }
            //Draw zone border as desired
            var s1 = new DrawableStrokeColor(new MagickColor(settings.BorderColor.ToString()));
            var strokeWidth = new DrawableStrokeWidth(3);
            var fillColor = new DrawableFillColor(new MagickColor(settings.FillColor.ToString()));
            DrawableRectangle d2 = null;
            if (ocrLine.Width < 1 && ocrLine.Height < 1)
            {
              // Fractions are scaled by the image size; a 2000 by 3000 image with left 0.1, top
              // 0.2, width 0.3, height 0.05 draws from (200, 600) to (800, 750).
              d2 = new DrawableRectangle((int)(image.Width * left), (int)(image.Height * top), (int)(image.Width * (left + width)), (int)(image.Height * (top + height)));
            }
            else
            {
              // Percent zones get the same scaling divided by 100, truncated to whole pixels.
              d2 = new DrawableRectangle((int)(image.Width * left / 100), (int)(image.Height * top / 100), (int)(image.Width * (left + width) / 100), (int)(image.Height * (top + height) / 100));
            }
            // Add the Drawables onto the image.
            image.Draw(s1, strokeWidth, fillColor, d2);
          }
          // Each edited page is written to a temporary file named after the input and the page
          // number.
          image.Write(fileName + "_" + i + Path.GetExtension(fileName));
          tifPages.Add(fileName + "_" + i + Path.GetExtension(fileName));
        }
      }
      // The temporary pages are put back together as one multi-page file at outFile, then disposed
      // and deleted.
      using (var document = new MagickImageCollection())
      {
        foreach (var tifPage in tifPages)
        {
          document.Add(new MagickImage(tifPage));
        }
        document.Write(outFile);
        foreach (IMagickImage<byte> image in document)
        {
          image.Dispose();
        }
      }
      foreach (var tifPage in tifPages)
      {
        File.Delete(tifPage);
      }

      return outFile;
    }


    /// <summary>
    /// Gets list of all zones on pdf and indicates, if at least one of pages was rotates - in this case we must flatten it as tiff
    /// </summary>
    /// <param name="medium"></param>
    /// <param name="pages"></param>
    /// <param name="zones"></param>
    /// <returns>list of zones, or null and true if a page is rotated, wrapped as tuple</returns>
    private (List<BrateriaLocation>?, bool) PrepareZonesStructure(Medium medium, IEnumerable<int> pages, List<RemovalZone> zones)
    {
      // Builds zone locations as page fractions with 1-based page numbers, sorted by page, top and
      // left.
      List<BrateriaLocation> locations = new List<BrateriaLocation>();
      TextFragmentAbsorber absorber = new TextFragmentAbsorber();
      using (Aspose.Pdf.Document doc = new Aspose.Pdf.Document(medium.FileName))
      {
        foreach (var iPage in pages)
        {
          // Uses CropBox sizes here, while the erase and annotate methods use MediaBox.
          double pageWidth = doc.Pages[iPage + 1].CropBox.Width;
          double pageHeight = doc.Pages[iPage + 1].CropBox.Height;


          doc.Pages[iPage + 1].Annotations.Clear();
                    // The first rotated page ends the method with (null, true), and no locations
                    // are returned.
                    if (doc.Pages[iPage + 1].Rotate != Rotation.None) return (null, true);

          var imageRegions = new List<Rectangle>();

          // A text layer on a non-generated page triggers the image region lookup, as in
          // EraseZonesPdf.
          bool pageHasText = HasPageText(ref absorber, doc.Pages[iPage + 1]);
          if (!medium.IsGenerated)
          {
            if (pageHasText)
            {
              _progress.Report(new ProgressMessage($"Page {Path.GetFileName(medium.FileName)} - {iPage} has a text layer", _processId, ProgressTypes.Normal));
              imageRegions = GetPageImageRegions(doc.Pages[iPage + 1]);
            }
          }
          foreach (var zone in zones.Where(p => p.Line.PageIndex == iPage))
          {
            var line = zone.Line;

            // Converts the zone to fractions and PDF points with the same rules as EraseZonesPdf.
            bool isRelative = line.Left <= 1 && line.Top <= 1 && line.Width <= 1 && line.Height <= 1;
            double left, top, width, height;

            left = Math.Max(line.Left, 0);
            top = Math.Max(line.Top, 0);
            width = line.Width;
            height = line.Height;
            if (isRelative)
            {
              left = Math.Max(line.Left, 0);
              top = Math.Max(line.Top, 0);
              width = line.Width;
              height = line.Height;
              height = Math.Min(height, 1 - top);
              width = Math.Min(width, 1 - left);
            }
            else
            {
              height = (Math.Min(height, 100 - top) / 100);
              width = (Math.Min(width, 100 - left) / 100);
              left = left / 100;
              top = top / 100;
            }

            double left1, top1, right1, bottom1;

            left1 = (pageWidth * left);
            bottom1 = ((pageHeight) * (1 - top - height));
            right1 = ((pageWidth) * (left + width));
            top1 = (pageHeight * (1 - top));

            var aspoRect = new Aspose.Pdf.Rectangle(left1, bottom1, right1, top1, true);

            bool intersectsWithImages = false;
            if (!medium.IsGenerated && pageHasText && !zone.IsPreventZoneShrinking)
            {
              foreach (var imageRegion in imageRegions)
              {
                if (aspoRect.IsIntersect(imageRegion)) { intersectsWithImages = true; break; }

                if (aspoRect.LLX <= imageRegion.URX && aspoRect.URX >= imageRegion.LLX && aspoRect.URY >= imageRegion.LLY && aspoRect.LLY <= imageRegion.URY) { intersectsWithImages = true; break; }
              }
            }


            //reform actual locations from page bounding boxes
            var newLocation = new BrateriaLocation()
            {
              Text = zone.Line.Text,
              PageNumber = iPage + 1,
              Top = top,
              Left = left,
              Width = width,
              Height = height,
              ShrinkZone = false
            };
            // Three points of tolerance for matching found text to the zone's lower-left corner.
            int ex = 3;

            if (newLocation.ShrinkZone)
            {
              //Search text to shrink
              var results = SearchPageText(ref absorber, doc.Pages[newLocation.PageNumber], string.Join(" ", zone.Line.Words.Select(p => p.Text)));
              //Intersect found text with the annotator
              foreach (var result in results)
              {
                // A search result is accepted when its lower-left corner lies within 3 points of
                // the zone's; zone (100, 500) accepts a result at (102, 498).
                if (left1 + ex >= result.Rectangle.LLX && left1 - ex <= result.Rectangle.LLX && bottom1 + ex >= result.Rectangle.LLY && bottom1 - ex <= result.Rectangle.LLY)
                {
                  double oleft = newLocation.Left;
                  double owidth = newLocation.Width;
                  if (Math.Abs(owidth - newLocation.Width) > newLocation.Height * 4 || Math.Abs(oleft - newLocation.Left) > newLocation.Height * 4)
                  {
                    //Found text has different position or size - probabaly page is rotated or has scale different as 1.
                  }
                  else
                  {
                    // Takes left and width from the found text as fractions of the page width, and
                    // halves the height.
                    newLocation.Left = (double)result.Rectangle.LLX / pageWidth;
                    newLocation.Width = (double)result.Rectangle.Width / pageWidth;

                    newLocation.Height /= 2;
                  }
                }
              }
            }

            locations.Add(newLocation);

          }
        }
      }

      // Sorted by page, then top, then left, so locations read in page order, top to bottom.
      locations = locations.OrderBy(p => p.PageNumber).ThenBy(p => p.Top).ThenBy(p => p.Left).ToList();
      return (locations, false);
    }

    private void ExportLocationsToJson(string path, List<BrateriaLocation> locations)
    {

      // Keeps object references with ids, leaves out default values and limits output to writable
      // properties through the custom resolver.
      var serializer = new Newtonsoft.Json.JsonSerializer()
      {
        ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Serialize,
        PreserveReferencesHandling = Newtonsoft.Json.PreserveReferencesHandling.Objects,
        DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore,
        ContractResolver = new WritablePropertiesOnlyResolver(),
        TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
        ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace
      };
      // Writes to the given path with ".json" added.
      using (StreamWriter sw = new StreamWriter(path + ".json"))
      using (Newtonsoft.Json.JsonWriter writer = new Newtonsoft.Json.JsonTextWriter(sw))
      {
        serializer.Serialize(writer, locations);
      }
    }

    /// <summary>
    /// Moves fragments whose truncated lower-left corner matches a difference's RectAfter back to
    /// that difference's RectBefore corner, page by page, and saves the result to
    /// "&lt;path&gt;_corr.pdf".
    /// </summary>
    private string CorrectTextPositions(string pdfPath, List<TextBlockDifference> differences)
    {
      using (Aspose.Pdf.Document doc = new Aspose.Pdf.Document(pdfPath))
      {
        int iPage = 0;
        foreach (var page in doc.Pages)
        {
          // Page indexes are 0-based here, as in ExtractTextCoordinates; differences with blank
          // text are skipped.
          var diff = differences.Where(p => p.PageIndex == iPage && p.Text.Trim().Length > 0).ToList();
          if (diff.Any())
          {
            foreach (var d in diff)
            {
              Aspose.Pdf.Rectangle rect = d.RectAfter;


              // Each difference runs a new full text extraction of the page; the last fragment
              // whose truncated corner matches wins.
              TextFragmentAbsorber absorber = new TextFragmentAbsorber();
              page.Accept(absorber);
              foreach (var frag in absorber.TextFragments)
              {
                if (iPage == d.PageIndex)
                {
                  if ((int)frag.Rectangle.LLX == (int)rect.LLX && (int)frag.Rectangle.LLY == (int)rect.LLY)
                  {
                    d.Fragment = frag;
                  }
                }
              }
            }
            // Moves fragments from the top of the page down and, on each row, from right to left
            // of their earlier X.
            foreach (var d in diff.OrderByDescending(p => p.RectAfter.URY).ThenByDescending(p => p.RectBefore.LLX))
            {
              Aspose.Pdf.Rectangle rect = d.RectBefore;
              if ((int)rect.LLY == 406 && d.PageIndex == 0)
              {
                d.Fragment.Position = new Position((rect.LLX), (rect.LLY));
              }
              else
              {
                d.Fragment.Position = new Position(rect.LLX, rect.LLY);
              }
            }
          }
          iPage++;
        }





        doc.Save(pdfPath + "_corr.pdf");
        return pdfPath + "_corr.pdf";
      }
    }
    private List<TextBlock> ExtractTextCoordinates(string pdfPath)
    {
      // Lists each text fragment with its rectangle and a 0-based page index.
      List<TextBlock> result = new List<TextBlock>();
      using (Aspose.Pdf.Document doc = new Aspose.Pdf.Document(pdfPath))
      {
        int pageIndex = 0;
        foreach (var page in doc.Pages)
        {
          TextFragmentAbsorber absorber = new TextFragmentAbsorber();
          page.Accept(absorber);
          foreach (var frag in absorber.TextFragments)
          {
            TextBlock b = new TextBlock() { Text = frag.Text, Rect = frag.Rectangle, PageIndex = pageIndex };
            result.Add(b);
          }
          pageIndex++;
        }
      }
      return result;
    }

    private List<TextBlockDifference> CompareTextCoordinates(List<TextBlock> before, List<TextBlock> after)
    {
      List<TextBlockDifference> differences = new List<TextBlockDifference>();

      // Removes pairs that match exactly in text, LLX and LLY from both lists; the loop runs
      // backwards so RemoveAt does not shift entries not yet visited, and the caller's lists are
      // changed.
      for (int i = after.Count - 1; i >= 0; i--)
      {
        var res = before.RemoveAll(p => p.Text == after[i].Text
                          && p.Rect.LLX == after[i].Rect.LLX
                          && p.Rect.LLY == after[i].Rect.LLY);
        if (res > 0)
        {
          after.RemoveAt(i);
        }
      }
      foreach (var pair in after)
      {

        // A remaining block is skipped if some earlier block on the same page has the same
        // truncated width and left edge.
        var spotText = before.Where(p => p.PageIndex == pair.PageIndex
        && (int)p.Rect.Width == (int)pair.Rect.Width && (int)p.Rect.LLX == (int)pair.Rect.LLX);
        if (spotText.Any() == false)
        {
          // Otherwise the earlier block with the same text on the same truncated row and the
          // closest LLX is chosen.
          var txtfrg = before.Where(p => p.Text == pair.Text && p.PageIndex == pair.PageIndex && (int)p.Rect.LLY == (int)pair.Rect.LLY).ToList();
          if (txtfrg.Any())
          {
            var nextMatches = txtfrg.MinBy(p => Math.Abs(pair.Rect.LLX - p.Rect.LLX));
            if (nextMatches.Rect.LLX != pair.Rect.LLX)
            {
              if (pair.Text.Trim().Length > 0)
              {
                // A non-blank moved block is recorded as a difference, and its earlier block is
                // removed so it cannot be paired twice.
                differences.Add(new TextBlockDifference() { Text = pair.Text, PageIndex = pair.PageIndex, RectAfter = pair.Rect, RectBefore = nextMatches.Rect });
                var r = before.Remove(nextMatches);
              }
            }
          }
        }
      }
      // Drops differences whose LLX and URY moved by at most 0.30; LLX 100.1 against 100.35 is
      // within, so such a pair is dropped.
      float offset = .30f;
      differences.RemoveAll(p => p.RectBefore.LLX + offset >= p.RectAfter.LLX && p.RectBefore.LLX - offset <= p.RectAfter.LLX &&
                              p.RectBefore.URY + offset >= p.RectAfter.URY && p.RectBefore.URY - offset <= p.RectAfter.URY);
      return differences;
    }

    private bool IsSamePosition(Aspose.Pdf.Rectangle rect1, Aspose.Pdf.Rectangle rect2)
    {
      // Each corner gap must be at most 0, so only rectangles with exactly equal corners count as
      // the same.
      return Math.Abs(rect1.LLX - rect2.LLX) <= 0 &&
      Math.Abs(rect1.LLY - rect2.LLY) <= 0 &&
       Math.Abs(rect1.URX - rect2.URX) <= 0 &&
        Math.Abs(rect1.URY - rect2.URY) <= 0;
    }
    public TextFragmentCollection SearchPageText(ref TextFragmentAbsorber absorber2, Aspose.Pdf.Page page, string searchText)
    {
      // A new absorber searches for the literal text each call, with regular expressions turned
      // off by the false argument.
      var absorber = new TextFragmentAbsorber(searchText, new TextSearchOptions(false));
      page.Accept(absorber);
      return absorber.TextFragments;
    }
    /// <summary>
    /// Gets rectangles of all images, which are placed on the page
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    public List<Aspose.Pdf.Rectangle> GetPageImageRegions(Aspose.Pdf.Page page)
    {
      // A new absorber is made on every call, unlike the overload that reuses one through ref.
      var result = new List<Aspose.Pdf.Rectangle>();

      var absorber = new ImagePlacementAbsorber();
      page.Accept(absorber);
      foreach (var imagePlacement in absorber.ImagePlacements)
      {
        result.Add(imagePlacement.Rectangle);
      }
      return result;
    }

    /// <summary>
    /// One zone box in PDF points from lower-left (Llx, Lly) to upper-right (Urx, Ury), with
    /// optional text to stamp.
    /// </summary>
    [Serializable]
    internal class TextStampZone
    {
      /// <summary>
      /// 1-based page number, unlike the 0-based PageIndex of a zone's line.
      /// </summary>
      internal int PageIndex { get; set; }
      internal double Llx { get; set; }
      internal double Lly { get; set; }
      internal double Urx { get; set; }
      internal double Ury { get; set; }
      internal string Text { get; set; }
    }
  }

}
