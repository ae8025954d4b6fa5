/*
 * Finds blocks of e-mail header text on OCR'd pages and splits the recipient text inside them into
 * an address and up to five name parts. Execute runs two linked locators, stored by id and
 * resolved through the static GetLocator event or LocatorsCollection. It pairs their sorted start
 * and end hits into vertical bands and gathers the OCR words inside each band. Those words are cut
 * into MailPart groups at ';', '>' and colon label words, then classified by CheckMailPartType,
 * split by type, and filtered or reshaped by the Ignore, Merge and Partial flags.
 * GenerateResultAlternative maps each string back to OCR words so every result carries positions.
 * Execute returns null on every path, so output is read from Results; SaveToXml and LoadFromXml
 * persist the link ids and flags.
 */
using System.Text.RegularExpressions;
using System.Xml;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
/// Locator whose output is a list of recipient results, built from the region between the hits of
/// two other locators; those locators are referenced by id, not held directly.
/// </summary>
[Serializable]
public class MailHeaderLocator : FormatLocator, IMailHeaderLocator
{
    /// <summary>
    /// Id of the locator whose hits mark the top of each header block; while it stays unset,
    /// LocatorTableStart returns null.
    /// </summary>
    protected Guid locatorTableStartId = new Guid();

    /// <summary>
    /// Id of the locator whose hits mark the bottom of each header block; handled the same way as
    /// the start id.
    /// </summary>
    protected Guid locatorTableEndId = new Guid();

    /// <summary>
    /// Vertical band on one page in the units of OcrLine.Top, with the code using 0 as the page top
    /// and 1 as the page bottom; Execute collects words whose bottom edge falls strictly inside it.
    /// </summary>
    private struct HeaderBlock
    {
        internal int PageIndex { get; set; }

        internal double Top { get; set; }

        internal double Bottom { get; set; }
    }

    /// <summary>
    /// When MergeMidParts is on, a third name part containing '/' is dropped instead of merged;
    /// defaults to true until LoadFromXml overwrites it.
    /// </summary>
    public bool IgnoreMidPartSlash { get; set; } = true;

    public override LocatorTypes LocatorType => LocatorTypes.MailHeader;
    /// <summary>
    /// Optional resolver for locator ids; when a handler is attached, the LocatorTableStart and
    /// LocatorTableEnd getters call it instead of LocatorsCollection. With several handlers,
    /// invoking the multicast Func returns only the last handler's result.
    /// </summary>
    public static event Func<Guid, ILocator>? GetLocator;

    /// <summary>
    /// Creates the six output field definitions with ids that are fixed for every instance, and
    /// sets MaxHeaderHeight to 30, which Execute reads as 0.30 of the page height.
    /// </summary>
    public MailHeaderLocator() : base()
    {
        Fields = new List<ILocatorField>
        {
            new MailHeaderLocatorField()
            {
                Id = new Guid("69DD1B64-E634-44B2-863E-F243DE7EC422"),
                Name = "MailAddress",
            },
            new MailHeaderLocatorField()
            {
                Id = new Guid("F9A03E74-7715-4274-8B4D-79222A770244"),
                Name = "NamePart1",
            },
            new MailHeaderLocatorField()
            {
                Id = new Guid("7BB06D86-C793-4FEF-A067-065A4FB570DB"),
                Name = "NamePart2",
            },
            new MailHeaderLocatorField()
            {
                Id = new Guid("AB1245BB-9BD0-407D-BDF6-6AB231F89373"),
                Name = "NamePart3",
            },
            new MailHeaderLocatorField()
            {
                Id = new Guid("D0AAF31E-752E-452D-84A0-C40C18C487C0"),
                Name = "NamePart4",
            },
            new MailHeaderLocatorField()
            {
                Id = new Guid("8FC45E63-186A-454F-B09F-6EA11BEE4D55"),
                Name = "NamePart5",
            },
        };
        MaxHeaderHeight = 30;
    }

    /// <summary>
    /// When set, Execute records one placeholder result per band (a single word covering the band's
    /// height) instead of parsing recipients, then returns at once.
    /// </summary>
    public bool ShowBlocksOnly { get; set; }

    public bool IgnoreAddressNoDot { get; set; }

    /// <summary>
    /// Cuts NamePart1 and NamePart2 at the first "namens" or "on behalf" through CleanOnBehalfOf.
    /// </summary>
    public bool IgnoreOnBehalfOf { get; set; }

    /// <summary>
    /// Removes a trailing bracketed suffix from NamePart1 and NamePart2, e.g. "Doe (Sales)" becomes
    /// "Doe".
    /// </summary>
    public bool IgnoreParenthesis { get; set; }

    /// <summary>
    /// Marks a part Unknown when NamePart1 has only uppercase letters, whitespace and '-', e.g.
    /// "SALES-TEAM"; a '.' or digit keeps it.
    /// </summary>
    public bool IgnoreNameAllCaps { get; set; }

    /// <summary>
    /// Joins NamePart2, and any lowercase-only NamePart3 or NamePart4, into NamePart1.
    /// </summary>
    public bool MergeNameParts { get; set; }

    /// <summary>
    /// Joins the fourth or fifth name part into the third with ", ", subject to IgnoreMidPartSlash.
    /// </summary>
    public bool MergeMidParts { get; set; }

    /// <summary>
    /// Keeps only the text before '@' in MailAddress and NamePart1.
    /// </summary>
    public bool PartialAddressOnly { get; set; }

    /// <summary>
    /// Height limit in percent of a page; Execute skips a band taller than MaxHeaderHeight / 100.
    /// For example, 30 rejects a band from 0.10 to 0.45, whose height is 0.35.
    /// </summary>
    public int MaxHeaderHeight { get; set; }

