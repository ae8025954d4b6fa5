/*
 * Removes text zones from a PDF and writes a redacted copy, returning whether any processed page's
 * crop box does not start at the origin or has a non-positive right or top edge. For each page,
 * each zone is converted to page coordinates, matched against the page text, and marked as a
 * redaction. All marks are applied at once. A second pass over the same pages then replaces each
 * redacted area with a filled box and drawn replacement text, and rewrites the Alt entries of
 * affected marked content from text captured before and after redaction. The document is saved,
 * then reopened for tagging; when the output is more than double the source size, the whole
 * process is repeated on a size-optimized copy of the source.
 */
using foxit;
using foxit.addon;
using foxit.addon.accessibility;
using foxit.common;
using foxit.common.fxcrt;
using foxit.pdf;
using foxit.pdf.annots;
using foxit.pdf.graphics;
using foxit.pdf.objects;
using Brateria.Enterprise.Activities.ZoneRemoval.Common;
using Brateria.Enterprise.Activities.ZoneRemoval.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Helpers;
using System.Runtime.CompilerServices;
using FoxitRect = foxit.common.fxcrt.RectF;
using Path = System.IO.Path;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Engines
{
    /// <summary>
    /// Holds only the settings; every call opens its own documents, so an instance keeps no state
    /// between calls.
    /// </summary>
    public class FoxitRedactorAnonymize
    {
        /// <summary>
        /// Supplies the colors, the removal mode and the refusal-ground prefix used by every pass.
        /// </summary>
        private readonly ZoneRemovalSettings _settings;

        public FoxitRedactorAnonymize(ZoneRemovalSettings settings) =>
            _settings = settings;

        /// <summary>
        /// Runs the redaction once, then possibly again on an optimized source; the returned flag
        /// comes from whichever run produced the file that is kept.
        /// </summary>
        internal bool Redact(string sourceFileName, string resultFileName, List<RemovalZone> zones)
        {
            bool isSpecial = RedactInternal(sourceFileName, resultFileName, zones);

            // Can overwrite resultFileName and the flag, but leaves both unchanged if the retry
            // fails or is not smaller.
            RetryWithOptimizedSourceIfOversized(sourceFileName, resultFileName, zones, ref isSpecial);

            return isSpecial;
        }

        /// <summary>
        /// Does the full pipeline for one source file and writes resultFileName; it throws when
        /// loading, applying or saving fails.
        /// </summary>
        private bool RedactInternal(string sourceFileName, string resultFileName, List<RemovalZone> zones)
        {
            // Inclusive containment test that treats bottom as the smaller and top as the larger
            // vertical value.
            bool IsRectWithinRegion(FoxitRect rect, FoxitRect region) =>
                rect.left >= region.left && rect.right <= region.right && rect.bottom >= region.bottom && rect.top <= region.top;

            try
            {
                var isSpecial = false;

                // Engine initialization runs on every call, including the retry run on the
                // optimized source.
                FoxitInitializer.InitializeEngine();
                // A deferred query over the distinct page indices of the zones; it is enumerated
                // here and again in ApplyAnnotationsAndCompliance.
                var pages = zones.Select(p => p.Line.PageIndex).Distinct();
                var pagePositions = new List<PagePosition>();
                var markedContentTexts = new List<MarkedContentTexts>();

                // The document is loaded with a null password; any result other than success
                // aborts with an exception naming the file.
                using var doc = new PDFDoc(sourceFileName);
                var loadResult = doc.Load(null);
                if (loadResult != ErrorCode.e_ErrSuccess)
                    throw new Exception($"The {nameof(PDFDoc)} [{sourceFileName}] Error: {loadResult}");

                // One Redaction object collects the marks from all pages so they can be applied
                // together after the loop.
                using var redaction = new Redaction(doc);

                foreach (var iPage in pages)
                {
                    using var pdfPage = doc.GetPage(iPage);
                    var pageWidth = pdfPage.GetWidth();
                    var pageHeight = pdfPage.GetHeight();
                    // The flag is checked against the raw crop box before the MediaBox fallback,
                    // so an all-zero crop box also sets it through its zero right edge.
                    var cropRect = pdfPage.GetBox(PDFPage.BoxType.e_CropBox);
                    if (cropRect.left != 0 || cropRect.right <= 0 || cropRect.top <= 0 || cropRect.bottom != 0)
                        isSpecial = true;

                    // An all-zero crop box is treated as absent and replaced by the media box,
                    // which is what the coordinate conversion receives.
                    if (cropRect.left == 0 && cropRect.right == 0 && cropRect.top == 0 && cropRect.bottom == 0)
                        cropRect = pdfPage.GetBox(PDFPage.BoxType.e_MediaBox);

                    // The page must be parsed before text pages, text search and graphics-object
                    // lookups can see its content.
                    pdfPage.StartParse((int)PDFPage.ParseFlags.e_ParsePageNormal, null, false);

                    // One text page and one search object serve every zone on this page; the
                    // pattern is reset for each zone.
                    using var textPage = new TextPage(pdfPage, 0);

                    using var textSearch = new TextSearch(textPage);

                    // Zones with zero or negative height are skipped entirely and produce no mark
                    // and no PagePosition.
                    foreach (var zone in zones.Where(p => p.Line.PageIndex == iPage && p.Line.Height > 0))
                    {
                        var ocrLine = zone.Line;
                        // A line whose four values are all at most 1 is read as fractions of the
                        // page; any other line is read as percentages.
                        var isPercentage = ocrLine.Left <= 1 && ocrLine.Top <= 1 && ocrLine.Width <= 1 && ocrLine.Height <= 1;

                        double left = Math.Max(ocrLine.Left, 0);
                        double top = Math.Max(ocrLine.Top, 0);
                        double width = ocrLine.Width;
                        double height = ocrLine.Height;

                        if (isPercentage)
                        {
                            left = Math.Max(ocrLine.Left, 0);
                            top = Math.Max(ocrLine.Top, 0);
                            width = ocrLine.Width;
                            height = ocrLine.Height;

                            height = Math.Min(height, 1 - top);
                            width = Math.Min(width, 1 - left);
                        }
                        else
                        {
                            // Percent values are clamped to the remaining page and scaled to
                            // fractions, e.g. top 90 and height 20 gives min(20, 10) / 100 = 0.1.
                            height = Math.Min(height, 100 - top) / 100;
                            width = Math.Min(width, 100 - left) / 100;
                        }

                        var rotation = pdfPage.GetRotation();
                        // The conversion works from the OCR line itself. Its second and fourth
                        // outputs are later passed in the bottom and top slots of the rect
                        // constructor.
                        FoxitHelper.AdjustCoordinatesForRotation(ocrLine, rotation, pageWidth, pageHeight, cropRect, out var adjustedLeft, out var adjustedTop, out var adjustedRight, out var adjustedBottom);

                        // The search region is widened by the zone height on each side and by a
                        // fifth of it vertically. For example, adjusted values 100, 200, 300, 210
                        // give a height of 10 and the region 90, 198, 310, 212.
                        var zoneHeight = (float)(adjustedBottom - adjustedTop);
                        var horizontalFactor = 1f;
                        var verticalFactor = 0.2f;
                        var rectF = new FoxitRect((float)adjustedLeft - zoneHeight * horizontalFactor, (float)adjustedTop - zoneHeight * verticalFactor, (float)adjustedRight + zoneHeight * horizontalFactor, (float)adjustedBottom + zoneHeight * verticalFactor);
                        var rectFArray = new RectFArray();

                        // The border color is kept only when a form XObject covers the zone;
                        // otherwise it is replaced by the fill color below.
                        var color = _settings.BorderColor;
                        // The search pattern is the zone's word texts joined by single spaces, so
                        // it can differ from the line text used as replacement.
                        var pattern = string.Join(" ", zone.Line.Words.Select(p => p.Text));
                        // When a form XObject lies at the unwidened zone, the text search is
                        // skipped and the zone falls through to the plain-rectangle case.
                        var graphicsObjectAtRectangle = pdfPage.GetGraphicsObjectAtRectangle(new FoxitRect((float)adjustedLeft, (float)adjustedTop, (float)adjustedRight, (float)adjustedBottom), GraphicsObject.Type.e_TypeFormXObject);

                        if (graphicsObjectAtRectangle == null)
                        {
                            if (!string.IsNullOrWhiteSpace(pattern))
                            {
                                // Set the search pattern in Search
                                textSearch.SetPattern(pattern, false);
                                var found = false;

                                // Every match on the whole page is visited, and rects from
                                // different matches can all be collected if they fall inside the
                                // region.
                                while (textSearch.FindNext())
                                {
                                    RectFArray rectArray = textSearch.GetMatchRects();
                                    for (var i = 0; i < rectArray.GetSize(); ++i)
                                    {
                                        var matchRect = rectArray.GetAt(i);
                                        if (IsRectWithinRegion(matchRect, rectF))
                                        {
                                            // Only the rects of the match that lie inside the
                                            // region are appended.
                                            rectFArray.Add(matchRect);
                                            found = true;
                                        }
                                    }
                                }

                                // The second search runs only when no rect of any first-pass match
                                // lay inside the region.
                                if (!found)
                                {
                                    var removeCharacters = new List<char>() { '+', '-', '_', '(', '@', ')', '\'', '"' };

                                    var stringBuilder = pattern;
                                    foreach (var ch in removeCharacters)
                                    {
                                        // Removes the space that follows each listed character,
                                        // e.g. "John - Smith" becomes "John -Smith"; spaces before
                                        // the characters stay.
                                        stringBuilder = stringBuilder.Replace(ch + " ", ch.ToString());
                                    }

                                    // Set the search pattern in Search
                                    textSearch.SetPattern(stringBuilder, false);
                                    while (textSearch.FindNext())
                                    {
                                        RectFArray rectArray = textSearch.GetMatchRects();
                                        for (var i = 0; i < rectArray.GetSize(); ++i)
                                        {
                                            var matchRect = rectArray.GetAt(i);
                                            if (IsRectWithinRegion(matchRect, rectF))
                                            {
                                                rectFArray.Add(matchRect);
                                                found = true;
                                            }
                                        }
                                    }
                                }
                            }

                            // The fill color applies whether or not anything was found, but it is
                            // overridden in test mode when nothing matched.
                            color = _settings.FillColor;
                            
                            // Try to Fix suppers script redact
                            if (rectFArray.GetSize() > 1)
                            {
                                // Start values that the first rect replaces; the loop then keeps
                                // the smallest left and bottom and the largest right and top.
                                float maxLeft = 100_000_000f, maxRight = 0f;
                                float maxBottom = 9_999_999f, maxTop = 0f;

                                for (int i = 0; i < rectFArray.GetSize(); i++)
                                {
                                    if (rectFArray.GetAt(i).left < maxLeft)
                                        maxLeft = rectFArray.GetAt(i).left;

                                    if (rectFArray.GetAt(i).right > maxRight)
                                        maxRight = rectFArray.GetAt(i).right;

                                    if (rectFArray.GetAt(i).bottom < maxBottom)
                                        maxBottom = rectFArray.GetAt(i).bottom;

                                    if (rectFArray.GetAt(i).top > maxTop)
                                        maxTop = rectFArray.GetAt(i).top;
                                }

                                // The collected rects are replaced by one bounding rect, built in
                                // left, bottom, right, top order, so the mark covers the span
                                // between them.
                                rectFArray = new RectFArray();
                                rectFArray.Add(new FoxitRect(maxLeft, maxBottom, maxRight, maxTop));

                                // A failed check aborts the whole document, not just this zone.
                                if (!IsRectWithinRegion(rectFArray.GetAt(0), rectF))
                                    throw new Exception("RectArray > 1 on page " + iPage);
                            }
                        }

                        // By default we assume were we redact is correct or there isn't anything to redact
                        var isZoneResized = true;
                        // if not found, we assume it's a signature, so we draw the zone as the red box
                        if (rectFArray.GetSize() == 0)
                        {
                            // In test mode the box color shows why nothing matched: yellow for an
                            // empty pattern, orange for a pattern that was not found, and green
                            // for a form XObject at the zone.
                            if (_settings.ZoneRemovalMode == ZoneRemovalModes.FullRedactionTest)
                            {
                                if (graphicsObjectAtRectangle == null)
                                {
                                    if (string.IsNullOrWhiteSpace(pattern))
                                        color = ZoneRemovalColors.Yellow;
                                    else
                                        color = ZoneRemovalColors.Orange;
                                }
                                else
                                {
                                    color = ZoneRemovalColors.Green;
                                }
                            }

                            // The fallback is the unwidened zone rectangle, and isZoneResized is
                            // false so the mark keeps its visible color.
                            var fRect = new FoxitRect((float)adjustedLeft, (float)adjustedTop, (float)adjustedRight, (float)adjustedBottom);
                            rectFArray.Add(fRect);
                            isZoneResized = false;
                        }

                        // At least one rect is always present here, because the empty case was
                        // filled just above.
                        if (rectFArray.GetSize() > 0)
                        {
                            var firstRedactedArea = rectFArray.GetAt(0);

                            // The text object under the first rect supplies the content position,
                            // original text and MCID; the position is 0 when there is none.
                            var graphicsObject = pdfPage.GetGraphicsObjectAtRectangle(rectFArray.GetAt(0), GraphicsObject.Type.e_TypeText);
                            var graphicsObjectPosition = graphicsObject != null ? pdfPage.GetGraphicsObjectPosition(graphicsObject) : 0;
                            var markedContent = graphicsObject?.GetTextObject().GetMarkedContent();
                            int? mcid = null;
                            // Only the first marked-content item's MCID is used, and each page and
                            // MCID pair is recorded once however many zones share it.
                            if (markedContent != null && markedContent.GetItemCount() > 0)
                            {
                                mcid = markedContent.GetItemMCID(0);
                                if (!markedContentTexts.Any(p => p.PageIndex == iPage && p.Mcid == mcid))
                                {
                                    markedContentTexts.Add(new MarkedContentTexts
                                    {
                                        Mcid = mcid.Value,
                                        PageIndex = iPage,
                                        MarkedContent = graphicsObject?.GetTextObject().GetMarkedContent()
                                    });
                                }
                            }

                            // The stored coordinates are those of the first redacted rect, which
                            // later drive overlap checks and removal of the redaction appearance.
                            // AlignedTop is the zone's own top, used only for ordering.
                            pagePositions.Add(new PagePosition
                            {
                                PageIndex = iPage,
                                Position = graphicsObjectPosition,
                                OriginalText = graphicsObject?.GetTextObject().GetText(),
                                Left = firstRedactedArea.left,
                                Top = firstRedactedArea.top,
                                Right = firstRedactedArea.right,
                                Bottom = firstRedactedArea.bottom,
                                RedactedPart = pattern,
                                ReplacementPart = zone.Line.Text,
                                RemovalZone = zone,
                                Mcid = mcid,
                                AlignedTop = zone.Line.Top,
                                IsZoneResized = isZoneResized
                            });

                            // Marks the rects on this page; nothing is removed from the page until
                            // Apply is called.
                            MarkRedactionAnnotations(redaction, pdfPage, rectFArray, color, isZoneResized);
                        }
                    }
                    
                    // Captures each MCID's text before redaction so ApplyAltTextToSpans can
                    // compare it with the text that remains afterwards.
                    foreach (var item in markedContentTexts.Where(p => p.PageIndex == iPage))
                    {
                        item.Text = GetTextByMcid(pdfPage, item.Mcid);
                    }
                }

                // Applies all marks from all pages in one call.
                var apply = redaction.Apply();
                // Workaround. It's only local and isn't reproduced on server
                if (!apply)
                {
                    // TryRemoveSignatures always reports true, so a failed first Apply always gets
                    // a second attempt after signatures are removed.
                    if (TryRemoveSignatures(doc))
                    {
                        apply = redaction.Apply();
                    }
                }


                if (apply)
                {
                    // Drawing boxes, text and Alt values happens on the in-memory document before
                    // it is saved.
                    ApplyAnnotationsAndCompliance(doc, pages, pagePositions, markedContentTexts);
                    // Saves without the original revision, with a cross-reference stream and
                    // without redundant objects; a false result throws.
                    if (!doc.SaveAs(resultFileName, (int)(PDFDoc.SaveFlags.e_SaveFlagNoOriginal | PDFDoc.SaveFlags.e_SaveFlagXRefStream | PDFDoc.SaveFlags.e_SaveFlagRemoveRedundantObjects)))
                        throw new Exception($"Failed to save [{resultFileName}].");
                    // Tagging works on the saved file in a separate document, and any failure
                    // there leaves the saved output as it is.
                    TryTagFinalPdf(resultFileName);
                }
                else
                {
                    throw new Exception("Failed to apply redactions.");
                }

                return isSpecial;
            }
            catch (foxit.PDFException)
            {
                throw;
            }
        }

        /// <summary>
        /// Retries only when the first output is more than twice the source size. For example, a 1
        /// MB source and a 2.5 MB result trigger the retry, and the retry result replaces the
        /// output only if it is smaller.
        /// </summary>
        private void RetryWithOptimizedSourceIfOversized(string sourceFileName, string resultFileName, List<RemovalZone> zones, ref bool isSpecial)
        {
            if (!IsResultMoreThanDoubleSourceSize(sourceFileName, resultFileName))
                return;

            var sourceDirectory = Path.GetDirectoryName(sourceFileName);
            var sourceFileNameWithoutExtension = Path.GetFileNameWithoutExtension(sourceFileName);
            // The optimized source and retry output are written beside their originals with a
            // "_sizeopt" suffix; any existing file there is deleted in the finally block.
            var optimizedSourceFileName = Path.Combine(sourceDirectory, sourceFileNameWithoutExtension + "_sizeopt.pdf");
            var optimizedResultFileName = Path.Combine(Path.GetDirectoryName(resultFileName), Path.GetFileNameWithoutExtension(resultFileName) + "_sizeopt.pdf");
            try
            {
                new PdfSizeOptimizer().Optimize(sourceFileName, optimizedSourceFileName);

                // When the optimizer produced no file, the first result and flag are kept.
                if (!File.Exists(optimizedSourceFileName))
                    return;

                var retryIsSpecial = RedactInternal(optimizedSourceFileName, optimizedResultFileName, zones);
                if (IsRetryResultSmaller(resultFileName, optimizedResultFileName))
                {
                    // The retry output replaces the first output, and the flag is taken from the
                    // retry run.
                    File.Copy(optimizedResultFileName, resultFileName, true);
                    isSpecial = retryIsSpecial;
                }
            }
            catch (Exception)
            {
                // Keep the original determination result when this optional optimization path fails.
            }
            finally
            {
                // Both temporary files are removed on every path, including after a swallowed
                // exception.
                if (File.Exists(optimizedSourceFileName))
                    File.Delete(optimizedSourceFileName);

                if (File.Exists(optimizedResultFileName))
                    File.Delete(optimizedResultFileName);
            }
        }

        /// <summary>
        /// A missing file or an empty source counts as not oversized, so no retry is attempted.
        /// </summary>
        private static bool IsResultMoreThanDoubleSourceSize(string sourceFileName, string resultFileName)
        {
            if (!File.Exists(sourceFileName) || !File.Exists(resultFileName))
                return false;

            var sourceSize = new FileInfo(sourceFileName).Length;
            var resultSize = new FileInfo(resultFileName).Length;

            return sourceSize > 0 && resultSize > sourceSize * 2;
        }

        /// <summary>
        /// A missing file on either side counts as not smaller, which keeps the first output.
        /// </summary>
        private static bool IsRetryResultSmaller(string resultFileName, string retryResultFileName)
        {
            if (!File.Exists(resultFileName) || !File.Exists(retryResultFileName))
                return false;

            return new FileInfo(retryResultFileName).Length < new FileInfo(resultFileName).Length;
        }

        /// <summary>
        /// Reopens the saved file, adds structure tags and a Lang entry if none exists, and
        /// replaces the file with the tagged copy.
        /// </summary>
        private static void TryTagFinalPdf(string fileName)
        {
            // The tagged copy goes to a "_tgf" file next to the output; it is copied over the
            // output only after the document is disposed.
            var tempFileName = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "_tgf.pdf");
            try
            {
                using (var finalDoc = new PDFDoc(fileName))
                {
                    // A file that cannot be loaded is left untagged without an error.
                    var finalLoadResult = finalDoc.Load(null);
                    if (finalLoadResult != ErrorCode.e_ErrSuccess)
                        return;

                    using (var tagEngine = new TaggedPDF(finalDoc))
                    {
                        // The tagging job is stepped until it stops reporting that it should be
                        // continued.
                        var progressive = tagEngine.StartTagDocument(null);
                        var state = Progressive.State.e_ToBeContinued;
                        while (state == Progressive.State.e_ToBeContinued)
                            state = progressive.Continue();
                    }

                    var catalog = finalDoc.GetCatalog();
                    // An existing Lang entry is kept; otherwise a fixed language tag is written to
                    // the catalog.
                    if (catalog.GetElement("Lang") == null)
                        catalog.SetAtString("Lang", "nl-NL");

                    finalDoc.SaveAs(tempFileName, (int)(PDFDoc.SaveFlags.e_SaveFlagNoOriginal | PDFDoc.SaveFlags.e_SaveFlagXRefStream | PDFDoc.SaveFlags.e_SaveFlagRemoveRedundantObjects));
                }

                if (File.Exists(tempFileName))
                    File.Copy(tempFileName, fileName, true);
            }
            catch (Exception)
            {
                // Tagging creates a PDF/UA-friendly output, but the redaction output is still valid without it.
                return;
            }
            finally
            {
                if (File.Exists(tempFileName))
                    File.Delete(tempFileName);
            }
        }

        /// <summary>
        /// Removes signatures so a failed Apply can be retried, and returns true in every case.
        /// </summary>
        private bool TryRemoveSignatures(PDFDoc doc)
        {
            var signatureCount = doc.GetSignatureCount();
            // Walks from the last index down so removing a signature does not shift the indices
            // still to be visited.
            for (var signatureIndex = signatureCount - 1; signatureIndex >= 0; signatureIndex--)
            {
                try
                {
                    var signature = doc.GetSignature(signatureIndex);
                    doc.RemoveSignature(signature);
                }
                catch (Exception)
                {
                    // Some signatures may be invalid objects. Keep trying the rest.
                }
            }

            return true;
        }

        /// <summary>
        /// Collects every text object on the page whose first marked-content item has this MCID and
        /// joins their texts with inferred spacing.
        /// </summary>
        private string GetTextByMcid(PDFPage page, int mcid)
        {
            var fragments = new List<TextObjectFragment>();
            // Positions are walked until the next position is 0, which ends the sequence of text
            // objects.
            for (var position = page.GetFirstGraphicsObjectPosition(GraphicsObject.Type.e_TypeText); position > 0;
                 position = page.GetNextGraphicsObjectPosition(position, GraphicsObject.Type.e_TypeText))
            {
                GraphicsObject graphicsObject = page.GetGraphicsObject(position);
                TextObject textObject = graphicsObject.GetTextObject();
                MarkedContent pdfMarkedContent = textObject.GetMarkedContent();
                try
                {
                    // Objects whose first item cannot be read throw here and are skipped, so they
                    // add no text.
                    if (pdfMarkedContent.GetItemMCID(0) == mcid)
                        fragments.Add(new TextObjectFragment(textObject.GetText(), textObject.GetRect()));
                }
                catch (Exception)
                {
                    // Some text objects do not expose usable marked content. Skip those objects.
                }
            }

            return CombineTextFragmentsWithSpacing(fragments);
        }

        /// <summary>
        /// Joins fragments in page content order; empty fragments are dropped and do not count as
        /// the previous fragment for spacing.
        /// </summary>
        private static string CombineTextFragmentsWithSpacing(List<TextObjectFragment> fragments)
        {
            // No fragments give an empty string.
            if (!fragments.Any())
                return "";

            var text = new System.Text.StringBuilder();
            TextObjectFragment previousFragment = null;
            foreach (var fragment in fragments.Where(p => !string.IsNullOrEmpty(p.Text)))
            {
                if (previousFragment is not null && ShouldInsertSpace(previousFragment, fragment, text))
                    text.Append(' ');

                text.Append(fragment.Text);
                previousFragment = fragment;
            }

            return text.ToString();
        }

        /// <summary>
        /// Decides whether a space belongs between two fragments from existing whitespace,
        /// punctuation, line placement and horizontal gap.
        /// </summary>
        private static bool ShouldInsertSpace(TextObjectFragment previous, TextObjectFragment current, System.Text.StringBuilder text)
        {
            // No space when the builder is empty, already ends in whitespace, or the next fragment
            // starts with whitespace.
            if (text.Length == 0 || char.IsWhiteSpace(text[^1]) || char.IsWhiteSpace(current.Text[0]))
                return false;

            if (IsNoSpaceBefore(current.Text[0]) || IsNoSpaceAfter(text[^1]))
                return false;

            // Fragments count as on the same line when their vertical overlap exceeds a quarter of
            // their average height, and that height is at least 1. Heights of 10 and 10 with full
            // overlap give 10 > 2.5.
            var previousHeight = Math.Abs(previous.Rect.top - previous.Rect.bottom);
            var currentHeight = Math.Abs(current.Rect.top - current.Rect.bottom);
            var referenceHeight = Math.Max(1f, (previousHeight + currentHeight) / 2f);
            var isSameLine = Math.Min(previous.Rect.top, current.Rect.top) - Math.Max(previous.Rect.bottom, current.Rect.bottom)
                             > referenceHeight * 0.25f;

            // Fragments on different lines are always separated by a space.
            if (!isSameLine)
                return true;

            // Touching or overlapping fragments on one line are joined without a space.
            var gap = current.Rect.left - previous.Rect.right;
            if (gap <= 0)
                return false;

            var previousWidth = Math.Abs(previous.Rect.right - previous.Rect.left);
            var estimatedCharacterWidth = previousWidth / Math.Max(previous.Text.Length, 1);
            // A gap needs to exceed both 18% of the line height and 65% of the previous fragment's
            // average character width. A 30-wide, 5-character fragment at height 10 gives max(1.8,
            // 3.9) = 3.9, so a gap of 4 inserts a space and a gap of 3 does not.
            var spaceThreshold = Math.Max(referenceHeight * 0.18f, estimatedCharacterWidth * 0.65f);

            return gap > spaceThreshold;
        }

        /// <summary>
        /// Characters that attach to the preceding text, such as closing brackets and trailing
        /// punctuation.
        /// </summary>
        private static bool IsNoSpaceBefore(char c) =>
            c is '.' or ',' or ':' or ';' or ')' or ']' or '}' or '%' or '°';

        /// <summary>
        /// Characters that attach to the following text, such as opening brackets and slashes.
        /// </summary>
        private static bool IsNoSpaceAfter(char c) =>
            c is '(' or '[' or '{' or '/' or '\\';

        /// <summary>
        /// Text objects without marked content items are skipped, as in GetTextByMcid.
        /// </summary>
        private MarkedContent GetMarkedContentByMcid(PDFPage page, int mcid)
        {
            // Returns the first text object's marked content whose first item has the MCID, or
            // null when none matches.
            var position = page.GetFirstGraphicsObjectPosition(GraphicsObject.Type.e_TypeText);
            while (position > 0)
            {
                var graphicsObject = page.GetGraphicsObject(position);

                TextObject textObject = graphicsObject.GetTextObject();
                MarkedContent pdfMarkedContent = textObject.GetMarkedContent();

                if (pdfMarkedContent != null && pdfMarkedContent.GetItemCount() > 0 && pdfMarkedContent.GetItemMCID(0) == mcid)
                    return pdfMarkedContent;

                position = page.GetNextGraphicsObjectPosition(position, GraphicsObject.Type.e_TypeText);
            }

            return null;
        }

        /// <summary>
        /// Assumes a text object exists at the rect and returns its marked content.
        /// </summary>
        private MarkedContent GetMarkedContentByRect(PDFPage page, FoxitRect rect)
        {
            var graphicsObject = page.GetGraphicsObjectAtRectangle(rect, GraphicsObject.Type.e_TypeText);
            var textObject = graphicsObject.GetTextObject();
            MarkedContent markedContent = textObject.GetMarkedContent();

            return markedContent;
        }

        /// <summary>
        /// Adds one redaction mark for all the given rects and sets both its preview fill and its
        /// applied fill.
        /// </summary>
        private void MarkRedactionAnnotations(Redaction redaction, PDFPage page, RectFArray rect_array, ZoneRemovalColors boxColor, bool isZoneResized)
        {
            using Redact annot = redaction.MarkRedactAnnot(page, rect_array);
            // Outside test mode, zones whose text was found are filled white; unmatched zones and
            // all zones in test mode keep the chosen color.
            if (_settings.ZoneRemovalMode != ZoneRemovalModes.FullRedactionTest & isZoneResized)
            {
                annot.SetFillColor((int)FoxitHelper.GetFoxitColor(ZoneRemovalColors.White));
                annot.SetApplyFillColor((int)FoxitHelper.GetFoxitColor(ZoneRemovalColors.White));
            }
            else
            {
                annot.SetFillColor((int)FoxitHelper.GetFoxitColor(boxColor));
                annot.SetApplyFillColor((int)FoxitHelper.GetFoxitColor(boxColor));
            }

            // Regenerates the annotation's appearance so the new colors take effect.
            annot.ResetAppearanceStream();
        }

        /// <summary>
        /// Used in test mode to draw a printable grey-bordered square and flatten it into page
        /// content so it no longer remains an annotation.
        /// </summary>
        private void SetIntermediateAnnotation(PDFPage pdfPage, float left, float bottom, float right, float top)
        {
            using var pdfAnnot = pdfPage.AddAnnot(Annot.Type.e_Square, new FoxitRect(left, bottom, right, top));
            using var intermediateSquare = new Square(pdfAnnot);

            intermediateSquare.SetFlags((int)Annot.Flags.e_FlagPrint);
            intermediateSquare.SetBorderColor((int)FoxitHelper.GetFoxitColor(ZoneRemovalColors.Grey));
            intermediateSquare.SetBorderInfo(new BorderInfo { width = 1 });
            intermediateSquare.SetCreationDateTime(FoxitHelper.GetLocalDateTime());
            intermediateSquare.SetModifiedDateTime(FoxitHelper.GetLocalDateTime());
            intermediateSquare.SetUniqueID(FoxitHelper.RandomUID());
            intermediateSquare.ResetAppearanceStream();

            pdfPage.FlattenAnnot(pdfAnnot);
        }

        /// <summary>
        /// Draws the replacement text into the zone box. It fits the font size to the box, places
        /// the text according to page rotation, and marks it as an artifact when it has marked
        /// content.
        /// </summary>
        private void SetTextObject(PDFDoc doc, PDFPage page, FoxitRect box, float left, float bottom, float right, float top, string text)
        {
            // The insertion point is the last graphics object position, taken before the new
            // object is created.
            var graphicsObjects = page.GetLastGraphicsObjectPosition(GraphicsObject.Type.e_TypeAll);
            using var textObject = TextObject.Create(); // Create a text object with empty content
            textObject.SetFillColor(FoxitHelper.GetFoxitColor(_settings.TextColor));

            using var ts = new TextState();
            // The usable area is the box minus 3 horizontally and 2 vertically; on 90 and 270
            // degree pages the two box sides are swapped.
            var maWidth = Math.Abs(right - left) - 3;
            var maxHeight = Math.Abs(top - bottom) - 2;

            var rotation = page.GetRotation();
            switch (rotation)
            {
                case Rotation.e_Rotation90:
                case Rotation.e_Rotation270:
                    maWidth = Math.Abs(top - bottom) - 3;
                    maxHeight = Math.Abs(right - left) - 2;
                    break;
                case Rotation.e_Rotation0:
                case Rotation.e_Rotation180:
                case Rotation.e_RotationUnknown:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Helvetica is tried from size 6 downward until the text fits; size 1 or below always
            // ends the loop.
            var fontSize = 6f;
            var referenceLineHeight = 0f;
            float textHeight;
            while (true)
            {
                var f = new Font(Font.StandardID.e_StdIDHelvetica);
                ts.font_size = fontSize;
                ts.font = f;
                ts.textmode = TextState.Mode.e_ModeFill;
                textObject.SetTextState(page, ts);

                textObject.SetText(text);

                var textRect = textObject.GetRect();

                textHeight = textRect.top - textRect.bottom;
                var textWidth = textRect.right - textRect.left;

                // The line height measured at size 6 serves as the reference for the placement
                // rules below.
                if (fontSize == 6)
                    referenceLineHeight = textHeight;

                // The width limit loosens as the font shrinks, e.g. at size 4 the text may exceed
                // the width by 2.
                if (textHeight <= maxHeight &&
                    (textWidth <= maWidth + Math.Max(0, 6 - fontSize)) || fontSize <= 1)
                    break;

                fontSize--;
            }

            page.InsertGraphicsObject(graphicsObjects, textObject);

            float dx;
            float dy;
            float estimatedTextWidth;
            var pageCropHeight = page.GetHeight();

            switch (page.GetRotation())
            {
                case Rotation.e_Rotation0:
                    // Unrotated text starts 1 in from the left, or 0.1 for fonts below 5, with its
                    // top about 1 below the box top.
                    dx = fontSize < 5 ? left + 0.1f : left + 1;
                    dy = top - textHeight - 1;
                    estimatedTextWidth = top - bottom;

                    // A box reaching above 95% of the page height and taller than five reference
                    // lines gets its text at the bottom instead.
                    if (top > pageCropHeight * 0.95 && estimatedTextWidth > referenceLineHeight * 5)
                        dy = bottom + 1;

                    textObject.Transform(new Matrix2D(1, 0, 0, 1, dx, dy));

                    break;
                case Rotation.e_Rotation90:
                    dx = left + textHeight + 1;
                    dy = top - Math.Abs(top - bottom) + 1;
                    estimatedTextWidth = right - left;

                    if (left < pageCropHeight * 0.05f && estimatedTextWidth > referenceLineHeight * 5)
                        dx = Math.Max(right - 1, 0);

                    // The matrix turns the text a quarter turn and moves it to the box edge that
                    // matches the rotation; each other rotation uses its own edge and its own
                    // near-page-edge rule.
                    textObject.Transform(new Matrix2D(0, 1, -1, 0, dx, dy));
                    break;
                case Rotation.e_Rotation180:
                    dx = right - 1;
                    dy = bottom + textHeight + 1;
                    estimatedTextWidth = top - bottom;

                    if (bottom < pageCropHeight * 0.05 && estimatedTextWidth > referenceLineHeight * 5)
                        dy = top - 1;

                    textObject.Transform(new Matrix2D(-1, 0, 0, -1, dx, dy));
                    break;
                case Rotation.e_Rotation270:
                    dx = right - 1 - textHeight;
                    dy = top - 1;
                    estimatedTextWidth = right - left;

                    if (right > pageCropHeight * 0.95f && estimatedTextWidth > referenceLineHeight * 5)
                        dx = Math.Max(left + 1, 0);

                    textObject.Transform(new Matrix2D(0, -1, 1, 0, dx, dy));
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Mark text object as artifact
            var texMarkedContent = textObject.GetMarkedContent();
            // Adding an Artifact item keeps the replacement text out of the tagged reading
            // content.
            if (texMarkedContent != null)
            {
                var d = PDFDictionary.Create();
                texMarkedContent.AddItem("Artifact", d);
                page.GenerateContent();
            }

            page.GenerateContent(); // Generate PDF raw stream
        }

        /// <summary>
        /// Runs after Apply on each zone page. It removes the redaction appearances, draws boxes,
        /// flattens them if needed, writes the replacement text, and updates Alt values, in that
        /// order.
        /// </summary>
        private void ApplyAnnotationsAndCompliance(PDFDoc doc, IEnumerable<int> pages, List<PagePosition> pagePositions, List<MarkedContentTexts> mcTexts)
        {
            foreach (var iPage in pages)
            {
                using var pdfPage = doc.GetPage(iPage);
                pdfPage.StartParse((int)PDFPage.ParseFlags.e_ParsePageNormal, null, false);

                var pageWidth = pdfPage.GetWidth();
                var pageHeight = pdfPage.GetHeight();

                var box = pdfPage.GetBox(PDFPage.BoxType.e_CropBox);
                // The same crop-box fallback as in the marking pass, so boxes and text line up
                // with the marks.
                if (box.left == 0 && box.right == 0 && box.top == 0 && box.bottom == 0)
                    box = pdfPage.GetBox(PDFPage.BoxType.e_MediaBox);

                // Top-then-left order is used for the overlap test and the Alt-text update.
                var alignedLines = pagePositions
                    .Where(p => p.PageIndex == iPage)
                    .OrderBy(p => p.AlignedTop)
                    .ThenBy(p => p.Left)
                    .ToList();

                var hasOverlappingZones = HasOverlappingZones(alignedLines);

                // Boxes and text are processed in the reverse of that order.
                var removalLines = alignedLines
                    .OrderByDescending(p => p.AlignedTop)
                    .ThenByDescending(p => p.Left)
                    .ToList();

                foreach (var pp in removalLines)
                {
                    if (_settings.ZoneRemovalMode != ZoneRemovalModes.FullRedactionTest)
                    {
                        // Remove Redact annotation, so that on the next step it will be processed with Annotation removal and frame it with other Annotation
                        RemoveRedactionAnnotations(pdfPage, pp);
                    }

                    ApplyRectDecorations(doc, pdfPage, box, pageWidth, pageHeight, pp, hasOverlappingZones);
                }

                // Overlapping boxes are left as annotations during drawing and are flattened here
                // together.
                if (hasOverlappingZones
                    && _settings.ZoneRemovalMode != ZoneRemovalModes.FullRedactionTest)
                {
                    // Process annotations by Foxit. So that all new rect overlapping annotations are frame together and stored in Annotation->Facsimile stream
                    FlattenAllAnnotationsOnPage(pdfPage);
                }

                // Text is drawn only after every box on the page is in place.
                foreach (var pp in removalLines)
                {
                    ApplyTextDecorations(doc, pdfPage, box, pageWidth, pageHeight, pp);
                }

                ApplyAltTextToSpans(pdfPage, mcTexts, alignedLines);

                pdfPage.GenerateContent();
            }
        }
        
        /// <summary>
        /// Draws a grey test square in test mode and a filled overlay box otherwise, both at the
        /// zone's converted coordinates.
        /// </summary>
        private void ApplyRectDecorations(PDFDoc pdfDoc, PDFPage page, FoxitRect box, float pageWidth, float pageHeight, PagePosition pp, bool hasOverlappingZones)
        {
            var rotation = page.GetRotation();
            FoxitHelper.AdjustCoordinatesForRotation(pp.RemovalZone.Line, rotation, pageWidth, pageHeight, box, out var adjustedLeft, out var adjustedTop, out var adjustedRight, out var adjustedBottom);

            if (_settings.ZoneRemovalMode == ZoneRemovalModes.FullRedactionTest)
            {
                SetIntermediateAnnotation(page, (float)adjustedLeft, (float)adjustedTop, (float)adjustedRight, (float)adjustedBottom);
            }
            else
            {
                SetOverlayAnnotation(page, (float)adjustedLeft, (float)adjustedTop, (float)adjustedRight, (float)adjustedBottom, pp.RemovalZone.Line.Text, hasOverlappingZones);
            }
        }

        /// <summary>
        /// Converts the zone again and passes its line text to SetTextObject.
        /// </summary>
        private void ApplyTextDecorations(PDFDoc pdfDoc, PDFPage page, FoxitRect box, float pageWidth, float pageHeight, PagePosition pp)
        {
            var rotation = page.GetRotation();
            FoxitHelper.AdjustCoordinatesForRotation(pp.RemovalZone.Line, rotation, pageWidth, pageHeight, box, out var adjustedLeft, out var adjustedTop, out var adjustedRight, out var adjustedBottom);

            SetTextObject(pdfDoc, page, box, (float)adjustedLeft, (float)adjustedTop, (float)adjustedRight, (float)adjustedBottom, pp.RemovalZone.Line.Text);
        }

        /// <summary>
        /// Sets the Alt entry of each MCID's marked content on this page, using the text left after
        /// redaction and the positions recorded for that MCID.
        /// </summary>
        private void ApplyAltTextToSpans(PDFPage page, List<MarkedContentTexts> markedContentTexts, List<PagePosition> pagePositions)
        {
            var pageIndex = page.GetIndex();

            foreach (var mcText in markedContentTexts.Where(p => p.PageIndex == pageIndex))
            {
                try
                {
                    // The text and marked content are read again because the earlier passes have
                    // changed the page.
                    mcText.TextRedacted = GetTextByMcid(page, mcText.Mcid);
                    mcText.MarkedContent = GetMarkedContentByMcid(page, mcText.Mcid);

                    var list = pagePositions.Where(p => p.PageIndex == pageIndex && p.Mcid == mcText.Mcid).ToList();
                    // Original and redacted texts are compared for the positions that share this
                    // MCID, and the result is turned into the Alt string with the settings prefix.
                    FoxitHelper.FindRedactedBlocks(mcText.Text, mcText.TextRedacted, list);
                    var alt = FoxitHelper.UpdateRedactedString(mcText.TextRedacted, list, _settings.RefusalGroundPrefix);

                    if (mcText.MarkedContent != null)
                    {
                        var markedContentItemCount = mcText.MarkedContent.GetItemCount();
                        // Every item of the marked content receives the same Alt value.
                        for (var itemIndex = 0; itemIndex < markedContentItemCount; itemIndex++)
                        {
                            var keyValuePairs = mcText.MarkedContent.GetItemPropertyDict(itemIndex);
                            keyValuePairs.SetAtString("Alt", alt);
                        }
                    }
                }
                catch (Exception)
                {
                    // Skip unreadable marked contents; the text is already removed by the earlier text decoration pass.
                }
            }

            // Writes the page content once after all Alt updates.
            page.GenerateContent();
        }

        /// <summary>
        /// Removes the form XObject at the first redacted rect, if any, so a new overlay can
        /// replace it.
        /// </summary>
        private void RemoveRedactionAnnotations(PDFPage page, PagePosition pp)
        {
            var rect = new FoxitRect(pp.Left, pp.Bottom, pp.Right, pp.Top);
            var graphicsObject = page.GetGraphicsObjectAtRectangle(rect, GraphicsObject.Type.e_TypeFormXObject);

            var formXObject = graphicsObject?.GetFormXObject();
            if (formXObject != null)
            {
                page.RemoveGraphicsObject(graphicsObject);
            }

            // Content is regenerated even when nothing was removed.
            page.GenerateContent(); // Generate PDF raw stream
        }

        /// <summary>
        /// Adds a locked, printable square filled with the fill color. Its border uses the fill
        /// color when no border color is set.
        /// </summary>
        private void SetOverlayAnnotation(PDFPage page, float left, float bottom, float right, float top, string text, bool hasOverlappingZones)
        {
            using var pdfAnnot = page.AddAnnot(Annot.Type.e_Square, new FoxitRect(left, bottom, right, top));
            using var intermediateSquare = new Square(pdfAnnot);

            intermediateSquare.SetFlags((int)(Annot.Flags.e_FlagPrint | Annot.Flags.e_FlagLocked | Annot.Flags.e_FlagLockedContents));
            if (_settings.BorderColor == ZoneRemovalColors.None)
                intermediateSquare.SetBorderColor((int)FoxitHelper.GetFoxitColor(_settings.FillColor));
            else
                intermediateSquare.SetBorderColor((int)FoxitHelper.GetFoxitColor(_settings.BorderColor));
            intermediateSquare.SetFillColor((int)FoxitHelper.GetFoxitColor(_settings.FillColor));
            intermediateSquare.SetBorderInfo(new BorderInfo { width = 1 });
            intermediateSquare.ResetAppearanceStream();

            // When zones overlap, the square stays an annotation so FlattenAllAnnotationsOnPage
            // can flatten it with the others.
            if (hasOverlappingZones)
                return;

            page.FlattenAnnot(pdfAnnot);
            MarkRectAsArtifact(page, left, bottom, right, top);
        }

        /// <summary>
        /// Looks up the form XObject at the rect after flattening and adds an Artifact item to its
        /// marked content, if it has any.
        /// </summary>
        private static void MarkRectAsArtifact(PDFPage page, float left, float bottom, float right, float top)
        {
            var graphicsObject = page.GetGraphicsObjectAtRectangle(new FoxitRect(left, bottom, right, top), GraphicsObject.Type.e_TypeFormXObject);
            var formXObject = graphicsObject?.GetFormXObject();
            if (formXObject != null)
            {
                var markedContent = formXObject.GetMarkedContent();
                if (markedContent != null)
                {
                    var d = PDFDictionary.Create();
                    markedContent.AddItem("Artifact", d);
                    page.GenerateContent();
                }
            }
        }

        /// <summary>
        /// Flattens every square annotation on the page, not only those added here, and marks each
        /// flattened area as an artifact.
        /// </summary>
        private void FlattenAllAnnotationsOnPage(PDFPage page)
        {
            var annotCount = page.GetAnnotCount();
            var annotatedAreas = new List<(Annot Annot, FoxitRect Rect)>();

            // Squares are collected before flattening so that flattening, which takes annotations
            // off the page, does not disturb the index loop.
            for (var annotIndex = 0; annotIndex < annotCount; annotIndex++)
            {
                var annot = page.GetAnnot(annotIndex);
                if (annot.GetType() == Annot.Type.e_Square)
                    annotatedAreas.Add((annot, annot.GetRect()));
            }

            foreach (var (annot, rect) in annotatedAreas)
            {
                try
                {
                    page.FlattenAnnot(annot);
                    MarkRectAsArtifact(page, rect.left, rect.bottom, rect.right, rect.top);
                }
                catch (Exception)
                {
                    // One bad annotation should not prevent the rest of the page from being processed.
                }
            }
        }

        /// <summary>
        /// Checks if there are any overlapping zones in the page positions.
        /// </summary>
        /// <param name="pagePositions"></param>
        /// <returns></returns>
        private bool HasOverlappingZones(List<PagePosition> pagePositions)
        {
            // Checks each pair once and stops at the first overlap; fewer than two positions give
            // false.
            for (var i = 0; i < pagePositions.Count; i++)
            {
                for (var j = i + 1; j < pagePositions.Count; j++)
                {
                    var rect1 = new FoxitRect(pagePositions[i].Left, pagePositions[i].Bottom, pagePositions[i].Right, pagePositions[i].Top);
                    var rect2 = new FoxitRect(pagePositions[j].Left, pagePositions[j].Bottom, pagePositions[j].Right, pagePositions[j].Top);

                    if (RectanglesOverlap(rect1, rect2))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Edges that only touch are not an overlap, e.g. a right edge of 100 against a left edge
        /// of 100 gives false.
        /// </summary>
        private bool RectanglesOverlap(FoxitRect rect1, FoxitRect rect2)
        {
            // Check if one rectangle is to the left or right of the other
            if (rect1.right <= rect2.left || rect2.right <= rect1.left)
                return false;

            // Check if one rectangle is above or below the other
            if (rect1.top <= rect2.bottom || rect2.top <= rect1.bottom)
                return false;

            return true;
        }

        /// <summary>
        /// A text object's text and bounds, kept only for spacing decisions when fragments are
        /// joined.
        /// </summary>
        private sealed record TextObjectFragment(string Text, FoxitRect Rect);
    }
}
