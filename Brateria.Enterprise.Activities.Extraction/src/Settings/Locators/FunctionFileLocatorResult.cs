/*
 * Holds one matched rule line: its Type, its optional SubType and ActionSet, the raw condition,
 * and the words located for it on the page.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System.Collections.Generic;
using System.IO;
using System;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Common;
using System.Linq;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public class FunctionFileLocatorResult : IFunctionFileLocatorResult
    {
        public string Type { get; set; }

        public string SubType { get; set; }

        public string ConditionString { get; set; }

        public List<IAlternative> MatchedWords { get; set; }

        public string FileNameFull { get; set; }

        public string FileName => Path.GetFileName(FileNameFull);

        public string ActionSet { get; set; }
        
        public WorkflowDocument Document { get; set; }

        public IEnumerable<string> GetConditionStringParts()
        {
            // Removes each '!(' and the text after it up to the first ')', so 'a && !(b || c)'
            // becomes 'a && )'. The brackets are then stripped and the rest split on && and ||,
            // which gives the untrimmed part 'a ' and drops blank parts. The regex timeout comes
            // from Global.RegexTimeout.
            var replaced = Regex.Replace(ConditionString, @"(?=!\()([^\)]*)(?=\))", "", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));

            return replaced.Replace("(", "").Replace(")", "").Split(new string[] { "&&", "||" }, StringSplitOptions.RemoveEmptyEntries).Where((p) => !string.IsNullOrWhiteSpace(p));
        }
    }
}
