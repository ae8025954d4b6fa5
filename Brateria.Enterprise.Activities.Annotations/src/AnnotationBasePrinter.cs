/*
 * Provides shared helpers for PDF annotation printers: inserting blank pages while keeping the
 * page indexes of extraction alternatives aligned, reading and advancing counter values kept in
 * text files, and shrinking page contents to add margins while moving OCR and alternative word
 * zones to match. Counter access is serialized across threads and processes by a sibling ".lck"
 * file opened with CreateNew and DeleteOnClose, and the attempt is retried every 300 ms while
 * another holder has it. AddPageMarginsPdf writes a resized copy of the medium, then calls the two
 * zone-adjustment methods so that stored word coordinates follow the shrunken content. Subclasses
 * implement Execute and receive a progress reporter, a cancellation token and a process id through
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Brateria.Enterprise.Activities.Annotations.Settings;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.IO;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Aspose.Pdf;
using Aspose.Pdf.Facades;
using Brateria.Enterprise.Activities.Routing;

namespace Brateria.Enterprise.Activities.Annotations
{
    /// <summary>
    /// One "key;value" entry of a keyed counter file, as parsed and rewritten by
    /// UpdateBarcodeCounterExtended.
    /// </summary>
    [Serializable]
    public class CounterFileData
    {
        /// <summary>
        /// Both parts are trimmed so that padded entries still match keys and write back without
        /// surrounding spaces; a null argument stays null.
        /// </summary>
        public CounterFileData(string key, string value)
        {
            Key = key?.Trim();
            Value = value?.Trim();
        }

        /// <summary>
        /// Leaves Value null, so a caller must set it before the entry is parsed or written.
        /// </summary>
        public CounterFileData(string key)
        {
            Key = key?.Trim();
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Base for annotation printers that do their work in Execute and use the protected helpers
    /// below for page insertion, counters and margins.
    /// </summary>
    public abstract class AnnotationBasePrinter : IActivity, IDisposable
    {
        /// <summary>
        /// Kept for subclasses; the helpers in this class do not report progress or check
        /// cancellation.
        /// </summary>
        protected IProgress<ProgressMessage> Progress;
        protected CancellationToken Ct;
        protected int ProcessId;

        /// <summary>
        /// Each concrete printer performs its annotation here, using the settings profile and field
        /// populator it is given.
        /// </summary>
        public abstract bool Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop);

        protected AnnotationBasePrinter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            Progress = progress;
            Ct = ct;
            ProcessId = processId;
        }

        /// <summary>
        /// Adds a page to the currentDocument based on the pageLocation setting
        /// </summary>
        /// <param name="pageLocation">The location where the page should be located in</param>
        /// <param name="doc">The PDF document the page is added to</param>
        /// <param name="medium">The medium whose page indexes are updated</param>
        /// <param name="wfDoc">The workflow document whose alternatives are updated</param>
        /// <returns>Returns false if page could not be added based on the settings for pageLocation</returns>
        protected bool AddPageToPdf(PageLocations pageLocation, Document doc, Medium medium, WorkflowDocument wfDoc)
        {
            // Stays true for every known location, even when a fixed page position is skipped
            // because the document is too short; only an unrecognised location returns false.
            var result = true;
            var newInsertedIndexes = new List<int>();
            // Aspose page numbers are 1-based, while the recorded indexes are 0-based. For
            // example, Page3 on a 5-page document inserts a blank page at position 3 and records
            // index 2. On a 2-page document nothing is inserted and nothing is recorded.
            switch (pageLocation)
            {
                // Page1 needs no length check because inserting at position 1 is valid even for an
                // empty document.
                case PageLocations.Page1:
                    doc.Pages.Insert(1);
                    newInsertedIndexes.Add(0);
                    break;
                case PageLocations.Page2:
                    if (doc.Pages.Count >= 2)
                    {
                        doc.Pages.Insert(2);
                        newInsertedIndexes.Add(1);
                    }

                    break;
                case PageLocations.Page3:
                    if (doc.Pages.Count >= 3)
                    {
                        doc.Pages.Insert(3);
                        newInsertedIndexes.Add(2);
                    }

                    break;
                case PageLocations.Page4:
                    if (doc.Pages.Count >= 4)
                    {
                        doc.Pages.Insert(4);
                        newInsertedIndexes.Add(3);
                    }

                    break;
                case PageLocations.Page5:
                    if (doc.Pages.Count >= 5)
                    {
                        doc.Pages.Insert(5);
                        newInsertedIndexes.Add(4);
                    }

                    break;
                case PageLocations.Page6:
                    if (doc.Pages.Count >= 6)
                    {
                        doc.Pages.Insert(6);
                        newInsertedIndexes.Add(5);
                    }

                    break;
                case PageLocations.Page7:
                    if (doc.Pages.Count >= 7)
                    {
                        doc.Pages.Insert(7);
                        newInsertedIndexes.Add(6);
                    }

                    break;
                case PageLocations.Page8:
                    if (doc.Pages.Count >= 8)
                    {
                        doc.Pages.Insert(8);
                        newInsertedIndexes.Add(7);
                    }

                    break;
                case PageLocations.Page9:
                    if (doc.Pages.Count >= 9)
                    {
                        doc.Pages.Insert(9);
                        newInsertedIndexes.Add(8);
                    }

                    break;
                case PageLocations.Page10:
                    if (doc.Pages.Count >= 10)
                    {
                        doc.Pages.Insert(10);
                        newInsertedIndexes.Add(9);
                    }

                    break;
                // Appending shifts no existing page, so no index is recorded and no alternatives
                // are renumbered.
                case PageLocations.PageLast:
                    doc.Pages.Add();
                    break;
                case PageLocations.BeforeEveryPage:
                    // The loop walks from the last page down so that each insertion happens before
                    // page numbers that have not yet been visited. For 3 pages it inserts at 3, 2
                    // and 1, producing blank,p1,blank,p2,blank,p3, and records 2, 1, 0.
                    for (var i = doc.Pages.Count; i > 0; i--)
                    {
                        doc.Pages.Insert(i);
                        newInsertedIndexes.Add(i-1);
                    }
                    break;
                default:
                    result = false;
                    break;
            }


            // Update pageindex for Alternatives and OCR Words
            var mediumIndex = wfDoc?.Media.IndexOf(medium) ?? 0;
            // mediumIndex is 0 when no workflow document is given. For each recorded index, the
            // medium updates its own page data, and every alternative on the same medium at or
            // after that index moves down one page. For example, with Page2, an alternative on
            // index 1 becomes index 2, while one on index 0 stays put.
            for (var x = newInsertedIndexes.Count - 1; x >= 0; x--)
            {
                medium.UpdateInsertedPage(newInsertedIndexes[x]);
                if (wfDoc != null)
                {
                    foreach (var res in wfDoc.ExtractionResults.Results)
                    {
                        foreach (var alt in res.Alternatives.Where(p => p.MediaIndex == mediumIndex))
                        {
                            if (alt.PageIndex >= newInsertedIndexes[x])
                            {
                                alt.PageIndex++;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Updates the counter file without the need of having extraction properties
        /// </summary>
        protected string UpdateBarcodeCounterSimple(string sFile, AnnotationCounterOptions counterOption, BaseAnnotationSettings settings)
        {
            // Relative paths are resolved against the project given by settings.ProjectId before
            // any file access.
            sFile = ProjectsCollection.ParseRelativePath(sFile, settings.ProjectId);

            var t1 = DateTime.Now;
            // When the counter file does not exist, nothing is created and the method falls
            // through to return an empty string.
            if (File.Exists(sFile))
            {
                bool writeCounterFile = false;

                // The loop ends only by the return after a successful pass or by a thrown
                // exception; lock conflicts bring control back here.
                while (!writeCounterFile)
                {
                    try
                    {
                        var counterValue = "";
                        // CreateNew fails if another caller already holds the ".lck" file, and
                        // DeleteOnClose removes the file when the using block ends, so read,
                        // increment and write happen under one exclusive lock.
                        using (new FileStream(sFile + ".lck", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
                        {
                            var sContent = EncodingTextFileHelper.ReadAllText(sFile).Trim();

                            // Verify if content is valid
                            try
                            {
                                // This parse only validates the content. Its failure is rethrown
                                // with a fixed message, which the outer catch then wraps with the
                                // file path.
                                var dbCount = double.Parse(sContent);
                            }
                            catch (Exception)
                            {
                                throw new Exception("Counter file does not contain a valid value");
                            }

                            switch (counterOption)
                            {
                                // IncrementAfter returns the stored text unchanged and saves the
                                // next value. For example, "0042" returns "0042" and the file
                                // becomes "0043".
                                case AnnotationCounterOptions.IncrementAfter:
                                    counterValue = sContent;
                                    // Increment number with simple raw text file
                                    var dCount = double.Parse(sContent);
                                    dCount++;
                                    var newCounter = dCount.ToString("0");
                                    // Align number length with saved counter value length
                                    while (newCounter.Length < Math.Max(sContent.Length, settings.CounterFileMinValueLength))
                                    {
                                        newCounter = "0" + newCounter;
                                    }
                                    
                                    EncodingTextFileHelper.WriteAllText(sFile, newCounter);
                                    break;
                                // IncrementBefore saves and returns the same incremented,
                                // zero-padded value, so "0042" returns "0043".
                                case AnnotationCounterOptions.IncrementBefore:
                                    // Increment number with simple raw text file
                                    var dCount2 = double.Parse(sContent);
                                    dCount2++;
                                    counterValue = dCount2.ToString("0");
                                    // Align number length with saved counter value length
                                    while (counterValue.Length < Math.Max(sContent.Length, settings.CounterFileMinValueLength))
                                    {
                                        counterValue = "0" + counterValue;
                                    }
                                    
                                    EncodingTextFileHelper.WriteAllText(sFile, counterValue);
                                    break;
                                // None only reads. The lock is still taken, but the file is not
                                // rewritten.
                                case AnnotationCounterOptions.None:
                                    counterValue = sContent;
                                    break;
                                default:
                                    throw new Exception("Invalid counteroption: " + counterOption.ToString());
                            }

                            writeCounterFile = true;
                        }
                        
                        // This is reached after the using block has disposed the stream, so the
                        // lock file is already gone when the value is returned.
                        return counterValue;
                    }
                    catch (Exception e)
                    {
                        // Sharing violations and "already exists" errors from CreateNew are
                        // treated as lock contention and retried. Any other error deletes the lock
                        // path and is rethrown with the file name. The wait check compares the
                        // Seconds part of the elapsed TimeSpan with 20.
                        if (!e.Message.Contains("being used by another process") && !e.Message.Contains("already exists"))
                        {
                            File.Delete(sFile + ".lck");
                            throw new Exception("Error processing counter file '" + sFile + "'. Message: " + e.Message);
                        }
                        else if (DateTime.Now.Subtract(t1).Seconds > 20)
                        {
                            throw new Exception("Timeout processing counter file '" + sFile + "'. File was locked for more then 20 seconds.");
                        }
                        // Waits 300 ms between attempts to acquire the lock file.
                        Thread.Sleep(300);
                    }

                    
                }
            }

            // An empty result means the counter file was not found.
            return "";
        }

        /// <summary>
        /// Updates the counter file and returns the desired counter value based on the counteroption.
        /// When reading files it locks the file and writes it back, so other threads wait before reading,
        /// it prevents double counting.
        /// </summary>
        protected string UpdateBarcodeCounterExtended(string sFile, AnnotationCounterOptions counterOption, WorkflowDocument doc, BaseAnnotationSettings settings)
        {
            // Relative paths are resolved against the project before the existence check.
            sFile = ProjectsCollection.ParseRelativePath(sFile, settings.ProjectId);

            var t1 = DateTime.Now;
            if (File.Exists(sFile))
            {
                bool writeCounterFile = false;

                while (!writeCounterFile)
                {
                    try
                    {
                        // Retreiving value from extraction field
                        var field = doc.ExtractionResults?.Results?.FirstOrDefault(p => p.ExtractionField.Name.ToLower()
                            .Equals(settings.CounterFileExtractionFieldName.ToLower()));
                        // The field name is matched case-insensitively by lower-casing both sides.
                        // A missing ExtractionResults or Results collection also ends here as
                        // null. The exception is raised inside the try, so the catch below wraps
                        // it and deletes the lock path.
                        if (field == null)
                        {
                            throw new Exception("Error updating counter file. Extraction field '" + settings.CounterFileExtractionFieldName + "' does not exist");
                        }
                        // The first alternative must hold a non-blank value because that value
                        // becomes the key when a missing key is added.
                        if (!field.Alternatives.Any() || string.IsNullOrWhiteSpace(field.Alternatives.First().Value))
                        {
                            throw new Exception("Error updating counter file. Extraction field '" + settings.CounterFileExtractionFieldName + "' is empty");
                        }

                        string strCounter;
                        // Takes the same exclusive ".lck" lock as the simple counter before the
                        // file is read, and releases it when the block is disposed.
                        using (new FileStream(sFile + ".lck", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
                        {
                            var lCounterValues = new List<CounterFileData>();

                            var sFileContent = EncodingTextFileHelper.ReadAllLines(sFile);

                            var splitChars = new string[] { ";" };
                            // Each line is split on ";" with empty parts dropped. A line that
                            // yields fewer than two parts, including a blank line, throws on
                            // indexing and is reported as a processing error.
                            foreach (var counterValue in sFileContent)
                            {
                                var spl = counterValue.Split(splitChars, StringSplitOptions.RemoveEmptyEntries);
                                var counterItem= new CounterFileData(spl[0], spl[1]);

                                lCounterValues.Add(counterItem);
                            }

                            bool keyCreated = false;
                            // Takes the first file entry, in file order, whose key equals any
                            // alternative value, ignoring case with invariant rules.
                            var item = lCounterValues.FirstOrDefault(p =>
                                field.Alternatives.Any(q => q.Value.Equals(p.Key, StringComparison.InvariantCultureIgnoreCase)));

                            // An unknown key is either appended with the value "1" or rejected,
                            // depending on CounterFileAddMissingKey.
                            if (item == null)
                            {
                                if (settings.CounterFileAddMissingKey)
                                {
                                    item = new CounterFileData(field.Alternatives.First().Value, "1");
                                    lCounterValues.Add(item);
                                    keyCreated = true;
                                }
                                else
                                {
                                    throw new Exception("Requested key cannot be found in the counter file: " + field.Alternatives.FirstOrDefault()?.Value);
                                }
                            }

                            // Verify if content is valid
                            var dbCount = 0d;
                            try
                            {
                                // The value must parse as a double. Parsing depends on the current
                                // culture, and ToString("0") below writes it back as a whole
                                // number.
                                dbCount = double.Parse(item.Value);
                            }
                            catch (Exception)
                            {
                                throw new Exception("Counter file does not contain a valid value");
                            }

                            var sbCounterValues = new StringBuilder();
                            switch (counterOption)
                            {
                                // IncrementAfter returns the stored value padded to the minimum
                                // length and saves the next one. For example, "7" with a minimum
                                // of 3 returns "007" and stores "008". A newly created key returns
                                // "001" and stores "002".
                                case AnnotationCounterOptions.IncrementAfter:
                                    strCounter = item.Value;
                                    // Add leading zeros to value
                                    while (strCounter.Length < Math.Max(item.Value.Length, settings.CounterFileMinValueLength))
                                    {
                                        strCounter = "0" + strCounter;
                                    }

                                    dbCount++;
                                    var newValue = dbCount.ToString("0");
                                    // Add leading zeros to value
                                    while (newValue.Length < Math.Max(item.Value.Length, settings.CounterFileMinValueLength))
                                    {
                                        newValue = "0" + newValue;
                                    }
                                    item.Value = newValue;

                                    // The whole file is rewritten in list order, so new keys end
                                    // up on the last line and every line is rewritten without the
                                    // surrounding spaces that CounterFileData trimmed.
                                    foreach (var it in lCounterValues)
                                    {
                                        sbCounterValues.AppendLine(it.Key + ";" + it.Value);
                                    }

                                    EncodingTextFileHelper.WriteAllText(sFile, sbCounterValues.ToString());
                                    break;
                                // A key created in this call is not incremented, so its first
                                // returned and stored value is "1", padded. For an existing
                                // "0041", the method returns and stores "0042".
                                case AnnotationCounterOptions.IncrementBefore:
                                    if (!keyCreated)
                                    {
                                        dbCount++;
                                    }

                                    strCounter = dbCount.ToString("0");
                                    // Align number length with saved counter value length
                                    while (strCounter.Length < Math.Max(item.Value.Length, settings.CounterFileMinValueLength))
                                    {
                                        strCounter = "0" + strCounter;
                                    }
                                    item.Value = strCounter;

                                    foreach (var it in lCounterValues)
                                    {
                                        sbCounterValues.AppendLine(it.Key + ";" + it.Value);
                                    }

                                    EncodingTextFileHelper.WriteAllText(sFile, sbCounterValues.ToString());
                                    break;
                                // None returns the stored text without padding. The file is left
                                // untouched unless a missing key was added, in which case the
                                // added entry is not written either.
                                case AnnotationCounterOptions.None:
                                    strCounter = item.Value;
                                    break;
                                default:
                                    throw new Exception("Invalid counteroption: " + counterOption.ToString());
                            }

                            writeCounterFile = true;
                        }
                        
                        // The lock file is already deleted here because the using block has ended.
                        return strCounter;
                    }
                    catch (Exception e)
                    {
                        // Uses the same contention handling as the simple counter: lock conflicts
                        // sleep 300 ms and retry, and other errors delete the lock path and are
                        // rethrown with the file path.
                        if (!e.Message.Contains("being used by another process") && !e.Message.Contains("already exists"))
                        {
                            File.Delete(sFile + ".lck");
                            throw new Exception("Error processing counter file '" + sFile + "'. Message: " + e.Message);
                        }
                        else if (DateTime.Now.Subtract(t1).Seconds > 20)
                        {
                            throw new Exception("Timeout processing counter file '" + sFile + "'. File was locked for more then 20 seconds.");
                        }
                        Thread.Sleep(300);
                    }
                }
            }

            // An empty result means the counter file does not exist.
            return "";
        }

        /// <summary>
        /// Releases nothing; the class implements IDisposable without owning disposable state.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// When any border is positive, the method writes a copy of the medium with its page
        /// contents shrunk by the border percentages, moves the stored OCR and alternative words to
        /// match, and returns the copy's path. Otherwise it returns the original path. wfDoc must
        /// not be null, because its Media list is used to find the medium index.
        /// </summary>
        protected string AddPageMarginsPdf(BaseAnnotationSettings settings, Medium medium, WorkflowDocument wfDoc)
        {
            if (settings.BorderTop > 0 || settings.BorderBottom > 0 || settings.BorderLeft > 0 || settings.BorderRight > 0)
            {
                var affectedPageIndices = new List<int>();
                var pdfFileEditor = new PdfFileEditor();

                // The arguments are given in Aspose's order: left margin, contents width, right
                // margin, top margin, contents height, bottom margin. Widths and heights are left
                // null so Aspose derives them from the margins.
                var crtParameters = new PdfFileEditor.ContentsResizeParameters(
                    PdfFileEditor.ContentsResizeValue.Percents(settings.BorderLeft), null, PdfFileEditor.ContentsResizeValue.Percents(settings.BorderRight),
                    PdfFileEditor.ContentsResizeValue.Percents(settings.BorderTop), null, PdfFileEditor.ContentsResizeValue.Percents(settings.BorderBottom));

                // These stay 0 for any location not handled below.
                int firstPgNr = 0;
                int lastPgNr = 0;
                // Define the pages
                if (settings.DocumentLocation.Equals(DocumentLocations.FirstPage))
                {
                    firstPgNr = lastPgNr = 1;
                }
                else if (settings.DocumentLocation.Equals(DocumentLocations.EveryPage))
                {
                    firstPgNr = 1;
                    // Opens the source PDF only to count its pages, and disposes it before
                    // resizing.
                    using (var doc = new Document(medium.FileName))
                    {
                        lastPgNr = doc.Pages.Count;
                    }
                }
                else if (settings.DocumentLocation.ToString().StartsWith("Page"))
                {
                    // The page number is the last character of the enum name, so "Page3" gives
                    // page 3.
                    firstPgNr = lastPgNr = Convert.ToInt32(settings.DocumentLocation.ToString().Substring(settings.DocumentLocation.ToString().Length - 1, 1));
                }

                // Set the affected page indices
                var anPages = new List<int>();
                // Builds matching lists: 1-based page numbers for Aspose and 0-based indexes for
                // the zone updates. For example, EveryPage on 3 pages gives {1,2,3} and {0,1,2}.
                for (var i = firstPgNr; i <= lastPgNr; i++)
                {
                    affectedPageIndices.Add(i - 1);
                    anPages.Add(i);
                }

                // "_bd" is inserted before the extension, so "scan.pdf" becomes "scan_bd.pdf" in
                // the same folder.
                var newMediumLocation = medium.FileName.Replace(Path.GetFileName(medium.FileName),
                    Path.GetFileNameWithoutExtension(medium.FileName) + "_bd" + Path.GetExtension(medium.FileName));
                // The resized pages are written to the new file, and the source file keeps its
                // content.
                pdfFileEditor.ResizeContents(medium.FileName, newMediumLocation, anPages.ToArray(), crtParameters);

                // Zones are updated after the resize, with the same percentages, so stored
                // coordinates describe the new file.
                ApplyBordersToOcrZones(medium, settings, affectedPageIndices);
                ApplyBordersToAlternativeZones(wfDoc, settings, affectedPageIndices, wfDoc.Media.IndexOf(medium));

                return newMediumLocation;
            }

            return medium.FileName;
        }

        /// <summary>
        /// Moves OCR words on the affected pages so they sit over the shrunk content. Coordinates
        /// are used as fractions of the page, with 1 being the full width or height.
        /// </summary>
        protected void ApplyBordersToOcrZones(Medium medium, BaseAnnotationSettings settings, List<int> affectedPageIndices)
        {
            // Move OCR fields if borders added
            if (settings.BorderLeft > 0 || settings.BorderTop > 0 || settings.BorderRight > 0 || settings.BorderBottom > 0)
            {
                foreach (var result in medium.OcrResults)
                {
                    foreach (var page in result.Pages)
                    {
                        // Only pages whose 0-based index was resized are changed; words on other
                        // pages keep their coordinates.
                        if (affectedPageIndices.Contains(page.PageIndex))
                        {
                            foreach (var word in page.Words)
                            {
                                var leftDiff = 0d;
                                var widthDiff = 0d;
                                var topDiff = 0d;
                                var heightDiff = 0d;

                                // Taken together, the four blocks map x to L + (1 - L - R)·x
                                // horizontally and y to T + (1 - T - B)·y vertically, with the
                                // borders as fractions, provided Right and Bottom equal Left plus
                                // Width and Top plus Height. For example, with 10% left and right,
                                // a word at left 0.5 and width 0.2 moves to 0.5 with width 0.16.
                                if (settings.BorderLeft > 0)
                                {
                                    leftDiff = settings.BorderLeft / 100f * (1 - word.Left);
                                    var rightField = word.Right + (settings.BorderLeft / 100f * (1 - word.Right));
                                    widthDiff = rightField - (word.Left + leftDiff) - word.Width;
                                }

                                if (settings.BorderTop > 0)
                                {
                                    topDiff = settings.BorderTop / 100f * (1 - word.Top);
                                    var bottomField = word.Bottom + (settings.BorderTop / 100f * (1 - word.Bottom));
                                    heightDiff = bottomField - (word.Top + topDiff) - word.Height;
                                }

                                // The right border pulls positions toward the left edge in
                                // proportion to their distance from it, and it adds to any shift
                                // already produced by the left border.
                                if (settings.BorderRight > 0)
                                {
                                    leftDiff -= settings.BorderRight / 100f * word.Left;
                                    var rightField = word.Right - (settings.BorderRight / 100f * word.Right);
                                    widthDiff += rightField - (word.Left - (settings.BorderRight / 100f * word.Left)) - word.Width;
                                }

                                // The bottom border scales positions toward the top edge, which
                                // mirrors the right-border step for the vertical axis.
                                if (settings.BorderBottom > 0)
                                {
                                    topDiff -= settings.BorderBottom / 100f * word.Top;
                                    var bottomField = word.Bottom - (settings.BorderBottom / 100f * word.Bottom);
                                    heightDiff += bottomField - (word.Top - (settings.BorderBottom / 100f * word.Top)) - word.Height;
                                }

                                // The four deltas are applied together, so each block above reads
                                // the word's original coordinates.
                                word.Left += leftDiff;
                                word.Width += widthDiff;
                                word.Top += topDiff;
                                word.Height += heightDiff;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same coordinate mapping as ApplyBordersToOcrZones to the line words of
        /// extraction alternatives whose MediaIndex equals mediaIndex.
        /// </summary>
        protected void ApplyBordersToAlternativeZones(WorkflowDocument doc, BaseAnnotationSettings settings, List<int> affectedPageIndices, int mediaIndex)
        {
            // Move Alternative fields if borders added
            if (settings.BorderLeft > 0 || settings.BorderTop > 0 || settings.BorderRight > 0 || settings.BorderBottom > 0)
            {
                foreach (var result in doc.ExtractionResults.Results)
                {
                    // Alternatives without a line carry no word zones and are skipped.
                    foreach (var alt in result.Alternatives.Where(p => p.Line != null && p.MediaIndex == mediaIndex))
                    {
                        {
                            {
                                // The differences are computed from the unmodified coordinates and
                                // added at the end, exactly as in the OCR version, so the
                                // left/right and top/bottom effects combine into a single scale
                                // and shift.
                                foreach (var word in alt.Line.Words)
                                {
                                    var leftDiff = 0d;
                                    var widthDiff = 0d;
                                    var topDiff = 0d;
                                    var heightDiff = 0d;

                                    if (settings.BorderLeft > 0)
                                    {
                                        leftDiff = settings.BorderLeft / 100f * (1 - word.Left);
                                        var rightField = word.Right + (settings.BorderLeft / 100f * (1 - word.Right));
                                        widthDiff = rightField - (word.Left + leftDiff) - word.Width;
                                    }

                                    if (settings.BorderTop > 0)
                                    {
                                        topDiff = settings.BorderTop / 100f * (1 - word.Top);
                                        var bottomField = word.Bottom + (settings.BorderTop / 100f * (1 - word.Bottom));
                                        heightDiff = bottomField - (word.Top + topDiff) - word.Height;
                                    }

                                    if (settings.BorderRight > 0)
                                    {
                                        leftDiff -= settings.BorderRight / 100f * word.Left;
                                        var rightField = word.Right - (settings.BorderRight / 100f * word.Right);
                                        widthDiff += rightField - (word.Left - (settings.BorderRight / 100f * word.Left)) - word.Width;
                                    }

                                    if (settings.BorderBottom > 0)
                                    {
                                        topDiff -= settings.BorderBottom / 100f * word.Top;
                                        var bottomField = word.Bottom - (settings.BorderBottom / 100f * word.Bottom);
                                        heightDiff += bottomField - (word.Top - (settings.BorderBottom / 100f * word.Top)) - word.Height;
                                    }

                                    word.Left += leftDiff;
                                    word.Width += widthDiff;
                                    word.Top += topDiff;
                                    word.Height += heightDiff;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
