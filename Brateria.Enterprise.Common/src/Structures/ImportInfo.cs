/*
 * Describes one imported item with its file and folder paths, dates, sizes, document properties,
 * mail fields and PST counters, plus what matching produced: the matched container, the rule steps
 * and their pattern matches. Both constructors create an empty Children list, and
 * RootAttachmentNames and the message and PST paths have initialisers. MatchedRules, ImportFields
 * and the other lists stay null until assigned. UniqueId and RulesString are not stored; they are
 * computed from the other properties on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Common.Structures
{
    [Serializable]
    public class ImportInfo : IImportInfo
    {
        public ImportObjectTypes ObjectType { get; set; }
        public string FileName { get; set; }
        public string FileNameFull { get; set; }
        public string ParentFolder { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateModified { get; set; }
        public string FolderName { get; set; }
        public string FolderNameFull { get; set; }
        public long Size { get; set; }
        public string SizeString { get; set; }
        public string MessageFileNameFull { get; set; } = "";
        public string PstFileNameFull { get; set; } = "";

        public List<WorkflowDocument> Children { get; set; }
        public IActivityContainer MatchedContainer { get; set; }
        public List<StatsRuleStep> MatchedRules { get; set; }
        public List<KeyValuePair<string, string>> RuleLocatorPatternMatches { get; set; }
        public List<string> RootAttachmentNames { get; set; } = new List<string>();

        public List<ImportField> ImportFields { get; set; }


        public DateTime? PropDateLastSaved { get; set; }
        public string PropLastSavedBy { get; set; }
        public DateTime? PropDateCreated { get; set; }
        public string PropAuthor { get; set; }
        public string PropTitle { get; set; }
        public string PropLanguage { get; set; }
        public string PropTags { get; set; }
        public Guid? PropGuid { get; set; }

        public bool NeedsReindexing { get; set; }

        /// <summary>
        /// Json.NET skips this property when serializing, so the live mail object is not written
        /// out with the rest of the info.
        /// </summary>
        [JsonIgnore]
        public object CurrentMailMessage { get; set; }

        public ImportInfo()
        {
            Children = new List<WorkflowDocument>();
        }

        public ImportInfo(ImportObjectTypes type)
        {
            ObjectType = type;
            Children = new List<WorkflowDocument>();
        }

        /// <summary>
        /// Returns the first non-null of FileNameFull, FolderNameFull and MessageID; an empty
        /// string is not skipped, since only null falls through, and the result is null when all
        /// three are null.
        /// </summary>
        public string UniqueId
        {
            get
            {
                return FileNameFull ?? FolderNameFull ?? MessageID;
            }
        }
        //Mail based infos
        public string MessageID { get; set; }
        public string UniqueUri { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string BodyHtml { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public DateTime DateReceived { get; set; }
        public string ParentMailFolder { get; set; }
        public string User { get; set; }
        public bool IsRead { get; set; }
        public MessagePriority Priority { get; set; }


        //Pst based infos
        public int TotalFolderCount { get; set; }
        public int TotalMessageCount { get; set; }
        public int TotalAttachmentCount { get; set; }
        public int TotalMessageErrorCount { get; set; }


        /// <summary>
        /// Joins the names of matched steps in list order with " &gt; " and leaves unmatched steps
        /// out; for steps A (matched), B (not matched) and C (matched) it yields "A &gt; C", and a
        /// null MatchedRules gives an empty string.
        /// </summary>
        public string RulesString
        {
            get
            {
                if (MatchedRules != null)
                {
                    return String.Join(" > ", MatchedRules.Where(p => p.IsMatched).Select(p => p.RuleName));                    
                }
                return "";
            }
        }

    }
}
