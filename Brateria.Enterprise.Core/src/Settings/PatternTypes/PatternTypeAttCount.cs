/*
 * Decides whether an import item matches by counting its child documents and comparing that count
 * with Count using CompareLogic. A child is counted when its attachment type equals AttachmentType
 * (or AttachmentType is All) and, for Include, its original file name passes MatchString, or, for
 * Exclude, fails it. SaveToXml appends the four settings as integer-valued child elements after
 * the base element, and LoadFromXml reads the same element names back after the base load, so the
 * two must stay in step.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Core.Settings.PatternTypes;

/// <summary>
/// Instances are built with a constructor argument and then filled by LoadFromXml, which returns
/// this so the caller can use the loaded object directly.
/// </summary>
[Serializable]
public class PatternTypeAttCount : RulePatternTypeSimple
{
    /// <summary>
    /// Selects whether the file-name test counts matching or non-matching children; the
    /// attachment-type filter applies in both modes.
    /// </summary>
    public enum AttCountTypes
    {
        /// <summary>
        /// These numeric values are what SaveToXml writes, so renumbering them changes the meaning
        /// of settings already stored as XML.
        /// </summary>
        Include = 0,
        Exclude = 1
    }

    /// <summary>
    /// CompareLogic starts as Larger and Count as 0, so an instance left at its defaults matches
    /// when at least one qualifying child exists.
    /// </summary>
    public PatternTypeAttCount(AttCountTypes attCountType)
    {
        this.AttCountType = attCountType;
        this.CompareLogic = CompareLogic.Larger;
    }

    public CompareLogic CompareLogic { get; set; }

    /// <summary>
    /// Threshold on the number of qualifying children; for example, Count 2 with Larger needs three
    /// or more.
    /// </summary>
    public int Count { get; set; }
    /// <summary>
    /// MailAttachmentTypes.All switches the attachment-type filter off, so every child is checked
    /// against the file name.
    /// </summary>
    public MailAttachmentTypes AttachmentType { get; set; }
    public AttCountTypes AttCountType { get; set; }

    /// <summary>
    /// The result depends only on info.Children, the match parameters and dict; none of the other
    /// parameters is read here.
    /// </summary>
    public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString,
        MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, Dictionary dict,
        IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess,
        bool ignorePageRestrictions = false)
    {
        switch (AttCountType)
        {
            case AttCountTypes.Include:
                switch (CompareLogic)
                {
                    // Example: Include, Larger, Count 1, AttachmentType All and three children,
                    // two of whose names pass MatchString; the filter keeps two, 2 > 1, so this
                    // returns true.
                    case CompareLogic.Larger:
                        return info.Children
                                   .Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) &&
                                        this.MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict))
                                   .Count() > Count;
                    case CompareLogic.LargerOrEquals:
                        return info.Children
                                   .Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) &&
                                        this.MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict))
                                   .Count() >= Count;
                    case CompareLogic.Smaller:
                        return info.Children
                                   .Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) &&
                                        this.MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict))
                                   .Count() < Count;
                    case CompareLogic.SmallerOrEquals:
                        return info.Children
                                   .Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) &&
                                        this.MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict))
                                   .Count() <= Count;
                    case CompareLogic.Equals:
                        return info.Children
                                   .Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) &&
                                        this.MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict))
                                   .Count() == Count;
                    case CompareLogic.Different:
                        return info.Children
                                   .Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) &&
                                        this.MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict))
                                   .Count() != Count;
                    // A CompareLogic value not listed here breaks out instead of throwing, so the
                    // method ends at the final return false.
                    default:
                        break;
                }
                break;

            // Same type filter with the name test negated; a child of a non-selected attachment
            // type is counted in neither mode. Example: SmallerOrEquals with Count 0 is true only
            // when no child of the selected type fails the name test.
            case AttCountTypes.Exclude:
                switch (CompareLogic)
                {
                    case CompareLogic.Larger:
                        return info.Children
                                       .Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) &&
                                        !this.MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict))
                                       .Count() > Count;
                    case CompareLogic.LargerOrEquals:
                        return info.Children
                                   .Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) &&
                                        !this.MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict))
                                   .Count() >= Count;
                    case CompareLogic.Smaller:
                        return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) &&
                                        !this.MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict))
                                   .Count() < Count;
                    case CompareLogic.SmallerOrEquals:
                        return info.Children.Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) &&
                                        !this.MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict))
                                   .Count() <= Count;
                    case CompareLogic.Equals:
                        return info.Children
                                   .Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) &&
                                        !this.MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict))
                                   .Count() == Count;
                    case CompareLogic.Different:
                        return info.Children
                                   .Where(p => (p.MailAttachmentType == AttachmentType || AttachmentType == MailAttachmentTypes.All) &&
                                        !this.MatchString(p.OriginalFileName, matchObjectType, matchComparator, matchObject, dict))
                                   .Count() != Count;
                    default:
                        break;
                }
                break;

            // An AttCountType outside Include and Exclude, such as an unknown integer cast in
            // LoadFromXml, surfaces here as an exception.
            default:
                throw new Exception($"Invalid AttCountType: {this.AttCountType.ToString()}");
        }

        // Reached only through the inner default branches, when CompareLogic is not one of the six
        // handled values.
        return false;
    }

    /// <summary>
    /// Enums are written as their integer values, and the element names must match the ones
    /// LoadFromXml reads.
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

        xn = xml.CreateElement("AttachmentType");
        xn.InnerText = ((int)this.AttachmentType).ToString();
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("AttCountType");
        xn.InnerText = ((int)this.AttCountType).ToString();
        xnMain.AppendChild(xn);

        return xnMain;
    }

    /// <summary>
    /// The integer casts do not check the range, so an unknown AttCountType is only detected when
    /// IsMatch runs.
    /// </summary>
    override public PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        this.CompareLogic = (CompareLogic)SettingsLoader.LoadInteger(xnMain, "CompareLogic", optional);
        this.Count = SettingsLoader.LoadInteger(xnMain, "Count", optional);
        this.AttachmentType = (MailAttachmentTypes)SettingsLoader.LoadInteger(xnMain, "AttachmentType", optional);
        this.AttCountType = (AttCountTypes)SettingsLoader.LoadInteger(xnMain, "AttCountType", optional);

        return this;
    }
}
