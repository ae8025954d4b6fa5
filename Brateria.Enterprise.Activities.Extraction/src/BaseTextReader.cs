/*
 * Finds pattern and dictionary matches in OCR or plain text, maps each match back to the OCR words
 * it covers, and scores database records by how many of their field values appear in a text. Every
 * search path normalizes the text by a pattern's settings: it removes spaces and ignored
 * characters, lowercases, applies substitutions and applies fuzzy character substitution. When a
 * match index is mapped back to words, the same steps are applied again, because the index refers
 * to the normalized text. ProcessRegex runs patterns one by one inline, while ProcessRegexParallel
 * splits the work into per-pattern helpers that share static caches for normalized text, compiled
 * regexes and dictionary hits. Both hand each match to SelectOcrWordsFromMatch, finish with
 * DecodeResults and return null when nothing matched. ProcessRecords works separately: it scores
 * records in parallel and adds the qualifying ones to the locator's results under a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Newtonsoft.Json;

namespace Brateria.Enterprise.Activities.Extraction;

/// <summary>
/// Subclasses supply the file-level SearchRegex. The matching helpers here are instance methods,
/// but their caches are static, so all instances and all threads share them.
/// </summary>
public abstract class BaseTextReader
{
    /// <summary>
    /// Guards locator.Results while ProcessRecords adds matching records from parallel worker
    /// threads. It is per instance, so two instances processing the same locator do not exclude
    /// each other.
    /// </summary>
    public object myLock = new object();
    
    // Constants for optimization thresholds
    private const int MinPatternsForParallel = 3;
    /// <summary>
    /// ProcessDictionarySearchParallel scans a dictionary with Parallel.ForEach only from this many
    /// entries upward; smaller dictionaries are scanned in a plain loop. MinPatternsForParallel
    /// above plays the same role for the number of enabled patterns in ProcessRegexParallel.
    /// </summary>
    private const int MinDictionaryItemsForParallel = 50;

    // Thread-safe dictionary cache with improved key generation
    private static readonly Dictionary<string, List<DictionaryMatchResult>> _dictionarySearchCache = new();
    /// <summary>
    /// Guards _dictionarySearchCache, a plain Dictionary that does not support concurrent writes,
    /// so every read, write and clear of it takes this lock. Its entries are not evicted by size
    /// and remain until ClearDictionaryCache or ClearAllCaches runs.
    /// </summary>
    private static readonly object _dictionaryCacheLock = new object();
    
    // Cache for compiled regex patterns to avoid recompilation
    private static readonly ConcurrentDictionary<string, Regex> _compiledRegexCache = new();
    
    // Cache for processed text transformations
    private static readonly ConcurrentDictionary<string, string> _processedTextCache = new();
    
    // Cache size limits to prevent memory bloat
    private const int MaxRegexCacheSize = 1000;
    /// <summary>
    /// When the regex cache or the processed-text cache holds more than its limit, the next lookup
    /// removes a fifth of the current entries before adding. For example, 1001 cached regexes drop
    /// 200 keys, leaving 801 plus the new entry.
    /// </summary>
    private const int MaxTextCacheSize = 5000;

    /// <summary>
    /// Searches the given file with the patterns.
    /// </summary>
    public abstract (List<IAlternative> Alternatives, OcrResult OcrResult) SearchRegex(string fileName, List<IExtractionPattern> patterns, Region region,
        bool ignoreEmptyAlternatives, bool stopOnFirst = false);
    
    /// <summary>
    /// Override this in subclasses to search the given text.
    /// </summary>
    public virtual List<IAlternative> SearchRegex(string text, List<IExtractionPattern> patterns,
        bool ignoreEmptyAlternatives, bool stopOnFirst)
    {
        // Default implementation - subclasses should override this
        return null;
    }

    /// <summary>
    /// Helper method to combine multiple patterns into a single regex pattern.
    /// </summary>
    protected string CombinePatterns(List<string> patterns)
    {
        // Wraps each pattern in its own group and joins the groups with "|", so "a+" and "b"
        // become "(a+)|(b)"; an empty list yields "". The groups stop an alternation inside one
        // pattern from spreading into its neighbours. Because the added groups are numbered, group
        // numbers from the inputs shift in the combined pattern.
        var combinedPattern = "";
        foreach (var pattern in patterns)
        {
            combinedPattern += (!string.IsNullOrEmpty(combinedPattern) ? "|" : "") + "(" + pattern + ")";
        }
        return combinedPattern;
    }

    /// <summary>
    /// This method processes the records.
    /// </summary>
    /// <param name="locator">Settings with the locator fields.</param>
    public void ProcessRecords(DatabaseLocator locator, string orgText)
    {
        // Scores every record of the active database against orgText and adds those reaching
        // locator.MinConfidence to locator.Results. Nothing is cleared first, so results
        // accumulate across calls.
        var db = locator.DatabaseActive;

        if (string.IsNullOrWhiteSpace(orgText))
        {
            return;
        }

        // Search fields are ordered by descending Weight and turned back into their positions in
        // locator.Fields, because those positions index db.FieldSettings, db.SearchValuesList and
        // the record columns. Putting the heaviest fields first lets ProcessSingleRecord stop
        // early once the remaining weight cannot reach the threshold.
        var sortedIndices = locator.Fields
            .Where(p => p.IsSearch)
            .OrderByDescending(p => p.Weight)
            .Select(p => locator.Fields.IndexOf(p))
            .ToArray();

        // Precompute normalized text per search field
        var textColl = new string[sortedIndices.Length];
        // textColl[i] belongs to sortedIndices[i], so each field is compared against the text
        // normalized by its own settings. The array is built once here and only read by the record
        // threads.
        for (var i = 0; i < sortedIndices.Length; i++)
        {
            var fieldIdx = sortedIndices[i];
            var fieldSettings = db.FieldSettings[fieldIdx];
            textColl[i] = orgText;
            // The steps run in a fixed order: remove spaces and tabs, lowercase, apply
            // substitutions, remove ignored characters, apply fuzzy substitution. When case is
            // ignored, substitution keys and values are lowercased too, so they still match the
            // lowered text.
            if (fieldSettings.IsIgnoreSpaces)
            {
                textColl[i] = textColl[i].Replace(" ", "").Replace("\t", "");
            }
            if (fieldSettings.IsIgnoreCase)
            {
                textColl[i] = textColl[i].ToLower();
            }
            foreach (var sub in fieldSettings.Substitutions)
            {
                if (fieldSettings.IsIgnoreCase)
                {
                    textColl[i] = textColl[i].Replace(sub.Key.ToLower(), sub.Value.ToLower());
                }
                else
                {
                    textColl[i] = textColl[i].Replace(sub.Key, sub.Value);
                }
            }
            if (!string.IsNullOrWhiteSpace(fieldSettings.IgnoreChars))
            {
                foreach (var strIgnore in fieldSettings.IgnoreChars)
                {
                    // Each character in IgnoreChars is removed on its own. With IsIgnoreCase only
                    // its lowercase form is removed, which is enough for the already lowered text.
                    textColl[i] = textColl[i].Replace(fieldSettings.IsIgnoreCase ? strIgnore.ToString().ToLower() : strIgnore.ToString(), "");
                }
            }
            if (fieldSettings.IsFuzzySearch)
            {
                textColl[i] = textColl[i].SubstituteChars(fieldSettings.IsFuzzySearch);
            }
        }

        // Records are scored concurrently, so the order of locator.Results follows thread
        // scheduling, not the order of db.DataListLocator.
        Parallel.ForEach(db.DataListLocator, rec =>
        {
            ProcessSingleRecord(sortedIndices, rec, locator, textColl);
        });
    }

    /// <summary>
    /// Processes a single database record against the source text.
    /// </summary>
    private void ProcessSingleRecord(int[] sortedIndices, string[] rec, DatabaseLocator locator, string[] textColl)
    {
        // A record is an array of columns. rec[0] is an integer index, rec[1] is the record id,
        // and rec[2] onward hold one column per field in locator.Fields order. That is why field k
        // reads rec[k + 2] and found has rec.Length - 2 slots. Fields are visited in weight order,
        // and each field that is found adds its Weight to confidence.
        var db = locator.DatabaseActive;
        double confidence = 0;
        int i = 0;
        var txtPos = 0;
        // found stays false for fields that are not search fields and for fields skipped by the
        // early break. Each slot becomes LocalDbField.IsFound for its column.
        var found = new bool[rec.Length - 2];
        foreach (var sortedIdx in sortedIndices)
        {
            if (!string.IsNullOrWhiteSpace(rec[sortedIdx + 2]))
            {
                var searchValue = rec[sortedIdx + 2];
                // For columns flagged in SearchValuesList, the cell holds two parts separated by
                // '~' and the second part is searched, so "Acme Ltd~ACME" searches "ACME". A cell
                // without '~' is used whole, and one with more than one '~' falls back to its
                // first part.
                if (db.SearchValuesList[sortedIdx])
                {
                    var splitValues = rec[sortedIdx + 2].Split('~');
                    searchValue = splitValues.Length == 2 ? splitValues[1] : splitValues[0];
                }
                if (!string.IsNullOrWhiteSpace(searchValue))
                {
                    // The Formatter may rewrite the value before the comparison and may return a
                    // blank value, which the ValidationRule branch checks again.
                    if (locator.Fields[sortedIdx].Formatter != null)
                    {
                        searchValue = locator.Fields[sortedIdx].Formatter.FormatValue(searchValue, null, null, CancellationToken.None, SrcApplications.ExtractionActivity);
                    }
                    // With a ValidationRule, a value that fails validation neither adds weight nor
                    // sets found, so its slot keeps the default false.
                    if (locator.Fields[sortedIdx].ValidationRule != null)
                    {
                        var alt = new Alternative() { Value = searchValue };
                        if (!string.IsNullOrWhiteSpace(searchValue) && locator.Fields[sortedIdx].ValidationRule.ValidateAlternatives(null, null, alt, null).IsValidAll)
                        {
                            // txtPos advances in step with the loop, so textColl[txtPos] is the
                            // text normalized for this field. The check is an ordinal substring
                            // test against the stored value, which is not normalized here.
                            if (textColl[txtPos].Contains(searchValue))
                            {
                                found[sortedIdx] = true;
                                confidence += locator.Fields[sortedIdx].Weight;
                            }
                            else
                            {
                                found[sortedIdx] = false;
                            }
                        }
                    }
                    else
                    {
                        if (textColl[txtPos].Contains(searchValue))
                        {
                            found[sortedIdx] = true;
                            confidence += locator.Fields[sortedIdx].Weight;
                        }
                        else
                        {
                            found[sortedIdx] = false;
                        }
                    }
                }
                else
                {
                    found[sortedIdx] = false;
                }
            }
            else
            {
                found[sortedIdx] = false;
            }
            // i counts the visited fields, so the sum of remaining weight below starts at the
            // first field not yet scored.
            i += 1;
            // Early termination: remaining confidence can't reach threshold
            if (confidence < locator.MinConfidence)
            {
                // Worked example: weights 5, 3 and 2 with MinConfidence 7. If the first field
                // misses, confidence 0 plus the remaining 3 + 2 gives 5 < 7, so the loop breaks.
                // If it hits, 5 + 5 = 10 keeps the loop going.
                double remainingWeight = 0;
                for (var k = i; k < sortedIndices.Length; k++)
                    remainingWeight += locator.Fields[sortedIndices[k]].Weight;
                if (confidence + remainingWeight < locator.MinConfidence)
                    break;
            }
            txtPos++;
        }
        // A qualifying record keeps every column, not just the search fields, with the display
        // part before '~' as the value and the part after it as SearchValue. SearchValue is null
        // when the column does not split into exactly two parts.
        if (confidence >= locator.MinConfidence)
        {
            var fields = new List<LocalDbField>();
            for (var j = 2; j < rec.Length; j++)
            {
                var splitValues = rec[j].Split('~');
                fields.Add(new LocalDbField(splitValues[0])
                {
                    IsFound = found[j - 2],
                    SearchValue = splitValues.Length == 2 ? splitValues[1] : null
                });
            }
            // Adds to locator.Results are serialized by myLock. int.Parse throws FormatException
            // when rec[0] is not an integer, and inside the parallel loop Parallel.ForEach
            // surfaces that as an AggregateException.
            lock (myLock)
            {
                locator.Results.Add(new LocalDbData()
                {
                    Confidence = confidence,
                    Fields = fields,
                    Index = int.Parse(rec[0]),
                    RecordId = rec[1]
                });
            }
        }
    }

    /// <summary>
    /// Creates an improved cache key that includes all preprocessing parameters.
    /// </summary>
    private string CreateDictionaryCacheKey(Dictionary dict, IExtractionPattern pattern, string text)
    {
        // The key joins the dictionary's hash code, its fuzzy flag, the pattern's case, space,
        // ignore-char and substitution settings, and the text's hash code. The same text searched
        // under other settings therefore gets its own entry. An example key is
        // "Dict:41|Fuzzy:True|Case:True|Spaces:False|Chars:.-|Subs:O=0|Text:-812". A null
        // Substitutions list gives an empty Subs part, and a null dictionary gives 0 and an empty
        // Fuzzy part.
        var keyBuilder = new StringBuilder();
        keyBuilder.Append($"Dict:{dict?.GetHashCode() ?? 0}");
        keyBuilder.Append($"|Fuzzy:{dict?.IsFuzzySearch}");
        keyBuilder.Append($"|Case:{pattern.IgnoreCase}");
        keyBuilder.Append($"|Spaces:{pattern.IgnoreSpaces}");
        keyBuilder.Append($"|Chars:{pattern.IgnoreChars}");
        keyBuilder.Append($"|Subs:{string.Join(",", pattern.Substitutions?.Select(s => s.Key + "=" + s.Value) ?? new string[0])}");
        keyBuilder.Append($"|Text:{text?.GetHashCode() ?? 0}");
        return keyBuilder.ToString();
    }

    /// <summary>
    /// Gets cached dictionary search results if available.
    /// </summary>
    private List<DictionaryMatchResult> GetCachedDictionaryResults(string cacheKey)
    {
        // Returns the cached list instance itself, not a copy, so callers must not modify it. A
        // miss returns null, which callers treat as a signal to search now; an empty cached list
        // still counts as a hit.
        lock (_dictionaryCacheLock)
        {
            return _dictionarySearchCache.TryGetValue(cacheKey, out var cachedResults) ? cachedResults : null;
        }
    }

    /// <summary>
    /// Caches dictionary search results.
    /// </summary>
    private void CacheDictionaryResults(string cacheKey, List<DictionaryMatchResult> results)
    {
        // Overwrites any earlier entry for the same key. Two threads that both missed may each
        // search and store, and the later store wins.
        lock (_dictionaryCacheLock)
        {
                _dictionarySearchCache[cacheKey] = results;
        }
    }

    /// <summary>
    /// Clears dictionary cache manually (call when needed).
    /// </summary>
    public static void ClearDictionaryCache()
    {
        // Takes the same lock as reads and writes, so a clear cannot interleave with a lookup on
        // the plain Dictionary.
        lock (_dictionaryCacheLock)
        {
            _dictionarySearchCache.Clear();
        }
    }

    private List<DictionaryMatchResult> ProcessDictionarySearch(Dictionary dict, IExtractionPattern pattern, string text)
    {
        // Runs the sequential dictionary scan for ProcessRegex. LoadDataList must run before
        // DictionaryDataList is read. The text is normalized here in the order fuzzy substitution,
        // lowercasing, substitutions, ignored characters, whereas ProcessTextWithPattern applies
        // fuzzy substitution last. The caller has already handled spaces.
        var results = new List<DictionaryMatchResult>();
        
        
        // Load dictionary data first
        dict.LoadDataList();
        
        var processedText = text;
        
        // Apply text preprocessing
        if (dict.IsFuzzySearch)
        {
            processedText = processedText.SubstituteChars(dict.IsFuzzySearch);
        }

        if (pattern.IgnoreCase)
        {
            processedText = processedText.ToLower();
        }
        
        // Apply substitutions
        foreach (var sub in pattern.Substitutions)
        {
            if (pattern.IgnoreCase)
            {
                processedText = processedText.Replace(sub.Key.ToLower(), sub.Value.ToLower());
            }
            else
            {
                processedText = processedText.Replace(sub.Key, sub.Value);
            }
        }

        // Apply ignore chars - optimized version
        if (pattern.IgnoreChars != null)
        {
            var charArray = pattern.IgnoreChars.ToCharArray();
            foreach (var c in charArray)
            {
                processedText = processedText.Replace(pattern.IgnoreCase ? c.ToString().ToLower() : c.ToString(), "");
            }
        }

        // Filter matching dictionary entries
        var matches = dict.DictionaryDataList
            .Where(s => processedText.Contains(s.KeySearch))
            .ToList();

        // Each entry whose KeySearch occurs anywhere in the processed text yields one result
        // holding the index of its first occurrence. Every result carries the same processedText,
        // so the regex paths can rescan it and find later occurrences.
        foreach (var match in matches)
        {
            results.Add(new DictionaryMatchResult
            {
                Match = match,
                ProcessedText = processedText,
                Index = processedText.IndexOf(match.KeySearch)
            });
        }
        
        return results;
    }

    /// <summary>
    /// This method processes the tags used to search.
    /// </summary>
    /// <param name="patterns">The regular expressions</param>
    /// <param name="orgText">The source text.</param>
    public List<OcrLine> ProcessRegex(List<IExtractionPattern> patterns, string orgText,
        bool ignoreEmptyAlternatives, OcrLine line = null, Region region = null, bool stopOnFirst = false)
    {
        // Each enabled pattern starts again from orgText, so one pattern's normalization never
        // carries into the next. Results are collected across patterns in order, and with
        // stopOnFirst the first accepted match returns at once, decoded.
        var results = new List<OcrLine>();
        
        // Blank input returns null rather than an empty list, as does a run with no matches.
        if (string.IsNullOrWhiteSpace(orgText))
        {
            return null;
        }

        foreach (var pattern in patterns.Where(p => p.Enabled))
        {
            var text = orgText;
            // Only IgnoreSpaces is applied to the shared text here; each branch below applies the
            // rest of the normalization itself.
            var srcPattern = pattern.SearchPattern.Trim();

            // Apply text processing
            if (pattern.IgnoreSpaces)
            {
                text = text.Replace(" ", "").Replace("\t", "");
            }

            // For an implementation that is not a Pattern, the as-cast yields null and reading
            // Dictionary from it throws, so this method expects Pattern instances.
            if ((pattern as Pattern).Dictionary is { } dict)
            {
                // Dictionary hits are cached per dictionary, settings and text hash, so repeated
                // calls over the same text skip LoadDataList and the scan.
                var cacheKey = CreateDictionaryCacheKey(dict, pattern, text);
                var cachedResults = GetCachedDictionaryResults(cacheKey);
                List<DictionaryMatchResult> dictionaryEntryList;
                if (cachedResults != null)
                {
                    dictionaryEntryList = cachedResults;
                }
                else
                {
                    dictionaryEntryList = ProcessDictionarySearch(dict, pattern, text);
                    CacheDictionaryResults(cacheKey, dictionaryEntryList);
                }

                // A Fixed dictionary with a pattern made only of '§' characters, such as "§§",
                // means "find the key itself". Each hit becomes a result whose text is the key, or
                // its ReplaceValue when IsReplaceValues is set, and no regex is involved.
                if (dict.DictionaryType == Dictionary.DictionaryTypes.Fixed &&
                    string.IsNullOrEmpty(pattern.SearchPattern.Replace("§", "")))
                {
                    foreach (var matchResult in dictionaryEntryList)
                    {
                        var key = matchResult.Match;
                        var txtProc = matchResult.ProcessedText;
                        var index = matchResult.Index;

                        // The hit's index and the key length are mapped back to OCR words; the
                        // index refers to the dictionary's processed text.
                        var altText = SelectOcrWordsFromMatch(line, pattern, key.KeySearch, index,
                            key.KeySearch.Length, region, orgText);
                        if (altText == null || altText.Words.Any())
                        {
                            altText.Text = dict.IsReplaceValues ? key.ReplaceValue : key.Key;
                            altText.BaseWeight = (double)pattern.Weight;
                            results.Add(altText);
                            if (stopOnFirst) return DecodeResults(results);
                        }
                    }
                }
                else
                {
                    // Fast path: simple substitution (no complex regex constructs)
                    if (dict.DictionaryType == Dictionary.DictionaryTypes.Fixed &&
                        !string.IsNullOrEmpty(pattern.SearchPattern.Replace("§", "")) &&
                        !srcPattern.Contains("(?<=§§)") && !srcPattern.Contains("(?<!§§)") &&
                        !srcPattern.Contains("(?=§§)") && !srcPattern.Contains("(?!§§)"))
                    {
                        // This path covers Fixed dictionaries whose pattern holds more than '§'
                        // characters and has no lookaround directly on §§. For example, "INV-§§"
                        // with key "123" becomes the regex "INV-123". It runs over the
                        // dictionary's processed text, so one key can match several times.
                        foreach (var matchResult in dictionaryEntryList)
                        {
                            var key = matchResult.Match;
                            var txtProc = matchResult.ProcessedText;
                            // The dictionary key replaces the "§§" placeholder escaped, so every
                            // character of a key is matched as literal text.
                            var regPattern = Regex.Replace(srcPattern, "§§", _ => Regex.Escape(key.KeySearch), RegexOptions.None,
                                TimeSpan.FromMilliseconds(Global.RegexTimeout));
                            for (var m = Regex.Match(txtProc, regPattern,
                                    pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None,
                                    TimeSpan.FromMilliseconds(Global.RegexTimeout));
                                 m != null && m.Success;
                                 m = m.NextMatch())
                            {
                                // Whitespace-only matches are dropped only when
                                // ignoreEmptyAlternatives is set; otherwise they still go on to
                                // word mapping.
                                if (ignoreEmptyAlternatives && string.IsNullOrWhiteSpace(m.Value))
                                {
                                    continue;
                                }

                                // The untrimmed match value, index and length are passed, and
                                // SelectOcrWordsFromMatch drops one leading and one trailing space
                                // itself.
                                var altText = SelectOcrWordsFromMatch(line, pattern, m.Value, m.Index, m.Length, region,
                                    orgText);
                                if (!altText.Words.Any()) continue;

                                // procText repeats the search's normalization on the matched
                                // words.
                                var procText = altText.Text;
                                if (pattern.IgnoreCase)
                                {
                                    procText = procText.ToLower();
                                }

                                foreach (var sub in pattern.Substitutions)
                                {
                                    if (pattern.IgnoreCase)
                                    {
                                        procText = procText.Replace(sub.Key.ToLower(), sub.Value.ToLower());
                                    }
                                    else
                                    {
                                        procText = procText.Replace(sub.Key, sub.Value);
                                    }
                                }

                                if (pattern.IgnoreChars != null)
                                {
                                    var charArray = pattern.IgnoreChars.ToCharArray();
                                    foreach (var c in charArray)
                                    {
                                        procText = procText.Replace(pattern.IgnoreCase ? c.ToString().ToLower() : c.ToString(), "");
                                    }
                                }

                                if (pattern.IgnoreSpaces)
                                {
                                    procText = procText.Replace(" ", "");
                                }

                                if (dict.IsFuzzySearch)
                                {
                                    procText = procText.SubstituteChars(dict.IsFuzzySearch);
                                }

                                // The key is swapped for Key or ReplaceValue only when it lies
                                // inside the match. A lookaround on §§ keeps the key outside
                                // m.Value, and a pattern equal to "§§" is excluded as well.
                                if (!srcPattern.Contains("(?<=§§)") && !srcPattern.Contains("(?<!§§)") &&
                                    !srcPattern.Contains("(?=§§)") && !srcPattern.Contains("(?!§§)") &&
                                    !srcPattern.Equals("§§"))
                                {
                                    if (dict.DictionaryType == Dictionary.DictionaryTypes.Regex)
                                    {
                                        var matchFound = Regex.Match(text, key.KeySearch,
                                            pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None,
                                            TimeSpan.FromMilliseconds(Global.RegexTimeout));
                                        // For a Regex dictionary the key is itself a pattern, so
                                        // the position and length of its match decide which part
                                        // of the result text is replaced. The parts before and
                                        // after that span are kept unchanged.
                                        altText.Text = (matchFound.Index > 0
                                                           ? altText.Text.Substring(0, matchFound.Index)
                                                           : "") +
                                                       (dict.IsReplaceValues ? key.ReplaceValue : matchFound.Value) +
                                                       altText.Text.Substring(matchFound.Index + matchFound.Length);
                                    }
                                    else
                                    {
                                        // The key is located in the match, where the search found
                                        // it; altText.Text holds the same span, less the one
                                        // leading space SelectOcrWordsFromMatch trims.
                                        var sIdx = m.Value.IndexOf(key.KeySearch) - (m.Value.StartsWith(" ") ? 1 : 0);
                                        // Example: m.Value " ABC-12" with key "ABC" gives sIdx 1 -
                                        // 1 = 0, so altText.Text "ABC-12" becomes Key or
                                        // ReplaceValue followed by "-12".
                                        altText.Text = (sIdx > 0 ? altText.Text.Substring(0, sIdx) : "") +
                                                       (dict.IsReplaceValues ? key.ReplaceValue : key.Key) +
                                                       altText.Text.Substring(sIdx + key.KeySearch.Length);
                                    }
                                }

                                altText.BaseWeight = (double)pattern.Weight;
                                results.Add(altText);
                                if (stopOnFirst) return DecodeResults(results);
                            }
                        }
                    }
                    else
                    {
                        // In this general path, Regex dictionaries insert KeySearch unescaped so
                        // it acts as a pattern. Fixed dictionaries reach this path only when a
                        // lookaround surrounds §§, and their keys are escaped. For example,
                        // "(?<=§§)\d+" with key "No." becomes "(?<=No\.)\d+", which matches the
                        // digits after the key but not the key itself.
                        foreach (var matchResult in dictionaryEntryList)
                        {
                            var key = matchResult.Match;
                            var txtProc = matchResult.ProcessedText;
                            var regPattern = Regex.Replace(srcPattern, "§§",
                                _ => dict.DictionaryType == Dictionary.DictionaryTypes.Fixed ? Regex.Escape(key.KeySearch) : key.KeySearch,
                                RegexOptions.None,
                                TimeSpan.FromMilliseconds(Global.RegexTimeout));
                            for (var m = Regex.Match(txtProc, regPattern,
                                    pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None,
                                    TimeSpan.FromMilliseconds(Global.RegexTimeout));
                                 m != null && m.Success;
                                 m = m.NextMatch())
                            {
                                if (ignoreEmptyAlternatives && string.IsNullOrWhiteSpace(m.Value))
                                {
                                    continue;
                                }

                                var altText = SelectOcrWordsFromMatch(line, pattern, m.Value, m.Index, m.Length, region,
                                    orgText);
                                // Matches that map to no OCR words, such as a whole-word mismatch
                                // or words outside the region, are dropped.
                                if (!altText.Words.Any()) continue;

                                var procText = altText.Text;
                                if (pattern.IgnoreCase)
                                {
                                    procText = procText.ToLower();
                                }

                                foreach (var sub in pattern.Substitutions)
                                {
                                    if (pattern.IgnoreCase)
                                    {
                                        procText = procText.Replace(sub.Key.ToLower(), sub.Value.ToLower());
                                    }
                                    else
                                    {
                                        procText = procText.Replace(sub.Key, sub.Value);
                                    }
                                }

                                if (pattern.IgnoreChars != null)
                                {
                                    var charArray = pattern.IgnoreChars.ToCharArray();
                                    foreach (var c in charArray)
                                    {
                                        procText = procText.Replace(pattern.IgnoreCase ? c.ToString().ToLower() : c.ToString(), "");
                                    }
                                }

                                if (pattern.IgnoreSpaces)
                                {
                                    procText = procText.Replace(" ", "");
                                }

                                if (dict.IsFuzzySearch)
                                {
                                    procText = procText.SubstituteChars(dict.IsFuzzySearch);
                                }

                                if (!srcPattern.Contains("(?<=§§)") && !srcPattern.Contains("(?<!§§)") &&
                                    !srcPattern.Contains("(?=§§)") && !srcPattern.Contains("(?!§§)") &&
                                    !srcPattern.Equals("§§"))
                                {
                                    if (dict.DictionaryType == Dictionary.DictionaryTypes.Regex)
                                    {
                                        // The key pattern is searched in the mapped result text
                                        // itself, so the replaced span is taken from where it
                                        // appears in altText.Text. When it does not match, Index
                                        // and Length are 0 and Value is empty, so ReplaceValue, or
                                        // nothing, is inserted at the front.
                                        var matchFound = Regex.Match(altText.Text, key.KeySearch,
                                            pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None,
                                            TimeSpan.FromMilliseconds(Global.RegexTimeout));
                                        altText.Text = (matchFound.Index > 0
                                                           ? altText.Text.Substring(0, matchFound.Index)
                                                           : "") +
                                                       (dict.IsReplaceValues ? key.ReplaceValue : matchFound.Value) +
                                                       altText.Text.Substring(matchFound.Index + matchFound.Length);
                                    }
                                    else
                                    {
                                        // Example: m.Value "Ref XY9" with key "XY9" gives sIdx 4
                                        // and no leading-space correction, so the result keeps
                                        // "Ref " followed by Key or ReplaceValue and nothing after
                                        // it.
                                        var sIdx = m.Value.IndexOf(key.KeySearch) - (m.Value.StartsWith(" ") ? 1 : 0);
                                        altText.Text = (sIdx > 0 ? altText.Text.Substring(0, sIdx) : "") +
                                                       (dict.IsReplaceValues ? key.ReplaceValue : key.Key) +
                                                       altText.Text.Substring(sIdx + key.KeySearch.Length);
                                    }
                                }

                                altText.BaseWeight = (double)pattern.Weight;
                                results.Add(altText);
                                if (stopOnFirst) return DecodeResults(results);
                            }
                        }
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(pattern.SearchPattern))
            {
                // For fixed text, the text is lowercased when case is ignored, then substitutions,
                // ignored characters and SubstituteChars are applied, and srcPattern is searched
                // as a literal. srcPattern itself is only trimmed, not lowercased.
                if (pattern.IsFixedText)
                {
                    if (pattern.IgnoreCase)
                    {
                        text = text.ToLower();
                    }
                    foreach (var sub in pattern.Substitutions)
                    {
                        if (pattern.IgnoreCase)
                        {
                            text = text.Replace(sub.Key.ToLower(), sub.Value.ToLower());
                        }
                        else
                        {
                            text = text.Replace(sub.Key, sub.Value);
                        }
                    }
                    if (pattern.IgnoreChars != null)
                    {
                        foreach (var strIgnore in pattern.IgnoreChars)
                        {
                            text = text.Replace(pattern.IgnoreCase ? strIgnore.ToString().ToLower() : strIgnore.ToString(), "");
                        }
                    }
                    // SubstituteChars is called whether or not fuzzy search is on; the pattern's
                    // flag is passed through for it to decide.
                    text = text.SubstituteChars(pattern.IsFuzzySearch);

                    if (text.Contains(srcPattern))
                    {
                        var index = 0;
                        // Occurrences are found left to right without overlap, because each search
                        // resumes past the previous hit's end, so "aa" in "aaaa" is found at 0 and
                        // 2, not at 1. srcPattern is non-empty here, since a blank SearchPattern
                        // never reaches this branch, so the loop always advances.
                        while ((index = text.IndexOf(srcPattern, index)) != -1)
                        {
                            var altText = SelectOcrWordsFromMatch(line, pattern, srcPattern, index, srcPattern.Length, region,
                                orgText);

                            if (altText.Words.Any())
                            {
                                altText.BaseWeight = (double)pattern.Weight;
                                results.Add(altText);
                                if (stopOnFirst) return DecodeResults(results);
                            }

                            index += srcPattern.Length;
                        }
                    }
                }
                else
                {
                    // The regex handles case through RegexOptions.IgnoreCase, so the text is not
                    // lowercased. Instead, substitutions and ignored characters are applied in
                    // both their lower-case and upper-case forms. A mixed-case key such as "Ab" is
                    // therefore replaced only as "ab" or "AB".
                    var regEx = new Regex(srcPattern, pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
                    foreach (var sub in pattern.Substitutions)
                    {
                        if (pattern.IgnoreCase)
                        {
                            text = text.Replace(sub.Key.ToLower(), sub.Value.ToLower());
                            text = text.Replace(sub.Key.ToUpper(), sub.Value.ToUpper());
                        }
                        else
                        {
                            text = text.Replace(sub.Key, sub.Value);
                        }
                    }
                    if (pattern.IgnoreChars != null)
                    {
                        foreach (var strIgnore in pattern.IgnoreChars)
                        {
                            if (pattern.IgnoreCase)
                            {
                                text = text.Replace(strIgnore.ToString().ToLower(), "");
                                text = text.Replace(strIgnore.ToString().ToUpper(), "");
                            }
                            else
                            {
                                text = text.Replace(strIgnore.ToString(), "");
                            }
                        }
                    }

                    text = text.SubstituteChars(pattern.IsFuzzySearch);

                    // Matches come from the normalized text, so m.Index and m.Length refer to
                    // positions in that text, not in orgText.
                    for (var m = regEx.Match(text); m != null && m.Success; m = m.NextMatch())
                    {
                        if (ignoreEmptyAlternatives && string.IsNullOrWhiteSpace(m.Value))
                        {
                            continue;
                        }

                        var altText = SelectOcrWordsFromMatch(line, pattern, m.Value.Trim(), m.Index, m.Length, region,
                            orgText);
                        if (altText.Words.Any())
                        {
                            altText.BaseWeight = (double)pattern.Weight;
                            results.Add(altText);
                            if (stopOnFirst) return DecodeResults(results);
                        }
                    }
                }
            }
        }

        // A run with no results returns null instead of an empty list, so callers must handle
        // null.
        if (results.Any())
        {
            return DecodeResults(results);
        }

        return null;
    }

    /// <summary>
    /// Decode HTML entities in all OCR words in the result lines.
    /// </summary>
    /// <param name="results">The OCR lines to decode.</param>
    private List<OcrLine> DecodeResults(List<OcrLine> results)
    {
        // HTML entities are decoded in place on each OcrWord, so "&amp;" becomes "&". Words taken
        // from the caller's OcrLine are the same objects, so the caller's line sees the decoded
        // text too.
        foreach (var line in results)
        {
            foreach (var word in line.Words)
            {
                word.Text = System.Web.HttpUtility.HtmlDecode(word.Text);
            }
        }

        return results;
    }

    /// <summary>
    /// This method selects the corresponding ocr words of a match.
    /// </summary>
    /// <param name="line">The ocr line.</param>
    /// <param name="pattern">The pattern.</param>
    /// <param name="matchValue">The text of the match.</param>
    /// <param name="matchIndex">The position of the match.</param>
    /// <param name="matchLength">The length of the match.</param>
    /// <param name="region">The search region</param>
    /// <param name="orgPlainText">The original plain text, used when line is null.</param>
    private OcrLine SelectOcrWordsFromMatch(OcrLine line, IExtractionPattern pattern, string matchValue,
        int matchIndex, int matchLength, Region region, string orgPlainText = null)
    {
        // Maps a match in normalized text back to OCR words. With no line, it builds a one-word
        // result from the match text. With a line, it normalizes the line's text and each word the
        // way the search did, so that character offsets line up, and collects the words
        // overlapping the match. An OcrLine with no words means "no usable match", and callers
        // skip it.
        var startIndex = 0;

        // Only one trailing and one leading space are dropped, and index and length shift to
        // match: " 42 " at index 5 with length 4 becomes "42" at index 6 with length 2.
        if (matchValue.EndsWith(" "))
        {
            matchValue = matchValue[..^1];
            matchLength--;
        }

        if (matchValue.StartsWith(" "))
        {
            matchValue = matchValue.Substring(1);
            matchLength--;
            matchIndex++;
        }

        if (line == null)
        {
            // Whole-word checks on plain text rely on the spaces between words, so they cannot
            // work when spaces are removed, and that case throws NotImplementedException.
            if (pattern.WholeWord)
            {
                if (!pattern.IgnoreSpaces)
                {
                    // The plain text is normalized again: lowercased when case is ignored, then
                    // substitutions, ignored characters and fuzzy substitution are applied.
                    // matchIndex and matchLength must fall inside this text, or Substring throws
                    // ArgumentOutOfRangeException.
                    var srcText = orgPlainText;
                    if (pattern.IgnoreCase)
                    {
                        srcText = srcText.ToLower();
                    }

                    foreach (var sub in pattern.Substitutions)
                    {
                        if (pattern.IgnoreCase)
                        {
                            srcText = srcText.Replace(sub.Key.ToLower(), sub.Value.ToLower());
                        }
                        else
                        {
                            srcText = srcText.Replace(sub.Key, sub.Value);
                        }
                    }

                    if (pattern.IgnoreChars != null)
                    {
                        foreach (var strIgnore in pattern.IgnoreChars)
                        {
                            srcText = srcText.Replace(pattern.IgnoreCase ? strIgnore.ToString().ToLower() : strIgnore.ToString(), "");
                        }
                    }

                    srcText = srcText.SubstituteChars(pattern.IsFuzzySearch);

                    if (srcText.Substring(matchIndex, matchLength).Equals(matchValue))
                    {
                        // The match is a whole word when it starts the text or follows a space,
                        // and ends the text or is followed by a space. In "abc def" the match
                        // "def" at 4 passes, while in "abcdef" the match "def" at 3 fails because
                        // 'c' precedes it.
                        if ((matchIndex != 0 && srcText[matchIndex - 1] != ' ') || (matchIndex + matchLength != srcText.Length && srcText[matchIndex + matchLength] != ' '))
                        {
                            return new OcrLine();
                        }
                    }
                    else
                    {
                        return new OcrLine();
                    }
                }
                else
                {
                    throw new NotImplementedException("Whole word cannot be used on plain text searches if spaces are removed");
                }
            }

            // Plain-text results hold one OcrWord that carries only the trimmed match text.
            var altText = new OcrLine();
            altText.Words.Add(new OcrWord() { Text = matchValue });
            return altText;
        }

        {
            // The pattern must be a Pattern here: the as-cast gives null for other
            // implementations, and reading Anchor then throws despite the null-forgiving operator.
            var altText = new OcrLine()
            {
                Anchor = (pattern as Pattern)!.Anchor
            };
            // The line's text is normalized like the search text but without lowercasing, and with
            // IgnoreCase the substitutions and ignored characters are applied in both case forms.
            // As a result, altText.Text keeps the original letter case of the matched span.
            var txt = line.Text;
            if (pattern.IgnoreSpaces)
            {
                txt = txt.Replace(" ", "");
            }

            foreach (var sub in pattern.Substitutions)
            {
                if (pattern.IgnoreCase)
                {
                    txt = txt.Replace(sub.Key.ToLower(), sub.Value.ToLower());
                    txt = txt.Replace(sub.Key.ToUpper(), sub.Value.ToUpper());
                }
                else
                {
                    txt = txt.Replace(sub.Key, sub.Value);
                }
            }

            if (pattern.IgnoreChars != null)
            {
                foreach (var strIgnore in pattern.IgnoreChars)
                {
                    if (pattern.IgnoreCase)
                    {
                        txt = txt.Replace(strIgnore.ToString().ToLower(), "");
                        txt = txt.Replace(strIgnore.ToString().ToUpper(), "");
                    }
                    else
                    {
                        txt = txt.Replace(strIgnore.ToString(), "");
                    }
                }
            }

            txt = txt.SubstituteChars(pattern.IsFuzzySearch);

            // matchIndex and matchLength must lie inside this normalized line text, otherwise
            // Substring throws ArgumentOutOfRangeException.
            altText.Text = txt.Substring(matchIndex, matchLength);

            // Words are walked in order while startIndex tracks where each normalized word ends in
            // the normalized line text. One separator is counted after each word unless spaces are
            // ignored or a space is among the ignored characters.
            foreach (var word in line.Words)
            {
                var text = word.Text;
                if (region != null)
                {
                    // Word positions are multiplied by 100 before the comparison with the region,
                    // and only the top-left corner is tested. The check applies only until the
                    // first word is taken; once a match has started, later words are accepted even
                    // outside the region. Skipped words do not advance startIndex.
                    if ((word.Left * 100 < region.LocX || word.Top * 100 < region.LocY ||
                         word.Left * 100 > region.LocX + region.Width ||
                         word.Top * 100 > region.LocY + region.Height) &&
                        !altText.Words.Any())
                    {
                        continue;
                    }
                }

                // Each word is normalized with the pattern's settings, so that its length equals
                // the span it occupies in the normalized line text.
                if (pattern.IgnoreCase)
                {
                    text = text.ToLower();
                }

                foreach (var sub in pattern.Substitutions)
                {
                    if (pattern.IgnoreCase)
                    {
                        text = text.Replace(sub.Key.ToLower(), sub.Value.ToLower());
                    }
                    else
                    {
                        text = text.Replace(sub.Key, sub.Value);
                    }
                }

                if (pattern.IgnoreChars != null)
                {
                    foreach (var strIgnore in pattern.IgnoreChars)
                    {
                        text = text.Replace(pattern.IgnoreCase ? strIgnore.ToString().ToLower() : strIgnore.ToString(), "");
                    }
                }

                if (pattern.IgnoreSpaces)
                {
                    text = text.Replace(" ", "");
                }

                text = text.SubstituteChars(pattern.IsFuzzySearch);
                startIndex += text.Length;

                // Worked example with no settings: words "Total" and "12.50", match at 6 with
                // length 5. "Total" ends at 5, not past 6, so it is skipped and the separator
                // makes 6. "12.50" ends at 11, past 6, and starts at 6, before the match end of
                // 11, so it is taken. A word starting at or after the match end stops the walk.
                if (!string.IsNullOrWhiteSpace(text) && startIndex > matchIndex)
                {
                    var altLength = startIndex - text.Length;
                    if (matchIndex + matchLength <= altLength)
                    {
                        break;
                    }

                    altText.Words.Add(word);
                }

                if (!pattern.IgnoreSpaces && (pattern.IgnoreChars == null || !pattern.IgnoreChars.Contains(" ")))
                {
                    startIndex += 1;
                }
            }

            // Whole-word mode keeps the selection only if the selected words, joined by spaces and
            // normalized, equal the match ignoring case. A match covering only part of a word,
            // like "12" within "12.50", clears the words so that the caller drops it.
            if (pattern.WholeWord)
            {
                var wordsText = string.Join(" ", altText.Words.Select(p => p.Text));
                if (pattern.IgnoreCase)
                {
                    wordsText = wordsText.ToLower();
                }

                foreach (var sub in pattern.Substitutions)
                {
                    if (pattern.IgnoreCase)
                    {
                        wordsText = wordsText.Replace(sub.Key.ToLower(), sub.Value.ToLower());
                    }
                    else
                    {
                        wordsText = wordsText.Replace(sub.Key, sub.Value);
                    }
                }

                if (pattern.IgnoreChars != null)
                {
                    foreach (var strIgnore in pattern.IgnoreChars)
                    {
                        wordsText = wordsText.Replace(
                            pattern.IgnoreCase ? strIgnore.ToString().ToLower() : strIgnore.ToString(), "");
                    }
                }

                if (pattern.IgnoreSpaces)
                {
                    wordsText = wordsText.Replace(" ", "");
                }

                wordsText = wordsText.SubstituteChars(pattern.IsFuzzySearch);

                if (!wordsText.Equals(matchValue, StringComparison.InvariantCultureIgnoreCase))
                {
                    altText.Words.Clear();
                }
            }

            return altText;
        }
    }

    /// <summary>
    /// Clears all caches (useful for testing or memory pressure situations).
    /// </summary>
    public static void ClearAllCaches()
    {
        // The dictionary cache is cleared under its lock. The other two caches are concurrent
        // dictionaries and are cleared without it, so lookups running at the same moment may add
        // entries right afterwards.
        lock (_dictionaryCacheLock)
        {
            _dictionarySearchCache.Clear();
        }
        _compiledRegexCache.Clear();
        _processedTextCache.Clear();
    }
    
    /// <summary>
    /// Gets or compiles a regex pattern with caching for better performance.
    /// </summary>
    private static Regex GetOrCompileRegex(string pattern, RegexOptions options)
    {
        // The key combines the pattern text with the numeric options, for example "\d+|1" for
        // IgnoreCase, so the same pattern under other options is compiled separately. Every regex
        // gets RegexOptions.Compiled and the Global.RegexTimeout timeout.
        var patternKey = $"{pattern}|{(int)options}";
        
        // Evict a fifth of the entries when the cache gets too large
        if (_compiledRegexCache.Count > MaxRegexCacheSize)
        {
            // Eviction takes the first fifth of keys in the dictionary's enumeration order, which
            // is neither insertion order nor usage order, so any entry may be removed. Under
            // concurrency the count can pass the limit between this check and the add.
            var keysToRemove = _compiledRegexCache.Keys.Take(_compiledRegexCache.Count / 5).ToArray();
            foreach (var key in keysToRemove)
            {
                _compiledRegexCache.TryRemove(key, out _);
            }
        }
        
        // When threads race on a new key, GetOrAdd may run the factory more than once, but only
        // one Regex is stored and all of them receive it.
        return _compiledRegexCache.GetOrAdd(patternKey, key => 
            new Regex(pattern, options | RegexOptions.Compiled, TimeSpan.FromMilliseconds(Global.RegexTimeout)));
    }
    
    /// <summary>
    /// Processes text with pattern settings using caching.
    /// </summary>
    private string ProcessTextWithPattern(string text, IExtractionPattern pattern)
    {
        // The key holds the text's hash code plus every setting that affects the output, so one
        // text processed under two settings gets two entries.
        var textKey = $"{text.GetHashCode()}|{pattern.IgnoreCase}|{pattern.IgnoreSpaces}|{pattern.IgnoreChars}|{string.Join(",", pattern.Substitutions?.Select(s => s.Key + "=" + s.Value) ?? Array.Empty<string>())}|{pattern.IsFuzzySearch}";
        
        // Evict a fifth of the entries when the cache gets too large
        if (_processedTextCache.Count > MaxTextCacheSize)
        {
            var keysToRemove = _processedTextCache.Keys.Take(_processedTextCache.Count / 5).ToArray();
            foreach (var key in keysToRemove)
            {
                _processedTextCache.TryRemove(key, out _);
            }
        }
        
        return _processedTextCache.GetOrAdd(textKey, key =>
        {
            // Spaces and tabs are removed first, then lowercasing, substitutions and ignored
            // characters, and last the fuzzy substitution when IsFuzzySearch is set. A null
            // Substitutions list and blank IgnoreChars are skipped. For example, with
            // IgnoreSpaces, IgnoreCase and IgnoreChars ":", "Inv No: 0O1" becomes "invno0o1".
            var processedText = text;
            
            if (pattern.IgnoreSpaces)
            {
                processedText = processedText.Replace(" ", "").Replace("\t", "");
            }
            
            if (pattern.IgnoreCase)
            {
                processedText = processedText.ToLower();
            }
            
            if (pattern.Substitutions != null && pattern.Substitutions.Count > 0)
            {
                foreach (var sub in pattern.Substitutions)
                {
                    if (pattern.IgnoreCase)
                    {
                        processedText = processedText.Replace(sub.Key.ToLower(), sub.Value.ToLower());
                    }
                    else
                    {
                        processedText = processedText.Replace(sub.Key, sub.Value);
                    }
                }
            }
            
            if (!string.IsNullOrWhiteSpace(pattern.IgnoreChars))
            {
                var charArray = pattern.IgnoreChars.ToCharArray();
                foreach (var c in charArray)
                {
                    processedText = processedText.Replace(pattern.IgnoreCase ? c.ToString().ToLower() : c.ToString(), "");
                }
            }
            
            
            if (pattern.IsFuzzySearch)
            {
                processedText = processedText.SubstituteChars(pattern.IsFuzzySearch);
            }
            
            return processedText;
        });
    }

    /// <summary>
    /// Thread-safe version for processing dictionary patterns - Parallel-optimized for large dictionaries.
    /// </summary>
    private List<DictionaryMatchResult> ProcessDictionarySearchParallel(Dictionary dict, IExtractionPattern pattern, string text)
    {
        // Runs the dictionary scan for the parallel pipeline. LoadDataList runs first, the text
        // comes from the processed-text cache, and the dictionary's own fuzzy substitution is
        // added only when the pattern has not applied it already. Results are gathered in a
        // ConcurrentBag, so their order is not the dictionary's order.
        var results = new ConcurrentBag<DictionaryMatchResult>();
        
        // Load dictionary data first
        dict.LoadDataList();
        
        var processedText = ProcessTextWithPattern(text, pattern);
        
        // Apply text preprocessing (dict-level fuzzy if not already applied by pattern)
        if (dict.IsFuzzySearch && !pattern.IsFuzzySearch)
        {
            processedText = processedText.SubstituteChars(dict.IsFuzzySearch);
        }
        
        // At 50 or more entries the scan runs in parallel. processedText is only read inside the
        // loop, so sharing it across threads needs no lock.
        if (dict.DictionaryDataList.Count >= MinDictionaryItemsForParallel)
        {
            Parallel.ForEach(dict.DictionaryDataList, dictItem =>
            {
                // First filter by KeySearch content match
                if (dictItem.KeySearch.Length <= processedText.Length &&
                    processedText.Contains(dictItem.KeySearch))
                {
                    // Keys longer than the text are rejected before the substring test, and each
                    // key contributes only its first ordinal occurrence.
                    var index = processedText.IndexOf(dictItem.KeySearch, StringComparison.Ordinal);
                    if (index >= 0)
                    {
                        results.Add(new DictionaryMatchResult
                        {
                            Match = dictItem,
                            ProcessedText = processedText,
                            Index = index
                        });
                    }
                }
            });
        }
        else
        {
            // Sequential for small dictionaries
            foreach (var dictItem in dict.DictionaryDataList)
            {
                if (dictItem.KeySearch.Length <= processedText.Length &&
                    processedText.Contains(dictItem.KeySearch))
                {
                    var index = processedText.IndexOf(dictItem.KeySearch, StringComparison.Ordinal);
                    if (index >= 0)
                    {
                        results.Add(new DictionaryMatchResult
                        {
                            Match = dictItem,
                            ProcessedText = processedText,
                            Index = index
                        });
                    }
                }
            }
        }
        
        return results.ToList();
    }

    /// <summary>
    /// Parallel-optimized version of ProcessRegex for better performance with multiple patterns.
    /// </summary>
    public List<OcrLine> ProcessRegexParallel(List<IExtractionPattern> patterns, string orgText,
        bool ignoreEmptyAlternatives, OcrLine line, Region region, bool stopOnFirst)
    {
        // Blank input, or a list with no enabled pattern, returns null. The text is trimmed before
        // searching, so match indices refer to the trimmed text after normalization.
        if (string.IsNullOrWhiteSpace(orgText))
        {
            return null;
        }

        var validPatterns = patterns.Where(p => p.Enabled).ToArray();
        if (validPatterns.Length == 0)
        {
            return null;
        }

        var trimmedText = orgText.Trim();

        // Use parallel processing for multiple patterns when not stopping on first
        if (validPatterns.Length >= MinPatternsForParallel && !stopOnFirst)
        {
            // Three or more enabled patterns without stopOnFirst are processed in parallel.
            // stopOnFirst needs sequential order to decide which match comes first.
            return ProcessPatternsParallel(validPatterns, trimmedText, ignoreEmptyAlternatives, line, region);
        }
        else
        {
            // Fall back to sequential processing for few patterns or stop-on-first scenarios
            return ProcessPatternsSequential(validPatterns, trimmedText, ignoreEmptyAlternatives, line, region, stopOnFirst);
        }
    }

    /// <summary>
    /// Process patterns in parallel with thread-safe collections.
    /// </summary>
    private List<OcrLine> ProcessPatternsParallel(IExtractionPattern[] patterns, string orgText,
        bool ignoreEmptyAlternatives, OcrLine line, Region region)
    {
        // Each pattern's list goes into a ConcurrentBag, so the final order across patterns does
        // not follow the pattern list, while the order within one pattern's list is kept.
        var resultsBag = new ConcurrentBag<List<OcrLine>>();
        
        Parallel.ForEach(patterns, pattern =>
        {
            var patternResults = ProcessSinglePattern(pattern, orgText, ignoreEmptyAlternatives, line, region, false);
            if (patternResults != null && patternResults.Any())
            {
                resultsBag.Add(patternResults);
            }
        });
        
        var allResults = resultsBag.SelectMany(r => r).ToList();
        
        if (allResults.Any())
        {
            return DecodeResults(allResults);
        }
        
        return null;
    }

    /// <summary>
    /// Process patterns sequentially (used when stopOnFirst is true or few patterns).
    /// </summary>
    private List<OcrLine> ProcessPatternsSequential(IExtractionPattern[] patterns, string orgText,
        bool ignoreEmptyAlternatives, OcrLine line, Region region, bool stopOnFirst)
    {
        // With stopOnFirst, the first pattern that yields anything ends the run, and its helper
        // has already stopped after its first accepted match.
        var results = new List<OcrLine>();
        
        foreach (var pattern in patterns)
        {
            var patternResults = ProcessSinglePattern(pattern, orgText, ignoreEmptyAlternatives, line, region, stopOnFirst);
            if (patternResults != null && patternResults.Any())
            {
                results.AddRange(patternResults);
                if (stopOnFirst)
                {
                    return DecodeResults(results);
                }
            }
        }
        
        if (results.Any())
        {
            return DecodeResults(results);
        }
        
        return null;
    }

    /// <summary>
    /// Process a single pattern and return its results.
    /// </summary>
    private List<OcrLine> ProcessSinglePattern(IExtractionPattern pattern, string orgText,
        bool ignoreEmptyAlternatives, OcrLine line, Region region, bool stopOnFirst)
    {
        // The text is normalized through the cached ProcessTextWithPattern, and the pattern is
        // then routed by kind: dictionary first, then fixed text, then regex. A blank trimmed
        // SearchPattern yields an empty list, which the callers treat like no match.
        var results = new List<OcrLine>();
        var text = ProcessTextWithPattern(orgText, pattern);
        var srcPattern = pattern.SearchPattern.Trim();

        if (string.IsNullOrWhiteSpace(srcPattern))
        {
            return results;
        }

        // Handle dictionary patterns
        if ((pattern as Pattern)?.Dictionary is { } dict)
        {
            // For implementations that are not a Pattern, the null-conditional yields null and the
            // pattern goes on to the fixed-text or regex branch.
            results.AddRange(ProcessDictionaryPattern(dict, pattern, text, srcPattern, line, region, orgText, ignoreEmptyAlternatives, stopOnFirst));
        }
        // Handle fixed text patterns
        else if (pattern.IsFixedText)
        {
            results.AddRange(ProcessFixedTextPattern(pattern, text, srcPattern, line, region, orgText, ignoreEmptyAlternatives, stopOnFirst));
        }
        // Handle regex patterns
        else
        {
            results.AddRange(ProcessRegexPattern(pattern, text, srcPattern, line, region, orgText, ignoreEmptyAlternatives, stopOnFirst));
        }

        return results;
    }

    /// <summary>
    /// Process dictionary-based patterns with parallel dictionary search.
    /// </summary>
    private List<OcrLine> ProcessDictionaryPattern(Dictionary dict, IExtractionPattern pattern,
        string text, string patternString, OcrLine line, Region region, string orgText,
        bool ignoreEmptyAlternatives, bool stopOnFirst)
    {
        var results = new List<OcrLine>();
        
        // Use cached or parallel dictionary search
        var cacheKey = CreateDictionaryCacheKey(dict, pattern, text);
        var cachedResults = GetCachedDictionaryResults(cacheKey);
        List<DictionaryMatchResult> dictionaryMatches;
        if (cachedResults != null)
        {
            dictionaryMatches = cachedResults;
        }
        else
        {
            // A miss runs the parallel scan and stores its list for later calls with the same key.
            dictionaryMatches = ProcessDictionarySearchParallel(dict, pattern, text);
            CacheDictionaryResults(cacheKey, dictionaryMatches);
        }

        // Simple dictionary lookup (no additional pattern)
        if (dict.DictionaryType == Dictionary.DictionaryTypes.Fixed &&
            string.IsNullOrEmpty(pattern.SearchPattern.Replace("§", "")))
        {
            // This handles the same key-only case as ProcessRegex: each hit becomes one result
            // whose text is the key or its ReplaceValue. stopOnFirst ends this pattern after the
            // first accepted hit.
            foreach (var matchResult in dictionaryMatches)
            {
                var key = matchResult.Match;
                var index = matchResult.Index;
                
                var altText = SelectOcrWordsFromMatch(line, pattern, key.KeySearch, index, key.KeySearch.Length, region, orgText);
                if (altText == null || altText.Words.Any())
                {
                    altText.Text = dict.IsReplaceValues ? key.ReplaceValue : key.Key;
                    altText.BaseWeight = (double)pattern.Weight;
                    results.Add(altText);
                    if (stopOnFirst) break;
                }
            }
        }
        // Dictionary with additional pattern processing
        else
        {
            ProcessComplexDictionaryMatches(dictionaryMatches, dict, pattern, patternString, text, line, region, orgText, ignoreEmptyAlternatives, stopOnFirst, results);
        }

        return results;
    }

    /// <summary>
    /// Process complex dictionary matches with additional pattern processing.
    /// </summary>
    private void ProcessComplexDictionaryMatches(List<DictionaryMatchResult> dictionaryMatches, Dictionary dict, IExtractionPattern pattern,
        string patternString, string text, OcrLine line, Region region, string orgText,
        bool ignoreEmptyAlternatives, bool stopOnFirst, List<OcrLine> results)
    {
        // Each hit's key is written into the pattern, escaped for Fixed dictionaries and raw for
        // Regex ones. The pattern is then compiled through the shared regex cache and run over the
        // hit's ProcessedText. Unlike ProcessRegex, the key is not swapped for Key or ReplaceValue
        // here. Results go into the caller's list, and stopOnFirst returns after the first
        // accepted match.
        foreach (var matchResult in dictionaryMatches)
        {
            var key = matchResult.Match;
            var procText = matchResult.ProcessedText;

            // Create pattern by replacing placeholder
            var regPattern = Regex.Replace(patternString, "§§",
                _ => dict.DictionaryType == Dictionary.DictionaryTypes.Fixed ? Regex.Escape(key.KeySearch) : key.KeySearch,
                RegexOptions.None,
                TimeSpan.FromMilliseconds(Global.RegexTimeout));
            
            // Use compiled regex for better performance
            var options = pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            var regex = GetOrCompileRegex(regPattern, options);

            for (var m = regex.Match(procText);
                    m != null && m.Success;
                    m = m.NextMatch())
            {
                if (ignoreEmptyAlternatives && string.IsNullOrWhiteSpace(m.Value))
                {
                    continue;
                }

                var altText = SelectOcrWordsFromMatch(line, pattern, m.Value, m.Index, m.Length, region, orgText);
                if (!altText.Words.Any()) continue;

                altText.BaseWeight = (double)pattern.Weight;
                results.Add(altText);
                if (stopOnFirst) return;
            }
        }
    }

    /// <summary>
    /// Process fixed text patterns.
    /// </summary>
    private List<OcrLine> ProcessFixedTextPattern(IExtractionPattern pattern, string text,
        string patternString, OcrLine line, Region region, string orgText,
        bool ignoreEmptyAlternatives, bool stopOnFirst)
    {
        var results = new List<OcrLine>();
        // The text from ProcessTextWithPattern is already lowercased when IgnoreCase is set, so
        // the pattern is lowered to match it. OrdinalIgnoreCase is used as well, so the search is
        // case-insensitive either way.
        var searchPattern = pattern.IgnoreCase ? patternString.ToLower() : patternString;
        
        // Choose the comparison by the case setting
        var stringComparison = pattern.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        
        if (text.Contains(searchPattern, stringComparison))
        {
            var index = 0;
            // The scan runs left to right without overlap. patternString is non-empty, because
            // ProcessSinglePattern returns early on a blank one, so index always advances.
            while ((index = text.IndexOf(searchPattern, index, stringComparison)) != -1)
            {
                var altText = SelectOcrWordsFromMatch(line, pattern, searchPattern, index, searchPattern.Length, region, orgText);
                
                if (altText.Words.Any())
                {
                    altText.BaseWeight = (double)pattern.Weight;
                    results.Add(altText);
                    if (stopOnFirst) break;
                }

                index += searchPattern.Length;
            }
        }
        
        return results;
    }

    /// <summary>
    /// Process regex patterns with optimized compilation and caching.
    /// </summary>
    private List<OcrLine> ProcessRegexPattern(IExtractionPattern pattern, string text,
        string patternString, OcrLine line, Region region, string orgText,
        bool ignoreEmptyAlternatives, bool stopOnFirst)
    {
        var results = new List<OcrLine>();
        
        // Create regex with appropriate options and caching
        var options = pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
        // The raw pattern is compiled with the case option through the shared cache, so repeated
        // calls with the same pattern reuse one compiled Regex.
        var regex = GetOrCompileRegex(patternString, options);

        // Apply substitutions to text
        var procText = ProcessAdditionalTextTransformations(text, pattern);

        // procText is the cached normalized text with ProcessAdditionalTextTransformations applied
        // on top, and match positions refer to it.
        for (var m = regex.Match(procText);
                m != null && m.Success;
                m = m.NextMatch())
        {
            if (ignoreEmptyAlternatives && string.IsNullOrWhiteSpace(m.Value))
            {
                continue;
            }

            // The trimmed match value is passed with the untrimmed index and length, as in
            // ProcessRegex.
            var altText = SelectOcrWordsFromMatch(line, pattern, m.Value.Trim(), m.Index, m.Length, region, orgText);
            if (altText.Words.Any())
            {
                altText.BaseWeight = (double)pattern.Weight;
                results.Add(altText);
                if (stopOnFirst) break;
            }
        }
        
        return results;
    }

    /// <summary>
    /// Apply text transformations for regex patterns.
    /// </summary>
    private string ProcessAdditionalTextTransformations(string text, IExtractionPattern pattern)
    {
        // Applies substitutions, ignored characters and fuzzy substitution to text already
        // produced by ProcessTextWithPattern. With IgnoreCase, each key and each ignored character
        // is replaced in its lower-case and upper-case form, because the regex, not the text,
        // handles case. For example, ignore chars ".-" with IgnoreCase turn "12.5-A" into "125A".
        var procText = text;
        
        // Apply substitutions
        if (pattern.Substitutions != null && pattern.Substitutions.Count > 0)
        {
            foreach (var sub in pattern.Substitutions)
            {
                if (pattern.IgnoreCase)
                {
                    procText = procText.Replace(sub.Key.ToLower(), sub.Value.ToLower());
                    procText = procText.Replace(sub.Key.ToUpper(), sub.Value.ToUpper());
                }
                else
                {
                    procText = procText.Replace(sub.Key, sub.Value);
                }
            }
        }

        // Apply ignore chars
        if (!string.IsNullOrWhiteSpace(pattern.IgnoreChars))
        {
            foreach (var c in pattern.IgnoreChars)
            {
                if (pattern.IgnoreCase)
                {
                    procText = procText.Replace(c.ToString().ToLower(), "")
                                     .Replace(c.ToString().ToUpper(), "");
                }
                else
                {
                    procText = procText.Replace(c.ToString(), "");
                }
            }
        }

        // Apply fuzzy
        if (pattern.IsFuzzySearch)
        {
            procText = procText.SubstituteChars(pattern.IsFuzzySearch);
        }

        return procText;
    }
}
