/*
 * Finds values in OCR output by running regex patterns over each line, then scores every hit by
 * where it sits relative to anchor lines on the same page. The main SearchRegex overload keeps
 * only the pages chosen by the region's page list and step. It collects anchor matches first, then
 * candidate matches from whole lines or from the words inside the region. A second pass raises
 * confidence for each satisfied anchor position and records a legend of matched anchors, and a
 * last pass drops candidates hit by the exclude patterns. The other methods join selected lines or
 * plain text into one string for record or function-file processing.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Brateria.Enterprise.Activities.Extraction
{
    using Structures = Brateria.Enterprise.Common.Structures;
    public class OcrReader : BaseTextReader
    {
        /// <summary>
        /// This reader does not support the file-based overload, and it always throws; callers pass
        /// an already loaded OcrResult to the overload below.
        /// </summary>
        public override (List<IAlternative>, OcrResult) SearchRegex(string fileName, List<IExtractionPattern> patterns, Region region, bool ignoreEmptyAlternatives, bool stopOnFirst)
        {
            throw new NotImplementedException("Should not be used");
        }

        /// <summary>
        /// Returns the candidate alternatives for the given patterns, or null when ocrResult is
        /// null or when no candidate survives; it throws when the result has no pages. Anchors are
        /// matched against whole page lines and are limited to the region only when anchorInRegion
        /// is true. Candidates are matched against lines cropped to the region. mediaIndex is
        /// copied onto every candidate, and stopOnFirst is not consulted in this overload.
        /// </summary>
        public List<IAlternative> SearchRegex(OcrResult ocrResult, List<IExtractionPattern> patterns, Region region, List<LocatorAnchor> anchors, string anchorIgnoreChars, List<IExtractionPattern> excludePatterns, bool ignoreEmptyAlternatives, int mediaIndex, bool anchorInRegion = false, bool stopOnFirst = false)
        {
            
            List<IAlternative> alternatives = new List<IAlternative>();
            // Holds one record per anchor hit across all processed pages; the scoring pass later
            // compares only those on the candidate's page.
            List<Structures.Alternative> matchedAnchors = new List<Structures.Alternative>();
            
            // A missing result is a soft miss that returns null, but a result with an empty page
            // list throws.
            if (ocrResult == null)
            {
                return null;
            }

            if (!ocrResult.Pages.Any())
            {
                throw new Exception("Recognition result file contains no pages");
            }

            // process pages must be enumerated when using region.step
            List<int> processPages = ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, ocrResult.Pages.Max(p => p.PageIndex)+1, region.Step);

            // ocr region
            Rect regionRect = new Rect(region.LocX / 100d, region.LocY / 100d, region.Width / 100d, region.Height / 100d);

            // regionRect holds the region as page fractions: LocX 25 and Width 50 give X 0.25 and
            // Width 0.5, covering 0.25 to 0.75 of the page width. processPages holds 1-based page
            // numbers, hence the PageIndex + 1 lookup; the page count it was built from is the
            // highest 0-based index plus one.
            foreach (OcrPage page in ocrResult.Pages)
            {

                // Candidates are gathered per page, so the duplicate check below compares only
                // hits from the same page before they join the overall list.
                List<IAlternative> pageAlternatives = new List<IAlternative>();

                // Pages outside processPages are still iterated, but they add nothing because
                // pageAlternatives stays empty.
                if (processPages.Contains(page.PageIndex + 1))
                {

                    if(anchors != null)
                    {

                        // Anchor lines are collected only when at least one anchor is enabled.
                        // Without an enabled anchor no hits are collected, and every candidate
                        // later gets the flat +100 instead.
                        if(anchors.Any(p => p.Enabled))
                        {

                            // Find anchors: turn each enabled anchor into a pattern and collect the matching lines
                            foreach(OcrLine line in page.Lines)
                            {

                                // The patterns are rebuilt for every line from the enabled
                                // anchors. Each keeps a reference back to its LocatorAnchor so a
                                // hit can report its source, and each uses the shared
                                // anchorIgnoreChars with IgnoreSpaces off.
                                List<IExtractionPattern> anchorPatterns = new List<IExtractionPattern>();

                                foreach(LocatorAnchor anchor in anchors.Where(p => p.Enabled))
                                {
                                    anchorPatterns.Add(new Pattern(true) { SearchPattern = anchor.SearchPattern, DictionaryId = anchor.DictionaryId, Enabled = anchor.Enabled, IgnoreSpaces = false, IgnoreChars = anchorIgnoreChars, Anchor = anchor});
                                }

                                List<OcrLine> anchorLine = null;

                                // With anchorInRegion the search region is applied to anchors as
                                // well; otherwise a freshly constructed Region is passed in its
                                // place.
                                if(anchorInRegion)
                                {
                                    anchorLine = ProcessRegex(anchorPatterns, line.Text, ignoreEmptyAlternatives, line, region);
                                }
                                else
                                {
                                    anchorLine = ProcessRegex(anchorPatterns, line.Text, ignoreEmptyAlternatives, line, new Structures.Region());
                                }

                                if (anchorLine != null)
                                {
                                    foreach (OcrLine al in anchorLine)
                                    {
                                        // Each anchor hit keeps its line for the geometry tests.
                                        // When the hit carries an anchor, it also keeps its own
                                        // text in MatchedAnchorsString for the legend entries of
                                        // dictionary anchors.
                                        matchedAnchors.Add(new Structures.Alternative { Value = al.Text, Line = al, Anchor = al.Anchor as LocatorAnchor, MatchedAnchorsString = (al.Anchor != null ? al.Text : null)});
                                    }
                                }
                            }
                        }
                    }

                    foreach (OcrLine line in page.Lines)
                    {

                        // lineTest stays the original line unless a region is in use, in which
                        // case it becomes a new line holding only the words fully inside the
                        // region.
                        OcrLine lineTest = line;

                        // The region counts as in use whenever it does not span the full page,
                        // that is when it starts after 0 or is narrower or shorter than 1. Lines
                        // whose box lies wholly left of, right of, above or below the region are
                        // skipped; touching an edge still counts as overlap.
                        if (regionRect.X > 0 || regionRect.Y > 0 || regionRect.Width < 1 || regionRect.Height < 1)
                        {

                            // page region is used
                            if (line.Left + line.Width < regionRect.X) { continue; }
                            if (line.Left > regionRect.X + regionRect.Width) { continue; }
                            if (line.Top + line.Height < regionRect.Y) { continue; }
                            if (line.Top > regionRect.Y + regionRect.Height) { continue; }

                            // Create pseudo-wordset
                            lineTest = new OcrLine {PageIndex = line.PageIndex};

                            // Only words with positive width and height are tested, and a word is
                            // kept only if it lies fully inside the region, edges included. A word
                            // straddling the border is dropped. Example: a region spanning 0.25 to
                            // 0.75 across keeps a word spanning 0.30 to 0.40 but not one spanning
                            // 0.70 to 0.80.
                            foreach (OcrWord word in line.Words.Where(p => p.Width > 0 && p.Height > 0))
                            {
                                Rect wordRect = new Rect(word.Left, word.Top, word.Width, word.Height);
                                if (regionRect.Contains(wordRect))
                                {
                                    lineTest.Words.Add(word);
                                }
                            }
                        }
                        
                        // The candidate patterns run against the possibly cropped line together
                        // with the search region; a null result means no match on this line.
                        List<OcrLine> ocrLines = ProcessRegex(patterns, lineTest.Text, ignoreEmptyAlternatives, lineTest, region);
                        if (ocrLines != null)
                        {
                            foreach (OcrLine ocrLine in ocrLines)
                            {
                                // A hit is skipped when one already kept on this page has the same
                                // left, top, page index and exact text, so a match returned again
                                // is counted only once.
                                if (!pageAlternatives.Any(p => p.Line.Left == ocrLine.Left && p.Line.Top == ocrLine.Top && p.PageIndex == ocrLine.PageIndex && p.Line.Text.Equals(ocrLine.Text)))
                                {
                                    // Value is trimmed, and the line's BaseWeight becomes the
                                    // starting confidence that anchor scoring adds to.
                                    pageAlternatives.Add(new Structures.Alternative { MediaIndex = mediaIndex, Value = ocrLine.Text?.Trim(), Line = ocrLine, Confidence = ocrLine.BaseWeight});
                                }
                            }
                        }
                    }
                }
                alternatives.AddRange(pageAlternatives);
            }

            StringBuilder matchedAnchorsLegend = new StringBuilder();
            // Both buffers are cleared at the top of each candidate. usedAnchors makes one anchor
            // definition add its weight at most once per candidate, even when it matched several
            // lines or several of its positions fit.
            List<ILocatorAnchor> usedAnchors = new List<ILocatorAnchor>();

            // The cast holds because every item in the list was created as a
            // Structures.Alternative above.
            foreach (Structures.Alternative alternative in alternatives)
            {
                matchedAnchorsLegend.Clear();
                usedAnchors.Clear();

                // When anchors are null or none is enabled, a flat +100 is added, the same bonus
                // the plain-text SearchRegex gives. With enabled anchors, confidence grows only
                // through matched anchor weights.
                if(anchors != null)
                {
                    if (!anchors.Any(p => p.Enabled))
                    {
                        alternative.Confidence += 100;
                    }
                }
                else
                {
                    alternative.Confidence += 100;
                }

                foreach (Structures.Alternative anchor in matchedAnchors)
                {

                    // Only anchor hits on the candidate's own page are considered.
                    if (alternative.PageIndex == anchor.PageIndex)
                    {

                        // Anchor distances are configured in percent of the page and converted to
                        // fractions here. distanceMargin (0.02) is the horizontal tolerance and
                        // distanceMarginVertical (0.003) the vertical one, both used by the On
                        // logic.
                        double anchorDistanceX = anchor.Anchor.AnchorDistanceX / 100d;
                        double anchorDistanceY = anchor.Anchor.AnchorDistanceY / 100d;
                        AnchorDistanceLogic anchorLogic = anchor.Anchor.AnchorDistanceLogic;
                        double distanceMargin = 0.02;
                        double distanceMarginVertical = 0.003;
                        bool isMatch = false;

                        // An anchor may list several positions, and each is tested in turn; the
                        // first one that fits claims the anchor for this candidate through
                        // usedAnchors.
                        foreach (AnchorPositions aPos in anchor.Anchor.AnchorPositions)
                        {

                            switch (aPos)
                            {

                                // N: the anchor sits above the candidate, and the two must overlap
                                // horizontally. Within needs the gap from anchor bottom to
                                // candidate top to be below the distance. On needs the difference
                                // between their tops to be within the distance plus or minus
                                // 0.003. Outside needs the gap to exceed the distance. Example for
                                // Within with distance 5 (0.05): anchor bottom 0.20 and candidate
                                // top 0.22 give 0.17 < 0.20, a match.
                                case AnchorPositions.N:

                                    if (alternative.Line.Left < anchor.Line.Right && alternative.Line.Right > anchor.Line.Left)
                                    {
                                        switch (anchorLogic)
                                        {
                                            case AnchorDistanceLogic.Within:
                                                isMatch = alternative.Line.Top - anchorDistanceY < anchor.Line.Bottom;
                                                break;
                                            case AnchorDistanceLogic.On:
                                                isMatch = alternative.Line.Top - anchor.Line.Top <= anchorDistanceY + distanceMarginVertical && alternative.Line.Top - anchor.Line.Top >= anchorDistanceY - distanceMarginVertical;
                                                break;
                                            case AnchorDistanceLogic.Outside:
                                                isMatch = alternative.Line.Top - anchorDistanceY > anchor.Line.Bottom;
                                                break;
                                        }
                                        // The candidate must also start at or below the anchor's
                                        // bottom, with 0.005 slack for boxes that overlap
                                        // slightly.
                                        if (isMatch && alternative.Line.Top + 0.005 >= anchor.Line.Bottom && !usedAnchors.Contains(anchor.Anchor))
                                        {
                                            usedAnchors.Add(anchor.Anchor);
                                            // The pattern §§ marks a dictionary anchor: its legend
                                            // entry shows the dictionary name between § signs,
                                            // followed by the matched text. Other anchors show
                                            // their search pattern. Entries are joined with " | "
                                            // and tagged with the position, for example "Total (N)
                                            // | Date (W)".
                                            if (anchor.Anchor.SearchPattern.Equals("§§"))
                                            {
                                                matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (N)");
                                            }
                                            else
                                            {
                                                matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (N)");
                                            }
                                            // The anchor's Weight is added to the candidate's
                                            // confidence.
                                            alternative.Confidence += anchor.Anchor.Weight;
                                        }
                                    }

                                    break;

                                // S: the anchor sits below the candidate, and horizontal overlap
                                // is required. The candidate must end no lower than 0.005 past the
                                // anchor top, and the anchor top must lie within the vertical
                                // distance of the candidate top. The distance logic is not
                                // consulted.
                                case AnchorPositions.S:

                                    if (alternative.Line.Left < anchor.Line.Right && alternative.Line.Right > anchor.Line.Left && alternative.Line.Top + anchorDistanceY > anchor.Line.Top && alternative.Line.Bottom <= anchor.Line.Top + 0.005 && !usedAnchors.Contains(anchor.Anchor))
                                    {
                                        usedAnchors.Add(anchor.Anchor);
                                        if (anchor.Anchor.SearchPattern.Equals("§§"))
                                        {
                                            matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (S)");
                                        }
                                        else
                                        {
                                            matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (S)");
                                        }
                                        alternative.Confidence += anchor.Anchor.Weight;
                                    }
                                    break;

                                // E: the anchor sits to the right, on rows that overlap the
                                // candidate's rows. The candidate must end at or before the
                                // anchor's left edge, and that edge must lie within the horizontal
                                // distance of the candidate's left edge. The distance logic is not
                                // consulted.
                                case AnchorPositions.E:

                                    if (alternative.Line.Top < anchor.Line.Bottom && alternative.Line.Bottom > anchor.Line.Top && alternative.Line.Left + anchorDistanceX > anchor.Line.Left && alternative.Line.Right <= anchor.Line.Left && !usedAnchors.Contains(anchor.Anchor))
                                    {
                                        usedAnchors.Add(anchor.Anchor);
                                        if (anchor.Anchor.SearchPattern.Equals("§§"))
                                        {
                                            matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (E)");
                                        }
                                        else
                                        {
                                            matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (E)");
                                        }
                                        alternative.Confidence += anchor.Anchor.Weight;
                                    }
                                    break;

                                // W: the anchor sits to the left, on overlapping rows. The logic
                                // cases mirror N along the horizontal axis, and On compares left
                                // edges.
                                case AnchorPositions.W:

                                    if (alternative.Line.Top < anchor.Line.Bottom && alternative.Line.Bottom > anchor.Line.Top)
                                    {
                                        switch (anchorLogic)
                                        {
                                            case AnchorDistanceLogic.Within:
                                                isMatch = alternative.Line.Left - anchorDistanceX < anchor.Line.Right;
                                                break;
                                            case AnchorDistanceLogic.On:
                                                isMatch = alternative.Line.Left - anchor.Line.Left <= anchorDistanceX + distanceMargin && alternative.Line.Left - anchor.Line.Left >= anchorDistanceX - distanceMargin;
                                                // For On, a candidate whose value is a whole number
                                                // once dots, commas and spaces are removed gets a
                                                // wider tolerance of plus or minus 0.05. Example:
                                                // with distance 0.30, a left-edge difference of 0.34
                                                // fails the 0.28 to 0.32 range. The value "1.234,56"
                                                // becomes "123456" and parses, so the candidate
                                                // passes the 0.25 to 0.35 range. A value too large
                                                // for int does not parse and keeps the narrow
                                                // margin.
                                                if (!isMatch && int.TryParse(alternative.Value.Replace(".", "").Replace(",", "").Replace(" ", ""), out int _))
                                                {
                                                    isMatch = alternative.Line.Left - anchor.Line.Left <= anchorDistanceX + 0.05 && alternative.Line.Left - anchor.Line.Left >= anchorDistanceX - 0.05;
                                                }
                                                break;
                                            case AnchorDistanceLogic.Outside:
                                                isMatch = alternative.Line.Left - anchorDistanceX > anchor.Line.Right;
                                                break;
                                        }
                                        // The candidate must also start at or to the right of the
                                        // anchor's right edge.
                                        if (isMatch && alternative.Line.Left >= anchor.Line.Right && !usedAnchors.Contains(anchor.Anchor))
                                        {
                                            usedAnchors.Add(anchor.Anchor);
                                            if (anchor.Anchor.SearchPattern.Equals("§§"))
                                            {
                                                matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (W)");
                                            }
                                            else
                                            {
                                                matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (W)");
                                            }
                                            alternative.Confidence += anchor.Anchor.Weight;
                                        }
                                    }
                                    break;

                                // NW: the anchor sits above and to the left, so the candidate must
                                // start right of the anchor and below it. Within and Outside test
                                // both gaps against both distances. On combines W's horizontal On
                                // test with N's vertical On test.
                                case AnchorPositions.NW:

                                    if (alternative.Line.Left >= anchor.Line.Right && alternative.Line.Top >= anchor.Line.Bottom)
                                    {
                                        switch (anchorLogic)
                                        {
                                            case AnchorDistanceLogic.Within:
                                                isMatch = alternative.Line.Left - anchorDistanceX < anchor.Line.Right;
                                                isMatch &= alternative.Line.Top - anchorDistanceY < anchor.Line.Bottom;
                                                break;
                                            case AnchorDistanceLogic.On:
                                                isMatch = alternative.Line.Left - anchor.Line.Left <= anchorDistanceX + distanceMargin && alternative.Line.Left - anchor.Line.Left >= anchorDistanceX - distanceMargin;
                                                if (!isMatch && int.TryParse(alternative.Value.Replace(".", "").Replace(",", "").Replace(" ", ""), out int _))
                                                {
                                                    isMatch = alternative.Line.Left - anchor.Line.Left <= anchorDistanceX + 0.05 && alternative.Line.Left - anchor.Line.Left >= anchorDistanceX - 0.05;
                                                }
                                                isMatch &= alternative.Line.Top - anchor.Line.Top <= anchorDistanceY + distanceMarginVertical && alternative.Line.Top - anchor.Line.Top >= anchorDistanceY - distanceMarginVertical;
                                                break;
                                            case AnchorDistanceLogic.Outside:
                                                isMatch = alternative.Line.Left - anchorDistanceX > anchor.Line.Right;
                                                isMatch &= alternative.Line.Top - anchorDistanceY > anchor.Line.Bottom;
                                                break;
                                        }
                                        // Except for Outside, the candidate must also lie within
                                        // both distances of the anchor, so On is bounded by the
                                        // same box as Within.
                                        if (isMatch && (anchorLogic == AnchorDistanceLogic.Outside || (alternative.Line.Top - anchorDistanceY < anchor.Line.Bottom && alternative.Line.Left - anchorDistanceX < anchor.Line.Right)) && !usedAnchors.Contains(anchor.Anchor))
                                        {
                                            usedAnchors.Add(anchor.Anchor);
                                            if (anchor.Anchor.SearchPattern.Equals("§§"))
                                            {
                                                matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (NW)");
                                            }
                                            else
                                            {
                                                matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (NW)");
                                            }
                                            alternative.Confidence += anchor.Anchor.Weight;
                                        }
                                    }
                                    break;

                                case AnchorPositions.NE:

                                    // NE: the anchor sits above and to the right. The candidate
                                    // must end left of the anchor and start below it, with both
                                    // gaps under the configured distances; the logic is not
                                    // consulted.
                                    if (alternative.Line.Right <= anchor.Line.Left && alternative.Line.Top >= anchor.Line.Bottom && alternative.Line.Top - anchorDistanceY < anchor.Line.Bottom && alternative.Line.Right + anchorDistanceX > anchor.Line.Left && !usedAnchors.Contains(anchor.Anchor))
                                    {
                                        usedAnchors.Add(anchor.Anchor);
                                        if (anchor.Anchor.SearchPattern.Equals("§§"))
                                        {
                                            matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (NE)");
                                        }
                                        else
                                        {
                                            matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (NE)");
                                        }
                                        alternative.Confidence += anchor.Anchor.Weight;
                                    }
                                    break;

                                case AnchorPositions.SW:

                                    // SW: the anchor sits below and to the left. The candidate
                                    // starts right of the anchor and ends above it, with both gaps
                                    // under the distances.
                                    if (alternative.Line.Left >= anchor.Line.Right && alternative.Line.Bottom <= anchor.Line.Top && alternative.Line.Bottom + anchorDistanceY > anchor.Line.Top && alternative.Line.Left - anchorDistanceX < anchor.Line.Right && !usedAnchors.Contains(anchor.Anchor))
                                    {
                                        usedAnchors.Add(anchor.Anchor);
                                        if (anchor.Anchor.SearchPattern.Equals("§§"))
                                        {
                                            matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (SW)");
                                        }
                                        else
                                        {
                                            matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (SW)");
                                        }
                                        alternative.Confidence += anchor.Anchor.Weight;
                                    }
                                    break;

                                case AnchorPositions.SE:

                                    // SE: the anchor sits below and to the right. The candidate
                                    // ends left of and above the anchor, with both gaps under the
                                    // distances.
                                    if (alternative.Line.Right <= anchor.Line.Left && alternative.Line.Bottom <= anchor.Line.Top && alternative.Line.Bottom + anchorDistanceY > anchor.Line.Top && alternative.Line.Right + anchorDistanceX > anchor.Line.Left && !usedAnchors.Contains(anchor.Anchor))
                                    {
                                        usedAnchors.Add(anchor.Anchor);
                                        if (anchor.Anchor.SearchPattern.Equals("§§"))
                                        {
                                            matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (SE)");
                                        }
                                        else
                                        {
                                            matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (SE)");
                                        }
                                        alternative.Confidence += anchor.Anchor.Weight;
                                    }
                                    break;

                                case AnchorPositions.C:

                                    // C: the anchor hit and the candidate share exactly the same
                                    // top, bottom and left values, as when the anchor is the
                                    // candidate's own line. The comparison uses exact double
                                    // equality, with no tolerance.
                                    if (alternative.Line.Top == anchor.Line.Top && alternative.Line.Bottom == anchor.Line.Bottom && alternative.Line.Left == anchor.Line.Left && !usedAnchors.Contains(anchor.Anchor))
                                    {
                                        usedAnchors.Add(anchor.Anchor);
                                        if (anchor.Anchor.SearchPattern.Equals("§§"))
                                        {
                                            matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (C)");
                                        }
                                        else
                                        {
                                            matchedAnchorsLegend.Append((matchedAnchorsLegend.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (C)");
                                        }
                                        alternative.Confidence += anchor.Anchor.Weight;
                                    }
                                    break;

                                // Any position value without a case aborts the whole search with
                                // an exception.
                                default:
                                    throw new Exception("Unhandled anchor position: " + aPos.ToString());
                            }
                        }
                    }
                }

                // An empty string is stored when no anchor matched, replacing any earlier value.
                alternative.MatchedAnchorsString = matchedAnchorsLegend.ToString();
            }

            // remove based on exclude logic
            alternatives.RemoveAll(p => ProcessRegex(excludePatterns, p.Value, ignoreEmptyAlternatives) != null);

            // Before this point, every candidate whose value gets a non-null result from
            // ProcessRegex with the exclude patterns has been removed. An empty list is reported
            // as null, so callers test for null rather than for zero items.
            if (alternatives.Any())
            {
                return alternatives;
            }

            return null;
        }

        /// <summary>
        /// Joins the text of the selected lines into one string, each line followed by a space, and
        /// passes it with the locator to ProcessRecords. A null result returns without processing,
        /// and a result with no pages throws.
        /// </summary>
        public void SearchRecordsOcrResult(OcrResult ocrResult, DatabaseLocator locator, Region region)
        {

            if (ocrResult == null)
            {
                return;
            }

            if (!ocrResult.Pages.Any())
            {
                throw new Exception("Recognition result file contains no pages");
            }

            // process pages must be enumerated when using region.step
            List<int> processPages = ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, ocrResult.Pages.Max(p => p.PageIndex)+1, region.Step);

            // ocr region
            Rect regionRect = new Rect(region.LocX / 100d, region.LocY / 100d, region.Width / 100d, region.Height / 100d);
            // Here the region counts as set when any of the four values is non-zero, unlike the
            // full-page test in SearchRegex. Lines with zero width or height skip the region test
            // and are always included.
            bool isRegion = region.LocX != 0 || region.LocY != 0 || region.Width != 0 || region.Height != 0;

            StringBuilder sb = new StringBuilder();

            foreach (OcrPage page in ocrResult.Pages)
            {
                if (processPages.Contains(page.PageIndex + 1))
                {
                    foreach (OcrLine line in page.Lines)
                    {
                        if (isRegion)
                        {
                            // page region is used
                            if (line.Width > 0 && line.Height > 0)
                            {
                                if (line.Left + line.Width < regionRect.X) { continue; }
                                if (line.Left > regionRect.X + regionRect.Width) { continue; }
                                if (line.Top + line.Height < regionRect.Y) { continue; }
                                if (line.Top > regionRect.Y + regionRect.Height) { continue; }
                            }
                        }

                        // Every line, including the last, is followed by a space, so the string
                        // ends in a space; page and line order are kept.
                        sb.Append(line.Text + " ");
                    }
                }
            }

            ProcessRecords(locator, sb.ToString());
        }

        /// <summary>
        /// Joins lines that are already plain text in the same way as SearchRecordsOcrResult; no
        /// page or region filtering applies.
        /// </summary>
        public void SearchRecordsText(List<string> lines, DatabaseLocator locator)
        {
            StringBuilder sb = new StringBuilder();

            foreach (string line in lines)
            {
                sb.Append(line + " ");
            }

            ProcessRecords(locator, sb.ToString());
        }
        
        /// <summary>
        /// Works like SearchRecordsOcrResult but returns the locator's function-file results, or
        /// null when ocrResult is null.
        /// </summary>
        public List<IFunctionFileLocatorResult> SearchFunctionFilesOcrResult(OcrResult ocrResult, FunctionFileLocator locator, Region region)
        {
            if (ocrResult == null)
            {
                return null;
            }

            if (!ocrResult.Pages.Any())
            {
                throw new Exception("Recognition result file contains no pages");
            }

            // process pages must be enumerated when using region.step
            List<int> processPages = ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, ocrResult.Pages.Max(p => p.PageIndex)+1, region.Step);

            // ocr region
            Rect regionRect = new Rect(region.LocX / 100d, region.LocY / 100d, region.Width / 100d, region.Height / 100d);

            StringBuilder sb = new StringBuilder();

            foreach (OcrPage page in ocrResult.Pages)
            {
                if (processPages.Contains(page.PageIndex + 1))
                {
                    foreach (OcrLine line in page.Lines)
                    {
                        // The region test runs for each line with positive width and height; lines
                        // of zero size always pass.
                        if (line.Width > 0 && line.Height > 0)
                        {
                            if (line.Left + line.Width < regionRect.X) { continue; }
                            if (line.Left > regionRect.X + regionRect.Width) { continue; }
                            if (line.Top + line.Height < regionRect.Y) { continue; }
                            if (line.Top > regionRect.Y + regionRect.Height) { continue; }
                        }
                        // A separator goes only before lines after the first: the lines "a" and
                        // "b" give "a b" with no trailing space.
                        sb.Append( (sb.Length == 0 ? "" : " ")  + line.Text);
                    }
                }
            }

            // The locator is passed to its own ProcessFunctionFiles as the first argument.
            return locator.ProcessFunctionFiles(locator, sb.ToString());
        }

        /// <summary>
        /// Plain-text counterpart that joins lines with single spaces and hands the string to the
        /// locator; an empty list yields an empty string.
        /// </summary>
        public List<IFunctionFileLocatorResult> SearchFunctionFilesText(List<string> lines, FunctionFileLocator locator)
        {
            StringBuilder sb = new StringBuilder();

            foreach (string line in lines)
            {
                sb.Append((sb.Length == 0 ? "" : " ") + line);
            }

            return locator.ProcessFunctionFiles(locator, sb.ToString());
        }

        /// <summary>
        /// Runs the patterns over one string without any line or region context and passes
        /// stopOnFirst through. Returns null for null or empty text, or when nothing matches.
        /// </summary>
        public override List<IAlternative> SearchRegex(string text, List<IExtractionPattern> patterns, bool ignoreEmptyAlternatives, bool stopOnFirst)
        {
            List<IAlternative> alternatives = new List<IAlternative>();

            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            List<OcrLine> ocrLines = ProcessRegex(patterns, text, ignoreEmptyAlternatives, null, null, stopOnFirst);

            // Results get FileNameFull "TEXT" and a confidence of BaseWeight + 100, the same flat
            // bonus the OCR overload gives when no anchor is enabled.
            ocrLines?.ForEach(p => alternatives.Add(new Structures.Alternative { FileNameFull = "TEXT", Value = p.Text, Confidence = p.BaseWeight + 100 }));

            if (alternatives.Count > 0)
            {
                return alternatives;
            }

            return null;
        }
    }

    /// <summary>
    /// Axis-aligned rectangle in page fractions, used here for the search region and for word
    /// boxes.
    /// </summary>
    public class Rect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// True when r lies entirely inside this rectangle, edges included. Example: the region
        /// (0.25, 0.1, 0.5, 0.2) contains a word at (0.3, 0.15, 0.1, 0.02), because 0.4 &lt;= 0.75
        /// and 0.17 &lt;= 0.3.
        /// </summary>
        public bool Contains(Rect r)
        {
            return X <= r.X && Y <= r.Y && X + Width >= r.X + r.Width && Y + Height >= r.Y + r.Height;
        }
    }
}
