/*
 * Finds files embedded in PDF, Word, Excel and PowerPoint inputs and, depending on an
 * EmbeddedFileHandling value, ignores them, rejects the document, writes each one to disk, strips
 * them into a cleaned copy, or both. Every public method follows the same sequence: validate the
 * mode, return early on Ignore, detect embedded content, throw on Error, extract when
 * ShouldExtract allows, then either prepend the untouched input (Parse) or remove the content and
 * save a copy (Clear, ParseAndClear). Extracted files are written next to the input as base-1.ext,
 * base-2.ext and so on, and the cleaned copy as base-0.ext. The Office methods first run the
 * shared FileSanitizer, at most once per medium, tracked by its IsSanitized flag.
 */
using Newtonsoft.Json;
using Aspose.Words;
using Aspose.Slides;
using Aspose.Cells;
using Aspose.Pdf;
using System.Security.Claims;
using System.Data.Common;
using System.Xml.Linq;
using System.Xml.Serialization;

using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common
{
  public class EmbeddedFileExtractor
  {
    private readonly IProgress<ProgressMessage>? _progress;
    private readonly int _processId;
    private readonly FileSanitizer _fileSanitizer;

    public EmbeddedFileExtractor(
        IProgress<ProgressMessage>? progress,
        int processId,
        FileSanitizer.SanitationModes sanitationMode)
    {
      _progress = progress;
      _processId = processId;
      // Every Office extraction made through this instance uses this one sanitizer, so it carries
      // the progress sink, process id and sanitation mode given here.
      _fileSanitizer = new FileSanitizer(progress, processId, sanitationMode);
    }

    /// <summary>
    /// True for the two modes that write embedded files out: Parse and ParseAndClear.
    /// </summary>
    private static bool ShouldExtract(EmbeddedFileHandling fileHandling)
    {
      return fileHandling is EmbeddedFileHandling.ParseAndClear or EmbeddedFileHandling.Parse;
    }

    /// <summary>
    /// True for the modes that produce a stripped copy: ParseAndClear and Clear.
    /// </summary>
    private static bool ShouldClear(EmbeddedFileHandling fileHandling)
    {
      return fileHandling is EmbeddedFileHandling.ParseAndClear or EmbeddedFileHandling.Clear;
    }

    private static void ValidateFileHandling(EmbeddedFileHandling fileHandling)
    {
      // Rejects values cast from integers that name no member, such as (EmbeddedFileHandling)99,
      // before any file is opened.
      if (!Enum.IsDefined(fileHandling))
      {
        throw new InvalidOperationException("Unhandled file handling: " + fileHandling);
      }
    }

    private static string GetClearedOutputPath(string fileName)
    {
      var workingFolder = Path.GetDirectoryName(fileName) ?? string.Empty;
      var workFileNameBase = Path.GetFileNameWithoutExtension(fileName);
      var workExt = Path.GetExtension(fileName);
      // Index 0 is reserved for the stripped copy, and extracted files start at 1. For
      // C:\in\report.pdf this gives C:\in\report-0.pdf. When the name has no directory part the
      // folder is empty, so the result is a bare relative name.
      return Path.Combine(workingFolder, $"{workFileNameBase}-0{workExt}");
    }

    /// <summary>
    /// Aspose-based PDF variant. It returns (display name, path on disk) pairs, and the list is
    /// empty when the mode is Ignore or nothing is embedded. Otherwise, unless it throws, the first
    /// pair is orgFileName with the path the caller should continue with.
    /// </summary>
    public List<KeyValuePair<string, string>> ExtractFilesPdfAspose(
        string fileName,
        EmbeddedFileHandling fileHandling,
        string orgFileName,
        Medium medium)
    {
      ValidateFileHandling(fileHandling);
      var files = new List<KeyValuePair<string, string>>();
      if (fileHandling == EmbeddedFileHandling.Ignore)
        return files;

      // The counter runs across both sources, so document-level attachments take the lowest
      // numbers and annotation attachments continue after them. For example, two attachments and
      // one annotation give -1, -2 and -3.
      int i = 1;
      var workingFolder = Path.GetDirectoryName(fileName) ?? string.Empty;
      var workFileNameBase = Path.GetFileNameWithoutExtension(fileName);
      using var pdfDocument = new Aspose.Pdf.Document(fileName);
      var embeddedFiles = pdfDocument.EmbeddedFiles;
      // Each annotation is kept together with its page, because removing it later goes through
      // that page's Annotations collection.
      var annotations = new List<(Aspose.Pdf.Page parentPage, Aspose.Pdf.Annotations.FileAttachmentAnnotation Annotation)>();
      foreach (Aspose.Pdf.Page page in pdfDocument.Pages)
      {
        foreach (var annotation in page.Annotations)
        {
          if (annotation is Aspose.Pdf.Annotations.FileAttachmentAnnotation attachmentAnnotation)
            annotations.Add((page, attachmentAnnotation));
        }
      }

      // Both PDF attachment forms count as embedded content: document-level EmbeddedFiles and page
      // FileAttachment annotations.
      if (embeddedFiles.Count == 0 && annotations.Count == 0)
        return files;

      if (fileHandling == EmbeddedFileHandling.Error)
      {
        throw new InvalidOperationException("The document contains embedded files.");
      }

      if (ShouldExtract(fileHandling))
      {
        foreach (var file in embeddedFiles)
        {
          var workExt = Path.GetExtension(file.Name);
          var saveFile = Path.Combine(workingFolder, $"{workFileNameBase}-{i}{workExt}");
          // These using declarations end with each loop iteration, so the source and output
          // streams are closed before the next file is written. FileMode.Create overwrites any
          // existing file with the same name.
          using var fileStream = file.Contents;
          using var fileStreamOutput = new FileStream(saveFile, FileMode.Create, FileAccess.Write);
          fileStream.CopyTo(fileStreamOutput);
          files.Add(new KeyValuePair<string, string>(file.Name, saveFile));
          i++;
        }

        foreach (var annotationAttachment in annotations)
        {
          var workExt = Path.GetExtension(annotationAttachment.Annotation.File.Name);
          var saveFile = Path.Combine(workingFolder, $"{workFileNameBase}-{i}{workExt}");
          using var fileStream = annotationAttachment.Annotation.File.Contents;
          using var fileStreamOutput = new FileStream(saveFile, FileMode.Create, FileAccess.Write);
          fileStream.CopyTo(fileStreamOutput);
          files.Add(new KeyValuePair<string, string>(annotationAttachment.Annotation.File.Name, saveFile));
          i++;
        }
      }

      // Parse leaves the input unchanged, so the input's own path leads the list.
      if (fileHandling == EmbeddedFileHandling.Parse)
      {
        files.Insert(0, new KeyValuePair<string, string>(orgFileName, fileName));
        return files;
      }

      if (ShouldClear(fileHandling))
      {
        var clearedFile = GetClearedOutputPath(fileName);
        // For Clear and ParseAndClear, the cleaned copy rather than the input leads the list. With
        // Clear alone it is the only entry.
        files.Insert(0, new KeyValuePair<string, string>(orgFileName, clearedFile));
        foreach (var annotation in annotations)
        {
          annotation.parentPage.Annotations.Delete(annotation.Annotation);
        }

        // Deletes every document-level attachment at once, after the annotations have been taken
        // off their pages.
        embeddedFiles.Delete();
        // Asks Aspose to drop objects and streams that the deletions left unreferenced before
        // saving.
        pdfDocument.OptimizeResources(new Aspose.Pdf.Optimization.OptimizationOptions
        {
          RemoveUnusedObjects = true,
          RemoveUnusedStreams = true
        });

        // Saves to the -0 path, so the input file itself is not overwritten.
        pdfDocument.Save(clearedFile);
      }

      return files;
    }

    /// <summary>
    /// Foxit-based PDF variant with the same modes, naming and return shape as the Aspose variant.
    /// It first only probes whether anything is embedded, then walks the attachments and
    /// annotations again to extract and to remove them.
    /// </summary>
    public List<KeyValuePair<string, string>> ExtractFilesPdfFoxit(
        string fileName,
        EmbeddedFileHandling fileHandling,
        string orgFileName)
    {
      ValidateFileHandling(fileHandling);
      var files = new List<KeyValuePair<string, string>>();
      if (fileHandling == EmbeddedFileHandling.Ignore)
        return files;

      int i = 1;
      var workingFolder = Path.GetDirectoryName(fileName) ?? string.Empty;
      var workFileNameBase = Path.GetFileNameWithoutExtension(fileName);
      // The Foxit engine must be initialized before any PDFDoc is created.
      FoxitInitializer.InitializeEngine();
      using var pdfDocument = new foxit.pdf.PDFDoc(fileName);
      // Load reports failure through an error code rather than an exception, and any code other
      // than success aborts with that code in the message.
      var loadError = pdfDocument.Load();
      if (loadError != foxit.common.ErrorCode.e_ErrSuccess)
        throw new Exception($"Error loading pdf in EmbeddedFileExtractor [{fileName}] Error: {loadError}");

      var hasEmbeddedFiles = false;
      using (var attachments = new foxit.pdf.Attachments(pdfDocument, new foxit.pdf.objects.PDFNameTree()))
      {
        hasEmbeddedFiles = attachments.GetCount() > 0;
      }

      // The page scan runs only while nothing has been found and stops at the first
      // file-attachment annotation, so detection makes at most one pass over the pages.
      for (var pageIndex = 0; pageIndex < pdfDocument.GetPageCount() && !hasEmbeddedFiles; pageIndex++)
      {
        using var foxitPage = pdfDocument.GetPage(pageIndex);
        for (var annotIndex = 0; annotIndex < foxitPage.GetAnnotCount(); annotIndex++)
        {
          using var annotation = foxitPage.GetAnnot(annotIndex);
          if (annotation.GetType() != foxit.pdf.annots.Annot.Type.e_FileAttachment)
            continue;

          hasEmbeddedFiles = true;
          break;
        }
      }

      // Detection counts an attachment annotation even when its file is not embedded, while
      // extraction below skips such files. In that case Parse can return only the input's own
      // entry.
      if (!hasEmbeddedFiles)
        return files;

      if (fileHandling == EmbeddedFileHandling.Error)
      {
        throw new InvalidOperationException("The document contains embedded files.");
      }

      if (ShouldExtract(fileHandling))
      {
        using var attachments = new foxit.pdf.Attachments(pdfDocument, new foxit.pdf.objects.PDFNameTree());
        var attachmentCount = attachments.GetCount();
        for (var attachmentIndex = 0; attachmentIndex < attachmentCount; attachmentIndex++)
        {
          var key = attachments.GetKey(attachmentIndex);
          using var fileSpec = attachments.GetEmbeddedFile(key);
          // Empty or non-embedded specs are skipped without using up a number, so the output
          // suffixes stay consecutive.
          if (fileSpec.IsEmpty() || !fileSpec.IsEmbedded())
            continue;

          var workExt = Path.GetExtension(fileSpec.GetFileName());
          var saveFile = Path.Combine(workingFolder, $"{workFileNameBase}-{i}{workExt}");
          // ExportToFile signals failure by returning false. That is turned into an IOException
          // which aborts the whole call, and files already written stay on disk.
          if (!fileSpec.ExportToFile(saveFile))
            throw new IOException($"Unable to extract embedded file '{fileSpec.GetFileName()}'.");
          files.Add(new KeyValuePair<string, string>(fileSpec.GetFileName(), saveFile));
          i++;
        }

        // Annotation attachments continue the numbering after the document-level ones.
        for (var pageIndex = 0; pageIndex < pdfDocument.GetPageCount(); pageIndex++)
        {
          using var foxitPage = pdfDocument.GetPage(pageIndex);
          for (var annotIndex = 0; annotIndex < foxitPage.GetAnnotCount(); annotIndex++)
          {
            using var annotation = foxitPage.GetAnnot(annotIndex);
            if (annotation.GetType() != foxit.pdf.annots.Annot.Type.e_FileAttachment)
              continue;

            // Wraps the generic annotation as a FileAttachment to reach its file specification.
            using var attachment = new foxit.pdf.annots.FileAttachment(annotation);
            using var fileSpec = attachment.GetFileSpec();
            if (!fileSpec.IsEmbedded())
              continue;

            var workExt = Path.GetExtension(fileSpec.GetFileName());
            var saveFile = Path.Combine(workingFolder, $"{workFileNameBase}-{i}{workExt}");
            if (!fileSpec.ExportToFile(saveFile))
              throw new IOException($"Unable to extract embedded file '{fileSpec.GetFileName()}'.");
            files.Add(new KeyValuePair<string, string>(fileSpec.GetFileName(), saveFile));
            i++;
          }
        }
      }

      if (fileHandling == EmbeddedFileHandling.Parse)
      {
        files.Insert(0, new KeyValuePair<string, string>(orgFileName, fileName));
        return files;
      }

      if (ShouldClear(fileHandling))
      {
        var clearedFile = GetClearedOutputPath(fileName);
        files.Insert(0, new KeyValuePair<string, string>(orgFileName, clearedFile));
        for (var pageIndex = 0; pageIndex < pdfDocument.GetPageCount(); pageIndex++)
        {
          using var foxitPage = pdfDocument.GetPage(pageIndex);
          // Remove from the last index so subsequent indices do not shift while deleting annotations.
          for (var annotIndex = foxitPage.GetAnnotCount() - 1; annotIndex >= 0; annotIndex--)
          {
            using var annotation = foxitPage.GetAnnot(annotIndex);
            if (annotation.GetType() != foxit.pdf.annots.Annot.Type.e_FileAttachment)
              continue;

            foxitPage.RemoveAnnot(annotation);
          }
        }

        // Remove embedded files from document-level name tree (EmbeddedFiles container).
        using (var attachments = new foxit.pdf.Attachments(pdfDocument, new foxit.pdf.objects.PDFNameTree()))
        {
          attachments.RemoveAllEmbeddedFiles();
        }

        // Writes to the -0 path with the NoOriginal save flag, leaving the input file where it
        // was.
        pdfDocument.SaveAs(clearedFile, (int)foxit.pdf.PDFDoc.SaveFlags.e_SaveFlagNoOriginal);
      }

      return files;
    }

    /// <summary>
    /// Word variant, where embedded content means any Shape, at any depth of the node tree, that
    /// has an OleFormat.
    /// </summary>
    public List<KeyValuePair<string, string>> ExtractFilesWord(
        string fileName,
        EmbeddedFileHandling fileHandling,
        string orgFileName,
        Medium medium)
    {
      ValidateFileHandling(fileHandling);
      var files = new List<KeyValuePair<string, string>>();
      if (fileHandling == EmbeddedFileHandling.Ignore)
        return files;

      // Sanitizes the input before loading it, once per medium. The flag is set only after
      // SanitizeDocument returns, so if it throws the flag stays false and a later call tries
      // again. The returned string is not used.
      if (!medium.IsSanitized)
      {
        _fileSanitizer.SanitizeDocument(fileName);
        medium.IsSanitized = true;
      }

      int i = 1;
      var workingFolder = Path.GetDirectoryName(fileName) ?? string.Empty;
      var workFileNameBase = Path.GetFileNameWithoutExtension(fileName);
      var document = new Aspose.Words.Document(fileName);
      // The shapes are collected into a list so the same set is used for counting, extraction and
      // removal.
      var oleObjects = document
          .GetChildNodes(NodeType.Shape, true)
          .OfType<Aspose.Words.Drawing.Shape>()
          .Where(shape => shape.OleFormat != null)
          .ToList();

      if (oleObjects.Count == 0)
        return files;

      if (fileHandling == EmbeddedFileHandling.Error)
      {
        throw new InvalidOperationException("The document contains embedded files.");
      }

      if (ShouldExtract(fileHandling))
      {
        foreach (var oleShape in oleObjects)
        {
          // Path.GetExtension keeps only a dotted suffix, so a SuggestedExtension of ".xlsx" gives
          // ".xlsx".
          var workExt = Path.GetExtension(oleShape.OleFormat!.SuggestedExtension);
          var saveFile = Path.Combine(workingFolder, $"{workFileNameBase}-{i}{workExt}");
          using (var fileStreamOutput = new FileStream(saveFile, FileMode.Create))
          {
            // The output stream is closed before the display name is worked out and before the
            // next object is saved.
            oleShape.OleFormat.Save(fileStreamOutput);
          }

          // The display name falls back from SuggestedFileName to IconCaption and then to a
          // generated name. For example, the third object with extension .xlsx becomes
          // OleObject_3.xlsx.
          var displayName = string.IsNullOrWhiteSpace(oleShape.OleFormat.SuggestedFileName)
              ? oleShape.OleFormat.IconCaption
              : oleShape.OleFormat.SuggestedFileName;
          if (string.IsNullOrWhiteSpace(displayName))
            displayName = $"OleObject_{i}{workExt}";
          files.Add(new KeyValuePair<string, string>(displayName, saveFile));
          i++;
        }
      }

      if (fileHandling == EmbeddedFileHandling.Parse)
      {
        files.Insert(0, new KeyValuePair<string, string>(orgFileName, fileName));
        return files;
      }

      if (ShouldClear(fileHandling))
      {
        var clearedFile = GetClearedOutputPath(fileName);
        files.Insert(0, new KeyValuePair<string, string>(orgFileName, clearedFile));
        foreach (var oleObject in oleObjects)
        {
          // The list was built before any removal, so taking shapes out of the node tree does not
          // disturb this loop.
          oleObject.Remove();
        }

        document.Save(clearedFile);
      }

      return files;
    }

    /// <summary>
    /// Excel variant, where embedded content is any OleObject on any worksheet. The medium is
    /// sanitized once, under the same rule as the Word variant.
    /// </summary>
    public List<KeyValuePair<string, string>> ExtractFilesExcel(
        string fileName,
        EmbeddedFileHandling fileHandling,
        string orgFileName,
        Medium medium)
    {
      ValidateFileHandling(fileHandling);
      var files = new List<KeyValuePair<string, string>>();
      if (fileHandling == EmbeddedFileHandling.Ignore)
        return files;

      if (!medium.IsSanitized)
      {
        _fileSanitizer.SanitizeWorkbook(fileName);
        medium.IsSanitized = true;
      }

      int i = 1;
      var workingFolder = Path.GetDirectoryName(fileName) ?? string.Empty;
      var workFileNameBase = Path.GetFileNameWithoutExtension(fileName);
      using var workbook = new Workbook(fileName);
      var hasEmbeddedFiles = workbook.Worksheets
          .Cast<Aspose.Cells.Worksheet>()
          .Any(worksheet => worksheet.OleObjects.Count > 0);

      if (!hasEmbeddedFiles)
        return files;

      if (fileHandling == EmbeddedFileHandling.Error)
      {
        throw new InvalidOperationException("The document contains embedded files.");
      }

      if (ShouldExtract(fileHandling))
      {
        foreach (Aspose.Cells.Worksheet worksheet in workbook.Worksheets)
        {
          foreach (var oleObject in worksheet.OleObjects)
          {
            // ObjectSourceFullName supplies both the extension and the display name. ObjectData is
            // written in a single call that overwrites any existing file at that path.
            var workExt = Path.GetExtension(oleObject.ObjectSourceFullName);
            var saveFile = Path.Combine(workingFolder, $"{workFileNameBase}-{i}{workExt}");
            File.WriteAllBytes(saveFile, oleObject.ObjectData);
            files.Add(new KeyValuePair<string, string>(oleObject.ObjectSourceFullName, saveFile));
            i++;
          }
        }
      }

      if (fileHandling == EmbeddedFileHandling.Parse)
      {
        files.Insert(0, new KeyValuePair<string, string>(orgFileName, fileName));
        return files;
      }

      if (ShouldClear(fileHandling))
      {
        var clearedFile = GetClearedOutputPath(fileName);
        files.Insert(0, new KeyValuePair<string, string>(orgFileName, clearedFile));
        foreach (Aspose.Cells.Worksheet worksheet in workbook.Worksheets)
        {
          // Clearing each sheet's collection removes every OLE object on it.
          worksheet.OleObjects.Clear();
        }

        workbook.Save(clearedFile);
      }

      return files;
    }

    /// <summary>
    /// PowerPoint variant, where embedded content is an OleObjectFrame on any slide. The medium is
    /// sanitized once, under the same rule as the Word variant.
    /// </summary>
    public List<KeyValuePair<string, string>> ExtractFilesPpt(
        string fileName,
        EmbeddedFileHandling fileHandling,
        string orgFileName,
        Medium medium)
    {
      ValidateFileHandling(fileHandling);
      var files = new List<KeyValuePair<string, string>>();
      if (fileHandling == EmbeddedFileHandling.Ignore)
        return files;

      if (!medium.IsSanitized)
      {
        _fileSanitizer.SanitizePresentation(fileName);
        medium.IsSanitized = true;
      }

      int i = 1;
      var workingFolder = Path.GetDirectoryName(fileName) ?? string.Empty;
      var workFileNameBase = Path.GetFileNameWithoutExtension(fileName);
      using var presentation = new Presentation(fileName);
      // Only frames whose EmbeddedData carries file bytes count, so frames without them are
      // neither detected nor extracted.
      var oleFrames = presentation.Slides
          .SelectMany(slide => slide.Shapes.OfType<OleObjectFrame>())
          .Where(frame => frame.EmbeddedData?.EmbeddedFileData != null)
          .ToList();

      if (oleFrames.Count == 0)
        return files;

      if (fileHandling == EmbeddedFileHandling.Error)
      {
        throw new InvalidOperationException("The document contains embedded files.");
      }

      if (ShouldExtract(fileHandling))
      {
        foreach (var oleFrame in oleFrames)
        {
          // EmbeddedFileExtension is appended as given, without passing through Path.GetExtension.
          var workExt = oleFrame.EmbeddedData!.EmbeddedFileExtension;
          var saveFile = Path.Combine(workingFolder, $"{workFileNameBase}-{i}{workExt}");
          using (var fileStreamOutput = new FileStream(saveFile, FileMode.Create, FileAccess.Write))
          {
            fileStreamOutput.Write(oleFrame.EmbeddedData!.EmbeddedFileData);
          }

          // The frame's shape Name becomes the display name.
          files.Add(new KeyValuePair<string, string>(oleFrame.Name, saveFile));
          i++;
        }
      }

      if (fileHandling == EmbeddedFileHandling.Parse)
      {
        files.Insert(0, new KeyValuePair<string, string>(orgFileName, fileName));
        return files;
      }

      if (ShouldClear(fileHandling))
      {
        var clearedFile = GetClearedOutputPath(fileName);
        files.Insert(0, new KeyValuePair<string, string>(orgFileName, clearedFile));
        foreach (var slide in presentation.Slides)
        {
          // ToList takes a snapshot so Shapes can be changed inside the loop. Every OleObjectFrame
          // is removed, including frames with no embedded bytes.
          foreach (var frame in slide.Shapes.OfType<OleObjectFrame>().ToList())
          {
            slide.Shapes.Remove(frame);
          }
        }

        // A legacy PPT source is saved as PPT and any other source format as PPTX, while the -0
        // path keeps the input's extension.
        presentation.Save(clearedFile, presentation.SourceFormat == Aspose.Slides.SourceFormat.Ppt
            ? Aspose.Slides.Export.SaveFormat.Ppt
            : Aspose.Slides.Export.SaveFormat.Pptx);
      }

      return files;
    }
  }
}
