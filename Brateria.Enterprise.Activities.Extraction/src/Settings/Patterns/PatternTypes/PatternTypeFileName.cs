/*
 * Tests an import's file name against a stored regular expression and saves that expression to XML
 * and reads it back. IsMatch ignores the comparator, match object and dictionary it receives and
 * tests only the file name. SaveToXml and LoadFromXml add one Pattern child to the base element,
 * so both must use the same element name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes
{
#pragma warning disable
    /// <summary>
    /// Matches when the document's file name, without directories, fully matches Pattern as a
    /// case-insensitive regular expression.
    /// </summary>
    [Serializable]
    public class PatternTypeFileName : PatternTypeSimple
    {
        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject,
            Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId,
            IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {

            // info must be a WorkflowDocument, because the file name is read from it directly.
            WorkflowDocument wi = info as WorkflowDocument;
            // \A and \z anchor the whole name. For example, "inv.*\.pdf" matches
            // "C:\in\Invoice_1.pdf" but not "Invoice_1.pdf.bak". A match running past
            // Global.RegexTimeout throws RegexMatchTimeoutException.
            return Regex.IsMatch(Path.GetFileName(wi.OriginalFileName), @"\A(?:" + Pattern + @")\z", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout));
        }

        /// <summary>
        /// Pattern is placed inside a non-capturing group, so an alternation such as
        /// "a\.pdf|b\.pdf" is anchored as a whole.
        /// </summary>
        public string Pattern { get; set; }

        public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            System.Xml.XmlElement xe = base.SaveToXml(xml);

            System.Xml.XmlElement xeNew = null;

            xeNew = xml.CreateElement("Pattern");
            xeNew.InnerText = Pattern;
            xe.AppendChild(xeNew);

            return xe;
        }

        public override PatternTypeSimple LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            Pattern = SettingsLoader.LoadString(xnMain, "Pattern", optional);


            return this;
        }

        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> results = new List<ValidateResult>();

            // No checks are made here, so an invalid Pattern only shows up when IsMatch builds the
            // regex and it throws.
            return results;
        }
    }
}
