/*
 * Matches document text against rule lines kept in plain-text files under RootFolder. Each file's
 * name without extension becomes the result Type. Each non-blank line holds an optional SubType
 * and ActionSet, each ended by '>', followed by a condition of literal terms joined by &&, || and
 * !( ) groups. ProcessFunctionFiles normalizes the text, parses each line into a Condition tree
 * and collects one FunctionFileLocatorResult per matching line. Execute walks the workflow
 * documents, or the raw target text when no documents are given, and hands each OCR result
 * together with this locator to OcrReader. It gathers hits in the shared Results list and can then
 * locate each positive condition term on the page with a FormatLocator.
 */
using Brateria.Enterprise.Abbyy.Abstractions;
using Brateria.Enterprise.Activities.Extraction.Helpers;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.IO;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.SelectionListModel;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    /// <summary>
    /// Execute refills Results on every call and itself returns null, so callers read the hits from
    /// Results.
    /// </summary>
    [Serializable]
    public class FunctionFileLocator : FormatLocator, IFunctionFileLocator
    {
        #region Properties

        public override LocatorTypes LocatorType => LocatorTypes.FunctionFileLocator;
        /// <summary>
        /// When true, each rule line starts with a SubType ended by the first '&gt;'.
        /// </summary>
        public bool ContainsSubType { get; set; }
        /// <summary>
        /// When true, an ActionSet follows, ended by the next '&gt;' after the SubType, or by the
        /// first '&gt;' when there is no SubType.
        /// </summary>
        public bool ContainsActionSet { get; set; }
        /// <summary>
        /// Each character listed here is lower-cased and removed from both the document text and
        /// every leaf term before they are compared.
        /// </summary>
        public string IgnoreChars { get; set; } = "";
        /// <summary>
        /// Strips spaces and tabs from both the text and the terms, so the term 'total due' matches
        /// the text 'Total Due' as 'totaldue'.
        /// </summary>
        public bool IsIgnoreSpaces { get; set; }
        /// <summary>
        /// Passes text and terms through StringHelper.SubstituteChars and turns on fuzzy search in
        /// the location pass of Execute.
        /// </summary>
        public bool IsCharSubstitution { get; set; }
        /// <summary>
        /// Only the files directly in this folder are read, not subfolders, and each file supplies
        /// one Type.
        /// </summary>
        public string RootFolder { get; set; }
        /// <summary>
        /// Turns on the second pass in Execute that fills MatchedWords; inside the Designer that
        /// pass runs regardless of this flag.
        /// </summary>
        public bool IsExtractLocations { get; set; }
        /// <summary>
        /// When false, ProcessFunctionFiles returns as soon as one line matches.
        /// </summary>
        public bool IsAllowMultipleMatches { get; set; }
        public List<ILocatorField> Fields { get; set; }
        /// <summary>
        /// Cleared at the start of each Execute and then filled with that call's hits.
        /// </summary>
        public List<IFunctionFileLocatorResult> Results { get; set; }
        #endregion

        #region Constructors and Destructors

        public FunctionFileLocator()
        {
            Results = new List<IFunctionFileLocatorResult>();

            // Fixed Guids give every instance the same four field ids, and the names match the
            // properties set on FunctionFileLocatorResult. SaveToXml does not write these fields,
            // so they always come from here.
            Fields = new List<ILocatorField>()
                         {
                             new FunctionFileLocatorField() { Id = new Guid("A4DC23EB-F8FA-4960-9F25-EDECFB384CF5"), Name = "Type" },
                             new FunctionFileLocatorField() { Id = new Guid("B17A80A2-0A14-4DBF-AF48-CB984B7C38D4"), Name = "SubType"},
                             new FunctionFileLocatorField() { Id = new Guid("7FBC4C59-9F64-4B30-BDC1-7136C625ECEE"), Name = "ConditionString" },
                             new FunctionFileLocatorField() { Id = new Guid("A57CDC87-62CD-482B-A9A6-67233A287E59"), Name = "ActionSet" }
                         };
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs a regex search with this locator's Patterns and Region over the named file and
        /// keeps only the first item of the returned tuple.
        /// </summary>
        private List<IAlternative> PerformSearch(BaseTextReader reader, string sFileName, int alreadyFound)
        {
            return reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives).Item1;
        }

        /// <summary>
        /// With documents, only those whose OriginalFileName matches fileCriteria
        /// (case-insensitive), or is blank, are searched. Without documents, targetText is searched
        /// directly. stopOnFirst is only forwarded to the inner location search.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            progress.Report(new ProgressMessage("Executing functionfile locator: " + Name, processId, ProgressTypes.Normal));

            // This overwrites the stored regions for this call; both are put back when it ends.
            var searchablePages = Region.SearchablePages;
            // Null when OcrSettings is not BaseRecognitionSettings or has no Region.
            var ocrSearchablePages = (OcrSettings as Recognition.Settings.BaseRecognitionSettings)?.Region?.SearchablePages;
            try
            {
            if (ignorePageRestrictions)
            {
                // '1-N' opens every page for this call only. The finally block restores both
                // earlier values even when cancellation or an error ends the call.
                Region.SearchablePages = "1-N";
                ((Recognition.Settings.BaseRecognitionSettings)OcrSettings).Region.SearchablePages = "1-N";
            }

            Results.Clear();

            if (docs != null)
            {
                // The default '.*' accepts every name. An invalid pattern makes the Regex
                // constructor throw before any document is read.
                var rx = new Regex(fileCriteria, RegexOptions.IgnoreCase);
                // Created once and reused for every document in this call.
                var ocrResultProvider = new OcrResultProvider(processId, progress, ct);
                foreach (var doc in docs)
                {
                    // A document with a blank OriginalFileName is not filtered out.
                    if (!string.IsNullOrWhiteSpace(doc.OriginalFileName) && !rx.IsMatch(doc.OriginalFileName))
                    {
                        continue;
                    }

                    // Cancellation is checked once for each document that passes the name filter.
                    ct.ThrowIfCancellationRequested();

                    // Documents whose stored file has the extension '.none' are skipped.
                    if ((doc != null) && (!Path.GetExtension(doc.StoredFullName).Equals(".none")))
                    {
                        // Marks where this document's hits begin in Results, so the location pass
                        // below touches only hits added for this document.
                        var firstDocResult = Results.Count;
                        var ocrResultContexts = ocrResultProvider.GetOrGenerateOcrResults(doc, OcrSettingsId, OcrSettings, LocatorOcrType, UseFirstAvailableOcrResult, docProcess);

                        // A document can yield several OCR results; each is searched, and all
                        // their hits are pooled in Results.
                        foreach (var ocrResultContext in ocrResultContexts)
                        {
                            var targetResults = new OcrReader().SearchFunctionFilesOcrResult(ocrResultContext.OcrResult, this, Region);

                            // A null return adds nothing for that OCR result.
                            if (targetResults != null)
                            {
                                Results.AddRange(targetResults);
                            }
                        }

                        if (IsExtractLocations || (Global.ExecutingAssembly == ExecutingAssembly.Designer))
                        {                            
                            // This Progress has no handler, so reports from the inner searches do
                            // not reach the caller's progress.
                            var pr = new Progress<ProgressMessage>();

                            // Built once per document and reused for every part. It shares this
                            // locator's Region object and OCR settings id.
                            var searchLocator = new FormatLocator
                            {
                                LocatorOcrType = LocatorOcrType,
                                OcrSettingsId = OcrSettingsId,
                                Region = Region
                            };

                            // Only the hits found in the current doc get their MatchedWords
                            // built against it.
                            foreach (var result in Results.Skip(firstDocResult))
                            {
                                // Replaces any earlier MatchedWords, so the list is rebuilt from
                                // scratch for each hit.
                                result.MatchedWords = new List<IAlternative>();

                                // GetConditionStringParts drops terms inside negated '!(...)'
                                // groups, so only positive terms are located.
                                foreach (var part in (result as FunctionFileLocatorResult).GetConditionStringParts())
                                {
                                    // Each part overwrites the single pattern as fixed,
                                    // case-insensitive text that may lie inside a word. It uses
                                    // the same ignore and substitution settings as the matching.
                                    searchLocator.Patterns[0].SearchPattern = StringHelper.SubstituteChars(part.Trim(), IsCharSubstitution);
                                    searchLocator.Patterns[0].IsFixedText = true;
                                    searchLocator.Patterns[0].IgnoreCase = true;
                                    searchLocator.Patterns[0].IgnoreChars = IgnoreChars;
                                    searchLocator.Patterns[0].IgnoreSpaces = IsIgnoreSpaces;
                                    searchLocator.Patterns[0].WholeWord = false;
                                    searchLocator.Patterns[0].IsFuzzySearch = IsCharSubstitution;
                                    
                                    // Searches only the current document, and the alternatives
                                    // found are appended in part order.
                                    result.MatchedWords.AddRange(searchLocator.Execute(targetText, new List<WorkflowDocument>() { doc }, processId, pr, ct, ignorePageRestrictions, fileCriteria, docProcess, stopOnFirst));
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                if (targetText != null)
                {
                    // Text-only path: there is no OCR and no location pass.
                    Results.AddRange(new OcrReader().SearchFunctionFilesText(targetText, this));
                }
            }
            }
            finally
            {
                // Runs on every exit, including a thrown exception or cancellation.
                Region.SearchablePages = searchablePages;
                // Guarded separately because OcrSettings may not be BaseRecognitionSettings or may
                // have no Region.
                if ((OcrSettings as Recognition.Settings.BaseRecognitionSettings)?.Region != null)
                    (OcrSettings as Recognition.Settings.BaseRecognitionSettings).Region.SearchablePages = ocrSearchablePages;
            }

            return null;
        }

        /// <summary>
        /// Returns every matching rule line across the files in RootFolder, or only the first one
        /// when IsAllowMultipleMatches is false. orgText is normalized here in the same order that
        /// Condition.IsMatch applies to each leaf term, so both sides compare in the same form.
        /// </summary>
        public List<IFunctionFileLocatorResult> ProcessFunctionFiles(FunctionFileLocator locator, string orgText)
        {
            var retVal = new List<IFunctionFileLocatorResult>();

            // Example: with IsIgnoreSpaces set and IgnoreChars ':', the text 'Total: Due' becomes
            // 'total: due', then 'total:due', then 'totaldue'.
            orgText = orgText.ToLower();

            if (IsIgnoreSpaces)
            {
                orgText = orgText.Replace(" ", "").Replace("\t", "");
            }

            if (IgnoreChars != null)
            {
                foreach (var p in IgnoreChars)
                {
                    orgText = orgText.Replace(p.ToString().ToLower(), "");
                }
            }

            if (IsCharSubstitution)
            {
                orgText = StringHelper.SubstituteChars(orgText, IsCharSubstitution);
            }

            var IsHit = false;

            // RootFolder must name an existing folder, otherwise Directory.GetFiles throws.
            foreach (var file in Directory.GetFiles(RootFolder))
            {
                if (IsHit && !IsAllowMultipleMatches)
                    return retVal;

                // 'Invoice.txt' gives the Type 'Invoice' for every hit from that file.
                var sType = Path.GetFileNameWithoutExtension(file);

                string[] texts = null;

                // Makes up to five read attempts one second apart. Only an exception with this
                // HResult is retried, and the fifth such failure is rethrown; any other exception
                // propagates at once.
                for (int tries = 0; tries < 5; tries++)
                {
                    try
                    {
                        texts = EncodingTextFileHelper.ReadAllLines(file);
                    }
                    catch (Exception ex) when (ex.HResult == -2147024864)
                    {
                        if (tries < 5 - 1)
                        {
                            Thread.Sleep(1000);
                        }
                        else
                        {
                            throw;
                        }
                        continue;
                    }
                    break;
                }

                foreach (var text in texts)
                {
                    // Blank and whitespace-only lines are skipped.
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // Example with both flags on: 'Invoice > Pay > total && due' gives pos1 =
                        // 8, pos2 = 14, SubType 'Invoice', ActionSet 'Pay' and condition 'total &&
                        // due'. With ContainsSubType off, pos1 is -1 and the ActionSet search
                        // starts at index 0. Spaces are put around && and ||, and double spaces
                        // are collapsed, because the Pattern parser reads operators at fixed
                        // offsets around single spaces.
                        try
                        {
                            //SubType
                            var pos1 = ContainsSubType ? text.IndexOf('>') : -1;

                            //ActionSet
                            var pos2 = ContainsActionSet ? text.IndexOf('>', pos1 + 1) : pos1;

                            //Condition
                            var condition = new Condition(this) { Pattern = text.Replace("&&", " && ").Replace("||", " || ").Replace("  ", " ").Replace("  ", " ")[(pos2 + 1)..]};
                            
                            // orgText is already normalized here, and each leaf term is normalized
                            // inside IsMatch.
                            if (condition.IsMatch(orgText))
                            {
                                // SubType, ActionSet and ConditionString are cut from the raw
                                // line, so ConditionString keeps the line's own spacing.
                                retVal.Add(new FunctionFileLocatorResult()
                                {
                                    Type = sType,
                                    SubType = ContainsSubType ? text[..pos1].Trim() : "",
                                    ActionSet = ContainsActionSet ? text[(pos1 + 1)..pos2].Trim() : "",
                                    ConditionString = text[(pos2 + 1)..]?.Trim()
                                });

                                if (!IsAllowMultipleMatches)
                                {
                                    return retVal;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any parse or match error is rethrown naming the type and the raw
                            // line. Only the original message is kept, not the original exception.
                            throw new Exception($"Error processing type '{Path.GetFileNameWithoutExtension(file)}' with condition '{text}': {ex.Message}");
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Binary expression tree for one rule's condition. A node is a leaf holding a literal term
        /// in _pattern, or it has one child (a bracketed group, possibly negated), or two children
        /// whose second child's Operator says how to combine them. Setting Pattern builds the tree,
        /// and IsMatch evaluates it.
        /// </summary>
        public class Condition
        {
            /// <summary>
            /// NONE marks a left or plain child and NONENOT a lone negated group. The other four
            /// values sit on a right child and say how it joins the left one.
            /// </summary>
            public enum Operators { NONE = 0, AND = 1, OR = 2, NONENOT = 3, ANDNOT = 4, ORNOT = 5 }

            string _pattern;
            List<Condition> _conditions;

            public Operators Operator { get; set; }
            public FunctionFileLocator Parent { get; set; }

            public Condition(FunctionFileLocator parent)
            {
                Parent = parent;
            }

            public string Pattern
            {
                get => _pattern;
                // The setter expects single spaces around && and ||, as ProcessFunctionFiles
                // supplies. A trailing bracketed group is split off first; otherwise the text is
                // split at its last operator.
                set
                {
                    var text = value.Trim();

                    if (text.EndsWith(")"))
                    {
                        var pos = text.Length - 1;
                        var pos1 = text.Length - 1;
                        int iOpenBracketCount = 0;
                        int iCloseBracketCount = 0;
                        // Scans back from the final ')' until the opening and closing counts are
                        // equal, which leaves pos on the matching '('. Example: in 'a && !(b ||
                        // c)', pos is 6.
                        for (var i = pos1; i >= 0; i--)
                        {
                            if (text[i] == '(')
                            {
                                iOpenBracketCount++;
                            }

                            if (text[i] == ')')
                            {
                                iCloseBracketCount++;
                            }

                            if (iOpenBracketCount == iCloseBracketCount)
                            {
                                pos = i;
                                break;
                            }
                        }

                        // pos > 2 means text comes before the group, so a left operand and an
                        // operator must be present.
                        bool isNot = pos > 2;
                        Operators oper = Operators.NONE;

                        if (isNot)
                        {
                            // Expects ' && (' or ' && !(' before the group. For 'a && !(b || c)',
                            // pos - 4 = 2 gives the left part 'a ', which the child trims, and the
                            // operator is read at index 2.
                            Conditions.Add(new Condition(Parent) { Operator = Operators.NONE, Pattern = text[..(pos-4)] });

                            if ((pos > 0) && text.Substring(pos - 1, 1).Equals("!"))
                            {
                                if (text.Substring(pos - 4, 2).Equals("&&")) oper = Operators.ANDNOT;
                                if (text.Substring(pos - 4, 2).Equals("||")) oper = Operators.ORNOT;
                            }
                            else
                            {
                                if (text.Substring(pos - 3, 2).Equals("&&")) oper = Operators.AND;
                                if (text.Substring(pos - 3, 2).Equals("||")) oper = Operators.OR;
                            }

                            // Anything other than && or || at the expected offset is rejected.
                            if (oper == Operators.NONE)
                            {
                                throw new Exception("Invalid operator");
                            }
                        }
                        
                        else if ((pos > 0) && text.Substring(pos - 1, 1).Equals("!"))
                        {
                            oper = Operators.NONENOT;
                        }

                        // The group's inner text, without its brackets, becomes the last child;
                        // for example '(b || c)' yields 'b || c'.
                        Conditions.Add(new Condition(Parent) { Operator = oper, Pattern = text.Substring(pos+1, pos1-pos-1) });

                        return;
                    }

                    // Splits at the later of the last && and the last ||, so evaluation runs left
                    // to right with no precedence: 'a || b && c' becomes (a || b) && c.
                    var posAnd = text.LastIndexOf("&&");
                    var posOr = text.LastIndexOf("||");

                    if (posAnd > -1)
                    {
                        if ((posAnd > posOr) || (posOr == -1))
                        {
                            // posAnd - 1 drops the space before the operator, and the child's
                            // setter trims the right part's leading space.
                            Conditions.Add(new Condition(Parent) { Operator = Operators.NONE, Pattern = text[..(posAnd-1)] });
                            Conditions.Add(new Condition(Parent) { Operator = Operators.AND, Pattern = text[(posAnd + 2)..] });
                            return;
                        }
                    }

                    if (posOr > -1)
                    {
                        if ((posOr > posAnd) || (posAnd == -1))
                        {
                            Conditions.Add(new Condition(Parent) { Operator = Operators.NONE, Pattern = text[..(posOr-1)] });
                            Conditions.Add(new Condition(Parent) { Operator = Operators.OR, Pattern = text[(posOr + 2)..] });
                            return;
                        }
                    }

                    if ((posAnd == -1) && (posOr == -1))
                    {
                        // Only operator-free text becomes a leaf term, and a '!' not directly
                        // before '(' stays part of that literal text.
                        _pattern = text;
                    }
                }
            }

            /// <summary>
            /// Created on first access; the Pattern setter adds the children through it.
            /// </summary>
            public List<Condition> Conditions
            {
                get
                {
                    if (_conditions == null)
                    {
                        _conditions = new List<Condition>();
                    }

                    return _conditions;
                }
            }

            /// <summary>
            /// doc must already be normalized the way ProcessFunctionFiles does it, and &amp;&amp;
            /// and || short-circuit as usual.
            /// </summary>
            public bool IsMatch(string doc)
            {
                if ((_conditions != null) && _conditions.Any())
                {
                    // A single child is a bracketed group, negated when marked NONENOT.
                    if (_conditions.Count == 1)
                    {
                        if (_conditions[0].Operator == Operators.NONENOT)
                        {
                            return !_conditions[0].IsMatch(doc);
                        }

                        return _conditions[0].IsMatch(doc);
                    }

                    // With two children, the second child's operator decides the combination; the
                    // first child's operator is never read.
                    if (_conditions[1].Operator == Operators.NONE)
                    {
                        throw new Exception("Invalid operator");
                    }
                    
                    if (_conditions[1].Operator == Operators.AND)
                    {
                        return _conditions[0].IsMatch(doc) && _conditions[1].IsMatch(doc);
                    }
                    
                    if (_conditions[1].Operator == Operators.ANDNOT)
                    {
                        return _conditions[0].IsMatch(doc) && !_conditions[1].IsMatch(doc);
                    }

                    if (_conditions[1].Operator == Operators.OR)
                    {
                        return _conditions[0].IsMatch(doc) || _conditions[1].IsMatch(doc);
                    }
                    
                    if (_conditions[1].Operator == Operators.ORNOT)
                    {
                        return _conditions[0].IsMatch(doc) || !_conditions[1].IsMatch(doc);
                    }
                }
                else
                {
                    // Normalizes the term like the document text and stores it back in _pattern,
                    // so later calls start from the normalized term. The match is a plain
                    // substring test: the term 'due' matches 'totaldue'.
                    _pattern = _pattern.ToLower();
                    if (Parent.IsIgnoreSpaces)
                    {
                        _pattern = _pattern.Replace(" ", "").Replace("\t", "");
                    }

                    if (Parent.IgnoreChars != null)
                    {
                        foreach (var p in Parent.IgnoreChars)
                        {
                            _pattern = _pattern.Replace(p.ToString().ToLower(), "");
                        }
                    }

                    if (Parent.IsCharSubstitution)
                    {
                        _pattern = StringHelper.SubstituteChars(_pattern, Parent.IsCharSubstitution);
                    }

                    if (doc.Contains(_pattern))
                    {
                        return true;
                    }

                    return false;
                }

                // Reached when the second child carries NONENOT.
                throw new Exception("Invalid condition");
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Adds this locator's settings as child elements of the base element, with booleans
        /// written as 'True' or 'False'. Fields and Results are not written.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = base.SaveToXml(xml);

            // Nodes

            var xnContainsSubType = xml.CreateElement("ContainsSubType");
            xnContainsSubType.InnerText = ContainsSubType.ToString();
            xnMain.AppendChild(xnContainsSubType);

            var xnContainsActionSet = xml.CreateElement("ContainsActionSet");
            xnContainsActionSet.InnerText = ContainsActionSet.ToString();
            xnMain.AppendChild(xnContainsActionSet);

            var xnIgnoreChars = xml.CreateElement("IgnoreChars");
            xnIgnoreChars.InnerText = IgnoreChars;
            xnMain.AppendChild(xnIgnoreChars);

            var xnIgnoreSpaces = xml.CreateElement("IsIgnoreSpaces");
            xnIgnoreSpaces.InnerText = IsIgnoreSpaces.ToString();
            xnMain.AppendChild(xnIgnoreSpaces);

            var xnIsCharSubstitution = xml.CreateElement("IsCharSubstitution");
            xnIsCharSubstitution.InnerText = IsCharSubstitution.ToString();
            xnMain.AppendChild(xnIsCharSubstitution);
            
            var xnIsAllowMultipleMatches = xml.CreateElement("IsAllowMultipleMatches");
            xnIsAllowMultipleMatches.InnerText = IsAllowMultipleMatches.ToString();
            xnMain.AppendChild(xnIsAllowMultipleMatches);

            var xnIsExtractLocations = xml.CreateElement("IsExtractLocations");
            xnIsExtractLocations.InnerText = IsExtractLocations.ToString();
            xnMain.AppendChild(xnIsExtractLocations);

            // RootFolder
            var xnRootFolder = xml.CreateElement("RootFolder");
            xnRootFolder.InnerText = RootFolder;
            xnMain.AppendChild(xnRootFolder);

            return xnMain;
        }


        /// <summary>
        /// Reads the same element names that SaveToXml writes and passes optional to SettingsLoader
        /// for each value. Returns this instance.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            ContainsSubType = SettingsLoader.LoadBoolean(xnMain, "ContainsSubType", optional);
            ContainsActionSet = SettingsLoader.LoadBoolean(xnMain, "ContainsActionSet", optional);
            RootFolder = SettingsLoader.LoadString(xnMain, "RootFolder", optional);
            IgnoreChars = SettingsLoader.LoadString(xnMain, "IgnoreChars", optional);
            IsIgnoreSpaces = SettingsLoader.LoadBoolean(xnMain, "IsIgnoreSpaces", optional);
            IsCharSubstitution = SettingsLoader.LoadBoolean(xnMain, "IsCharSubstitution", optional);
            IsExtractLocations = SettingsLoader.LoadBoolean(xnMain, "IsExtractLocations", optional);
            IsAllowMultipleMatches = SettingsLoader.LoadBoolean(xnMain, "IsAllowMultipleMatches", optional);

            return this;
        }
        #endregion
    }
}
