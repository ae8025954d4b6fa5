/*
 * Turns the editor's loaded batch into files that a browser client downloads through a JavaScript
 * function. DownloadTrainingFiles works on the OCR blocks of each document's first medium. It maps
 * every PERSON extraction alternative to a character span inside its block's text, then rewrites
 * the text by attaching lone punctuation to neighbouring words and shifts the spans to match. The
 * blocks are then grouped into length-filtered buckets, and each non-empty bucket is sent as a
 * JSON file. DownloadTrainingPdfBatch copies each document's first media file under a numbered
 * name, zips the copies, streams the zip and deletes the temporary files. Both actions share the
 * view model's IsOperationRunning flag, spinner and cancellation token, and return at once while
 * another operation holds the flag.
 */
using System.Text;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using Nito.Disposables.Internals;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Processing.Contracts;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Training
{
    /// <summary>
    /// Owns these actions:
    /// <para>1. Export currently loaded batch as PDF's in a zip. Names have: Batch name, document number and document name</para>
    /// <para>2. Export training data from the loaded documents</para>
    /// </summary>
    internal sealed class ZoneSelectionTrainingExporter
    {
        /// <summary>
        /// Number format for the document number in file names
        /// </summary>
        private const string csvNumberFormat = "00000";

        /// <summary>
        /// Main view model in the editor
        /// </summary>
        private readonly ZoneSelectionBatchViewModel _vm;

        /// <summary>
        /// Instantiates the exporter
        /// </summary>
        /// <param name="vm"></param>
        internal ZoneSelectionTrainingExporter(ZoneSelectionBatchViewModel vm)
        {
            _vm = vm;
        }

        ///Download the trainingdata for Brateria Specific
        internal async Task DownloadTrainingFiles(IJSRuntime js)
        {
            // Returns without doing anything while another export holds the flag. The flag is set
            // before any await and is released in the finally block, even when an exception
            // occurs.
            if (_vm.IsOperationRunning)
                return;

            _vm.IsOperationRunning = true;

            try
            {
                _vm.LogInformation("Start DownloadtrainingFiles");
                _vm.SpinnerService.Show(_vm.GetTranslation("Message_Spinner_Training_Generating"), 500);

                // Characters treated as punctuation when deciding where an entity span starts or
                // ends and whether two spans touch. A character counts if it appears anywhere in
                // this string.
                const string excludedChars = ",;.:!?)(}{\"'[]§#@&_*%/+";

                //Create trainingdatastructures
                var trainingData100 = new List<List<object>>();
                // Each bucket holds rows of [block text, TrainingSubData]. The buckets are filled
                // inside the background task and exported further down, and empty ones are skipped
                // there.
                var trainingData125 = new List<List<object>>();
                var trainingData150 = new List<List<object>>();
                var trainingData200 = new List<List<object>>();
                var trainingData250 = new List<List<object>>();
                var trainingData300 = new List<List<object>>();
                var trainingData15 = new List<List<object>>();
                // Raw receives every processed block, including blocks with no entity, so it is a
                // superset of the other buckets.
                var trainingDataRaw = new List<List<object>>();

                // All span computation runs off the calling thread. The lists above are captured
                // and filled inside it, and they are read only after the await completes.
                await Task.Run(() =>
                {
                    // Pairs each OCR block that holds at least one PERSON alternative with its
                    // entity spans, given as character offsets into that block's text before it is
                    // rewritten.
                    var list = new List<KeyValuePair<OcrBlock, List<TrainingSubData>>>();
                    // Pairs every block that has words with its rewritten text and re-based spans.
                    // This is the list that gets bucketed.
                    var listWithoutSpecialChars = new List<KeyValuePair<OcrBlock, List<TrainingSubData>>>();

                    // A single-character token from this set attaches to the preceding word, e.g.
                    // "Doe ," becomes "Doe,".
                    var specialCharOne = new[] {'?', '!', '.', '>', '>', ')', ',', ':', ';', '}', ']', '%', '”'};
                    // A token from this set attaches to the following word, e.g. "( John" becomes
                    // "(John".
                    var specialCharZero = new[] {'(', '<', '#', '{', '[', '“'};
                    // A token from this set joins the previous and the next word, e.g. "a / b"
                    // becomes "a/b".
                    var specialCharTwo = new[] {'@', '_', '/', '\\', '&'};

                    //Have to create training data array early because word with whitespace alneeds to be saved as a whole.
                    foreach (var doc in _vm.Documents)
                    {
                        //Make sure OcrResults exists to store training data and remeber if result was added
                        var ocrCreatedOrg = false;
                        // OCR results are loaded from each medium's export file only when the
                        // first medium has none in memory. ocrCreatedOrg makes sure those loaded
                        // results are released again once this document is done. Results that were
                        // already present stay in place, and so does the block text rewritten
                        // below.
                        if (doc.Document.Media.Any() && doc.Document.Media[0].OcrResults == null)
                        {
                            ocrCreatedOrg = true;
                            foreach (var med in doc.Document.Media.Where(p => !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
                                med.OcrResults = Crypto.DeserializeOcrResults(med.OcrResultsExportFile);
                        }

                        // Only PERSON alternatives become entities. The name match ignores case,
                        // and the stored entity name keeps the field's own spelling.
                        foreach (var extAlt in doc.Document.ExtractionResults.Results.Where(p => p.ExtractionField.Name.Equals("PERSON", StringComparison.OrdinalIgnoreCase)))
                        {
                            foreach (var alt in extAlt.Alternatives.Where(p => p.Line != null))
                            {
                                // Spans are always looked up in the first OCR result of the first
                                // medium, using the alternative's page index.
                                var ocrPage = doc.Document.Media[0].OcrResults.First().Pages[alt.PageIndex];
                                // The owning block is the first one with a word at exactly the
                                // same Left and Top as the alternative's line. If no block
                                // matches, the alternative is skipped.
                                var block = ocrPage.Blocks.FirstOrDefault(p => p.Words.Any(w => w.Left == alt.Line.Left && w.Top == alt.Line.Top));

                                if (block != null)
                                {
                                    var start = 0; //Skip
                                    var end = 0; //Skip

                                    // Running character offset of the current word. It assumes the
                                    // words in the block text are separated by exactly one
                                    // character.
                                    var beforeLineLen = 0;

                                    for (var i = 0; i < block.Words.Count; i++)
                                    {
                                        //Replace if first char in line is specialchar
                                        if (block.Words[i].Left == alt.Line.Left && block.Words[i].Top == alt.Line.Top)
                                        {
                                            // A leading punctuation character is skipped, so the
                                            // span begins one position later than the word itself.
                                            start = excludedChars.Contains(block.Words[i].Text[0]) ? beforeLineLen + 1 : beforeLineLen;

                                            // End is exclusive: start plus the line's word lengths
                                            // plus one separator between each pair. E.g. "John
                                            // Doe" at offset 10 gives 10 + 7 + 2 - 1 = 18, just
                                            // past the "e".
                                            end = start + alt.Line.Words.Sum(p => p.Text.Length) + alt.Line.Words.Count - 1;

                                            //Single upper letter followed by dot is assumed to not bea a line ending
                                            var indexLast = alt.Value.Length - 1;
                                            // A value such as "John D." keeps its final dot. When
                                            // the value is longer than three characters and the
                                            // dot follows an uppercase letter, trimming is
                                            // skipped.
                                            if (alt.Value.Length > 3 && alt.Value[indexLast] == '.' &&
                                                char.IsLetterOrDigit(alt.Value[indexLast - 1]) &&
                                                char.IsUpper(alt.Value[indexLast - 1]))
                                                break;

                                            // Otherwise each trailing punctuation character of the
                                            // value pulls end back by one. E.g. a line "John Doe,"
                                            // at offset 10 gives end 19, which is trimmed to 18.
                                            // The loop stops at the first other character.
                                            while (indexLast >= 0)
                                            {
                                                if (!excludedChars.Contains(alt.Value[indexLast]))
                                                    break;

                                                end--;
                                                indexLast--;
                                            }

                                            break;
                                        }

                                        // Words before the matching one only advance the offset.
                                        // The loop stops at the match, so later words are never
                                        // counted.
                                        beforeLineLen += block.Words[i].Text.Length + 1;
                                    }

                                    // One entry per block: the first alternative found in a block
                                    // creates it, and later ones reuse it.
                                    if (list.Any(p => p.Key == block) == false)
                                        list.Add(new KeyValuePair<OcrBlock, List<TrainingSubData>>(block, new List<TrainingSubData>()));

                                    var blockData = list.First(p => p.Key == block);
                                    var merged = false;

                                    // An alternative that starts right after the block's most
                                    // recent span is merged into that span, e.g. a name split over
                                    // two OCR lines. Only the most recent span is compared, so
                                    // adjacency to an earlier span still adds a new one.
                                    if (blockData.Value.Count > 0)
                                    {
                                        var extraGap = 0;
                                        // The character at IndexEnd - 1 of the block text is
                                        // checked. When it is punctuation, the new start may sit
                                        // one position further away and still merge. E.g. a span
                                        // ending at 18 followed by a start of 19 merges, because
                                        // 18 == 19 - 0 - 1.
                                        if (excludedChars.Contains(blockData.Key.Text[blockData.Value[^1].Entities[0].IndexEnd - 1]))
                                            extraGap++;

                                        //Check if a Training TrainingSubData exists with the same person and sibling
                                        if (blockData.Value[^1].Entities[0].IndexEnd == (start - extraGap) - 1)
                                        {
                                            blockData.Value[^1].Entities[0].IndexEnd = end;
                                            merged = true;
                                        }
                                    }

                                    //Add if not merged
                                    if (!merged)
                                        blockData.Value.Add(
                                        new TrainingSubData()
                                        {
                                            Entities = new List<SubDataFormat>()
                                            {
                                                new()
                                                {
                                                    // Each span holds exactly one entity. The code below
                                                    // reads only Entities[0] of each span.
                                                    IndexStart = start,
                                                    IndexEnd = end,
                                                    EntityName = extAlt.ExtractionField.Name
                                                }
                                            }
                                        });
                                }
                            }
                        }

                        // listWithoutSpecialChars (split into words)
                        foreach (var page in doc.Document.Media[0].OcrResults[0].Pages)
                        {
                            // Every non-null block of each page is processed, whether or not it
                            // holds spans, so blocks without entities still reach the buckets.
                            foreach (var block in page.Blocks.WhereNotNull()) // WhereNotNull is a NuGet extension method that ensures not-null entries in an IEnumerable (from Nito.Disposables.Internals) DO NOT DELETE
                            {
                                OcrBlock newblock;
                                // Stays empty for a block without spans. For a block with spans it
                                // becomes the same list stored in list, so the shifts below change
                                // those spans in place.
                                var splittedTrainingData = new List<TrainingSubData>();

                                //Get linecharstartindex if its was changed pre-ocr
                                var hasTrainingData = false;
                                var changedLineStartIndex = false;
                                var offSet = 0;
                                if (list.Any(e => e.Key == block))
                                {
                                    var result = list.FirstOrDefault(e => e.Key == block);
                                    newblock = result.Key;
                                    splittedTrainingData = result.Value;
                                    hasTrainingData = true;
                                }
                                else
                                {
                                    newblock = block;
                                }

                                // Blocks without words are left out of the export entirely.
                                if (newblock.Words.Count > 0)
                                {
                                    //Get offset
                                    var topCurrent = newblock.Words[0].Top;
                                    // i ends as the index of the first word on the second line, or
                                    // as Words.Count when the block has a single line.
                                    var i = 0;

                                    for (; i < newblock.Words.Count; i++)
                                    {
                                        // A greater Top marks the start of a new line. The first
                                        // line is dropped only when it has fewer than five words
                                        // and its last word does not end in punctuation. offSet
                                        // then holds that line's length with one separator per
                                        // word, e.g. "Mr Smith" gives 3 + 6 = 9.
                                        if (newblock.Words[i].Top > topCurrent)
                                        {
                                            if (i >= 5)
                                                break;
                                            //Problem is if not ending line has excludedchar
                                            if (excludedChars.Contains(newblock.Words[i - 1].Text[^1]))
                                                break;
                                            changedLineStartIndex = true;

                                            break;
                                        }

                                        offSet += newblock.Words[i].Text.Length + 1;
                                    }

                                    // Split without arguments splits on any whitespace, so
                                    // repeated spaces yield empty tokens, which are skipped below.
                                    var txtArr = newblock.Text.Split();

                                    if (changedLineStartIndex)
                                    {
                                        // Drops the first i tokens, which match the i words
                                        // counted into offSet.
                                        var txtArrTemp = new string[txtArr.Length - i];
                                        var j = 0;
                                        for (var k = 0; k < txtArr.Length; k++)
                                        {
                                            if (k < i)
                                                continue;
                                            txtArrTemp[j] = txtArr[k];
                                            j++;
                                        }

                                        txtArr = txtArrTemp;
                                    }

                                    if (hasTrainingData && changedLineStartIndex)
                                    {
                                        //Adjust training proportions
                                        foreach (var data in splittedTrainingData)
                                        {
                                            // A span lying wholly inside the dropped line is
                                            // renamed REMOVED rather than deleted, so it stays in
                                            // the list and is exported under that name. The other
                                            // spans shift left by offSet, e.g. [12,20) with offSet
                                            // 9 becomes [3,11).
                                            if (data.Entities[0].IndexEnd <= offSet)
                                                data.Entities[0].EntityName = "REMOVED";
                                            else
                                            {
                                                data.Entities[0].IndexStart -= offSet;
                                                data.Entities[0].IndexEnd -= offSet;
                                            }
                                        }
                                    }

                                    // txtList collects the output words, and textIndex tracks the
                                    // current token's position as the spans see it. openHyphen is
                                    // true while the next quote counts as an opening quote.
                                    var txtList = new List<string>();
                                    var textIndex = 0;
                                    var openHyphen = true;

                                    for (var i1 = 0; i1 < txtArr.Length; i1++)
                                    {
                                        if (txtArr[i1].Length == 0)
                                            continue;
                                        // Multi-character tokens and single letters or digits are
                                        // kept as words. Only lone symbols go through the rules
                                        // below.
                                        if (txtArr[i1].Length > 1 || char.IsLetterOrDigit(txtArr[i1][0]))
                                        {
                                            txtList.Add(txtArr[i1]);
                                            textIndex += txtArr[i1].Length + 1;
                                            continue;
                                        }

                                        // A closing symbol is glued to the previous word, which
                                        // removes one space. AdjustSubData therefore moves the
                                        // spans after textIndex one position left, and textIndex
                                        // advances by the symbol alone.
                                        if (specialCharOne.Contains(txtArr[i1][0]) && i1 > 0)
                                        {
                                            //Replace some values so they are escaped proper in string.join:
                                            if (txtArr[i1][0] == 8221)
                                                txtArr[i1] = "\"";
                                            var org = txtList.Last();
                                            txtList.RemoveAt(txtList.Count - 1);
                                            txtList.Add(org + txtArr[i1]);
                                            splittedTrainingData = AdjustSubData(splittedTrainingData, textIndex);
                                            textIndex += txtArr[i1].Length;
                                        }
                                        else if ((txtArr[i1][0] is '"' or '\'') && !openHyphen && i1 > 0)
                                        {
                                            // A quote seen while openHyphen is false counts as
                                            // closing. It is glued to the previous word like the
                                            // symbols above, and the state flips so the next quote
                                            // opens.
                                            var orgQuote = txtList.Last();
                                            txtList.RemoveAt(txtList.Count - 1);
                                            txtList.Add(orgQuote + txtArr[i1]);
                                            splittedTrainingData = AdjustSubData(splittedTrainingData, textIndex);
                                            textIndex += txtArr[i1].Length;
                                            openHyphen = !openHyphen;
                                        }
                                        else if (specialCharZero.Contains(txtArr[i1][0]) && i1 < txtArr.Length - 1)
                                        {
                                            //Replace some values so they are escaped proper in Serialize:
                                            if (txtArr[i1][0] == 8220)
                                                txtArr[i1] = "\"";
                                            // An opening symbol is prefixed to the next token
                                            // instead of being added. textIndex does not move
                                            // here, because the merged token is counted when it is
                                            // processed.
                                            txtArr[i1 + 1] = txtArr[i1][0] + txtArr[i1 + 1];
                                            splittedTrainingData = AdjustSubData(splittedTrainingData, textIndex);
                                        }
                                        else if ((txtArr[i1][0] is '"' or '\'') && openHyphen && i1 < txtArr.Length - 1)
                                        {
                                            // An opening quote is handled the same way, and the
                                            // state flips so the next quote closes.
                                            txtArr[i1 + 1] = txtArr[i1][0] + txtArr[i1 + 1];
                                            splittedTrainingData = AdjustSubData(splittedTrainingData, textIndex);
                                            openHyphen = !openHyphen;
                                        }
                                        else if (specialCharTwo.Contains(txtArr[i1][0]) && i1 > 0 && i1 < txtArr.Length - 1)
                                        {
                                            // A joining symbol merges the previous word, the
                                            // symbol and the next word into one, removing two
                                            // spaces. The next token is blanked, so the
                                            // empty-token check skips it.
                                            var orgLast = txtList.Last();
                                            txtList.RemoveAt(txtList.Count - 1);
                                            txtList.Add(orgLast + txtArr[i1] + txtArr[i1 + 1]);
                                            var counting = txtArr[i1 + 1].Length;
                                            txtArr[i1 + 1] = "";
                                            foreach (var dta in splittedTrainingData)
                                            {
                                                // A span containing textIndex loses two from its
                                                // end, and spans starting after it shift both ends
                                                // by two. Spans ending before it are untouched.
                                                if (dta.Entities[0].IndexStart <= textIndex &&
                                                    dta.Entities[0].IndexEnd >= textIndex)
                                                {
                                                    dta.Entities[0].IndexEnd -= 2;
                                                    continue;
                                                }

                                                if (dta.Entities[0].IndexStart > textIndex)
                                                {
                                                    dta.Entities[0].IndexStart -= 2;
                                                    dta.Entities[0].IndexEnd -= 2;
                                                }
                                            }

                                            // txtArr[i1] is the one-character symbol here, so
                                            // textIndex moves past the symbol and the absorbed
                                            // next word.
                                            textIndex += txtArr[i1].Length + counting;
                                        }
                                        else // All other chars handled as text:
                                        {
                                            // Lone symbols outside the three sets stay as separate
                                            // words. So do symbols in positions the rules above
                                            // exclude, such as a closing symbol as the first token
                                            // or an opening one as the last.
                                            txtList.Add(txtArr[i1]);
                                            textIndex += txtArr[i1].Length + 1;
                                        }
                                    }

                                    // Reassign the block text with the special chars joined to their words
                                    newblock.Text = string.Join(" ", txtList);

                                    // Each block with words yields exactly one pair here, holding
                                    // its rewritten text and its spans.
                                    listWithoutSpecialChars.Add(new KeyValuePair<OcrBlock, List<TrainingSubData>>(newblock, splittedTrainingData));
                                }
                            }
                        }

                        //Cleanup: If medium contained ocr explicit, remove again
                        if (ocrCreatedOrg)
                        {
                            // Only media with an export file were loaded above, so only those are
                            // cleared and released.
                            foreach (var med in doc.Document.Media.Where(p => !string.IsNullOrWhiteSpace(p.OcrResultsExportFile)))
                            {
                                med.OcrResults?.Clear();
                                med.OcrResults = null;
                            }
                        }
                    }

                    //Divide into subtraining json's:
                    foreach (var valuePair in listWithoutSpecialChars)
                    {
                        // Buckets overlap. A block goes into every bucket whose length threshold
                        // its rewritten text exceeds, e.g. 210 characters lands in 100, 125, 150
                        // and 200 as well as Raw.
                        if (valuePair.Key.Text.Length > 100)
                            trainingData100 = AppendTrainingData(trainingData100, valuePair);
                        if (valuePair.Key.Text.Length > 125)
                            trainingData125 = AppendTrainingData(trainingData125, valuePair);
                        if (valuePair.Key.Text.Length > 150)
                            trainingData150 = AppendTrainingData(trainingData150, valuePair);
                        if (valuePair.Key.Text.Length > 200)
                            trainingData200 = AppendTrainingData(trainingData200, valuePair);
                        if (valuePair.Key.Text.Length > 250)
                            trainingData250 = AppendTrainingData(trainingData250, valuePair);
                        if (valuePair.Key.Text.Length > 300)
                            trainingData300 = AppendTrainingData(trainingData300, valuePair);
                        // The 15 bucket also needs at least three whitespace-separated parts.
                        if (valuePair.Key.Text.Length > 15 && valuePair.Key.Text.Split().Length > 2)
                            trainingData15 = AppendTrainingData(trainingData15, valuePair);
                        trainingDataRaw = AppendTrainingData(trainingDataRaw, valuePair);
                    }
                });

                //Reconfigure the csv file to fit the trainingdata
                var sb = new StringBuilder();

                // Generate csv's for machine learning process (Ex: 00056_TestPerson52;1;EMAIL;<value>)
                await Task.Run(() =>
                {
                    var docNum = 1;
                    foreach (var doc in _vm.Documents)
                    {
                        var iPage = 0;
                        while (iPage < doc.Document.Media[0].PageCount)
                        {
                            foreach (var ex in doc.Document.ExtractionResults.Results)
                            {
                                var altValues = string.Join("|", ex.Alternatives.Where(p => p.Line != null && p.Confidence >= 80 && p.PageIndex == iPage).OrderBy(p => p.Line.Top)
                                    .ThenBy(p => p.Line.Left).Select(p => p.Value));

                                sb.AppendLine($"{docNum.ToString(csvNumberFormat)}_{Path.GetFileName(doc.Document.UserFileName + ".pdf")};{iPage + 1};{ex.ExtractionField.Name};{altValues}");
                            }

                            iPage++;
                        }

                        docNum++;
                    }
                });

                //Create a json text what will be serialized to file
                await ExportTrainingData(js, trainingData100, "100");
                // Each file is requested and awaited in turn, in the order 100 to 300, then 15,
                // then Raw. An empty bucket produces no file.
                await ExportTrainingData(js, trainingData125, "125");
                await ExportTrainingData(js, trainingData150, "150");
                await ExportTrainingData(js, trainingData200, "200");
                await ExportTrainingData(js, trainingData250, "250");
                await ExportTrainingData(js, trainingData300, "300");
                await ExportTrainingData(js, trainingData15, "15");
                await ExportTrainingData(js, trainingDataRaw, "Raw");

                _vm.LogDebug("End DownloadTrainingFiles");
            }
            catch (Exception e)
            {
                // Any failure, including a cancelled JavaScript call, ends the whole export, and
                // buckets not yet sent are not downloaded.
                _vm.LogError(e, "Error downloading training data file");
                _vm.SendError("Error downloading training data file");
            }
            finally
            {
                _vm.SpinnerService?.Hide();
                _vm.IsOperationRunning = false;
            }
        }

        /// <summary>
        /// Shifts spans left to account for one character removed at currentTextIndex. Spans wholly
        /// after it move both ends, spans reaching past it lose one from the end, and spans ending
        /// at or before it stay. E.g. at index 5, [8,12) becomes [7,11), [3,9) becomes [3,8) and
        /// [1,5) is unchanged. The list is changed in place and returned.
        /// </summary>
        internal static List<TrainingSubData> AdjustSubData(List<TrainingSubData> subData, int currentTextIndex)
        {
            foreach (var data in subData)
                if (data.Entities[0].IndexStart > currentTextIndex && data.Entities[0].IndexEnd > currentTextIndex)
                {
                    data.Entities[0].IndexStart -= 1;
                    data.Entities[0].IndexEnd -= 1;
                }
                else if (data.Entities[0].IndexEnd > currentTextIndex)
                {
                    data.Entities[0].IndexEnd -= 1;
                }

            return subData;
        }

        /// <summary>
        /// Adds one row [text, TrainingSubData] to trainingData and returns the same list. The
        /// row's TrainingSubData gathers the first entity of every span of the block, so a block
        /// without spans yields an empty entity list.
        /// </summary>
        internal static List<List<object>> AppendTrainingData(List<List<object>> trainingData, KeyValuePair<OcrBlock, List<TrainingSubData>> valuePair)
        {
            var arrList = new List<object>
            {
                valuePair.Key.Text
            };

            var subData = new TrainingSubData
            {
                Entities = new List<SubDataFormat>()
            };

            foreach (var data in valuePair.Value)
                subData.Entities.Add(data.Entities.First());

            arrList.Add(subData);
            trainingData.Add(arrList);

            return trainingData;
        }

        /// <summary>
        /// Serialises one bucket to JSON and hands it to the browser through the
        /// downloadFileFromStream JavaScript function. The file is named after the process id and
        /// the bucket, e.g. &lt;ProcessId&gt;_125_Trainingdata.json.
        /// </summary>
        private async Task ExportTrainingData(IJSRuntime js, List<List<object>> trainingData, string name)
        {
            // An empty bucket returns here, so no empty file is offered.
            if (!trainingData.Any())
                return;

            // Each row serialises as a two-element JSON array: the block text first, then the
            // object with its Entities.
            var trainingDataJson = JsonConvert.SerializeObject(trainingData);

            _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Training_Downloading_Json"));

            // Create the stream reference
            await using var fileStream = new MemoryStream(Encoding.UTF8.GetBytes(trainingDataJson));
            using var streamRef = new DotNetStreamReference(stream: fileStream);
            // The view model's cancellation token is passed, so cancelling it aborts the browser
            // transfer with an exception.
            await js.InvokeVoidAsync("downloadFileFromStream", _vm.Cts.Token, $"{((DocumentProcessState)_vm.DocProcess).ProcessId}_{name}_Trainingdata.json", streamRef);

            _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Training_Downloading_Csv"));
        }

        /// <summary>
        /// Downloads the batch as a ZIP containing PDF documents
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        internal async Task DownloadTrainingPdfBatch(IJSRuntime js)
        {
            // Same single-operation guard as the training export, using the shared
            // IsOperationRunning flag.
            if (_vm.IsOperationRunning)
                return;

            _vm.IsOperationRunning = true;

            try
            {
                // The zip name defaults to the process id. It is replaced by the current folder's
                // name or, failing that, the current file's name, and it always lives in the
                // attachment working folder.
                var zipFileName = Path.Combine(((DocumentProcessState)_vm.DocProcess).AttachmentWorkingFolder, ((DocumentProcessState)_vm.DocProcess).ProcessId + ".zip");
                _vm.LogInformation("Start DownloadTrainingPdfBatch " + zipFileName);

                if (_vm.DocProcess.CurrentFolder != null)
                    zipFileName = Path.Combine(((DocumentProcessState)_vm.DocProcess).AttachmentWorkingFolder, _vm.DocProcess.CurrentFolder.Name + ".zip");
                else if (_vm.DocProcess.CurrentFile != null)
                    zipFileName = Path.Combine(((DocumentProcessState)_vm.DocProcess).AttachmentWorkingFolder, _vm.DocProcess.CurrentFile.Name + ".zip");

                var files = new List<string>();
                // Copies and the zip are made only when a document is selected. Without one,
                // nothing is generated here, but the download and cleanup below still run on
                // whatever file zipFileName points to.
                if (_vm.CurrentDocument != null)
                {
                    //Copy files with numbered names
                    _vm.SpinnerService.Show(_vm.GetTranslation("Message_Spinner_Training_Downloading"), 500);
                    var newFileName = "";
                    await Task.Run(() =>
                    {
                        var docNum = 1;
                        foreach (var doc in _vm.Documents)
                        {
                            // Each copy sits beside its source as e.g. 00007_Report.pdf for the
                            // seventh document, overwriting any earlier copy. The numbering
                            // follows the order of _vm.Documents.
                            newFileName = Path.Combine(Path.GetDirectoryName(doc.Document.Media[0].FileName)!, docNum.ToString(csvNumberFormat) + "_" + doc.Document.UserFileName + ".pdf");
                            File.Copy(doc.Document.Media[0].FileName, newFileName, true);
                            // Every copied path is recorded so the cleanup below can delete it.
                            files.Add(newFileName);
                            docNum++;

                            _vm.LogDebug("Add file " + newFileName);
                        }

                        _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Save"));
                        // The zip is built from the numbered copies, not from the source files.
                        _vm.ZipHandlingService.GenerateZip(zipFileName, files);
                    });
                }

                _vm.SpinnerService?.Hide();

                //Download to client
                if (!string.IsNullOrWhiteSpace(zipFileName) && File.Exists(zipFileName))
                {
                    _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Download"));

                    await using var fileStream = new FileStream(zipFileName, FileMode.Open);
                    using var streamRef = new DotNetStreamReference(stream: fileStream);
                    await js.InvokeVoidAsync("downloadFileFromStream", _vm.Cts.Token, Path.GetFileName(zipFileName), streamRef);
                }

                //Cleanup:
                _vm.SpinnerService.Update(_vm.GetTranslation("Message_Spinner_Zip_Cleanup"));
                // Cleanup deletes the zip and every numbered copy. The source files are left
                // alone.
                if (File.Exists(zipFileName))
                    File.Delete(zipFileName);
                foreach (var file in files)
                    if (File.Exists(file))
                        File.Delete(file);

                _vm.LogDebug("End DownloadTrainingPdfBatch");
            }
            catch (Exception e)
            {
                _vm.LogError(e, "Error downloading Preview");
                _vm.SendError("Message_Error_GeneratingPreview");
            }
            finally
            {
                _vm.SpinnerService?.Hide();
                _vm.IsOperationRunning = false;
            }
        }
    }
}