    /// <summary>
    /// The setter ignores an empty id, so this property can never clear the link; an empty id read
    /// by LoadFromXml therefore leaves the current value in place. Only assigning null to
    /// LocatorTableStart clears it.
    /// </summary>
    public Guid LocatorTableStartId
    {
        get { return this.locatorTableStartId; }
        set
        {
            if (!value.Equals(Guid.Empty))
            {
                this.locatorTableStartId = value;
            }
        }
    }

    /// <summary>
    /// Resolves the start locator on every access: null when no id is set, otherwise the GetLocator
    /// handler's answer, or LocatorsCollection's lookup when no handler is attached.
    /// </summary>
    public ILocator LocatorTableStart
    {
        get
        {
            if (locatorTableStartId.Equals(Guid.Empty))
                return null;

            if (GetLocator != null)
                return GetLocator(LocatorTableStartId);

            return LocatorsCollection.GetItem(locatorTableStartId);
        }
        // Stores only the locator's Id, and null resets the field directly, bypassing the id
        // property's guard against empty values.
        set
        {
            if (value == null)
            {
                locatorTableStartId = Guid.Empty;
                return;
            }

            locatorTableStartId = value.Id;
        }
    }

    /// <summary>
    /// Same rules as LocatorTableStartId: empty values are ignored by this setter.
    /// </summary>
    public Guid LocatorTableEndId
    {
        get { return this.locatorTableEndId; }
        set
        {
            if (!value.Equals(Guid.Empty))
            {
                this.locatorTableEndId = value;
            }
        }
    }

    /// <summary>
    /// Resolved exactly like LocatorTableStart, using the end id.
    /// </summary>
    public ILocator LocatorTableEnd
    {
        get
        {
            if (locatorTableEndId.Equals(Guid.Empty))
                return null;

            if (GetLocator != null)
                return GetLocator(LocatorTableEndId);

            return LocatorsCollection.GetItem(locatorTableEndId);
        }
        set
        {
            if (value == null)
            {
                locatorTableEndId = Guid.Empty;
                return;
            }

            locatorTableEndId = value.Id;
        }
    }


    /// <summary>
    /// True only when the recognition engine settings are the Abbyy engine type; the cast throws
    /// when OcrSettings is not a BaseRecognitionSettings.
    /// </summary>
    public override bool IsRecognitionAbbyy => (((BaseRecognitionSettings)OcrSettings)
        .RecogEngineSettings is OcrEngineAbbyySettings);

    public override string RecogProfileName => OcrSettings.Name;

    /// <summary>
    /// Filled with the six fields by the constructor; UnStoreItems and UpdateFromStored enumerate
    /// it as MailHeaderLocatorField, so every entry must be of that type.
    /// </summary>
    public List<ILocatorField> Fields { get; set; }

    /// <summary>
    /// Replaced with a new list on each Execute call, so earlier results are discarded. It gets one
    /// entry per recipient, plus a follow-on entry whenever a value's words wrap onto a second OCR
    /// line.
    /// </summary>
    public List<IMailHeaderLocatorResult> Results { get; set; }

    /// <summary>
    /// Returns only the alternatives from reader.SearchRegex for this locator's Patterns, Region
    /// and IgnoreEmptyAlternatives, discarding the second tuple item.
    /// </summary>
    private List<IAlternative> PerformSearch(Enterprise.Activities.Extraction.BaseTextReader reader, string sFileName, int alreadyFound)
    {
        (var alternatives, var m) = reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives);

