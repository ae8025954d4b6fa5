/*
 * Draws visible removal outlines and small text labels for OCR line zones onto PDF pages with the
 * Foxit SDK, then saves and post-processes the result. Annotate drives the flow: it may write a
 * temporary source copy whose catalog /Version entry is rewritten to match the header version,
 * then opens that copy. For each page that has zones it runs two passes, first outlines through
 * SetBoxAnnotation and then labels through SetTextObject, with corners mapped for page rotation by
 * FoxitHelper. After saving, the result is byte-patched for the catalog version, reopened with
 * Aspose.Pdf to set the title and clear page annotations, and byte-patched again. The catalog
 * helpers search Latin-1 text with regexes but edit raw bytes in place at equal length, so the
 * file size and object offsets never shift.
 */
using Brateria.Enterprise.Activities.ZoneRemoval.Common;
using Brateria.Enterprise.Activities.ZoneRemoval.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using foxit.common;
using foxit.common.fxcrt;
using foxit.pdf;
using foxit.pdf.graphics;
using foxit.pdf.objects;
using Path = System.IO.Path;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Engines
{
    public class FoxitAnnotator
    {
        private readonly ZoneRemovalSettings _settings;

        public FoxitAnnotator(ZoneRemovalSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Writes the annotated PDF to resultFileName and returns that path; userFileName becomes
        /// the title only when it is not blank. Zones are grouped by Line.PageIndex, so pages
        /// without zones are never opened or parsed. A load failure throws, and the finally block
        /// still removes any temporary source copy.
        /// </summary>
        internal string Annotate(string sourceFileName, string resultFileName, List<RemovalZone> zones, string userFileName)
        {
            // Starts equal to the source path so the finally block can compare paths to tell
            // whether a temporary copy was made.
            var pdfSourceFileName = sourceFileName;
            try
            {
                FoxitInitializer.InitializeEngine();

                // Foxit opens this path; it is a new temporary file only when the catalog /Version
                // had to be rewritten.
                pdfSourceFileName = CreateNormalizedPdfSourceCopy(sourceFileName);

                // Distinct keeps each page index once, so each page is opened and processed a
                // single time even when several zones share it.
                var pages = zones.Select(p => p.Line.PageIndex).Distinct();
                using (var document = new PDFDoc(pdfSourceFileName))
                {
                    ErrorCode loadResult = document.Load(null!);
                    if (loadResult != ErrorCode.e_ErrSuccess)
                    {
                        // The message names the caller's source path, not the temporary copy that
                        // actually failed to load.
                        throw new Exception($"Error loading pdf in FoxitAnnotator [{sourceFileName}] Error: {loadResult}");
                    }
                    foreach (var iPage in pages)
                    {
                        using (var page = document.GetPage(iPage))
                        {
                            float pageWidth = page.GetWidth();
                            float pageHeight = page.GetHeight();

                            // Get the cropbox, falling back to mediabox if cropbox not available
                            RectF mediabox = page.GetBox(PDFPage.BoxType.e_CropBox);
                            // An all-zero crop box is treated as absent, and the media box then
                            // serves as the page bounds for rotation mapping and label placement.
                            if (mediabox.left == 0 && mediabox.right == 0 && mediabox.top == 0 && mediabox.bottom == 0)
                            {
                                mediabox = page.GetBox(PDFPage.BoxType.e_MediaBox);
                            }

                            // The page content is parsed before any graphics objects are looked up
                            // or inserted by the passes below.
                            page.StartParse((int)PDFPage.ParseFlags.e_ParsePageNormal, null!, false);

                            // Get page rotation
                            Rotation rotation = page.GetRotation();

                            // First pass: outlines for every zone on this page; labels are added
                            // in the separate pass that follows.
                            foreach (var zone in zones.Where(p => p.Line.PageIndex == iPage))
                            {
                                var line = zone.Line;
                                var isNormalized = line.Left <= 1 && line.Top <= 1 && line.Width <= 1 && line.Height <= 1;

                                double left = Math.Max(line.Left, 0);
                                double top = Math.Max(line.Top, 0);
                                double width = line.Width;
                                double height = line.Height;

                                if (isNormalized)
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
                                    height = Math.Min(height, 100 - top) / 100;
                                    width = Math.Min(width, 100 - left) / 100;
                                }

                                // Adjust coordinates based on page rotation
                                FoxitHelper.AdjustCoordinatesForRotation(line, rotation, pageWidth, pageHeight, mediabox, out double adjustedLeft, out double adjustedBottom, out double adjustedRight, out double adjustedTop);

                                string wordsDebug = string.Join(" ", zone.Line.Words.Select(p => p.Text));
                                // Draws the outline from the rotation-adjusted corners that
                                // FoxitHelper produced in page space.
                                SetBoxAnnotation(page, (float)adjustedLeft, (float)adjustedBottom, (float)adjustedRight, (float)adjustedTop, line.Text);
                            }

                            // Second pass over the same zones of this page, adding one label per
                            // zone.
                            foreach (var zone in zones.Where(p => p.Line.PageIndex == iPage))
                            {
                                var line = zone.Line;
                                var isNormalized = line.Left <= 1 && line.Top <= 1 && line.Width <= 1 && line.Height <= 1;

                                double left = Math.Max(line.Left, 0);
                                double top = Math.Max(line.Top, 0);
                                double width = line.Width;
                                double height = line.Height;

                                if (isNormalized)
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
                                    height = Math.Min(height, 100 - top) / 100;
                                    width = Math.Min(width, 100 - left) / 100;
                                }

                                // Adjust coordinates based on page rotation
                                FoxitHelper.AdjustCoordinatesForRotation(line, rotation, pageWidth, pageHeight, mediabox, out double adjustedLeft, out double adjustedBottom, out double adjustedRight, out double adjustedTop);

                                string wordsDebug = string.Join(" ", zone.Line.Words.Select(p => p.Text));
                                // The same crop-or-media box is passed so the label can be kept
                                // inside the page bounds.
                                SetTextObject(page, mediabox, (float)adjustedLeft, (float)adjustedBottom, (float)adjustedRight, (float)adjustedTop, line.Text);
                            }
                        }
                    }

                    // Fonts are embedded before saving so the Helvetica labels are carried in the
                    // result file.
                    FontEmbedder.StartEmbedAllFonts(document);
                    // The byte patches and Aspose pass below run only after this using block ends
                    // and the Foxit document is disposed.
                    document.SaveAs(resultFileName, (int)PDFDoc.SaveFlags.e_SaveFlagNormal);
                }

                // The check runs again after the metadata pass because that pass can replace the
                // whole file with a newly saved one.
                TryNormalizePdfCatalogVersion(resultFileName);
                UpdateSavedPdfMetadata(resultFileName, userFileName);
                TryNormalizePdfCatalogVersion(resultFileName);
                return resultFileName;
            }
            finally
            {
                // Runs on success and on failure, so a temporary normalized copy never outlives
                // the call.
                DeleteTemporarySourceCopy(sourceFileName, pdfSourceFileName);
            }
        }

        /// <summary>
        /// Reads the whole source and patches the bytes in memory; if nothing changes the source
        /// path is returned and no file is written. Otherwise the patched bytes go to a new file in
        /// the same directory with a _pdfversion_ suffix and a GUID, so scan.pdf becomes
        /// scan_pdfversion_ followed by 32 hex digits and .pdf, and concurrent runs on one source
        /// do not collide.
        /// </summary>
        private static string CreateNormalizedPdfSourceCopy(string sourceFileName)
        {
            var sourceBytes = File.ReadAllBytes(sourceFileName);
            if (!TryNormalizePdfCatalogVersion(sourceBytes))
            {
                return sourceFileName;
            }

            // GetDirectoryName yields null for a root path, so the current directory is used
            // instead.
            var directory = Path.GetDirectoryName(sourceFileName) ?? ".";
            var normalizedFileName = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(sourceFileName)}_pdfversion_{Guid.NewGuid():N}{Path.GetExtension(sourceFileName)}");
            File.WriteAllBytes(normalizedFileName, sourceBytes);
            return normalizedFileName;
        }

        /// <summary>
        /// Equal paths, ignoring case, mean no copy was made, so the caller's source file is never
        /// deleted here.
        /// </summary>
        private static void DeleteTemporarySourceCopy(string sourceFileName, string foxitSourceFileName)
        {
            if (string.Equals(sourceFileName, foxitSourceFileName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                if (File.Exists(foxitSourceFileName))
                {
                    File.Delete(foxitSourceFileName);
                }
            }
            catch
            {
                // Best-effort cleanup. The final result has already been saved and
                // a stale copy beside the source file is harmless.
            }
        }

        /// <summary>
        /// Rewrites the file only when the byte patch changed something, and reports whether it
        /// did.
        /// </summary>
        private static bool TryNormalizePdfCatalogVersion(string fileName)
        {
            var bytes = File.ReadAllBytes(fileName);
            if (!TryNormalizePdfCatalogVersion(bytes))
            {
                return false;
            }

            File.WriteAllBytes(fileName, bytes);
            return true;
        }

        /// <summary>
        /// Locates the catalog by taking the last /Root n g R reference, then the last n g obj
        /// definition of that object, and bounds the edit by the next endobj. Latin-1 maps each
        /// byte to exactly one char, so regex and IndexOf positions are also byte offsets into the
        /// array. Returns false with the bytes untouched when any of these lookups fails.
        /// </summary>
        private static bool TryNormalizePdfCatalogVersion(byte[] bytes)
        {
            var text = Encoding.Latin1.GetString(bytes);
            var rootMatches = Regex.Matches(text, @"/Root\s+(\d+)\s+(\d+)\s+R");
            if (rootMatches.Count == 0)
            {
                return false;
            }

            // The last /Root reference is taken because a file can contain several trailers.
            var rootMatch = rootMatches[rootMatches.Count - 1];
            // Word boundaries keep object 12 from matching inside 112 0 obj; /Root 12 0 R gives
            // the pattern \b12\s+0\s+obj\b.
            var catalogPattern = $@"\b{Regex.Escape(rootMatch.Groups[1].Value)}\s+{Regex.Escape(rootMatch.Groups[2].Value)}\s+obj\b";
            var catalogMatches = Regex.Matches(text, catalogPattern);
            if (catalogMatches.Count == 0)
            {
                return false;
            }

            var catalogMatch = catalogMatches[catalogMatches.Count - 1];
            // The search starts at the catalog header, so endobj is the one closing the catalog
            // object.
            var catalogEnd = text.IndexOf("endobj", catalogMatch.Index, StringComparison.Ordinal);
            if (catalogEnd < 0)
            {
                return false;
            }

            return TryNormalizePdfCatalogVersionValue(bytes, catalogMatch.Index, catalogEnd);
        }

        /// <summary>
        /// Scans the catalog byte range for a /Version key followed by a name value. A value
        /// already in digits.digits form, or one shorter than the header version, ends the scan
        /// with false. Otherwise the header version overwrites the start of the value and the rest
        /// of the old name becomes spaces, so /V1_7 with header %PDF-1.7 becomes /1.7 plus one
        /// space, keeping the length at five bytes.
        /// </summary>
        private static bool TryNormalizePdfCatalogVersionValue(byte[] bytes, int startIndex, int endIndex)
        {
            var versionKey = Encoding.ASCII.GetBytes("/Version");
            var headerVersion = GetPdfHeaderVersionName(bytes);

            // The bound keeps the whole key inside the catalog range.
            for (int idx = startIndex; idx <= endIndex - versionKey.Length; idx++)
            {
                if (!BytesMatch(bytes, idx, versionKey))
                {
                    continue;
                }

                int valueIndex = idx + versionKey.Length;
                // PDF allows whitespace between a key and its value.
                while (valueIndex < endIndex && IsPdfWhiteSpace(bytes[valueIndex]))
                {
                    valueIndex++;
                }

                // A value that is not a name, such as a reference, is skipped and the scan
                // continues.
                if (valueIndex >= endIndex || bytes[valueIndex] != (byte)'/')
                {
                    continue;
                }

                int valueNameStart = valueIndex + 1;
                int valueNameEnd = valueNameStart;
                while (valueNameEnd < endIndex && IsPdfNameCharacter(bytes[valueNameEnd]))
                {
                    valueNameEnd++;
                }

                // The length includes the leading slash, matching the slash included in
                // headerVersion.
                int valueLength = valueNameEnd - valueIndex;
                // A valid value needs no change, and a value too short to hold the replacement
                // cannot be patched without shifting later bytes.
                if (IsValidPdfVersionName(bytes, valueIndex, valueLength) || valueLength < headerVersion.Length)
                {
                    return false;
                }

                Array.Copy(headerVersion, 0, bytes, valueIndex, headerVersion.Length);
                for (int blankIndex = valueIndex + headerVersion.Length; blankIndex < valueNameEnd; blankIndex++)
                {
                    bytes[blankIndex] = 0x20;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Searches the first 1024 bytes, or fewer in a short array, for %PDF- and returns the
        /// version with a leading slash, so %PDF-1.7 yields the bytes of /1.7. A marker whose value
        /// is not digits.digits is skipped and the search goes on; an array shorter than the marker
        /// or one without a usable header yields /1.4.
        /// </summary>
        private static byte[] GetPdfHeaderVersionName(byte[] bytes)
        {
            var header = Encoding.ASCII.GetBytes("%PDF-");
            var searchLimit = Math.Min(bytes.Length - header.Length, 1024);
            for (int idx = 0; idx <= searchLimit; idx++)
            {
                if (!BytesMatch(bytes, idx, header))
                {
                    continue;
                }

                int valueStart = idx + header.Length;
                int valueEnd = valueStart;
                // The version runs to the first PDF whitespace byte or to the end of the array.
                while (valueEnd < bytes.Length && !IsPdfWhiteSpace(bytes[valueEnd]))
                {
                    valueEnd++;
                }

                var version = Encoding.ASCII.GetString(bytes, valueStart, valueEnd - valueStart);
                if (Regex.IsMatch(version, @"^\d+\.\d+$"))
                {
                    return Encoding.ASCII.GetBytes("/" + version);
                }
            }

            return Encoding.ASCII.GetBytes("/1.4");
        }

        /// <summary>
        /// The length counts the slash, so anything under 4 bytes cannot be /d.d; /17 fails while
        /// /1.7 and /10.12 pass.
        /// </summary>
        private static bool IsValidPdfVersionName(byte[] bytes, int startIndex, int length)
        {
            if (length < 4 || bytes[startIndex] != (byte)'/')
            {
                return false;
            }

            var value = Encoding.ASCII.GetString(bytes, startIndex + 1, length - 1);
            return Regex.IsMatch(value, @"^\d+\.\d+$");
        }

        private static bool BytesMatch(byte[] bytes, int startIndex, byte[] expected)
        {
            // Returns false instead of reading past either end of the array.
            if (startIndex < 0 || startIndex + expected.Length > bytes.Length)
            {
                return false;
            }

            for (int idx = 0; idx < expected.Length; idx++)
            {
                if (bytes[startIndex + idx] != expected[idx])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsPdfWhiteSpace(byte value)
        {
            // These are the six whitespace bytes defined by PDF: NUL, tab, LF, FF, CR and space.
            return value == 0x00 || value == 0x09 || value == 0x0A || value == 0x0C || value == 0x0D || value == 0x20;
        }

        private static bool IsPdfNameCharacter(byte value)
        {
            // A name runs until whitespace or a PDF delimiter, so a following key, bracket,
            // dictionary end or comment stops it.
            return !IsPdfWhiteSpace(value)
                && value != 0x2F // /
                && value != 0x3C // <
                && value != 0x3E // >
                && value != 0x5B // [
                && value != 0x5D // ]
                && value != 0x28 // (
                && value != 0x29 // )
                && value != 0x7B // {
                && value != 0x7D // }
                && value != 0x25; // %
        }

        /// <summary>
        /// Opens the saved result with Aspose.Pdf, sets the Info title and the XMP dc:title when
        /// userFileName is not blank, and clears annotations on every page that has any. Only when
        /// something changed is the document saved to a GUID-named temp file beside the result and
        /// moved over it; otherwise the file stays as Foxit wrote it.
        /// </summary>
        private static void UpdateSavedPdfMetadata(string fileName, string? userFileName)
        {
            var changed = false;
            var directory = Path.GetDirectoryName(fileName) ?? ".";
            var tempFileName = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(fileName)}_metadata_{Guid.NewGuid():N}{Path.GetExtension(fileName)}");

            using (var pdfDocument = new Aspose.Pdf.Document(fileName))
            {
                if (!string.IsNullOrWhiteSpace(userFileName))
                {
                    pdfDocument.Info.Title = userFileName;
                    SetAsposeMetadataValue(pdfDocument, "dc", "http://purl.org/dc/elements/1.1/", "title", userFileName);
                    changed = true;
                }

                foreach (var page in pdfDocument.Pages)
                {
                    if (page.Annotations.Count == 0)
                    {
                        continue;
                    }

                    // Outlines and labels were inserted as page content objects rather than
                    // annotations, so clearing annotations leaves them in place.
                    page.Annotations.Clear();
                    changed = true;
                }

                if (changed)
                {
                    pdfDocument.Save(tempFileName);
                }
            }

            // The Aspose document is disposed by now, so it no longer holds the file when the move
            // replaces it.
            if (!changed)
            {
                return;
            }

            ReplaceFileWithRetry(tempFileName, fileName);
        }

        /// <summary>
        /// Moves the temp file over the destination, overwriting it, and retries up to five
        /// attempts 500 ms apart on IO or access errors, such as another handle still open on the
        /// file. The fifth failure propagates to the caller. The finally block deletes the temp
        /// file if it still exists, so a failed replace leaves no copy behind.
        /// </summary>
        private static void ReplaceFileWithRetry(string sourceFileName, string destinationFileName)
        {
            try
            {
                for (int attempt = 1; attempt <= 5; attempt++)
                {
                    try
                    {
                        File.Move(sourceFileName, destinationFileName, true);
                        return;
                    }
                    catch (IOException) when (attempt < 5)
                    {
                        Thread.Sleep(500);
                    }
                    catch (UnauthorizedAccessException) when (attempt < 5)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(sourceFileName))
                    {
                        File.Delete(sourceFileName);
                    }
                }
                catch
                {
                    // Best-effort cleanup. The temporary metadata copy is not part of the final result.
                }
            }
        }

        /// <summary>
        /// Writes prefix:name into the XMP metadata; any exception from the first assignment leads
        /// to registering the namespace and a single retry, and a second failure propagates.
        /// </summary>
        private static void SetAsposeMetadataValue(Aspose.Pdf.Document pdfDocument, string prefix, string namespaceUri, string name, string value)
        {
            var propertyName = $"{prefix}:{name}";

            try
            {
                pdfDocument.Metadata[propertyName] = value;
            }
            catch (Exception)
            {
                pdfDocument.Metadata.RegisterNamespaceUri(prefix, namespaceUri);
                pdfDocument.Metadata[propertyName] = value;
            }
        }

        // Наносит текст для размещенного вывода одной строки OCR.
        private void SetTextObject(PDFPage page, RectF pageBox, float left, float bottom, float right, float top, string text)
        {
            // Taken once before anything is added; both the label and its backing rectangle are
            // inserted at this position.
            var posIndex = page.GetLastGraphicsObjectPosition(GraphicsObject.Type.e_TypeAll);

            // Create a foxit.pdf.TextObject to represent a block of text on a page.
            using (var textObject = TextObject.Create())
            {
                textObject.SetFillColor(FoxitHelper.GetFoxitColor(ZoneRemovalColors.Black));

                // Labels use a fixed 5 point size, which the rotation-0 backing rectangle height
                // below also assumes.
                var fontSize = 5f;
                var fontHeight = 0f;
                var fontWidth = 0f;
                // Starting values only; every rotation case below replaces them with the computed
                // origin.
                var textX = left - 1;
                var textY = top + 1;

                using (var textState = new TextState())
                {
                    var font = new foxit.common.Font("Helvetica", 0, Font.Charset.e_CharsetANSI, 0);
                    textState.font_size = fontSize;
                    textState.font = font;
                    textState.textmode = TextState.Mode.e_ModeFill;

                    textObject.SetTextState(page, textState, false, 400);
                    textObject.SetText(text);
                    // Measured before any transform, so fontHeight and fontWidth are the unrotated
                    // extents of the label string, used for edge checks and the rectangle width.
                    var textObjRect = textObject.GetRect();
                    fontHeight = textObjRect.top - textObjRect.bottom;
                    fontWidth = textObjRect.right - textObjRect.left;

                    page.InsertGraphicsObject(posIndex, textObject);

                    // Handle page rotation - adjust text position and approach
                    var rotation = page.GetRotation();
                    // Each case picks the origin with CalculatePreviewTextOrigin and applies a
                    // matrix that turns the text with the page; 90 uses x' = -y, y' = x, a
                    // counterclockwise quarter turn that offsets the page's clockwise display
                    // rotation.
                    switch (rotation)
                    {
                        case Rotation.e_Rotation0: // 0 degrees
                            var previewOrigin = CalculatePreviewTextOrigin(rotation, pageBox, left, bottom, right, top, fontHeight);
                            textX = previewOrigin.X;
                            textY = previewOrigin.Y;

                            textObject.Transform(new Matrix2D(1f, 0f, 0f, 1f, textX, textY), false);
                            break;
                        case Rotation.e_Rotation90: // 90 degrees clockwise
                            previewOrigin = CalculatePreviewTextOrigin(rotation, pageBox, left, bottom, right, top, fontHeight);
                            textX = previewOrigin.X;
                            textY = previewOrigin.Y;

                            textObject.Transform(new Matrix2D(0f, 1f, -1f, 0f, textX, textY), false);
                            break;
                        case Rotation.e_Rotation180: // 180 degrees
                            previewOrigin = CalculatePreviewTextOrigin(rotation, pageBox, left, bottom, right, top, fontHeight);
                            textX = previewOrigin.X;
                            textY = previewOrigin.Y;

                            textObject.Transform(new Matrix2D(-1f, 0f, 0f, -1f, textX, textY), false);
                            break;
                        case Rotation.e_Rotation270: // 270 degrees clockwise
                            previewOrigin = CalculatePreviewTextOrigin(rotation, pageBox, left, bottom, right, top, fontHeight);
                            textX = previewOrigin.X;
                            textY = previewOrigin.Y;

                            textObject.Transform(new Matrix2D(0f, -1f, 1f, 0f, textX, textY), false);
                            break;
                    }

                    // Writes the inserted text object into the page content stream.
                    page.GenerateContent();
                }

                var posIndex2 = page.GetLastGraphicsObjectPosition(GraphicsObject.Type.e_TypePath);

                using (var newPathObj = PathObject.Create())
                {
                    using (var path1 = new foxit.common.Path())
                    {
                        // At rotation 0 the rectangle spans from one unit left of the zone to the
                        // end of the text and 5 units up from the baseline; other rotations use
                        // the bounding rect of the already transformed text.
                        switch (page.GetRotation())
                        {
                            case Rotation.e_Rotation0: // 0 degrees
                                path1.AppendRect(new RectF(left - 1, textY, left + fontWidth, textY + 5));
                                break;
                            case Rotation.e_Rotation90: // 90 degrees clockwise
                                path1.AppendRect(textObject.GetRect());
                                break;
                            case Rotation.e_Rotation180: // 180 degrees
                                path1.AppendRect(textObject.GetRect());
                                break;
                            case Rotation.e_Rotation270: // 270 degrees clockwise
                                path1.AppendRect(textObject.GetRect());
                                break;
                        }

                        newPathObj.SetPathData(path1);
                        newPathObj.SetFillColor(FoxitHelper.GetFoxitColor(ZoneRemovalColors.DarkGrey));
                        // Filled and stroked in the same dark grey as the outline.
                        newPathObj.SetFillMode(FillMode.e_FillModeAlternate);
                        newPathObj.SetStrokeState(true);
                        newPathObj.SetStrokeColor(FoxitHelper.GetFoxitColor(ZoneRemovalColors.DarkGrey));
                        page.InsertGraphicsObject(posIndex, newPathObj);
                        page.GenerateContent();
                        // Tagging the rectangle as an Artifact marks it, by PDF convention, as
                        // decoration rather than document content; content is regenerated so the
                        // tag is written.
                        var pathMarkedContent = newPathObj.GetMarkedContent();
                        if (pathMarkedContent != null)
                        {
                            var dictex = PDFDictionary.Create();
                            pathMarkedContent.AddItem("Artifact", dictex);
                            page.GenerateContent();
                        }
                    }
                }

                // The label is tagged as an Artifact the same way, so it stays out of the
                // document's logical content.
                var markedContent = textObject.GetMarkedContent();
                if (markedContent != null)
                {
                    var dict = PDFDictionary.Create();
                    markedContent.AddItem("Artifact", dict);
                    page.GenerateContent();
                }
            }
        }

        // Вычисляет Origin текста для отображения той же логической
        // OCR-строки, что и путь предварительного просмотра, с учетом
        // ротации страницы.
        internal static (float X, float Y) CalculatePreviewTextOrigin(Rotation rotation, RectF pageBox, float left, float bottom, float right, float top, float fontHeight)
        {
            int rotationDegrees;
            // Maps the four page rotations to degrees for the numeric overload; any other value
            // throws.
            switch (rotation)
            {
                case Rotation.e_Rotation0:
                    rotationDegrees = 0;
                    break;
                case Rotation.e_Rotation90:
                    rotationDegrees = 90;
                    break;
                case Rotation.e_Rotation180:
                    rotationDegrees = 180;
                    break;
                case Rotation.e_Rotation270:
                    rotationDegrees = 270;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(rotation), rotation, null);
            }

            return CalculatePreviewTextOrigin(rotationDegrees, pageBox.left, pageBox.bottom, pageBox.right, pageBox.top, left, bottom, right, top, fontHeight);
        }

        /// <summary>
        /// Places the label one unit outside the zone on the side that is above the text for the
        /// given rotation. If the label would cross the page edge, it moves to the opposite side of
        /// the zone, and if that also leaves the page, just inside the zone's near edge. Example at
        /// 0 with left 100, bottom 700, top 780, fontHeight 6, pageTop 792: textY 781 fits, giving
        /// (99, 781); with top 788, 795 exceeds 792, so y becomes 700 - 6 - 1 = 693.
        /// </summary>
        internal static (float X, float Y) CalculatePreviewTextOrigin(int rotationDegrees, float pageBoxLeft, float pageBoxBottom, float pageBoxRight, float pageBoxTop, float left, float bottom, float right, float top, float fontHeight)
        {
            // Min and Max normalize the box, so a box with swapped corners still gives correct
            // page edges.
            var pageLeft = Math.Min(pageBoxLeft, pageBoxRight);
            var pageRight = Math.Max(pageBoxLeft, pageBoxRight);
            var pageBottom = Math.Min(pageBoxBottom, pageBoxTop);
            var pageTop = Math.Max(pageBoxBottom, pageBoxTop);

            switch (rotationDegrees)
            {
                case 0:
                {
                    var textX = left - 1;
                    var textY = top + 1;
                    if (textY + fontHeight > pageTop)
                    {
                        var alternateY = bottom - fontHeight - 1;
                        textY = alternateY >= pageBottom ? alternateY : top - fontHeight - 1;
                    }

                    return (textX, textY);
                }
                // Rotation 90 places the label along the left edge of the zone and checks the
                // label's extent against the page's left edge.
                case 90:
                {
                    var textX = left - 1;
                    var textY = bottom + 1;
                    if (textX - fontHeight < pageLeft)
                    {
                        var alternateX = right + fontHeight + 1;
                        textX = alternateX <= pageRight ? alternateX : left + fontHeight + 1;
                    }

                    return (textX, textY);
                }
                // Rotation 180 starts below the zone's bottom, at its right edge, where the
                // upside-down text reads from.
                case 180:
                {
                    var textX = right - 1;
                    var textY = bottom - 1;
                    if (textY - fontHeight < pageBottom)
                    {
                        var alternateY = top + fontHeight + 1;
                        textY = alternateY <= pageTop ? alternateY : bottom + fontHeight + 1;
                    }

                    return (textX, textY);
                }
                // Rotation 270 places the label along the right edge of the zone and checks the
                // label's extent against the page's right edge.
                case 270:
                {
                    var textX = right + 1;
                    var textY = top + 1;
                    if (textX + fontHeight > pageRight)
                    {
                        var alternateX = left - fontHeight - 1;
                        textX = alternateX >= pageLeft ? alternateX : right - fontHeight - 1;
                    }

                    return (textX, textY);
                }
                default:
                    throw new ArgumentOutOfRangeException(nameof(rotationDegrees), rotationDegrees, null);
            }
        }

        // Наносит визуальный прямоугольник удаления для размещенного вывода одной строки OCR.
        private void SetBoxAnnotation(PDFPage page, float left, float bottom, float right, float top, string text)
        {
            // The outline is inserted at the position of the last graphics object found on the
            // page before it is added.
            var posIndex = page.GetLastGraphicsObjectPosition(GraphicsObject.Type.e_TypeAll);

            using (var newPathObj = PathObject.Create())
            {
                using (var path1 = new foxit.common.Path())
                {
                    // Grows the zone by one unit on every side, so a zone 100 to 200 wide and 700
                    // to 720 high gives a rectangle from 99,699 to 201,721.
                    path1.AppendRect(new RectF(left - 1, bottom - 1, right + 1, top + 1));
                    newPathObj.SetPathData(path1);
                    newPathObj.SetFillColor(FoxitHelper.GetFoxitColor(ZoneRemovalColors.DarkGrey));
                    // With fill mode none only the stroke is painted, so the content under the
                    // zone stays visible.
                    newPathObj.SetFillMode(FillMode.e_FillModeNone);
                    newPathObj.SetStrokeState(true);
                    newPathObj.SetStrokeColor(FoxitHelper.GetFoxitColor(ZoneRemovalColors.DarkGrey));
                    var normalStateGr = newPathObj.GetGraphState();
                    // A one unit line width is set through the graph state before the object is
                    // inserted.
                    normalStateGr.line_width = 1;
                    newPathObj.SetGraphState(normalStateGr);
                    page.InsertGraphicsObject(posIndex, newPathObj);
                    page.GenerateContent();
                    // Tagged as an Artifact like the label rectangle, with content regenerated so
                    // the tag is written.
                    var pathMarkedContent = newPathObj.GetMarkedContent();
                    if (pathMarkedContent != null)
                    {
                        var dictex = PDFDictionary.Create();
                        pathMarkedContent.AddItem("Artifact", dictex);
                        page.GenerateContent();
                    }
                }
            }
        }
    }
}
