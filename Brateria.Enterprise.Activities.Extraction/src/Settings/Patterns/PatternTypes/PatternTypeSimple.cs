/*
 * Serves as the base pattern type: on its own it matches only when the type string is "ALL" in any
 * case, and its XML, validation and copy-paste hooks do nothing unless a subclass overrides them.
 * MatchString and HandleMatchComparatorRegex are helpers for subclasses. A value can be compared
 * with fixed text, with a regex, or with each line of a dictionary file. Each comparator is turned
 * into regex anchors, so regex and dictionary matches obey the same comparator as fixed text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;

[Serializable]
public class PatternTypeSimple : IItemsCopyPaste
{
    public virtual bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
    {
        // A null patternTypeString throws here; any string other than ALL gives false.
        switch (patternTypeString.ToUpper())
        {
            case "ALL":
                {
                    return true;
                }
            default:
                {
                    return false;
                }
        }
    }

    protected bool MatchString(string s, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, Dictionary dict)
    {
        // Null, empty or whitespace-only input never matches, whatever type or comparator is
        // chosen.
        if (string.IsNullOrWhiteSpace(s))
            return false;

        switch (matchObjectType)
        {
            case MatchObjectTypes.Fixed:
                {
                    if (!string.IsNullOrEmpty(s))
                    {
                        switch (matchComparator)
                        {
                            case MatchComparators.Contains:
                                {
                                    // Case is ignored by upper-casing both sides; matchObject is
                                    // taken literally here, so "A.B" matches only a real dot.
                                    return s.ToUpper().Contains(matchObject.ToUpper());
                                }
                            case MatchComparators.EndsWith:
                                {
                                    return s.ToUpper().EndsWith(matchObject.ToUpper());
                                }
                            case MatchComparators.Equals:
                                {
                                    return s.ToUpper().Equals(matchObject.ToUpper());
                                }
                            case MatchComparators.StartsWith:
                                {
                                    return s.ToUpper().StartsWith(matchObject.ToUpper());
                                }
                            default:
                                {
                                    throw new Exception("Unknown MatchComparator : " + matchComparator.ToString());
                                }
                        }
                    }

                    return false;
                }
            case MatchObjectTypes.Regex:
                {
                    if (string.IsNullOrEmpty(s))
                    {
                        return false;
                    }

                    // Here matchObject is regex syntax; with EndsWith, "INV\d+" becomes "INV\d+$"
                    // and matches "Ref INV123".
                    var regex = new Regex(HandleMatchComparatorRegex(matchObject, matchComparator), RegexOptions.IgnoreCase);
                    Match m = regex.Match(s);
                    return m.Success;
                }
            case MatchObjectTypes.Dictionary:
                {
                    // Read the dictionary file line by line.
                    string[] fileLines = null;
                    // attempts grows only in the catch, so a successful read leaves the loop at
                    // once.
                    for (int attempts = 0; attempts < 5;)
                    {
                        try
                        {
                            // The dictionary file is read again on every call; nothing is cached
                            // between matches.
                            fileLines = Common.IO.EncodingTextFileHelper.ReadAllLines(ProjectsCollection.ParseRelativePath(dict.ConnectionString, dict.ProjectId));
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (ex.HResult == -2147024864) // Error code 32 - The process cannot access the file because it is being used by another process
                            {
                                // A locked file is retried after one second, up to five reads in
                                // all, so it can delay the match by about four seconds; the fifth
                                // failure, like any other error, is rethrown.
                                attempts++;
                                if (attempts < 5)
                                {
                                    Task.Delay(1000).Wait();
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }

                    if (fileLines == null)
                    {
                        return false;
                    }

                    foreach (var line in fileLines)
                    {
                        if (!string.IsNullOrEmpty(line))
                        {
                            // Each non-empty line is its own regex under the comparator's anchors,
                            // so regex characters in a line are not taken literally; the first
                            // matching line returns true.
                            var regex = new Regex(HandleMatchComparatorRegex(line, matchComparator), RegexOptions.IgnoreCase);
                            var m = regex.Match(s);
                            if (m.Success)
                                return m.Success;
                        }
                    }

                    return false;
                }
            default:
                throw new Exception("Unknown MatchObjectType : " + matchObjectType.ToString());

        }
    }

    /// <summary>
    /// Contains leaves the pattern as is; EndsWith appends $, which also matches before a final
    /// newline; Equals wraps it in \A and \z to cover the whole string; StartsWith prefixes \A. For
    /// the line "ABC", Equals gives "\AABC\z".
    /// </summary>
    protected string HandleMatchComparatorRegex(string line, MatchComparators matchComparator)
    {
        switch (matchComparator)
        {
            case MatchComparators.Contains:
                {
                    return line;
                }
            case MatchComparators.EndsWith:
                {
                    return line + "$";
                }
            case MatchComparators.Equals:
                {
                    return "\\A" + line + "\\z";
                }
            case MatchComparators.StartsWith:
                {
                    return "\\A" + line;
                }
            default:
                {
                    throw new Exception("Unknown MatchComparator : " + matchComparator.ToString());
                }
        }
    }

    public virtual XmlElement SaveToXml(XmlDocument xml)
    {
        return xml.CreateElement("PatternTypeObject");
    }

    public virtual PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
    {
        return this;
    }

    public virtual List<ValidateResult> Validate(List<Guid> parentIds)
    {
        return new List<ValidateResult>();
    }

    public virtual void StoreItems()
    {
    }

    public virtual void UnStoreItems()
    {
    }

    public virtual void UpdateFromStored(RulePasteLogic logic)
    {
    }

    /// <summary>
    /// These three members are not virtual, so calls through a PatternTypeSimple reference report
    /// no children and no ids, and replace nothing.
    /// </summary>
    public IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        return [];
    }

    public bool HasComponentId(Guid id)
    {
        return false;
    }

    public void ReplaceComponentId(Guid oldId, Guid newId)
    {
    }
}
