/*
 * Finds person names in workflow documents by running a BERT named-entity client over OCR text
 * blocks and turning each PER or PERSON entity back into OCR words with page positions. Execute
 * drives the work: it filters the documents, gets or generates OCR, builds alternatives from the
 * entities, and then restores the page restrictions it may have widened. When IsEnhanceModelResult
 * is set, it cleans the alternatives and runs several nested FormatLocator searches that add or
 * down-rate names. It then merges overlapping zones and applies the exclusion and low-confidence
 * dictionaries. The two dictionaries are stored as Guids, which XML persistence and component-id
 * replacement read and write.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Helpers;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Common.Settings;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Common;
using System.IO;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.TextAnalysis;
using Brateria.Enterprise.Activities.Extraction.Settings.Spacy;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public class PersonLocator : FormatLocator
    {
        /// <summary>
        /// Id of the dictionary whose KeySearch patterns remove alternatives; Guid.Empty means no
        /// exclusion dictionary is set.
        /// </summary>
        private Guid _exclusionsDictionaryId;

        /// <summary>
        /// Id of the dictionary whose KeySearch patterns lower an alternative's confidence to 40;
        /// Guid.Empty means none is set.
        /// </summary>
        private Guid _lowConfDictionaryId;

        public override LocatorTypes LocatorType
        {
            get { return LocatorTypes.PersonLocator; }
        }

        /// <summary>
        /// Event to get database settings
        /// </summary>
        public static event Func<Guid, BaseDataset> GetDatabaseSettings;

        /// <summary>
        /// Turns on the post-processing pass in Execute and the period-ending word filter in
        /// AddAlternativesFromBertResult; when false, every entity word is kept and no extra
        /// searches run.
        /// </summary>
        public bool IsEnhanceModelResult { get; set; }
        /// <summary>
        /// Model location handed to BertNerClient.Initialize once per processed document; Validate
        /// requires it to be non-blank and to name an existing file.
        /// </summary>
        public string BertModelPath { get; set; }

        public Guid ExclusionsDictionaryId
        {
            get { return _exclusionsDictionaryId; }
            // Guid.Empty is ignored, so assigning it (including from LoadFromXml or
            // ReplaceComponentId) keeps the previous id; only the ExclusionsDictionary setter with
            // null can clear it.
            set
            {
                if (value != Guid.Empty)
                    _exclusionsDictionaryId = value;
            }

        }

        public Dictionary? ExclusionsDictionary
        {
            // Each read performs a new lookup. A subscribed GetDatabaseSettings handler takes
            // precedence over DatabasesCollection, and a result that is not a Dictionary yields
            // null.
            get
            {

                if (_exclusionsDictionaryId.Equals(Guid.Empty))
                    return null;

                if (GetDatabaseSettings != null)
                    return GetDatabaseSettings.Invoke(_exclusionsDictionaryId) as Dictionary;

                return DatabasesCollection.GetItem(_exclusionsDictionaryId) as Dictionary;
            }
            set
            {
                if (value == null)
                    _exclusionsDictionaryId = Guid.Empty;
                else
                    _exclusionsDictionaryId = value.Id;
            }
        }


        public Guid LowConfDictionaryId
        {
            get { return _lowConfDictionaryId; }
            // Same rule as ExclusionsDictionaryId: Guid.Empty is ignored here and only the
            // LowConfDictionary setter with null clears the id.
            set
            {
                if (value != Guid.Empty)
                    _lowConfDictionaryId = value;
            }

        }



        public Dictionary? LowConfDictionary
        {
            // Resolved on every read, like ExclusionsDictionary, with the event handler first and
            // DatabasesCollection second.
            get
            {

                if (_lowConfDictionaryId.Equals(Guid.Empty))
                    return null;

                if (GetDatabaseSettings != null)
                    return GetDatabaseSettings.Invoke(_lowConfDictionaryId) as Dictionary;

                return DatabasesCollection.GetItem(_lowConfDictionaryId) as Dictionary;
            }
            set
            {
                if (value == null)
                    _lowConfDictionaryId = Guid.Empty;
                else
                    _lowConfDictionaryId = value.Id;
            }
        }

        /// <summary>
        /// Returns person alternatives for all matching docs and also stores them in
        /// StoredAlternatives. targetText is not read here. stopOnFirst is not passed to the nested
        /// searches, which use false.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, System.Threading.CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess? docProcess = null, bool stopOnFirst = false)
        {
            progress.Report(new ProgressMessage("Executing Persons locator: " + Name, processId, ProgressTypes.Normal));

            var alts = new List<IAlternative>();


            // There are 2 regions which can be filled out:       First is the settings specified in the locator properties via the GUI
            //                                                    Second is the settings specified in the ocr settings itself
            // We don't know which one will be used, so we need to generate maximum searchable pages.  Otherwise, OCR will fail

            string libSearchArea = Region.SearchablePages;
            // Falls back to "1-N" when the OCR settings are not BaseRecognitionSettings or have no
            // Region, so the finally block always has a value to write back.
            string defLocSearchArea = OcrSettings is BaseRecognitionSettings blrOcrSettings ? blrOcrSettings.Region?.SearchablePages ?? "1-N" : "1-N";

            try
            {
            // Widening both page ranges to "1-N" means OCR covers every page whichever region ends
            // up in use; the finally block puts both values back even if OCR or BERT
            // initialization throws.
            if (ignorePageRestrictions)
            {
                Region.SearchablePages = "1-N";
                if (OcrSettings is BaseRecognitionSettings br && br.Region != null)
                    br.Region.SearchablePages = "1-N";
            }



            if (docs != null)
            {
                // fileCriteria is a case-insensitive regex on the original file name; documents
                // with a blank OriginalFileName are never filtered out by it.
                Regex rxFileSearch = new Regex(fileCriteria, RegexOptions.IgnoreCase);

                foreach (var doc in docs)
                {
                    if (!String.IsNullOrWhiteSpace(doc.OriginalFileName) && !rxFileSearch.IsMatch(doc.OriginalFileName))
                        continue;


                    ct.ThrowIfCancellationRequested();

                    // Documents stored with a ".none" extension are skipped before any OCR is
                    // requested.
                    if (doc != null && (Path.GetExtension(doc.StoredFullName).Equals(".none")))
                        continue;



                    // Existing OCR is reused or new OCR is generated according to LocatorOcrType
                    // and UseFirstAvailableOcrResult; only the OcrResult of each returned entry is
                    // kept.
                    var results = new OcrResultProvider(processId, progress, ct).GetOrGenerateOcrResults(doc, OcrSettingsId, OcrSettings, LocatorOcrType, UseFirstAvailableOcrResult, docProcess, true)
                                    .Select(p => p.OcrResult).ToList();

                    if (!results.Any())
                    {
                        progress.Report(new ProgressMessage($"Could not obtain OCR result for document '{doc.StoredFullName}'", processId, ProgressTypes.Error));
                        continue;
                    }


                    BertNerClient bertClient;
                    // A fresh client is created and initialized for each document. An
                    // initialization failure is reported as an error and then rethrown, which ends
                    // the whole Execute call and not just this document.
                    try
                    {
                        bertClient = new BertNerClient();
                        bertClient.Initialize(BertModelPath);
                    }
                    catch (Exception ex)
                    {
                        progress.Report(new ProgressMessage($"Failed to initialize BERT NER client: {ex.Message}", processId, ProgressTypes.Error));
                        throw;
                    }

                    // Disposes the client after all OCR results of this document have been
                    // processed.
                    using (bertClient)
                    {
                        foreach (var result in results)
                        {
                            if (result.Pages == null)
                                continue;

                            foreach (var page in result.Pages)
                            {
                                var blocksToProcess = GetBlocksForNer(page);

                                foreach (var block in blocksToProcess)
                                {
                                    // Blocks whose Text is shorter than 100 characters are
                                    // skipped, so short blocks such as isolated headers or
                                    // signatures are never sent to the model.
                                    if (string.IsNullOrWhiteSpace(block.Text) || block.Text.Length < 100 || block.Words == null || block.Words.Count == 0)
                                        continue;

                                    // Words are joined with single spaces so that the entity
                                    // character offsets line up with the position counting in
                                    // AddAlternativesFromBertResult, which advances by word length
                                    // plus one.
                                    var mergedText = string.Join(" ", block.Words.Select(p => p.Text));
                                    if (string.IsNullOrWhiteSpace(mergedText))
                                        continue;

                                    var entities = bertClient.ProcessText(mergedText);

                                    // Only entities labelled PER or PERSON, in any letter case,
                                    // become alternatives; every other category is dropped.
                                    foreach (var entity in entities.Where(e => e.Category.Equals("PER", StringComparison.OrdinalIgnoreCase)
                                        || e.Category.Equals("PERSON", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        AddAlternativesFromBertResult(entity, page.PageIndex, block, alts);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            }
            finally
            {
                // Restore search area settings
                Region.SearchablePages = libSearchArea;
                if (OcrSettings is BaseRecognitionSettings ocrBaseResult && ocrBaseResult.Region != null)
                {
                    ((OcrSettings is BaseRecognitionSettings br) ? br.Region : null).SearchablePages = defLocSearchArea;
                }
            }

            // Post-processing pass. The order matters: prefix and dictionary down-rating set
            // confidence to 40 before the re-search, which only uses alternatives above 50, so
            // down-rated names are not spread further.
            if (IsEnhanceModelResult)
            {
                //search these alternatives again with the fixed text pattern. Filter out low confidence alternatives
                //remove all "E" characters at the start of the alternatives if it had a length of 2 
                for (int i = alts.Count - 1; i >= 0; i--)
                {
                    // A leading word of exactly "E" is dropped when another word follows and that
                    // word does not start with a period; Value is then rebuilt from the shortened
                    // line.
                    if (alts[i].Line.Words.Count >= 2 && alts[i].Line.Words[0].Text.Equals("E") && !alts[i].Line.Words[1].Text.StartsWith("."))
                    {
                        alts[i].Line.Words.RemoveAt(0);
                        alts[i].Value = alts[i].Line.Text;
                    }




                    //Get the count of the value that only contains letters 
                    string letterOnly = new string(alts[i].Value.Where(char.IsLetter).ToArray());
                    //Remove the alternatives that contains more than 2 characters that is not a letter
                    if ((letterOnly.Length < 2 || letterOnly.Length < alts[i].Value.Replace(" ", "").Length - 2))
                        alts.Remove(alts[i]);

                }
                // Down-rates names preceded in the text by one of the listed prefix words, then
                // applies the low-confidence dictionary, and then adds names found through
                // initials, e-mail local parts and e-mail header lines.
                CheckLowConfidencePrefixes(docs, alts, processId, docProcess, ct);
                ProcessLowConfValues(alts);

                AppendNameInitials(docs, alts, processId, docProcess, ct);
                AppendPersonEmails(docs, alts, processId, docProcess, ct);
                AppendEmailHeaderLists(docs, alts, processId, docProcess, ct);

                //Setup progress console log
                Progress<ProgressMessage> lp = new Progress<ProgressMessage>();

                // A plain FormatLocator that reuses this locator's OCR type, OCR settings id and
                // Region; its first pattern is rewritten for each alternative below.
                FormatLocator formatLocator = new FormatLocator()
                {
                    LocatorOcrType = LocatorOcrType,
                    OcrSettingsId = OcrSettingsId,
                    Region = Region
                };




                List<IAlternative> newAlts = new List<IAlternative>();
                foreach (var alt in alts.Where(p => p.Confidence > 50))
                {
                    List<string> altsToFind = new List<string>();
                    // Periods and commas are removed first. The first two whitespace tokens then
                    // become the first and last name, with digits kept by RemoveAllNonLetters.
                    var split = alt.Value.Replace(".", "").Replace(",", "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var altToCheck in split)
                    {
                        var splitWhitespace = altToCheck.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                        string firstName = "";
                        string lastName = "";
                        if (splitWhitespace.Length > 0)
                        {
                            firstName = RemoveAllNonLetters(splitWhitespace[0], true);
                        }

                        if (splitWhitespace.Length > 1)
                        {
                            lastName = RemoveAllNonLetters(splitWhitespace[1], true);
                        }

                        // A single surviving token is always treated as the first name, so the
                        // single-name branch below never needs to check lastName alone.
                        if (firstName.Length == 0)
                        {
                            firstName = lastName;
                            lastName = "";
                        }

                        if (!string.IsNullOrEmpty(firstName))
                        {
                            altsToFind.Add(firstName);
                        }

                        if (!String.IsNullOrEmpty(lastName))
                        {
                            // For "J. Smith" the tokens are "J" and "Smith". Their combined length
                            // is 6, so the variants "J Smith", "Smith J", "J Smith", "j smith @"
                            // and "jsmith (?=@)" are added. "Smith" is added again because it has
                            // at least 4 letters, but "J" is not added again.
                            if (firstName.Length + lastName.Length >= 5)
                            {
                                altsToFind.Add(firstName + " " + lastName);
                                altsToFind.Add(lastName + " " + firstName);
                                altsToFind.Add(firstName[0] + " " + lastName);
                                altsToFind.Add(firstName[0].ToString().ToLower() + " " + lastName.ToLower() + " @");
                                altsToFind.Add(firstName.ToLower() + lastName.ToLower() + " (?=@)");
                            }


                            if (firstName.Length >= 4)
                                altsToFind.Add(firstName);

                            if (lastName.Length >= 4)
                                altsToFind.Add(lastName);

                        }
                    }
                    if (altsToFind.Any())
                    {
                        // The variants are joined with "|" into one regex alternation. The search
                        // is case-sensitive and whole-word, ignores commas and periods, and is not
                        // fuzzy.
                        formatLocator.Patterns[0].SearchPattern = String.Join("|", altsToFind);
                        formatLocator.Patterns[0].IgnoreCase = false;
                        formatLocator.Patterns[0].IgnoreChars = ",.";
                        formatLocator.Patterns[0].IgnoreSpaces = false;
                        formatLocator.Patterns[0].WholeWord = true;
                        formatLocator.Patterns[0].IsFuzzySearch = false;

                        // The re-search runs with null target text, the caller's page-restriction
                        // flag and file filter, and stopOnFirst false. Its hits are collected
                        // separately so that the list being iterated is not modified.
                        newAlts.AddRange(formatLocator.Execute(null, docs, processId, lp, ct, ignorePageRestrictions, fileCriteria, docProcess, false));
                    }
                }
                alts.AddRange(newAlts);
                // Merging must come after the re-search adds its overlapping hits. Exclusions and
                // low-confidence matching then run on the merged values, and low-confidence
                // matching runs again so that new hits are checked too.
                alts = MergeZones(docProcess, alts);
                ProcessExcludedValues(alts);
                ProcessLowConfValues(alts);



            }

            StoredAlternatives = alts;
            return alts;
        }

        /// <summary>
        /// Returns the page's blocks that contain words. If no block has words, it returns one
        /// synthetic block holding all page words. It returns an empty sequence when the page has
        /// no words.
        /// </summary>
        private static IEnumerable<Brateria.Enterprise.Common.Structures.OcrBlock> GetBlocksForNer(Brateria.Enterprise.Common.Structures.OcrPage page)
        {
            // If page is organized by blocks, select all blocks that contain words
            if (page.Blocks?.Any(p => p.Words?.Any() ?? false) ?? false)
            {
                return page.Blocks.Where(p => p.Words?.Any() ?? false);
            }

            // Fall back to treating the entire page as a single block when words are present
            if (page.Words?.Any() ?? false)
            {
                // The synthetic block gets only PageIndex and Words; its Text is not set here, and
                // Execute skips blocks whose Text is blank.
                return new[]
                {
                    new Brateria.Enterprise.Common.Structures.OcrBlock
                    {
                        PageIndex = page.PageIndex,
                        Words = page.Words
                    }
                };
            }

            return Array.Empty<Brateria.Enterprise.Common.Structures.OcrBlock>();
        }

        /// <summary>
        /// Maps an entity's character span back to block words by recounting offsets (word length
        /// plus one separator). A word is taken when it starts at or after Start-1 and ends at or
        /// before End+1. For words "Dear John Smith" and an entity from 5 to 15, "John" (5-9) and
        /// "Smith" (10-15) qualify.
        /// </summary>
        private void AddAlternativesFromBertResult(Entity entity, int pageIndex, Brateria.Enterprise.Common.Structures.OcrBlock block, List<IAlternative> alternatives)
        {
            if (block.Words == null || block.Words.Count == 0)
                return;

            var alternative = new Alternative { PageIndex = pageIndex };
            var currentLine = new OcrLine { PageIndex = pageIndex };

            int currentPosition = 0;
            double currentLeft = 0;
            foreach (var word in block.Words)
            {
                // The one-character slack on each side absorbs boundary differences between the
                // entity span and the word boundaries.
                if (currentPosition >= entity.Start - 1 && currentPosition + word.Text.Length <= entity.End + 1)
                {
                    // A word to the left of the previous word's right edge marks a line wrap. The
                    // current alternative is closed there and a new one is started, so a wrapped
                    // name becomes two alternatives.
                    if (word.Left >= currentLeft)
                    {
                        // In enhance mode, a word ending in a period is kept only when it is a
                        // two-character initial such as "J." or a four-character form whose second
                        // character is also a period, such as "J.K."; other words are always kept.
                        if (IsEnhanceModelResult && ((word.Text.Length == 2 && word.Text.EndsWith('.')) || !word.Text.EndsWith('.') || (word.Text.Length == 4 && word.Text.EndsWith('.') && word.Text[1].ToString() == "."))
                            || !IsEnhanceModelResult
                            )
                        {
                            currentLine.Words.Add(word);
                            currentLeft = word.Right;
                        }
                    }
                    else
                    {
                        alternative.line = currentLine;
                        alternative.Value = currentLine.Text;
                        alternatives.Add(alternative);

                        alternative = new Alternative { PageIndex = pageIndex };
                        currentLine = new OcrLine { PageIndex = pageIndex };

                        if (IsEnhanceModelResult && ((word.Text.Length == 2 && word.Text.EndsWith('.')) || !word.Text.EndsWith('.') || (word.Text.Length == 4 && word.Text.EndsWith('.') && word.Text[1].ToString() == "."))
                        || !IsEnhanceModelResult
                        )
                        {
                            currentLine.Words.Add(word);
                            currentLeft = word.Right;
                        }
                    }

                }

                // The position advances even for words that are not taken, so the offsets stay in
                // step with mergedText.
                currentPosition += word.Text.Length + 1;

                // Scanning stops 20 characters past the entity end, because no later word can fall
                // inside the span.
                if (currentPosition >= entity.End + 20)
                {
                    break;
                }

            }
            // The last open alternative is added whatever its word count, so each call adds at
            // least one alternative when the block has words.
            alternative.line = currentLine;
            alternative.Value = currentLine.Text;
            alternatives.Add(alternative);
        }

        /// <summary>
        /// Builds a pattern of one prefix word, a space and the alternative's letters, then
        /// searches all documents on all pages. Any hit sets that alternative's confidence to 40.
        /// </summary>
        private void CheckLowConfidencePrefixes(List<WorkflowDocument> docs, List<IAlternative> alts, int processId, IDocumentProcess docProcess, CancellationToken ct)
        {
            if (!IsEnhanceModelResult)
                return;

            var prefixes = new string[] { "de", "een", "het", "in", "tijdens" };
            var lp = new Progress<ProgressMessage>();
            FormatLocator locator = new FormatLocator()
            {
                LocatorOcrType = LocatorOcrType,
                OcrSettingsId = OcrSettingsId,
                Region = Region
            };
            locator.Patterns[0].IgnoreCase = false;
            locator.Patterns[0].IgnoreSpaces = false;
            locator.Patterns[0].WholeWord = true;
            locator.Patterns[0].IsFuzzySearch = false;

            foreach (IAlternative alt in alts)
            {
                // RemoveAllNonLetters keeps letters, "-", "_", ",", "." and spaces but drops
                // digits, so "Smith2" becomes "Smith" in the pattern.
                locator.Patterns[0].SearchPattern = "(" + string.Join("|", prefixes) + ")" + " " + RemoveAllNonLetters(alt.Value);
                var result = locator.Execute(null, docs, processId, lp, ct, true, ".*", docProcess);
                if (result.Any()) alt.Confidence = 40;
            }
        }



        /// <summary>
        /// Builds the result by keeping letters, the characters "-_,. " and, when allowDigits is
        /// true, digits; null or empty input returns an empty string.
        /// </summary>
        private string RemoveAllNonLetters(string value, bool allowDigits = false)
        {
            string output = "";

            if (!String.IsNullOrEmpty(value))
            {
                if (value.Length > 0)
                {
                    var allowedChars = "-_,. ";

                    for (int i = 0; i < value.Length; i++)
                    {
                        if (Char.IsLetter(value[i]) || allowedChars.Contains(value[i]) || (allowDigits && Char.IsDigit(value[i])))
                            output += value[i];
                    }
                }
            }

            return output;
        }




        /// <summary>
        /// Searches for one or two capital initials, each followed by a period, directly in front
        /// of the regex-escaped value, for example "J.K.Smith" for the value "Smith". Spaces are
        /// ignored, and any hit sets the alternative's confidence to 40.
        /// </summary>
        private void AppendNameInitials(List<WorkflowDocument> docs, List<IAlternative> alts, int processId, IDocumentProcess docProcess, CancellationToken ct)
        {
            if (!IsEnhanceModelResult)
                return;

            var lp = new Progress<ProgressMessage>();
            FormatLocator locator = new FormatLocator()
            {
                LocatorOcrType = LocatorOcrType,
                OcrSettingsId = OcrSettingsId,
                Region = Region
            };
            locator.Patterns[0].IgnoreCase = false;
            locator.Patterns[0].IsFixedText = false;
            locator.Patterns[0].IgnoreSpaces= true;
            locator.Patterns[0].WholeWord = true;
            locator.Patterns[0].IsFuzzySearch = false;

            foreach (IAlternative alt in alts)
            {
                locator.Patterns[0].SearchPattern = "[A-Z][.][A-Z]?[.]?" + Regex.Escape(alt.Value);
                var result = locator.Execute(null, docs, processId, lp, ct, true, ".*", docProcess);
                if (result.Any())
                    alt.Confidence = 40;
            }
        }


        private void AppendPersonEmails(List<WorkflowDocument> docs, List<IAlternative> alts, int processId, IDocumentProcess docProcess, CancellationToken ct)
        {
            if (!IsEnhanceModelResult)
                return;
            var lp = new Progress<ProgressMessage>();
            FormatLocator locator = new FormatLocator()
            {
                LocatorOcrType = LocatorOcrType,
                OcrSettingsId = OcrSettingsId,
                Region = Region
            };
            locator.Patterns[0].IgnoreCase = false;
            locator.Patterns[0].IsFixedText = false;
            locator.Patterns[0].IgnoreSpaces = true;
            locator.Patterns[0].WholeWord = true;
            locator.Patterns[0].IsFuzzySearch = false;

            locator.Patterns[0].SearchPattern = "[a-z][.][a-z]+(?=@[a-z0-9.-]+\\.[a-z]{2,})";

            alts.AddRange(locator.Execute(null, docs, processId, lp, ct, true, ".*", docProcess));

        }

        /// <summary>
        /// Collects text next to the listed From/To-style header labels in two anchored passes,
        /// parses "Last, First" names out of it, and then searches each name as fixed text, adding
        /// every hit as an alternative.
        /// </summary>
        private void AppendEmailHeaderLists(List<WorkflowDocument> docs, List<IAlternative> alts, int processId, IDocumentProcess docProcess, CancellationToken ct)
        {
            if (!IsEnhanceModelResult)
                return;
            var textresult = new List<string>();
            var lp = new Progress<ProgressMessage>();
            FormatLocator locator = new FormatLocator()
            {
                LocatorOcrType = LocatorOcrType,
                OcrSettingsId = OcrSettingsId,
                Region = Region
            };
            locator.Patterns[0].IgnoreCase = false;
            locator.Patterns[0].IsFixedText = false;
            locator.Patterns[0].IgnoreSpaces = false;
            locator.Patterns[0].WholeWord = false;
            locator.Patterns[0].IsFuzzySearch = false;
            locator.AnchorIgnoreChars = "";
            locator.Patterns[0].SearchPattern = ".*";

            // Text is taken when a From/To-style label lies to the west within 100 units on the
            // same line.
            locator.Anchors.Add(new LocatorAnchor()
            {
                Enabled = true,
                SearchPattern = "Van:|From:|Aan:|To:",
                AnchorDistanceX = 100,
                AnchorDistanceY = 0,
                AnchorPositions = new List<AnchorPositions>() { AnchorPositions.W }
            });

            // The second anchor expects a subject label to the east; the second pass below also
            // allows it to the north.
            locator.Anchors.Add(new LocatorAnchor()
            {
                Enabled = true,
                AnchorDistanceLogic = AnchorDistanceLogic.On,
                SearchPattern = "Onderwerp:|Subject:",
                AnchorDistanceX = 100,
                AnchorDistanceY = 10,
                AnchorPositions = new List<AnchorPositions>() { AnchorPositions.E }
            });

            var results = locator.Execute(null, docs, processId, lp, ct, true, ".*", docProcess);
            textresult.AddRange(results.Select(p => p.Value));


            // The lookbehind keeps only the text after the label in the second pass, so values
            // that include the label itself are not collected.
            locator.Patterns[0].SearchPattern = "(?<=Van:|From:|Aan:|To:).*";

            locator.Anchors[1].AnchorPositions.Add(AnchorPositions.N);

            textresult.AddRange(locator.Execute(null, docs, processId, lp, ct, true, ".*", docProcess).Select(p => p.Value));

            var emailList = new List<string>();
            foreach (var headerValue in textresult)
            {
                // Entries are split on ">" and ";" after quotes and "> ," are removed. Entries
                // containing "@" are skipped, as are entries shorter than 3 characters after
                // trimming and entries without exactly one comma.
                var entries = headerValue.Replace("> ,", ">").Replace("\"", "").Split(new string[] { ">", ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var entry in entries)
                {
                    if (entry.Contains("@"))
                    {
                        continue;
                    }

                    var trimmedEntry = entry.Trim();
                    if (trimmedEntry.Length < 3)
                    {
                        continue;
                    }
                    var nameParts = trimmedEntry.Split(',');
                    if (nameParts.Length != 2)
                    {
                        continue;
                    }
                    // For "Smith, John", this adds " John Smith" (the part after the comma keeps
                    // its leading space) and "Smith, John" as search texts.
                    emailList.Add(nameParts[1] + " " + nameParts[0]);
                    emailList.Add(trimmedEntry);
                }
            }

            foreach (var emailName in emailList)
            {
                // Anchors are cleared so that each name search covers the whole document instead
                // of only the area next to a header label.
                locator.Anchors.Clear();
                locator.Patterns[0].SearchPattern = emailName;
                locator.Patterns[0].IsFixedText = true;
                locator.Patterns[0].IgnoreSpaces = false;
                locator.Patterns[0].IgnoreCase = false;
                alts.AddRange(locator.Execute(null, docs, processId, lp, ct, true, ".*", docProcess));
            }


        }
        /// <summary>
        /// Sorts by media, page, top and left. It then groups consecutive alternatives with the
        /// same media, page and exact Top whose Left does not exceed the running right edge, and
        /// merges each group with docProcess. An empty input returns an empty list.
        /// </summary>
        private List<IAlternative> MergeZones(IDocumentProcess docProcess, List<IAlternative> alts)
        {
            List<IAlternative> newAlts = new List<IAlternative>();

            var orderedAlts = alts.OrderBy(p => p.MediaIndex).ThenBy(p => p.PageIndex).ThenBy(p => p.Line.Top).ThenBy(p => p.Line.Left).ToList();
            if (orderedAlts.Any())
            {
                var zoneAlts = new List<IAlternative> { orderedAlts[0] };
                double currentRight = orderedAlts[0].Line.Right;

                for (int i = 1; i < orderedAlts.Count; i++)
                {
                    var last = zoneAlts.Last();
                    // Spans 100-150 and 140-200 on the same top join one group, with the right
                    // edge becoming 200; a following span starting at 210 starts a new group.
                    if (last.MediaIndex == orderedAlts[i].MediaIndex &&
                        last.PageIndex == orderedAlts[i].PageIndex &&
                        last.Line.Top == orderedAlts[i].Line.Top &&
                        currentRight >= orderedAlts[i].Line.Left)
                    {
                        zoneAlts.Add(orderedAlts[i]);
                        currentRight = Math.Max(currentRight, orderedAlts[i].Line.Right);
                    }
                    else
                    {
                        newAlts.Add(docProcess.MergeAlternatives(zoneAlts, new List<string>()));
                        zoneAlts.Clear();
                        zoneAlts.Add(orderedAlts[i]);
                        currentRight = orderedAlts[i].Line.Right;
                    }
                }

                if (zoneAlts.Any())
                {
                    newAlts.Add(docProcess.MergeAlternatives(zoneAlts, new List<string>()));
                }
            }

            return newAlts;
        }


        /// <summary>
        /// Removes every alternative whose value matches any KeySearch pattern of the exclusion
        /// dictionary; the patterns are treated as case-insensitive regexes with the global
        /// timeout.
        /// </summary>
        private void ProcessExcludedValues(List<IAlternative> alts)
        {
            if (ExclusionsDictionary != null)
            {
                ExclusionsDictionary.LoadDataList();


                // Iterating backwards lets RemoveAt-style removal happen without skipping the next
                // element; the break stops matching after the first pattern that matched.
                for (int i = alts.Count - 1; i >= 0; i--)
                {
                    foreach (var data in ExclusionsDictionary.DictionaryDataList)
                    {
                        Match matchKeyValues = Regex.Match(alts[i].Value, data.KeySearch, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout));

                        if (matchKeyValues != null && matchKeyValues.Success)
                        {
                            alts.Remove(alts[i]);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets confidence to 40 for each alternative containing any low-confidence KeySearch as a
        /// whole word. Entries are wrapped in \b, so "van" matches "Jan van Dijk" but not
        /// "Vanessa".
        /// </summary>
        private void ProcessLowConfValues(List<IAlternative> alts)
        {
            if (LowConfDictionary != null)
            {
                LowConfDictionary.LoadDataList();
                for (int i = alts.Count - 1; i >= 0; i--)
                {
                    foreach (var data in LowConfDictionary.DictionaryDataList)
                    {
                        Match matchKeyValues = Regex.Match(alts[i].Value, $"\\b{data.KeySearch}\\b", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout));

                        if (matchKeyValues != null && matchKeyValues.Success)
                        {
                            alts[i].Confidence = 40;
                            break;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Save item to xml
        /// </summary>
        /// <param name="xml">xml document</param>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Adds the two dictionary ids, the enhance flag and the model path as child elements
            // whose names must match those read in LoadFromXml.
            XmlElement xnObject = base.SaveToXml(xml);

            XmlElement xmlValue = xml.CreateElement("ExclusionsDictionaryId");
            xmlValue.InnerText = ExclusionsDictionaryId.ToString();
            xnObject.AppendChild(xmlValue);

            xmlValue = xml.CreateElement("LowConfDictionaryId");
            xmlValue.InnerText = LowConfDictionaryId.ToString();
            xnObject.AppendChild(xmlValue);

            xmlValue = xml.CreateElement("IsEnhanceModelResult");
            xmlValue.InnerText = IsEnhanceModelResult.ToString();
            xnObject.AppendChild(xmlValue);

            xmlValue = xml.CreateElement("BertModelPath");
            xmlValue.InnerText = BertModelPath;
            xnObject.AppendChild(xmlValue);

            return xnObject;
        }
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {

            // Because the Guid setters ignore Guid.Empty, an empty or missing id in the XML leaves
            // the current dictionary id unchanged.
            base.LoadFromXml(xnMain, optional);

            IsEnhanceModelResult = SettingsLoader.LoadBoolean(xnMain, "IsEnhanceModelResult", optional);
            BertModelPath = SettingsLoader.LoadString(xnMain, "BertModelPath", optional);
            ExclusionsDictionaryId = SettingsLoader.LoadGuid(xnMain, "ExclusionsDictionaryId", optional);
            LowConfDictionaryId = SettingsLoader.LoadGuid(xnMain, "LowConfDictionaryId", optional);

            return this;
        }

        /// <summary>
        /// Validate item for errors
        /// </summary>
        /// <returns>List of validation results</returns>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> results = base.Validate();
            // The model file must exist at validation time; Execute loads it again for every
            // document.
            if (string.IsNullOrWhiteSpace(BertModelPath))
            {
                results.Add(new ValidateResult("Bert model path is not set"));
            }
            else if (!File.Exists(BertModelPath))
            {
                results.Add(new ValidateResult("Bert model path does not exist: " + BertModelPath));
            }

            // Each supported OCR type requires an OcrSettings profile that is not the default and
            // uses the matching engine. Any other LocatorOcrType throws instead of adding a
            // validation result.
            switch (LocatorOcrType)
            {
                case LocatorOcrTypes.AlwaysUseAbbyy:
                    {
                        var ocrSettings = OcrSettings as Brateria.Enterprise.Activities.Recognition.Settings.OcrSettings;
                        if (ocrSettings == null || ocrSettings.IsDefault || ocrSettings.OcrEngineType != Activities.Recognition.Settings.Engines.OcrEngineTypes.Abbyy)
                        {
                            results.Add(new ValidateResult("Locator ocr type AlwaysUseAbbyy requires a profile with Ocr engine 'Advanced engine'"));
                        }
                        break;
                    }
                case LocatorOcrTypes.UseAdvancedIfNoTextExists:
                    {
                        var ocrSettings = OcrSettings as Brateria.Enterprise.Activities.Recognition.Settings.OcrSettings;
                        if (ocrSettings == null || ocrSettings.IsDefault || ocrSettings.OcrEngineType != Activities.Recognition.Settings.Engines.OcrEngineTypes.Abbyy)
                        {
                            results.Add(new ValidateResult("Locator ocr type UseAdvancedIfNoTextExists requires a profile with Ocr engine 'Advanced engine'"));
                        }
                        break;
                    }
                case LocatorOcrTypes.ExistingTextOnly:
                    {
                        var ocrSettings = OcrSettings as Brateria.Enterprise.Activities.Recognition.Settings.OcrSettings;
                        if (ocrSettings == null || ocrSettings.IsDefault || ocrSettings.OcrEngineType != Activities.Recognition.Settings.Engines.OcrEngineTypes.ExistingText)
                        {
                            results.Add(new ValidateResult("Locator ocr type ExistingTextOnly requires a profile with Ocr engine 'Existing text only'"));
                        }
                        break;
                    }
                default:
                    {
                        throw new Exception("Unknown locator ocr type: " + LocatorOcrType.ToString());
                    }
            }

            return results;
        }


        /// <summary>
        /// Store items for copy paste
        /// </summary>
        public override void StoreItems()
        {
            base.StoreItems();

            // Adds both dictionaries for copy and paste; an unset dictionary is added as null,
            // because the getter returns null for Guid.Empty.
            StoredComponents.Add(ExclusionsDictionary);
            StoredComponents.Add(LowConfDictionary);
        }


        public override bool HasComponentId(Guid id)
        {
            // Reports a reference when the base locator or either dictionary id equals the given
            // id.
            if (base.HasComponentId(id)) return true;
            if (ExclusionsDictionaryId == id) return true;
            if (LowConfDictionaryId == id) return true;
            return false;
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);
            // Replacing an id with Guid.Empty has no effect, because the property setters ignore
            // Guid.Empty.
            if (ExclusionsDictionaryId == oldId) this.ExclusionsDictionaryId = newId;
            if (LowConfDictionaryId == oldId) this.LowConfDictionaryId = newId;
        }
    }
}
