/*
 * Chooses which text of an import item a simple rule tests, based on the pattern type name, and
 * passes it to the base class's MatchString for the comparison. For mail items the choices are
 * body, HTML body, sender, recipients, subject and mail folder, and every file-system type returns
 * false. For other items the choices are child file names, child extensions, the folder path and
 * the names of the folders one to three levels up, and every mail type returns false. The type All
 * returns true without testing anything.
 */
using System;
using System.IO;
using System.Threading;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction;

namespace Brateria.Enterprise.Core.Settings.PatternTypes
{
    [Serializable]
    public class RulePatternTypeSimple : PatternTypeSimple
    {
        public override bool IsMatch(IImportInfo iinfo, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            var info = iinfo as ImportInfo;
            // The test text starts empty, so unhandled types and missing parent folders are
            // compared as "".
            string test = "";
            if (info.ObjectType == ImportObjectTypes.Ews)
            {
                // Enum.Parse throws if patternTypeString is not a defined RulePatternTypes name.
                var patternType = (RulePatternTypes)Enum.Parse(typeof(RulePatternTypes), patternTypeString);
                switch (patternType)
                {
                    case RulePatternTypes.All:
                        // Maak regel generiek, te gebruiken voor alle document-types. (Ongeacht documenttype naam)
                        // Maak regel statisch, altijd true, als patternTypeString 'All' is
                        return true;
                    case RulePatternTypes.Body:
                        test = info.Body;
                        break;
                    case RulePatternTypes.BodyHtml:
                        test = info.BodyHtml;
                        break;
                    case RulePatternTypes.From:
                        if (string.IsNullOrWhiteSpace(info.From))
                        {
                            test = "";
                        }
                        else
                        {
                            // Only the text between the first "<" and the first ">" after it is tested, so
                            // "Team <inbox>" gives "inbox". Without "<" the whole value is tested.
                            var iStart = info.From.IndexOf("<");
                            if (iStart == -1)
                            {
                                test = info.From;
                            }
                            else
                            {
                                var iEnd = info.From.IndexOf(">", iStart + 1);
                                // Without a closing ">", everything after "<" is tested, so "Team
                                // <inbox" gives "inbox".
                                test = iEnd == -1 ? info.From.Substring(iStart + 1) : info.From.Substring(iStart + 1, iEnd - iStart - 1);
                            }
                        }
                        break;
                    case RulePatternTypes.Subject:
                        test = info.Subject;
                        break;
                    case RulePatternTypes.To:
                        if (string.IsNullOrWhiteSpace(info.To))
                        {
                            test = "";
                        }
                        else
                        {
                            // Recipients are reduced the same way as the sender: the text between
                            // the first "<" and the next ">", or the whole value if there is no
                            // "<".
                            var iStart = info.To.IndexOf("<");
                            if (iStart == -1)
                            {
                                test = info.To;
                            }
                            else
                            {
                                var iEnd = info.To.IndexOf(">", iStart + 1);
                                test = iEnd == -1 ? info.To.Substring(iStart + 1) : info.To.Substring(iStart + 1, iEnd - iStart - 1);
                            }
                        }
                        break;
                    case RulePatternTypes.MailFolder:
                        test = info.ParentMailFolder;
                        break;
                    case RulePatternTypes.FileName:
                    case RulePatternTypes.FolderName:
                    case RulePatternTypes.ParentFolderLvl1:
                    case RulePatternTypes.ParentFolderLvl2:
                    case RulePatternTypes.ParentFolderLvl3:
                    case RulePatternTypes.FileExtension:
                        return false;
                    default:
                        break;
                }
            }
            else
            {
                var patternType = (RulePatternTypes)Enum.Parse(typeof(RulePatternTypes), patternTypeString);
                switch (patternType)
                {
                    case RulePatternTypes.All:
                        // Maak regel generiek, te gebruiken voor alle document-types. (Ongeacht documenttype naam)
                        // Maak regel statisch, altijd true, als patternTypeString 'All' is
                        return true;
                    case RulePatternTypes.From:
                    case RulePatternTypes.To:
                    case RulePatternTypes.Subject:
                    case RulePatternTypes.Body:
                    case RulePatternTypes.MailFolder:
                    case RulePatternTypes.BodyHtml:
                        return false;
                    case RulePatternTypes.FileName:
                        // Child file names are joined with "|", e.g. "a.pdf|b.docx". With no
                        // children the test text is "".
                        test = string.Join("|", info.Children.Select(p => p.OriginalFileName));
                        break;
                    case RulePatternTypes.FileExtension:
                        foreach (var wd in info.Children)
                        {
                            // Builds the same kind of list from extensions without the dot, e.g.
                            // "pdf|docx".
                            test += (string.IsNullOrEmpty(test) ? "" : "|") + Path.GetExtension(wd.StoredFullName).Replace(".", "");
                        }
                        // The pattern is rewritten to fit that list: "*.PDF" becomes ".*PDF.*".
                        // The change only affects this call.
                        matchObject = matchObject.Replace(".", "");
                        matchObject = matchObject.Replace("*", "");
                        matchObject = ".*" + matchObject + ".*";
                        break;
                    case RulePatternTypes.FolderName:
                        // An empty file path means the item is a folder, so the folder's own full
                        // path is tested. For a file, its parent directory is tested, e.g.
                        // "D:\a\b\c\f.pdf" gives "D:\a\b\c".
                        if (string.IsNullOrEmpty(info.FileNameFull))
                            test = info.FolderNameFull;
                        else
                            test = Directory.GetParent(info.FileNameFull).FullName;
                        break;
                    case RulePatternTypes.ParentFolderLvl1:
                        if (string.IsNullOrEmpty(info.FileNameFull))
                            test = Directory.GetParent(info.FolderNameFull).Name;
                        else
                            test = Directory.GetParent(info.FileNameFull).Name;
                        break;
                    case RulePatternTypes.ParentFolderLvl2:
                        if (string.IsNullOrEmpty(info.FileNameFull))
                        {
                            // The null checks leave the test text empty when the path has too few
                            // levels. For "D:\a\b\c\f.pdf" this level gives "b".
                            if (Directory.GetParent(info.FolderNameFull) != null &&
                                Directory.GetParent(info.FolderNameFull).Parent != null)
                            {
                                test = Directory.GetParent(info.FolderNameFull).Parent.Name;
                            }
                        }
                        else
                        {
                            if (Directory.GetParent(info.FileNameFull) != null &&
                                Directory.GetParent(info.FileNameFull).Parent != null)
                            {
                                test = Directory.GetParent(info.FileNameFull).Parent.Name;
                            }
                        }
                        break;
                    case RulePatternTypes.ParentFolderLvl3:
                        if (string.IsNullOrEmpty(info.FileNameFull))
                        {
                            // Three levels up, "D:\a\b\c\f.pdf" gives "a", and the folder
                            // "D:\a\b\c\d" also gives "a".
                            if (Directory.GetParent(info.FolderNameFull) != null &&
                                Directory.GetParent(info.FolderNameFull).Parent != null &&
                                Directory.GetParent(info.FolderNameFull).Parent.Parent != null)
                            {
                                test = Directory.GetParent(info.FolderNameFull).Parent.Parent.Name;
                            }
                        }
                        else
                        {
                            if (Directory.GetParent(info.FileNameFull) != null &&
                                Directory.GetParent(info.FileNameFull).Parent != null &&
                                Directory.GetParent(info.FileNameFull).Parent.Parent != null)
                            {
                                test = Directory.GetParent(info.FileNameFull).Parent.Parent.Name;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            // The chosen text and the pattern, possibly rewritten above, are passed to the base
            // class, whose MatchString decides the result.
            return base.MatchString(test, matchObjectType, matchComparator, matchObject, dict);
        }
    }
}