        return alternatives;
    }

    /// <summary>
    /// Handles each file on its own: it finds start and end lines, builds bands, extracts words,
    /// splits them into recipient parts, then cleans those parts and appends them to Results. An
    /// exception inside one file is caught there, keeping whatever that file already added. A null
    /// list from either boundary locator, or ShowBlocksOnly, ends the whole call before later
    /// files.
    /// </summary>
    public override List<IAlternative>? Execute(List<string> targetText, List<WorkflowDocument> files, int processId,
        IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false,
        string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
    {
        progress.Report(new ProgressMessage("Executing MailHeader locator: " + Name, processId, ProgressTypes.Normal));
        // Results is reset here, so callers must read it after this call and before the next one.
        Results = new List<IMailHeaderLocatorResult>();

        foreach (WorkflowDocument file in files)
        {
            try
            {
                // Passing a one-element list makes the boundary locators search only the current
                // file.
                List<WorkflowDocument> fileList = new List<WorkflowDocument>() {file};
                
                // Requires a start locator id to be set; stopOnFirst is false so that every start
                // line on every page comes back.
                List<IAlternative>? tableStarts = LocatorTableStart.Execute(targetText, fileList, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);
                if (tableStarts == null) return null;

                // Same call for the end locator; its hits must line up one for one with the start
                // hits.
                List<IAlternative>? tableEnds = LocatorTableEnd.Execute(targetText, fileList, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

                if (tableEnds == null) return null;

                // Group per page and remove duplicates on the same line
                tableStarts = tableStarts.GroupBy(x => new { x.PageIndex, x.Line.Top }).Select(g => g.First()).OrderBy(p => p.PageIndex).ThenBy(p => p.Line.Top).ToList();
                // Sorting both lists by page and then by top is what lets the loop below pair the
                // i-th start with the i-th end.
                tableEnds = tableEnds.GroupBy(x => new { x.PageIndex, x.Line.Top }).Select(g => g.First()).OrderBy(p => p.PageIndex).ThenBy(p => p.Line.Top).ToList();
                // Uses the OCR result of the first media item whose ProfileId matches
                // OcrSettingsId; if none matches, First throws and the per-file catch skips this
                // file.
                OcrResult? result = file.Media[0].OcrResults.First(p => OcrSettingsId == p.ProfileId);
                List<HeaderBlock> headerBlocks = new List<HeaderBlock>();
                // Pairs by index, so starts and ends must match in count and order. Surplus ends
                // are never visited, and a surplus start makes tableEnds[i] throw, which ends this
                // file.
                for (int i = 0; i < tableStarts.Count; i++)
                {
                    IAlternative altStart = tableStarts[i];
                    IAlternative altEnd = tableEnds[i];

                    // For a same-page pair, the 0.001 margins offset the strict comparisons used
                    // later. For a start top of 0.20 and an end top of 0.32, the band runs from
                    // 0.199 to 0.321, taking the start line's words and excluding most of the end
                    // line's words.
                    if (altStart.Line.PageIndex == altEnd.Line.PageIndex)
                    {
                        headerBlocks.Add(new HeaderBlock()
                        {
                            PageIndex = altStart.Line.PageIndex,
                            Top = altStart.Line.Top - .001,
                            Bottom = altEnd.Line.Top + .001
                        });
                    }
                    else
                    {
                        // When the pair crosses a page break, the band is split into the rest of
                        // the start page (down to 1) and the top of the end page (from 0). Pages
                        // between them get no band.
                        headerBlocks.Add(new HeaderBlock()
                        {
                            PageIndex = altStart.Line.PageIndex,
                            Top = altStart.Line.Top - .001,
                            Bottom = 1
                        });

                        headerBlocks.Add(new HeaderBlock()
                        {
                            PageIndex = altEnd.Line.PageIndex,
                            Top = 0,
                            Bottom = altEnd.Line.Top,
                        });
                    }
                }

                if (ShowBlocksOnly)
                {
                    foreach (var headerBlock in headerBlocks)
                    {
                        // Each placeholder has one word of width 1 whose Top and Height equal the
                        // band, so only its geometry carries meaning.
                        Results.Add(new MailHeaderLocatorResult
                        {
                            MailAddress = new Alternative() { PageIndex = headerBlock.PageIndex, line = new OcrLine
                            {
                                PageIndex =  headerBlock.PageIndex,
                                Words = new List<OcrWord>()
                                {
                                    new OcrWord()
                                    {
                                        Text = "test",
                                        PageIndex = headerBlock.PageIndex,
                                        Top = headerBlock.Top,
                                        Height = headerBlock.Bottom - headerBlock.Top,
                                        Width = 1,
                                    }
                                },
                            }},
                        });
                    }
                    // Leaves Execute entirely, so files after the first are not processed in this
                    // mode.
                    return null;
                }
                
                foreach (HeaderBlock headerBlock in headerBlocks)
                {
                    // Each half of a cross-page band is measured on its own. A start at 0.80 gives
                    // a first half 0.201 tall, which is under the 0.30 default and so kept.
                    if (headerBlock.Bottom - headerBlock.Top > (MaxHeaderHeight / 100f))
                        continue;

                    // Sorting by top and then by left puts words in reading order, which the
                    // splitting below depends on; the band's PageIndex must index result.Pages.
                    List<OcrWord> words = result.Pages[headerBlock.PageIndex].Words.OrderBy(p => p.Top).ThenBy(p => p.Left).ToList();

                    List<OcrWord> tmp = new List<OcrWord>();

                    foreach (OcrWord word in words)
                    {
                        // Only the bottom edge decides membership, so a tall word that begins
                        // above the band still counts.
                        if (word.Bottom > headerBlock.Top && word.Bottom < headerBlock.Bottom)
                        {
                            tmp.Add(word);
                        }
                    }

                    // take the word that says 'sent'
                    // and we've got the middle
                    // from middle-linewidth to middle-linewidth is a no-go
                    OcrWord sent = tmp.FirstOrDefault(p => p.Top > headerBlock.Top && p.Bottom < headerBlock.Bottom && (
                        p.Text.ToLower().Contains("sent") || 
                        p.Text.ToLower().Contains("verzonden") || 
                        Regex.Match(p.Text, @"\d{1,2}[:]\d{2}.*", RegexOptions.None, TimeSpan.FromMilliseconds(Brateria.Enterprise.Common.Global.RegexTimeout)).Success));

                    // Every word whose box straddles the vertical middle of the matched word is
                    // removed, which takes out the whole sent or date line. Example: for a match
                    // spanning 0.40 to 0.42 the middle is 0.41, so a word from 0.405 to 0.418
                    // goes.
                    if (sent != null)
                    {
                        double middle = (sent.Top + sent.Bottom) / 2.0;

                        // Runs backwards so RemoveAt does not shift entries that are still to be
                        // checked.
                        for (int i = tmp.Count - 1; i >= 0; i--)
                        {
                            if (tmp[i].Top < middle && tmp[i].Bottom > middle)
                                tmp.RemoveAt(i);
                        }
                    }

                    // Words containing ':' act as field labels; they decide where a new recipient
                    // part begins on a line.
                    List<OcrWord> marker = new List<OcrWord>();
                    int tmpCount = tmp.Count;

                    for (int i = 0; i < tmpCount; i++)
                    {
                        if (tmp[i].Text.Contains(":"))
                        {
                            marker.Add(tmp[i]);
                        }
                    }

                    // Ordering by Left makes the lookup below find the leftmost label on a line
                    // first.
                    marker = marker.OrderBy(p => p.Left).ToList();

                    // The joined text is used only to skip bands that hold no visible words.
                    string s = string.Join(" ", tmp.Select(p => p.Text));

                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        List<MailPart> mailParts = new List<MailPart>();
                        MailPart mailPart = new MailPart();

                        foreach (OcrWord word in tmp)
                        {
                            if (word.Text.Contains(';') || word.Text.Contains(">"))
                            {
                                if (mailPart.Words.Any())
                                    mailParts.Add(mailPart);

                                mailPart = new MailPart();
                            }
                            else
                            {
                                // Matches a label whose vertical midpoint lies within this word's
                                // top and bottom, i.e. a label on the same text line.
                                OcrWord? m = marker.FirstOrDefault(p => ((p.Bottom + p.Top) / 2.0) > word.Top && ((p.Bottom + p.Top) / 2.0) < word.Bottom);

                                if (m != null)
                                {
                                    // at least part of it is leftside
                                
                                    if (m.Left <  word.Left)
                                    {
                                        if (mailPart.Words.Any())
                                            mailParts.Add(mailPart);

                                        mailPart = new MailPart();
                                    
                                        // OcrWord is a reference type here, so rewriting ':' to
                                        // ';' in the other labels on this line also changes those
                                        // same words in tmp. That turns them into part separators
                                        // when the loop reaches them, and removing them stops a
                                        // second new part from opening on this line.
                                        marker.Remove(m);
                                        marker.Where(p => ((p.Bottom + p.Top) / 2.0) > m.Top && ((p.Bottom + p.Top) / 2.0) < m.Bottom).ToList().ForEach(p => p.Text = p.Text.Replace(":", ";"));
                                        marker.RemoveAll(p => ((p.Bottom + p.Top) / 2.0) > m.Top && ((p.Bottom + p.Top) / 2.0) < m.Bottom);
                                    
                                        // A comma left over from the previous entry is not allowed
                                        // to start a new part.
                                        if (!mailPart.Words.Any() && word.Text.StartsWith(","))
                                            continue;

                                        // A clone is edited so that stripping quotes does not
                                        // change the page's OCR words.
                                        OcrWord wordClone = ObjectCopier.Clone(word);
                                        wordClone.Text = word.Text.Replace("\"", "").Replace("'", "");
                                        
                                        if (!string.IsNullOrWhiteSpace(wordClone.Text))
                                            mailPart.Words.Add(wordClone);
                                    }
                                }
                                else if (!word.Text.Contains(':'))
                                {
                                    if (!mailPart.Words.Any() && word.Text.StartsWith(","))
                                        continue;

                                    OcrWord wordClone = ObjectCopier.Clone(word);
                                    wordClone.Text = word.Text.Replace("\"", "").Replace("'", "");
                                    
                                    if (!string.IsNullOrWhiteSpace(wordClone.Text))
                                        mailPart.Words.Add(wordClone);
                                }
                            }
                        }

                        // Flushes the last part, because a part is otherwise added only when a
                        // separator or label closes it.
                        if (mailPart.Words.Any())
                            mailParts.Add(mailPart);

                        foreach (MailPart mailHeader in mailParts)
                        {
                            // Classification runs on the space-joined text, so OCR tokens such as
                            // "<" count as their own words.
                            mailHeader.MailPartType = CheckMailPartType(string.Join(" ", mailHeader.Words.Select(p => p.Text)));
                        }

                        foreach (MailPart mailHeader in mailParts)
                        {
                            try
                            {
                                string s2 = string.Join(" ", mailHeader.Words.Select(p => p.Text));
                                // Each case splits the part by its type. Any exception, such as
                                // too few comma pieces, falls to the catch below and turns the
                                // part Unknown instead of aborting the band.
                                switch (mailHeader.MailPartType)
                                {
                                    case MailPartTypes.AddressOnly:
                                    {
                                        // Takes the text after the last '<' as the address.
                                        mailHeader.MailAddress = s2.Split('<')[^1].Trim();
                                        break;
                                    }
                                    case MailPartTypes.DoubleAddress:
                                    {
                                        // With two addresses, the text before the first '<'
                                        // (itself an address) becomes NamePart1 and the text after
                                        // the last '<' becomes MailAddress.
                                        string[] parts = s2.Split('<');
                                        mailHeader.MailAddress = parts[^1].Trim();
                                        mailHeader.NamePart1 = parts[0].Trim();
                                        break;
                                    }
                                    case MailPartTypes.SingleNameAddress:
                                    {
                                        string[] parts = s2.Split('<');
                                        mailHeader.MailAddress = parts[^1].Trim();
                                        mailHeader.NamePart1 = parts[0].Trim();
                                        break;
                                    }
                                    case MailPartTypes.DoubleNameAddress:
                                    {
                                        string[] parts = s2.Split('<');
                                        mailHeader.MailAddress = parts[^1].Trim();
                                        string[] parts2 = parts.First().Split(',');
                                        mailHeader.NamePart1 = parts2[0].Trim();
                                        mailHeader.NamePart2 = parts2[1].Trim();
                                        break;
                                    }
                                    case MailPartTypes.MultiNameAddress:
                                    {
                                        string[] parts = s2.Split('<');
                                        mailHeader.MailAddress = parts[^1].Trim();
                                        // Comma pieces beyond the fifth are ignored.
                                        string[] parts2 = parts.First().Split(',');
                                        mailHeader.NamePart1 = parts2[0].Trim();
                                        mailHeader.NamePart2 = parts2[1].Trim();
                                        if (parts2.Length > 2) mailHeader.NamePart3 = parts2[2].Trim();
                                        if (parts2.Length > 3) mailHeader.NamePart4 = parts2[3].Trim();
                                        if (parts2.Length > 4) mailHeader.NamePart5 = parts2[4].Trim();
                                        break;
                                    }
                                    case MailPartTypes.SingleNameOnly:
                                    {
                                        mailHeader.NamePart1 = s2.Trim();
                                        break;
                                    }
                                    case MailPartTypes.DoubleNameOnly:
                                    {
                                        mailHeader.NamePart1 = s2.Split(",")[0].Trim();
                                        mailHeader.NamePart2 = s2.Split(",")[1].Trim();
                                        break;
                                    }
                                    case MailPartTypes.MultiNameOnly:
                                    {
                                        // RemoveEmptyEntries drops empty pieces such as in
                                        // "Doe,,J."; if fewer than two remain, parts2[1] throws
                                        // and the part becomes Unknown.
                                        string[] parts2 = s2.Split(",", StringSplitOptions.RemoveEmptyEntries);
                                        mailHeader.NamePart1 = parts2[0].Trim();
                                        mailHeader.NamePart2 = parts2[1].Trim();
                                        if (parts2.Length > 2) mailHeader.NamePart3 = parts2[2].Trim();
                                        if (parts2.Length > 3) mailHeader.NamePart4 = parts2[3].Trim();
                                        if (parts2.Length > 4) mailHeader.NamePart5 = parts2[4].Trim();
                                        break;
                                    }
                                    case MailPartTypes.Unknown:
                                        // Inside the switch, continue moves on to the next part,
                                        // so Unknown parts are left untouched here.
                                        continue;
                                    default: 
                                        // Any type added to MailPartTypes without a case here
                                        // becomes Unknown through the catch below.
                                        throw new Exception("Unhandled MailPartType: " + mailHeader.MailPartType);
                                }
                            }
                            catch (Exception)
                            {
                                mailHeader.MailPartType = MailPartTypes.Unknown;
                            }
                        }

                        // Filters run in a fixed order, and each may turn the part Unknown without
                        // stopping the later steps for it. All Unknown parts are removed together
                        // afterwards.
                        foreach (MailPart mailHeader in mailParts.Where(p => p.MailPartType != MailPartTypes.Unknown))
                        {
                            try
                            {
                                // A part with neither an address nor a first name part cannot
                                // produce a result.
                                if (string.IsNullOrWhiteSpace(mailHeader.MailAddress) && string.IsNullOrWhiteSpace(mailHeader.NamePart1))
                                {
                                    mailHeader.MailPartType = MailPartTypes.Unknown;
                                }
                                
                                if (IgnoreAddressNoDot && !string.IsNullOrWhiteSpace(mailHeader.MailAddress) && !mailHeader.MailAddress.Split('@')[0].Contains('.'))
                                {
                                    mailHeader.MailPartType = MailPartTypes.Unknown;
                                }

                                if (IgnoreNameAllCaps && !string.IsNullOrWhiteSpace(mailHeader.NamePart1))
                                {
                                    if (mailHeader.NamePart1.All(p => char.IsUpper(p) || char.IsWhiteSpace(p) || p == '-'))
                                        mailHeader.MailPartType = MailPartTypes.Unknown;   
                                }

                                #region IgnoreOnBehalfOf
                                if (IgnoreOnBehalfOf)
                                {
                                    mailHeader.NamePart1 = CleanOnBehalfOf(mailHeader.NamePart1);
                                    mailHeader.NamePart2 = CleanOnBehalfOf(mailHeader.NamePart2);
                                }
                                #endregion

                                #region IgnoreParenthesis
                                if (IgnoreParenthesis)
                                {
                                    // Cuts at the last '(' only when the trimmed text ends in ')';
                                    // without any '(' the text is kept.
                                    if (!string.IsNullOrWhiteSpace(mailHeader.NamePart1) && mailHeader.NamePart1.Trim().Last() == ')')
                                    {
                                        int ix = mailHeader.NamePart1.LastIndexOf("(");
                                        if (ix >= 0)
                                        {
                                            mailHeader.NamePart1 = mailHeader.NamePart1.Substring(0, ix).Trim();
                                        }
                                    }

                                    if (!string.IsNullOrWhiteSpace(mailHeader.NamePart2) && mailHeader.NamePart2.Trim().Last() == ')')
                                    {
                                        int ix = mailHeader.NamePart2.LastIndexOf("(");
                                        if (ix >= 0)
                                        {
                                            mailHeader.NamePart2 = mailHeader.NamePart2.Substring(0, ix).Trim();
                                        }
                                    }
                                }
                                #endregion
                                // Example: NamePart1 "Doe", NamePart2 "J." and NamePart3 "van"
                                // become NamePart1 "Doe J. van". An uppercase NamePart4 moves up
                                // into the third slot only when NamePart3 is null.
                                if (MergeNameParts && !string.IsNullOrWhiteSpace(mailHeader.NamePart1) && !string.IsNullOrWhiteSpace(mailHeader.NamePart2))
                                {
                                    mailHeader.NamePart1 = mailHeader.NamePart1 + " " + mailHeader.NamePart2;
                                    mailHeader.NamePart2 = null;
                                    
                                    if (!string.IsNullOrWhiteSpace(mailHeader.NamePart3))
                                    {
                                        if (!mailHeader.NamePart3.Any(p => char.IsUpper(p)))
                                        {
                                            mailHeader.NamePart1 = mailHeader.NamePart1 + " " + mailHeader.NamePart3; 
                                            mailHeader.NamePart3 = null;
                                        }
                                    }
                                    if (!string.IsNullOrWhiteSpace(mailHeader.NamePart4) && !mailHeader.NamePart4.Any(p => char.IsUpper(p)))
                                    {
                                        mailHeader.NamePart1 = mailHeader.NamePart1 + " " + mailHeader.NamePart4; 
                                        mailHeader.NamePart4 = null;
                                    }
                                    else
                                    {
                                        if (mailHeader.NamePart3 == null)
                                        {
                                            mailHeader.NamePart3 = mailHeader.NamePart4;
                                            mailHeader.NamePart4 = null;
                                        }
                                    }
                                }

                                #region MergeMidParts
                                // Example: NamePart3 "Sales" and NamePart4 "EMEA" become "Sales,
                                // EMEA", and NamePart5 then moves into the fourth slot. A part 3
                                // ending in ',' is joined with a space only.
                                if (MergeMidParts)
                                {
                                    if (!string.IsNullOrWhiteSpace(mailHeader.NamePart3))
                                    {
                                        if (IgnoreMidPartSlash && mailHeader.NamePart3.Contains("/"))
                                        {
                                            mailHeader.NamePart3 = null;
                                        }
                                        else
                                        {
                                            if (string.IsNullOrWhiteSpace(mailHeader.NamePart4))
                                            {
                                                // merge part 3 and 5 together in this case
                                                if (!string.IsNullOrWhiteSpace(mailHeader.NamePart5) && !mailHeader.NamePart5.Any(p => p == '/'))
                                                {
                                                    mailHeader.NamePart3 = mailHeader.NamePart3 + (mailHeader.NamePart3.EndsWith(',') ? " " : ", ") + mailHeader.NamePart5;
                                                    mailHeader.NamePart5 = null;
                                                }
                                            }
                                            else if (!mailHeader.NamePart4.Any(p => p == '/'))
                                            {
                                                mailHeader.NamePart3 = mailHeader.NamePart3 + (mailHeader.NamePart3.EndsWith(',') ? " " : ", ") + mailHeader.NamePart4;
                                                mailHeader.NamePart4 = null;
                                            }
                                            
                                            if (mailHeader.NamePart4 == null)
                                            {
                                               mailHeader.NamePart4 = mailHeader.NamePart5;
                                               mailHeader.NamePart5 = null;
                                            }
                                        }
                                    }
                                }
                                #endregion

                                #region PartialAddressOnly
                                if (PartialAddressOnly)
                                {
                                    if (!string.IsNullOrWhiteSpace(mailHeader.MailAddress))
                                    {
                                        mailHeader.MailAddress = mailHeader.MailAddress.Split('@')[0].Trim();
                                    }

                                    if (!string.IsNullOrWhiteSpace(mailHeader.NamePart1))
                                    {
                                        mailHeader.NamePart1 = mailHeader.NamePart1.Split('@')[0].Trim();
                                    }
                                }
                                #endregion

                                // A first name part of digits only, such as "12345", is treated as
                                // noise and drops the part.
                                if (!string.IsNullOrWhiteSpace(mailHeader.NamePart1))
                                {
                                    if (mailHeader.NamePart1.All(char.IsDigit))
                                    {
                                        mailHeader.MailPartType = MailPartTypes.Unknown;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                mailHeader.MailPartType = MailPartTypes.Unknown;
                            }
                        }

                        // Drops every part marked Unknown by classification, splitting or any
                        // filter above.
                        mailParts.RemoveAll(p => p.MailPartType == MailPartTypes.Unknown);

                        // now that some parts (bad results) have been cleaned out 
                        // we're probably in a better position to add definitive results to our output 

                        foreach (MailPart mailHeader in mailParts.Where(p => p.MailPartType != MailPartTypes.Unknown))
                        {
                            // resultsPart2 is created only when some value's words wrap onto a
                            // second line; it then collects the second halves of all values of
                            // this part.
                            MailHeaderLocatorResult results = new MailHeaderLocatorResult();
                            MailHeaderLocatorResult? resultsPart2 = null;
                            
                            // Joined without spaces so GenerateResultAlternative can locate values
                            // by character offset after removing their spaces.
                            string lineText = string.Join("", mailHeader.Words.Select(p => p.Text));
                            
                            if (!string.IsNullOrWhiteSpace(mailHeader.MailAddress))
                            {
                                (IAlternative firstPart, IAlternative secondPart) tmpResult = this.GenerateResultAlternative(mailHeader.MailAddress, mailHeader.Words, lineText, true);

                                results.MailAddress = tmpResult.firstPart;
                                
                                if (tmpResult.secondPart != null)
                                {
                                    // ??= keeps a single follow-on result shared by all values of
                                    // this part.
                                    resultsPart2 ??= new MailHeaderLocatorResult();
                                    resultsPart2.MailAddress = tmpResult.secondPart;
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(mailHeader.NamePart1))
                            {
                                (IAlternative firstPart, IAlternative secondPart) tmpResult = this.GenerateResultAlternative(mailHeader.NamePart1, mailHeader.Words, lineText);

                                results.NamePart1 = tmpResult.firstPart;
                                
                                if (tmpResult.secondPart != null)
                                {
                                    resultsPart2 ??= new MailHeaderLocatorResult();
                                    resultsPart2.NamePart1 = tmpResult.secondPart;
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(mailHeader.NamePart2))
                            {
                                (IAlternative firstPart, IAlternative secondPart) tmpResult = this.GenerateResultAlternative(mailHeader.NamePart2, mailHeader.Words, lineText);

                                results.NamePart2 = tmpResult.firstPart;
                                
                                if (tmpResult.secondPart != null)
                                {
                                    resultsPart2 ??= new MailHeaderLocatorResult();
                                    resultsPart2.NamePart2 = tmpResult.secondPart;
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(mailHeader.NamePart3))
                            {
                                (IAlternative firstPart, IAlternative secondPart) tmpResult = this.GenerateResultAlternative(mailHeader.NamePart3, mailHeader.Words, lineText);

                                results.NamePart3 = tmpResult.firstPart;
                                
                                if (tmpResult.secondPart != null)
                                {
                                    resultsPart2 ??= new MailHeaderLocatorResult();
                                    resultsPart2.NamePart3 = tmpResult.secondPart;
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(mailHeader.NamePart4))
                            {
                                (IAlternative firstPart, IAlternative secondPart) tmpResult = this.GenerateResultAlternative(mailHeader.NamePart4, mailHeader.Words, lineText);

                                results.NamePart4 = tmpResult.firstPart;
                                
                                if (tmpResult.secondPart != null)
                                {
                                    resultsPart2 ??= new MailHeaderLocatorResult();
                                    resultsPart2.NamePart4 = tmpResult.secondPart;
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(mailHeader.NamePart5))
                            {
                                (IAlternative firstPart, IAlternative secondPart) tmpResult = this.GenerateResultAlternative(mailHeader.NamePart5, mailHeader.Words, lineText);

                                results.NamePart5 = tmpResult.firstPart;
                                
                                if (tmpResult.secondPart != null)
                                {
                                    resultsPart2 ??= new MailHeaderLocatorResult();
                                    resultsPart2.NamePart5 = tmpResult.secondPart;
                                }
                            }
                            
                            // The follow-on result is added straight after its main result, so the
                            // two stay adjacent in Results.
                            Results.Add(results);

                            if (resultsPart2 != null)
                                Results.Add(resultsPart2);
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
        }
        // Every path returns null; callers read the output from Results.
        return null;
    }

    /// <summary>
    /// Cuts the string at the first case-insensitive "namens", then at the first "on behalf", then
    /// trims. Example: "Doe J. on behalf of Sales" becomes "Doe J.". Null or whitespace input is
    /// returned unchanged.
    /// </summary>
    private string CleanOnBehalfOf(string s)
    {
        if (!string.IsNullOrWhiteSpace(s))
        {
            int ix = s.ToLower().IndexOf("namens");
            if (ix >= 0)
            {
                s = s.Substring(0, ix);
            }

            ix = s.ToLower().IndexOf("on behalf");
            if (ix >= 0)
            {
                s = s.Substring(0, ix);
            }

            s = s.Trim();
        }

        return s;
    }

    private (IAlternative? firstPart, IAlternative? secondPart) GenerateResultAlternative(string value, List<OcrWord> words, string? sLine, bool skipFirstMatch = false)
    {
        // A value that is not found gives -1, so collection starts at the first word.
        int startIndex = skipFirstMatch ? sLine.LastIndexOf(value.Replace(" ", "")) : sLine.IndexOf(value.Replace(" ", ""));
        
        Alternative? result = null;
        Alternative? result2 = null;
        
        OcrLine? line = new OcrLine { Words = new List<OcrWord>() };
        value = value.Replace(" ", "");
        
        int pos = 0;
        foreach (OcrWord word in words)
        {
            if (startIndex <= pos && !word.Text.Equals(">"))
            {
                if (line.Words.Any() && line.Words[0].Top != word.Top)
                {
                    result = new Alternative { Line = line, Value = line.Text, Confidence = 100 };
                    line = new OcrLine { Words = new List<OcrWord>() { word } };
                }
                else
                {
                    line.Words.Add(word);
                }
            }

            // pos becomes the start offset of the next word; this works because sLine is the same
            // words joined without separators.
            pos += word.Text.Length;

            // After a wrap, matching compares both lines together, so the loop runs until the text
            // across both lines equals the value.
            if (result != null)
            {
                var s = result.Line.Words.Union(line.Words);

                if (!string.Join("", s.Select(p => p.Text)).Replace(",", "").Equals(value.Replace("<", "").Replace(",", "")))
                    continue;

                break;
            }

            if (string.Join("", line.Words.Select(p => p.Text)).Replace(",", "").Equals(value.Replace("<", "").Replace(",", "")))
                break;
        }

        // Without a wrap the single collected line is the only alternative; otherwise the open
        // line becomes the second alternative.
        if (result == null)
        {
            result = new Alternative { Line = line, Value = line.Text, Confidence = 100 };
        }
        else
        {
            result2 = new Alternative { Line = line, Value = line.Text, Confidence = 100 };
        }

        return (result, result2);
    }

    private MailPartTypes CheckMailPartType(string part)
    {
        try
        {
            if (part.Contains("<"))
            {
                if (part.Split('@').Length > 2)
                    return MailPartTypes.DoubleAddress;

                string[] firstSplit = part.Split('<');

                if (firstSplit.Length == 1)
                    return MailPartTypes.AddressOnly;

                string[] secondSplit = firstSplit[0].Split(',');

                if (secondSplit.Length == 1)
                    return MailPartTypes.SingleNameAddress;
                if (secondSplit.Length == 2)
                    return MailPartTypes.DoubleNameAddress;
                if (secondSplit.Length > 2)
                    return MailPartTypes.MultiNameAddress;
            }
            else
            {
                string[] split = part.Split(',');

                if (split.Length == 1)
                    return MailPartTypes.SingleNameOnly;

                if (split.Length == 2)
                    return MailPartTypes.DoubleNameOnly;

                if (split.Length > 2)
                    return MailPartTypes.MultiNameOnly;
            }
        }
        catch (Exception)
        {
        }

        return MailPartTypes.Unknown;
    }
    
    /// <summary>
    /// Appends one child element per link id and per persisted flag to the base element; booleans
    /// are written with bool.ToString, as "True" or "False". LoadFromXml reads them back by the
    /// same element names.
    /// </summary>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xnMain = base.SaveToXml(xml);

        XmlElement locatorTableStartId = xml.CreateElement("LocatorTableStartId");
        locatorTableStartId.InnerText = LocatorTableStartId.ToString();
        xnMain.AppendChild(locatorTableStartId);

        locatorTableStartId = xml.CreateElement("LocatorTableEndId");
        locatorTableStartId.InnerText = LocatorTableEndId.ToString();
        xnMain.AppendChild(locatorTableStartId);
        
        XmlElement ignoreAddressNoDot = xml.CreateElement("IgnoreAddressNoDot");
        ignoreAddressNoDot.InnerText = IgnoreAddressNoDot.ToString();
        xnMain.AppendChild(ignoreAddressNoDot);

        XmlElement ignoreOnBehalfOf = xml.CreateElement("IgnoreOnBehalfOf");
        ignoreOnBehalfOf.InnerText = IgnoreOnBehalfOf.ToString();
        xnMain.AppendChild(ignoreOnBehalfOf);

        XmlElement ignoreParenthesis = xml.CreateElement("IgnoreParenthesis");
        ignoreParenthesis.InnerText = IgnoreParenthesis.ToString();
        xnMain.AppendChild(ignoreParenthesis);

        XmlElement ignoreNameAllCaps = xml.CreateElement("IgnoreNameAllCaps");
        ignoreNameAllCaps.InnerText = IgnoreNameAllCaps.ToString();
        xnMain.AppendChild(ignoreNameAllCaps);

        XmlElement ignoreMidPartSlash = xml.CreateElement("IgnoreMidPartSlash");
        ignoreMidPartSlash.InnerText = IgnoreMidPartSlash.ToString();
        xnMain.AppendChild(ignoreMidPartSlash);

        XmlElement mergeNameParts = xml.CreateElement("MergeNameParts");
        mergeNameParts.InnerText = MergeNameParts.ToString();
        xnMain.AppendChild(mergeNameParts);

        XmlElement mergeMidParts = xml.CreateElement("MergeMidParts");
        mergeMidParts.InnerText = MergeMidParts.ToString();
        xnMain.AppendChild(mergeMidParts);

        XmlElement partialAddressOnly = xml.CreateElement("PartialAddressOnly");
        partialAddressOnly.InnerText = PartialAddressOnly.ToString();
        xnMain.AppendChild(partialAddressOnly);

        return xnMain;
    }

    /// <summary>
    /// Reads the ids through their property setters, so an empty id leaves the current link
    /// unchanged, while flags are assigned whatever LoadBoolean returns. Returns this instance.
    /// </summary>
    public override ISettingsObject? LoadFromXml(XmlNode? xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        LocatorTableStartId = SettingsLoader.LoadGuid(xnMain, "LocatorTableStartId", optional);
        LocatorTableEndId = SettingsLoader.LoadGuid(xnMain, "LocatorTableEndId", optional);

        IgnoreAddressNoDot = SettingsLoader.LoadBoolean(xnMain, "IgnoreAddressNoDot", optional);
        IgnoreOnBehalfOf = SettingsLoader.LoadBoolean(xnMain, "IgnoreOnBehalfOf", optional);
        IgnoreParenthesis = SettingsLoader.LoadBoolean(xnMain, "IgnoreParenthesis", optional);
        IgnoreNameAllCaps = SettingsLoader.LoadBoolean(xnMain, "IgnoreNameAllCaps", optional);
        IgnoreMidPartSlash = SettingsLoader.LoadBoolean(xnMain, "IgnoreMidPartSlash", optional);
        MergeNameParts = SettingsLoader.LoadBoolean(xnMain, "MergeNameParts", optional);
        MergeMidParts = SettingsLoader.LoadBoolean(xnMain, "MergeMidParts", optional);
        PartialAddressOnly = SettingsLoader.LoadBoolean(xnMain, "PartialAddressOnly", optional);

        return this;
    }

    /// <summary>
    /// Adds no checks of its own beyond the base validation.
    /// </summary>
    public override List<ValidateResult> Validate()
    {
        List<ValidateResult> results = base.Validate();

        return results;
    }

    /// <summary>
    /// Each access to the linked locators resolves them again; both are added to StoredComponents
    /// and asked to store their own items, so they travel along with this locator.
    /// </summary>
    public override void StoreItems()
    {
        base.StoreItems();

        if (LocatorTableStart != null)
        {
            StoredComponents.Add((this.LocatorTableStart as BaseLocator));
            this.LocatorTableStart.StoreItems();
        }
        if (LocatorTableEnd != null)
        {
            StoredComponents.Add((this.LocatorTableEnd as BaseLocator));
            this.LocatorTableEnd.StoreItems();
        }
    }

    /// <summary>
    /// Passes the call on to each field definition after the base class.
    /// </summary>
    public override void UnStoreItems()
    {
        base.UnStoreItems();

        foreach (MailHeaderLocatorField locatorField in Fields)
        {
            locatorField.UnStoreItems();
        }
    }

    /// <summary>
    /// Applies the paste logic to each field definition after the base class.
    /// </summary>
    public override void UpdateFromStored(RulePasteLogic logic)
    {
        base.UpdateFromStored(logic);

        foreach (MailHeaderLocatorField locatorField in Fields)
        {
            locatorField.UpdateFromStored(logic);
        }
    }
    /// <summary>
    /// Reports a match for either linked locator id as well as for the ids known to the base class.
    /// </summary>
    public override bool HasComponentId(Guid id)
    {
        if (base.HasComponentId(id))
            return true;

        if (this.LocatorTableStartId.Equals(id))
            return true;

        if (this.LocatorTableEndId.Equals(id))
            return true;

        return false;
    }

    /// <summary>
    /// Remaps the link ids as well; the id setters ignore an empty newId, which leaves the old link
    /// in place.
    /// </summary>
    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        base.ReplaceComponentId(oldId, newId);

        if (this.LocatorTableStartId.Equals(oldId))
            this.LocatorTableStartId = newId;

        if (this.LocatorTableEndId.Equals(oldId))
            this.LocatorTableEndId = newId;
    }
}
