/*
 * Removes text zones from PDF pages with the Foxit SDK, then covers each removed zone with a drawn
 * square and replacement text. Redact finds each zone's words on its page, marks one redaction
 * annotation per zone, and records a PagePosition per zone plus one MarkedContentTexts entry per
 * page and MCID. It then applies all redactions at once, retrying after stripping signatures if
 * the first attempt fails. ApplyAnnotationsAndCompliance reuses those two lists to draw the
 * overlays and text, tag artifacts and write Alt text before the file is saved. Each span's text
 * is read before Apply and again after it, and the two readings are compared to build the Alt
 * value.
 */
using foxit;
using foxit.addon;
using foxit.common;
using foxit.pdf;
using foxit.pdf.graphics;
using foxit.pdf.objects;

using foxit.common.fxcrt;
using foxit.pdf.annots;
using Brateria.Enterprise.Activities.ZoneRemoval.Common;
using Brateria.Enterprise.Activities.ZoneRemoval.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

using Rotation = foxit.common.Rotation;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Engines
{
    /// <summary>
    /// Redaction engine driven by ZoneRemovalSettings: the removal mode picks between a
    /// colour-coded test output and the final overlay output, and the settings also supply the
    /// fill, border and text colours and the refusal-ground prefix.
    /// </summary>
    public class FoxitRedactor
    {
        /// <summary>
        /// Read by every drawing step. ZoneRemovalMode == FullRedactionTest switches the colours,
        /// skips removal of the redaction form objects and draws grey test squares instead of
        /// locked overlays.
        /// </summary>
        private readonly ZoneRemovalSettings _settings;

        public FoxitRedactor(ZoneRemovalSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Redacts every zone in sourceFileName and saves the result to resultFileName, throwing if
        /// loading, applying or saving fails. The return value is true if any processed page has a
        /// crop box that does not start at the origin, has a non-positive right or top edge, or is
        /// all zero. Once set, the flag stays true for the rest of the call.
        /// </summary>
        internal bool Redact(string sourceFileName, string resultFileName, List<RemovalZone> zones)
        {
            try
            {
                var isBox = false;

                FoxitInitializer.InitializeEngine();

                // Every page that has at least one zone is opened, even when all of its zones are
                // later skipped for zero height.
                var pages = zones.Select(p => p.Line.PageIndex).Distinct();

                var pagePositions = new List<PagePosition>();

                var mcTexts = new List<MarkedContentTexts>();

                using var fileDoc = new PDFDoc(sourceFileName);

                var errorCode = fileDoc.Load(null);

                if (errorCode != ErrorCode.e_ErrSuccess)
                {
                    throw new Exception($"The PDFDoc [{sourceFileName}] Error: {errorCode}");
                }

                // All zones on all pages are marked on this single Redaction object. They are
                // applied together after the page loop, and the document must stay open until
                // then.
                using (var redaction = new Redaction(fileDoc))
                {
                    // Containment is inclusive on every edge, in PDF coordinates where bottom <
                    // top.
                    bool IsRectWithinRegion(RectF rect, RectF region)
                    {
                        return rect.left >= region.left &&
                               rect.right <= region.right &&
                               rect.bottom >= region.bottom &&
                               rect.top <= region.top;
                    }

                    foreach (var iPage in pages)
                    {
                        using var pdfPage = fileDoc.GetPage(iPage);

                        var iWidth = pdfPage.GetWidth();
                        var iHeight = pdfPage.GetHeight();

                        var box = pdfPage.GetBox(PDFPage.BoxType.e_CropBox);

                        // An all-zero crop box also passes this test (right <= 0), so the flag is
                        // also raised on pages that fall back to the media box below.
                        if (box.left != 0 || box.right <= 0 || box.top <= 0 || box.bottom != 0)
                        {
                            isBox = true;
                        }

                        if (box.left == 0 && box.right == 0 && box.top == 0 && box.bottom == 0)
                        {
                            box = pdfPage.GetBox(PDFPage.BoxType.e_MediaBox);
                        }

                        // The page must be parsed before the TextPage, the text search and the
                        // graphics-object lookups below can see its content.
                        pdfPage.StartParse((int)PDFPage.ParseFlags.e_ParsePageNormal, null, false);

                        using var textPage = new TextPage(pdfPage, (int)TextPage.TextParseFlags.e_ParseTextNormal);
                        using var textSearch = new TextSearch(textPage);

                        // Find the text
                        var pageZones = zones.Where(p => p.Line.PageIndex == iPage && p.Line.Height > 0);

                        // Only zones on this page with positive height get here; zero-height zones
                        // are not redacted and get no PagePosition.
                        foreach (var zone in pageZones)
                        {
                            // Ocr
                            var oLine = zone.Line;

                            var isRelative = oLine.Left <= 1 && oLine.Top <= 1 && oLine.Width <= 1 && oLine.Height <= 1;

                            var lineLeft = Math.Max(oLine.Left, 0);
                            var lineTop = Math.Max(oLine.Top, 0);
                            var lineWidth = oLine.Width;
                            var lineHeight = oLine.Height;

                            if (isRelative)
                            {
                                lineLeft = Math.Max(oLine.Left, 0);
                                lineTop = Math.Max(oLine.Top, 0);
                                lineWidth = oLine.Width;
                                lineHeight = oLine.Height;

                                // Scale validation for relative values
                                lineHeight = Math.Min(lineHeight, 1.0 - lineTop);
                                lineWidth = Math.Min(lineWidth, 1.0 - lineLeft);
                            }
                            else
                            {
                                // For percentage values, validate that left + width and top + height don't exceed 100
                                lineHeight = (Math.Min(lineHeight, 100.0 - lineTop)) / 100.0;
                                lineWidth = (Math.Min(lineWidth, 100.0 - lineLeft)) / 100.0;
                            }

                            var rotation = pdfPage.GetRotation();

                            // Maps the OCR line of the zone to page-space left/bottom/right/top,
                            // taking the page rotation, size and box into account.
                            FoxitHelper.AdjustCoordinatesForRotation(oLine, rotation, iWidth, iHeight, box, out var left, out var bottom, out var right, out var top);

                            // delta is the zone height in page units. It scales the search margin,
                            // so taller lines tolerate more drift between OCR and the PDF text.
                            var delta = (float)(top - bottom);

                            var captureLeft = 1.0f;
                            var captureVertical = 0.2f;

                            // Search window: the zone widened by one zone height on each side and
                            // by 0.2 of it above and below. Example: left 100, bottom 700, right
                            // 200, top 712 gives delta 12 and a window of (88, 697.6, 212, 714.4).
                            var mRect = new RectF((float)left - delta * captureLeft, (float)bottom - (delta * captureVertical), (float)right + delta * captureLeft, (float)top + delta * captureVertical);

                            var rectArray = new RectFArray();

                            var boxColor = _settings.BorderColor;

                            // The text to find is the zone's OCR words joined with single spaces.
                            // It is also stored later as the redacted part of the PagePosition.
                            var searchText = string.Join(" ", zone.Line.Words.Select(p => p.Text));

                            // When a form XObject sits at the zone, no text search is run and the
                            // zone rectangle itself is redacted further down.
                            var graphicsObject = pdfPage.GetGraphicsObjectAtRectangle(new RectF((float)left, (float)bottom, (float)right, (float)top), GraphicsObject.Type.e_TypeFormXObject);

                            var hasRect = false;

                            if (graphicsObject == null)
                            {
                                if (!string.IsNullOrWhiteSpace(searchText))
                                {
                                    textSearch.SetPattern(searchText, false);

                                    var hasRectangle = false;

                                    // Search the pattern in the text page
                                    while (textSearch.FindNext())
                                    {
                                        // The result
                                        var rectangles = textSearch.GetMatchRects();

                                        // Only matches that lie fully inside the search window are
                                        // kept, so the same words elsewhere on the page are
                                        // ignored. Every match inside the window is kept,
                                        // including repeats.
                                        for (var rectIndex = 0; rectIndex < rectangles.GetSize(); rectIndex++)
                                        {
                                            var res = rectangles.GetAt(rectIndex);

                                            if (IsRectWithinRegion(res, mRect))
                                            {
                                                rectArray.Add(res);
                                                hasRectangle = true;
                                            }
                                        }
                                    }

                                    // Trying again for searchText special chars
                                    if (!hasRectangle)
                                    {
                                        // Second attempt with the spaces removed after the listed
                                        // characters, for PDF text that has no gap where the OCR
                                        // put one. Example: "A- B" becomes "A-B". Matches are
                                        // again limited to the search window.
                                        var specialChars = new List<char> { '+', '-', '_', '(', '@', ')', '\'', '"' };

                                        var snd = searchText;

                                        foreach (var specialChar in specialChars)
                                        {
                                            snd = snd.Replace(specialChar + " ", specialChar.ToString());
                                        }

                                        textSearch.SetPattern(snd, false);

                                        // Search the pattern in the text page
                                        while (textSearch.FindNext())
                                        {
                                            // The result
                                            var rectangles = textSearch.GetMatchRects();

                                            for (var rectIndex = 0; rectIndex < rectangles.GetSize(); rectIndex++)
                                            {
                                                var res = rectangles.GetAt(rectIndex);

                                                if (IsRectWithinRegion(res, mRect))
                                                {
                                                    rectArray.Add(res);
                                                    hasRectangle = true;
                                                }
                                            }
                                        }
                                    }
                                }

                                // When no form object was found, the fill colour is used. In test
                                // mode it is replaced below if no text match was found.
                                boxColor = _settings.FillColor;

                                // Several match rectangles are merged into their bounding box,
                                // because only the first rectangle is used from here on. Example:
                                // (100,700,150,712) and (155,700,200,712) become
                                // (100,700,200,712).
                                if (rectArray.GetSize() > 1)
                                {
                                    // join the RectFArray to one only rect
                                    var minLeft = (float)100000000.0;
                                    var maxRight = (float)0.0;
                                    var minBottom = (float)9999999.0;
                                    var maxTop = (float)0.0;

                                    for (var x = 0; x < rectArray.GetSize(); x++)
                                    {
                                        if (rectArray.GetAt(x).left < minLeft) minLeft = rectArray.GetAt(x).left;
                                        if (rectArray.GetAt(x).right > maxRight) maxRight = rectArray.GetAt(x).right;
                                        if (rectArray.GetAt(x).bottom < minBottom) minBottom = rectArray.GetAt(x).bottom;
                                        if (rectArray.GetAt(x).top > maxTop) maxTop = rectArray.GetAt(x).top;
                                    }

                                    rectArray = new RectFArray();
                                    rectArray.Add(new RectF(minLeft, minBottom, maxRight, maxTop));

                                    if (!IsRectWithinRegion(rectArray.GetAt(0), mRect))
                                    {
                                        throw new Exception("RectArray > 1 on page " + iPage);
                                    }
                                }
                            }

                            // hasRect records whether the redacted rectangle came from a text
                            // match. It becomes IsZoneResized and picks the white fill in
                            // MarkRedactionAnnotations.
                            hasRect = true;

                            // No match, or a form object at the zone: the raw zone rectangle is
                            // redacted instead.
                            if (rectArray.GetSize() == 0)
                            {
                                // Test colour code: yellow means the zone had no words, orange
                                // means its words were not found, and green means a form object
                                // covered the zone.
                                if (_settings.ZoneRemovalMode == ZoneRemovalModes.FullRedactionTest)
                                {
                                    if (graphicsObject == null)
                                    {
                                        if (string.IsNullOrWhiteSpace(searchText))
                                        {
                                            boxColor = ZoneRemovalColors.Yellow;
                                        }
                                        else
                                        {
                                            boxColor = ZoneRemovalColors.Orange;
                                        }
                                    }
                                    else
                                    {
                                        boxColor = ZoneRemovalColors.Green;
                                    }
                                }

                                var rect = new RectF((float)left, (float)bottom, (float)right, (float)top);

                                rectArray.Add(rect);

                                hasRect = false;
                            }

                            // Checked case by case, rectArray holds exactly one rectangle here:
                            // the single or merged match, or the zone fallback.
                            if (rectArray.GetSize() > 0)
                            {
                                var mRectT = rectArray.GetAt(0);

                                // Finds the text object under the redacted rectangle, if any. Its
                                // content position stays 0 when there is none.
                                var ole = pdfPage.GetGraphicsObjectAtRectangle(rectArray.GetAt(0), GraphicsObject.Type.e_TypeText);
                                long ole_position = 0;

                                if (ole != null)
                                {
                                    ole_position = pdfPage.GetGraphicsObjectPosition(ole);
                                }

                                var originalMarkedContent = ole?.GetTextObject().GetMarkedContent();

                                int? mcid = null;

                                // Only the MCID of the first marked-content item is used. Zones in
                                // the same tagged span share one MarkedContentTexts entry for the
                                // page.
                                if (originalMarkedContent != null && originalMarkedContent.GetItemCount() > 0)
                                {
                                    mcid = originalMarkedContent.GetItemMCID(0);

                                    if (!mcTexts.Any(p => p.PageIndex == iPage && p.Mcid == mcid))
                                    {
                                        mcTexts.Add(new MarkedContentTexts
                                        {
                                            Mcid = mcid.Value,
                                            PageIndex = iPage,
                                            MarkedContent = ole?.GetTextObject().GetMarkedContent()
                                        });
                                    }
                                }

                                // The recorded rectangle is used later for the overlap test and
                                // for finding the redaction form object. AlignedTop is the zone's
                                // own Top and is used only for ordering.
                                pagePositions.Add(new PagePosition
                                {
                                    PageIndex = iPage,
                                    Position = ole_position,
                                    OriginalText = ole?.GetTextObject().GetText(),
                                    Left = mRectT.left,
                                    Top = mRectT.top,
                                    Right = mRectT.right,
                                    Bottom = mRectT.bottom,
                                    RedactedPart = searchText,
                                    ReplacementPart = zone.Line.Text,
                                    RemovalZone = zone,
                                    Mcid = mcid,
                                    AlignedTop = zone.Line.Top,
                                    IsZoneResized = hasRect
                                });

                                MarkRedactionAnnotations(redaction, pdfPage, rectArray, boxColor, hasRect);
                            }
                        }

                        // Span texts are read before Apply so that Text holds the original
                        // content. ApplyAltTextToSpans reads them again after redaction to compare
                        // the two.
                        foreach (var mcText in mcTexts.Where(p => p.PageIndex == iPage))
                        {
                            mcText.Text = GetTextByMcid(pdfPage, mcText.Mcid);
                        }
                    }

                    // Applies every marked redaction in the document, removing the covered
                    // content.
                    var applied = redaction.Apply();

                    if (!applied)
                    {
                        // Try to remove any signatures that might block redaction
                        if (TryRemoveSignatures(fileDoc))
                        {
                            // Retry applying the redactions after removing signatures
                            applied = redaction.Apply();
                        }
                    }

                    if (applied)
                    {
                        ApplyAnnotationsAndCompliance(fileDoc, pages, pagePositions, mcTexts);
                        // The result is saved without the original data, with a cross-reference
                        // stream and with redundant objects removed.
                        if (!fileDoc.SaveAs(resultFileName, (int)(PDFDoc.SaveFlags.e_SaveFlagNoOriginal | PDFDoc.SaveFlags.e_SaveFlagXRefStream | PDFDoc.SaveFlags.e_SaveFlagRemoveRedundantObjects)))
                            throw new Exception($"Failed to save [{resultFileName}].");
                    }
                    else
                    {
                        throw new Exception("Failed to apply redactions.");
                    }

                }

                // Reaches here only after a successful apply and save.
                return isBox;
            }
            catch (PDFException)
            {
                throw;
            }
        }

        /// <summary>
        /// Removes signatures from the last index to the first, so each removal leaves the indices
        /// of the signatures not yet visited unchanged. A failure on one signature is ignored and
        /// the loop continues. Returns true in every case, so Redact always retries Apply after
        /// calling it.
        /// </summary>
        private bool TryRemoveSignatures(PDFDoc doc)
        {
            var signatureCount = doc.GetSignatureCount();

            for (var i = signatureCount - 1; i >= 0; i--)
            {
                try
                {
                    var sig = doc.GetSignature(i);

                    doc.RemoveSignature(sig);
                }
                catch (Exception)
                {
                }
            }

            return true;
        }

        /// <summary>
        /// Concatenates, in content order, the text of every text object whose first marked-content
        /// item has the given MCID. Objects with no marked content throw inside the try and are
        /// skipped. A page with no text objects returns an empty string, because position 0 ends
        /// the walk.
        /// </summary>
        private string GetTextByMcid(PDFPage page, int mcid)
        {
            var text = "";

            var ole_position = page.GetFirstGraphicsObjectPosition(GraphicsObject.Type.e_TypeText);

            while (ole_position > 0)
            {
                if (ole_position > 0)
                {
                    var graphicsObject = page.GetGraphicsObject(ole_position);

                    var textObject = graphicsObject.GetTextObject();

                    var ole_mc = textObject.GetMarkedContent();

                    try
                    {
                        if (ole_mc.GetItemMCID(0) == mcid)
                        {
                            text += textObject.GetText();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                ole_position = page.GetNextGraphicsObjectPosition(ole_position, GraphicsObject.Type.e_TypeText);
            }

            return text;
        }

        /// <summary>
        /// Returns the marked content of the first text object, in content order, whose first item
        /// has the given MCID, or null if none does. Objects without marked content or with no
        /// items are skipped by the guard.
        /// </summary>
        private MarkedContent GetMarkedContentByMcid(PDFPage page, int mcid)
        {
            var ole_position = page.GetFirstGraphicsObjectPosition(GraphicsObject.Type.e_TypeText);

            while (ole_position > 0)
            {
                if (ole_position > 0)
                {
                    var graphicsObject = page.GetGraphicsObject(ole_position);

                    var textObject = graphicsObject.GetTextObject();

                    var ole_mc = textObject.GetMarkedContent();

                    if (ole_mc != null && ole_mc.GetItemCount() > 0 && ole_mc.GetItemMCID(0) == mcid)
                    {
                        return ole_mc;
                    }
                }

                ole_position = page.GetNextGraphicsObjectPosition(ole_position, GraphicsObject.Type.e_TypeText);
            }

            return null;
        }

        /// <summary>
        /// Returns the marked content of the text object found at the rectangle.
        /// </summary>
        private MarkedContent GetMarkedContentByRect(PDFPage page, RectF rect)
        {
            var graphicsObject = page.GetGraphicsObjectAtRectangle(rect, GraphicsObject.Type.e_TypeText);

            var textObject = graphicsObject.GetTextObject();

            return textObject.GetMarkedContent();
        }

        /// <summary>
        /// Adds one redaction annotation covering all rectangles in rect_array. Its fill is what
        /// Apply paints over the removed area.
        /// </summary>
        private void MarkRedactionAnnotations(Redaction redaction, PDFPage page, RectFArray rect_array, ZoneRemovalColors boxColor, bool isZoneResized)
        {
            // Set redaction annotations to page with array
            // of rect and get each annotation as Redact
            using var redact = redaction.MarkRedactAnnot(page, rect_array);

            // Zone resized and not test fill with white
            if (_settings.ZoneRemovalMode != ZoneRemovalModes.FullRedactionTest && isZoneResized)
            {
                // Set fill color as white on redact
                redact.SetFillColor((int)FoxitHelper.GetFoxitColor(ZoneRemovalColors.White));
                redact.SetApplyFillColor((int)FoxitHelper.GetFoxitColor(ZoneRemovalColors.White));
            }
            else
            {
                // Set fill color for print mode
                redact.SetFillColor((int)FoxitHelper.GetFoxitColor(boxColor));
                redact.SetApplyFillColor((int)FoxitHelper.GetFoxitColor(boxColor));
            }

            // The appearance stream must be rebuilt after the colours change, or the annotation
            // keeps its previous look.
            redact.ResetAppearanceStream();
        }

        /// <summary>
        /// Test-mode marker: a printable grey square with a 1-unit border, creation and
        /// modification times and a random ID. It is flattened at once into the page content.
        /// </summary>
        private void SetIntermediateAnnotation(PDFPage pdfPage, float left, float bottom, float right, float top)
        {
            // Create the annotation
            using var annot = pdfPage.AddAnnot(Annot.Type.e_Square, new RectF(left, bottom, right, top));

            // Cast annotation to Square
            using var square = new Square(annot);

            square.SetFlags((int)Annot.Flags.e_FlagPrint);

            square.SetBorderColor((int)FoxitHelper.GetFoxitColor(ZoneRemovalColors.Grey));

            square.SetBorderInfo(new BorderInfo { width = 1 });

            square.SetCreationDateTime(FoxitHelper.GetLocalDateTime());

            square.SetModifiedDateTime(FoxitHelper.GetLocalDateTime());

            square.SetUniqueID(FoxitHelper.RandomUID());

            // Update the appearance stream with the new styles
            square.ResetAppearanceStream();

            pdfPage.FlattenAnnot(annot);
        }

        /// <summary>
        /// Writes the replacement text into the zone as a Helvetica text object in TextColor. The
        /// font size shrinks until the text fits, and the text is then placed and turned to match
        /// the page rotation. doc and box are not read here.
        /// </summary>
        private void SetTextObject(PDFDoc doc, PDFPage page, RectF box, float left, float bottom, float right, float top, string text)
        {
            // Create a text object for page content.
            using var textObj = TextObject.Create();

            var color = FoxitHelper.GetFoxitColor(_settings.TextColor);

            textObj.SetFillColor(color);

            // Taken before the new object is inserted, so it refers to the page's last existing
            // graphics object.
            var position = page.GetLastGraphicsObjectPosition(GraphicsObject.Type.e_TypeAll);

            // Create text state
            using var graphicsState = new TextState();

            float extraHeight;

            // Usable area: 3 units narrower and 2 lower than the zone. On 90 or 270 degree pages
            // the sides are swapped, because the text runs along the zone's height.
            var width = Math.Abs(right - left) - 3;
            var height = Math.Abs(top - bottom) - 2;

            var rotation = page.GetRotation();

            switch (rotation)
            {
                case Rotation.e_Rotation0:
                case Rotation.e_Rotation180:
                case Rotation.e_RotationUnknown:
                    break;
                case Rotation.e_Rotation90:
                case Rotation.e_Rotation270:
                    width = Math.Abs(top - bottom) - 3;
                    height = Math.Abs(right - left) - 2;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Make sure text fits in height
            var setFontSize = 6f;

            var tallestTextHeight = 0f;

            while (true)
            {
                var font = new Font(Font.StandardID.e_StdIDHelvetica);

                graphicsState.font_size = setFontSize;
                graphicsState.font = font;
                graphicsState.textmode = TextState.Mode.e_ModeFill;

                textObj.SetTextState(page, graphicsState, false, 400);
                textObj.SetText(text);

                // extraHeight is the text height at the last size tried. The placement below uses
                // it to put the text's top just inside the zone.
                extraHeight = textObj.GetRect().top - textObj.GetRect().bottom;

                var objRect = textObj.GetRect();

                var rectHeight = objRect.top - objRect.bottom;
                var rectWidth = objRect.right - objRect.left;

                // The height at size 6 serves as a reference line height for the "tall zone near
                // the page edge" tests below.
                if (setFontSize == 6) tallestTextHeight = rectHeight;

                if ((rectHeight <= height && rectWidth <= width + Math.Max(0, 6 - setFontSize)) ||
                    setFontSize <= 1) break;

                setFontSize -= 1;
            }

            // The text is inserted relative to the position captured above.
            page.InsertGraphicsObject(position, textObj);

            float xTrans, yTrans;

            var pageHeight = page.GetHeight();

            switch (page.GetRotation())
            {
                // Unrotated: the text is set 1 unit in from the left (0.1 below size 5) and 1 unit
                // below the top. For a zone whose top is above 95% of the page height and that is
                // more than five reference lines tall, the text moves to the bottom instead.
                // Example: page height 842, top 820, zone height 100 and line height 8 give bottom
                // placement.
                case Rotation.e_Rotation0:
                    xTrans = setFontSize < 5 ? left + 0.1f : left + 1;
                    yTrans = top - extraHeight - 1;
                    var clearTop = top - bottom;
                    if (top > pageHeight * 0.95 && clearTop > tallestTextHeight * 5)
                    {
                        yTrans = bottom + 1;
                    }
                    textObj.Transform(new Matrix2D(1, 0, 0, 1, xTrans, yTrans), false);
                    break;
                // The matrix turns the text a quarter turn. A tall zone that starts within 5% of
                // the left edge moves the text to the opposite side, clamped at 0.
                case Rotation.e_Rotation90:
                    xTrans = left + extraHeight + 1;
                    yTrans = top - Math.Abs(top - bottom) + 1;
                    height = right - left;
                    if (left < pageHeight * 0.05f && height > tallestTextHeight * 5)
                    {
                        xTrans = Math.Max(right - 1, 0);
                    }
                    textObj.Transform(new Matrix2D(0, 1, -1, 0, xTrans, yTrans), false);
                    break;
                // The matrix turns the text upside down, anchored at the right and bottom. A tall
                // zone near the bottom edge moves the text to the top.
                case Rotation.e_Rotation180:
                    xTrans = right - 1;
                    yTrans = bottom + extraHeight + 1;
                    height = top - bottom;
                    if (bottom < pageHeight * 0.05 && height > tallestTextHeight * 5)
                    {
                        yTrans = top - 1;
                    }
                    textObj.Transform(new Matrix2D(-1, 0, 0, -1, xTrans, yTrans), false);
                    break;
                // The matrix turns the text the other quarter turn. A tall zone that reaches past
                // 95% of the page height in x moves the text to the left side.
                case Rotation.e_Rotation270:
                    xTrans = right - 1 - extraHeight;
                    yTrans = top - 1;
                    height = right - left;
                    if (right > pageHeight * 0.95f && height > tallestTextHeight * 5)
                    {
                        xTrans = Math.Max(left + 1, 0);
                    }
                    textObj.Transform(new Matrix2D(0, -1, 1, 0, xTrans, yTrans), false);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }


            // If the new object carries marked content, it is tagged as an Artifact so that
            // tagged-PDF readers skip it.
            var markedContent = textObj.GetMarkedContent();

            if (markedContent != null)
            {
                // Create a dictionary. It defines marked content's properties.
                var dict = PDFDictionary.Create();

                // Set mark as Artifact
                markedContent.AddItem("Artifact", dict);

                page.GenerateContent();
            }

            page.GenerateContent();
        }

        /// <summary>
        /// Second phase, run after Apply. For each page it removes the redaction fills (outside
        /// test mode), draws the squares, flattens them when zones overlap, adds the replacement
        /// text and writes Alt text. Squares are drawn before any text on the page, so the text is
        /// added after them.
        /// </summary>
        private void ApplyAnnotationsAndCompliance(PDFDoc doc, IEnumerable<int> pages, List<PagePosition> pagePositions, List<MarkedContentTexts> mcTexts)
        {
            foreach (var iPage in pages)
            {
                using var pdfPage = doc.GetPage(iPage);

                pdfPage.StartParse((int)PDFPage.ParseFlags.e_ParsePageNormal, null, false);

                var width = pdfPage.GetWidth();

                var height = pdfPage.GetHeight();

                var box = pdfPage.GetBox(PDFPage.BoxType.e_CropBox);

                // Same fallback as in Redact: an all-zero crop box is replaced by the media box
                // before coordinates are mapped.
                if (box.left == 0 && box.right == 0 && box.top == 0 && box.bottom == 0)
                {
                    box = pdfPage.GetBox(PDFPage.BoxType.e_MediaBox);
                }

                // Ascending top-then-left order, used for the overlap test and passed to the
                // Alt-text matching.
                var linePositions = pagePositions.Where(p => p.PageIndex == iPage).OrderBy(p => p.AlignedTop).ThenBy(p => p.Left).ToList();
                var hasOverlappingZones = HasOverlappingZones(linePositions);

                // The drawing loops work in the reverse order: descending top, then descending
                // left.
                var pagePositionsTasks = pagePositions.Where(p => p.PageIndex == iPage).OrderByDescending(p => p.AlignedTop).ThenByDescending(p => p.Left).ToList();

                foreach (var pp in pagePositionsTasks)
                {
                    if (_settings.ZoneRemovalMode != ZoneRemovalModes.FullRedactionTest)
                    {
                        RemoveRedactionAnnotations(pdfPage, pp);
                    }

                    ApplyRectDecorations(doc, pdfPage, box, width, height, pp, hasOverlappingZones);
                }

                // If zones overlap, flatten all square annotations before applying final decorations
                if (hasOverlappingZones && _settings.ZoneRemovalMode != ZoneRemovalModes.FullRedactionTest)
                {
                    FlattenAllAnnotationsOnPage(pdfPage);
                }

                foreach (var pp in pagePositionsTasks)
                {
                    ApplyTextDecorations(doc, pdfPage, box, width, height, pp);
                }

                // Runs last, after all drawing, so the span text read again inside it reflects the
                // final page.
                ApplyAltTextToSpans(pdfPage, mcTexts, linePositions);

                pdfPage.GenerateContent();
            }
        }

        private void ApplyRectDecorations(PDFDoc pdfDoc, PDFPage page, RectF box, float pageWidth, float pageHeight, PagePosition pp, bool hasOverlappingZones)
        {
            var rotation = page.GetRotation();

            // Coordinates come from the original zone line, not from the matched rectangle, so the
            // square covers the whole OCR zone.
            FoxitHelper.AdjustCoordinatesForRotation(pp.RemovalZone.Line, rotation, pageWidth, pageHeight, box, out var left, out var bottom, out var right, out var top);

            if (_settings.ZoneRemovalMode == ZoneRemovalModes.FullRedactionTest)
            {
                SetIntermediateAnnotation(page, (float)left, (float)bottom, (float)right, (float)top);
                return;
            }

            SetOverlayAnnotation(page, (float)left, (float)bottom, (float)right, (float)top, pp.RemovalZone.Line.Text, hasOverlappingZones);
        }

        private void ApplyTextDecorations(PDFDoc pdfDoc, PDFPage page, RectF box, float pageWidth, float pageHeight, PagePosition pp)
        {
            var rotation = page.GetRotation();

            FoxitHelper.AdjustCoordinatesForRotation(pp.RemovalZone.Line, rotation, pageWidth, pageHeight, box, out var left, out var bottom, out var right, out var top);

            SetTextObject(pdfDoc, page, box, (float)left, (float)bottom, (float)right, (float)top, pp.RemovalZone.Line.Text);
        }

        /// <summary>
        /// For each span on this page that a zone touched: read the span's text again, find the
        /// current marked content, match the redacted blocks between the old and new text to the
        /// page's positions with the same MCID, and set the resulting string as Alt on every item
        /// of that marked content. A failure on one span is ignored so the remaining spans are
        /// still processed.
        /// </summary>
        private void ApplyAltTextToSpans(PDFPage page, List<MarkedContentTexts> markedContentTexts, List<PagePosition> pagePositions)
        {
            var pageIndex = page.GetIndex();

            // Process multiple marked content by merging texts together.
            foreach (var mcText in markedContentTexts.Where(p => p.PageIndex == pageIndex))
            {
                try
                {
                    // Get the text from the page again
                    mcText.TextRedacted = GetTextByMcid(page, mcText.Mcid);

                    // Get the marked content again
                    mcText.MarkedContent = GetMarkedContentByMcid(page, mcText.Mcid);

                    // pagePositions is already sorted by ascending top, then left, so this filter
                    // keeps that order for the block matching.
                    var pagePositionsForPage = pagePositions.Where(p => p.PageIndex == pageIndex && p.Mcid == mcText.Mcid).ToList();

                    FoxitHelper.FindRedactedBlocks(mcText.Text, mcText.TextRedacted, pagePositionsForPage);

                    var refusalGround = FoxitHelper.UpdateRedactedString(mcText.TextRedacted, pagePositionsForPage, _settings.RefusalGroundPrefix);

                    if (mcText.MarkedContent != null)
                    {
                        var itemCount = mcText.MarkedContent.GetItemCount();

                        for (var itemIndex = 0; itemIndex < itemCount; itemIndex++)
                        {
                            // Get the MarkedContent's properties dictionary.
                            var pdfDictionary = mcText.MarkedContent.GetItemPropertyDict(itemIndex);

                            // Set the "Alt" property
                            pdfDictionary.SetAtString("Alt", refusalGround);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            page.GenerateContent();
        }

        /// <summary>
        /// Removes the form XObject found at the recorded redaction rectangle, when there is one,
        /// and regenerates the page content even when nothing was removed.
        /// </summary>
        private void RemoveRedactionAnnotations(PDFPage page, PagePosition pp)
        {
            var mRect = new RectF(pp.Left, pp.Bottom, pp.Right, pp.Top);

            var graphics = page.GetGraphicsObjectAtRectangle(mRect, GraphicsObject.Type.e_TypeFormXObject);

            var form1 = graphics?.GetFormXObject();

            if (form1 != null)
            {
                page.RemoveGraphicsObject(graphics);
            }

            page.GenerateContent();
        }

        /// <summary>
        /// Final overlay: a printable square with locked flags and locked contents, filled with
        /// FillColor and bordered in BorderColor. When BorderColor is None the border uses the fill
        /// colour, so no visible frame appears. Unless zones overlap, it is flattened at once and
        /// tagged as an artifact.
        /// </summary>
        private void SetOverlayAnnotation(PDFPage page, float left, float bottom, float right, float top, string text, bool hasOverlappingZones)
        {
            // Create the annotation
            using var annot = page.AddAnnot(Annot.Type.e_Square, new RectF(left, bottom, right, top));

            // Cast annotation to Square
            using var square = new Square(annot);

            // The flag values are added together, which equals OR-ing them because each flag is a
            // separate bit.
            square.SetFlags((int)Annot.Flags.e_FlagPrint + (int)Annot.Flags.e_FlagLocked + (int)Annot.Flags.e_FlagLockedContents);
            if (_settings.BorderColor == ZoneRemovalColors.None)
            {
                square.SetBorderColor((int)FoxitHelper.GetFoxitColor(_settings.FillColor));
            }
            else
            {
                square.SetBorderColor((int)FoxitHelper.GetFoxitColor(_settings.BorderColor));
            }

            square.SetFillColor((int)FoxitHelper.GetFoxitColor(_settings.FillColor));

            square.SetBorderInfo(new BorderInfo { width = 1 });

            square.ResetAppearanceStream();

            if (hasOverlappingZones)
            {
                // Skip flattening if zones overlap
                return;
            }

            page.FlattenAnnot(annot);
            
            // Mark rectangle as artifact
            MarkRectAsArtifact(page, left, bottom, right, top);
        }
        
        /// <summary>
        /// Looks up the form XObject at the rectangle and, if it has marked content, adds an
        /// Artifact item. Nothing happens when no form object is found or when it has no marked
        /// content.
        /// </summary>
        private static void MarkRectAsArtifact(PDFPage page, float left, float bottom, float right, float top)
        {
            var graphics = page.GetGraphicsObjectAtRectangle(new RectF(left, bottom, right, top), GraphicsObject.Type.e_TypeFormXObject);
            var form = graphics?.GetFormXObject();

            if (form != null)
            {
                var markedContent = form.GetMarkedContent();
                if (markedContent != null)
                {
                    var dict = PDFDictionary.Create();
                    markedContent.AddItem("Artifact", dict);
                    page.GenerateContent();
                }
            }
        }
        
        /// <summary>
        /// Square annotations are collected first and flattened afterwards, so the page's
        /// annotation indices are not walked while flattening changes them. Each rectangle is
        /// captured before flattening, because the rectangle is then used to find the flattened
        /// form object. A failure on one annotation does not stop the others.
        /// </summary>
        private void FlattenAllAnnotationsOnPage(PDFPage page)
        {
            // Get all annotations on the page
            var annotCount = page.GetAnnotCount();
            var annotsToFlatten = new List<(Annot annot, RectF rect)>();
            
            for (var k = 0; k < annotCount; k++)
            {
                var annot = page.GetAnnot(k);
                if (annot.GetType() == Annot.Type.e_Square)
                {
                    annotsToFlatten.Add((annot, annot.GetRect()));
                }
            }
            
            // Flatten each annotation and mark as artifact
            foreach (var (annot, rect) in annotsToFlatten)
            {
                try
                {
                    page.FlattenAnnot(annot);
                    MarkRectAsArtifact(page, rect.left, rect.bottom, rect.right, rect.top);
                }
                catch (Exception)
                {
                    // Continue if flattening fails for any annotation
                }
            }
        }


        /// <summary>
        /// Compares every pair of recorded rectangles and returns true at the first overlap. An
        /// empty list or a single rectangle returns false.
        /// </summary>
        private bool HasOverlappingZones(List<PagePosition> pagePositions)
        {
            for (int i = 0; i < pagePositions.Count; i++)
            {
                for (int j = i + 1; j < pagePositions.Count; j++)
                {
                    var rect1 = new RectF(pagePositions[i].Left, pagePositions[i].Bottom, pagePositions[i].Right, pagePositions[i].Top);
                    var rect2 = new RectF(pagePositions[j].Left, pagePositions[j].Bottom, pagePositions[j].Right, pagePositions[j].Top);

                    if (RectanglesOverlap(rect1, rect2))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Edges that only touch do not count as overlap. Example: rect1.right = 100 and rect2.left
        /// = 100 return false, and the same holds for top and bottom.
        /// </summary>
        private bool RectanglesOverlap(RectF rect1, RectF rect2)
        {
            // Check if x ranges overlap
            if (rect1.right <= rect2.left || rect2.right <= rect1.left)
            {
                return false;
            }
            
            // Check if y ranges overlap
            if (rect1.top <= rect2.bottom || rect2.top <= rect1.bottom)
            {
                return false;
            }
            
            return true;
        }
    }
}
