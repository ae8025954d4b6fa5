/*
 * Counts the child documents whose original file name passes MatchString and whose stored file
 * passes the PDF check selected by PdfType, then compares that count with Count using
 * CompareLogic. PerformPdfCheck hands each child's stored path to PdfAnalyzer. SaveToXml and
 * LoadFromXml persist CompareLogic, Count and PdfType as integer elements after the base settings,
 * under matching names. The constructor sets CompareLogic to Larger, so with Count at 0 a fresh
 * instance matches when at least one child passes both tests.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Activities.FileConverter;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Core.Settings.PatternTypes;

[Serializable]
public class PatternTypePdfType : RulePatternTypeSimple
{
    public PatternTypePdfType(PatternTypePdfTypes pdfType)
    {
        this.PdfType    = pdfType;
        this.CompareLogic = CompareLogic.Larger;
    }

    public CompareLogic CompareLogic { get; set; }
    public int Count { get; set; }
    public PatternTypePdfTypes PdfType { get; set; }

    public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString,
        MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, Dictionary dict,
        IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess,
        bool ignorePageRestrictions = false)
    {
        // The && short-circuits, so PdfAnalyzer only opens the files of children whose name
        // already matched. Example: Protected, LargerOrEquals, Count 2, with three name-matching
        // children of which two are encrypted; the count is 2 and 2 >= 2 gives true. An unknown
        // CompareLogic throws instead of returning false.
        return CompareLogic switch
        {
            CompareLogic.Larger => info.Children.Count(p => this.MatchString(p.OriginalFileName, matchObjectType,
                                         matchComparator, matchObject, dict) && PerformPdfCheck(p)) > Count,
            CompareLogic.LargerOrEquals => info.Children.Count(p => this.MatchString(p.OriginalFileName, matchObjectType,
                                                matchComparator, matchObject, dict) && PerformPdfCheck(p)) >= Count,
            CompareLogic.Smaller => info.Children.Count(p => this.MatchString(p.OriginalFileName, matchObjectType,
                                        matchComparator, matchObject, dict) && PerformPdfCheck(p)) < Count,
            CompareLogic.SmallerOrEquals => info.Children.Count(p => this.MatchString(p.OriginalFileName, matchObjectType,
                                                matchComparator, matchObject, dict) && PerformPdfCheck(p)) <= Count,
            CompareLogic.Equals => info.Children.Count(p => this.MatchString(p.OriginalFileName, matchObjectType,
                                       matchComparator, matchObject, dict) && PerformPdfCheck(p)) == Count,
            CompareLogic.Different => info.Children.Count(p => this.MatchString(p.OriginalFileName, matchObjectType,
                                          matchComparator, matchObject, dict) && PerformPdfCheck(p)) != Count,
            _ => throw new Exception($"Invalid CompareLogic: {CompareLogic.ToString()}"),
        };        
    }

    /// <summary>
    /// Maps each PdfType to one PdfAnalyzer call on the stored file path; the Text type uses
    /// IsPdfImageAndText. An unknown PdfType throws, but only when some child's name has matched,
    /// because the name test runs first; otherwise the count is simply zero.
    /// </summary>
    private bool PerformPdfCheck(WorkflowDocument doc)
    {
        return PdfType switch
        {
            PatternTypePdfTypes.Protected => PdfAnalyzer.IsPdfEncrypted(doc.StoredFullName),
            PatternTypePdfTypes.Signed => PdfAnalyzer.IsPdfSigned(doc.StoredFullName),
            PatternTypePdfTypes.Text => PdfAnalyzer.IsPdfImageAndText(doc.StoredFullName),
            _ => throw new Exception($"Invalid PatternTypePdfType: {this.PdfType.ToString()}")
        };
    }

    /// <summary>
    /// Writes enums as integers; the element names must match those read in LoadFromXml.
    /// </summary>
    override public XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xnMain = base.SaveToXml(xml);

        XmlElement xn = xml.CreateElement("CompareLogic");
        xn.InnerText = ((int)this.CompareLogic).ToString();
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("Count");
        xn.InnerText = this.Count.ToString();
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("PdfType");
        xn.InnerText = ((int)this.PdfType).ToString();
        xnMain.AppendChild(xn);
        
        return xnMain;
    }

    /// <summary>
    /// The casts do not check the range, so an invalid CompareLogic or PdfType loaded here only
    /// causes an exception later, inside IsMatch.
    /// </summary>
    override public PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        this.CompareLogic = (CompareLogic)SettingsLoader.LoadInteger(xnMain, "CompareLogic", optional);
        this.Count        = SettingsLoader.LoadInteger(xnMain, "Count", optional);
        this.PdfType      = (PatternTypePdfTypes)SettingsLoader.LoadInteger(xnMain, "PdfType", optional);
        
        return this;
    }
}
