/*
 * A pattern that matches an item when its dates fall in the half-open range from DateAfter up to,
 * but not including, DateBefore. Mail items are tested on their received date. For files, the
 * created and last-saved times are first read from the document's own properties for Word, Excel,
 * PowerPoint and PDF using Aspose. These values, plus author, title and last-saved-by, are cached
 * on the import info so later calls skip opening the file. When no embedded creation time is
 * found, the file system's created and modified dates are tested instead. Both bounds are saved to
 * XML as text with second precision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Aspose.Cells;
using Aspose.Pdf;
using Aspose.Slides;
using Aspose.Words;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Core.Settings.PatternTypes
{
    [Serializable]
    public class PatternTypePeriod : RulePatternTypeSimple
    {
        /// <summary>
        /// Line breaks in text properties are replaced with this space so author, title and
        /// last-saved-by each stay on one line.
        /// </summary>
        private const string LineEndingReplacement = " ";
        public DateTime DateBefore { get; set; }
        public DateTime DateAfter { get; set; }

        public override bool IsMatch(IImportInfo iinfo, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            var info = iinfo as ImportInfo;
            if (info.ObjectType == ImportObjectTypes.Ews)
                return info.DateReceived<DateBefore && info.DateReceived >= DateAfter;

            // The file is only opened while no creation time is cached, so a second call for the
            // same info reuses the earlier values.
            if (info.PropDateCreated == null)
            {
                try
                {
                    // The extension is lowercased so ".DOCX" is handled like ".docx". Other
                    // extensions read nothing and fall through to the file system dates.
                    var extension = Path.GetExtension(info.FileName).ToLowerInvariant();
                    switch (extension)
                    {
                        case ".doc":
                        case ".docx":
                            var doc = new Aspose.Words.Document(info.FileNameFull);
                            // Each property has its own try so one that cannot be read does not
                            // stop the others from being filled.
                            try { info.PropDateCreated = doc.BuiltInDocumentProperties.CreatedTime; } catch { }
                            try { info.PropLastSavedBy = doc.BuiltInDocumentProperties.LastSavedBy?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                            try { info.PropDateLastSaved = doc.BuiltInDocumentProperties.LastSavedTime; } catch { }
                            try { info.PropAuthor = doc.BuiltInDocumentProperties.Author?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                            try { info.PropTitle = doc.BuiltInDocumentProperties.Title?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                            break;
                        case ".xls":
                        case ".xlsx":
                            using (var wb = new Workbook(info.FileNameFull))
                            {
                                try { info.PropDateCreated = wb.BuiltInDocumentProperties.CreatedTime; } catch { }
                                try { info.PropDateLastSaved = wb.BuiltInDocumentProperties.LastSavedTime; } catch { }
                                try { info.PropAuthor = wb.BuiltInDocumentProperties.Author?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                try { info.PropTitle = wb.BuiltInDocumentProperties.Title?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                try { info.PropLastSavedBy = wb.BuiltInDocumentProperties.LastSavedBy?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                            }
                            break;
                        case ".ppt":
                        case ".pptx":
                            using (var pres = new Presentation(info.FileNameFull))
                            {
                                try { info.PropDateCreated = pres.DocumentProperties.CreatedTime; } catch { }
                                try { info.PropDateLastSaved = pres.DocumentProperties.LastSavedTime; } catch { }
                                try { info.PropAuthor = pres.DocumentProperties.Author?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                try { info.PropTitle = pres.DocumentProperties.Title?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                try { info.PropLastSavedBy = pres.DocumentProperties.LastSavedBy?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                            }
                            break;
                        case ".pdf":
                            using (var pdfDoc = new Aspose.Pdf.Document(info.FileNameFull))
                            {
                                try { info.PropDateCreated = pdfDoc.Info.CreationDate; } catch { }
                                try { info.PropDateLastSaved = pdfDoc.Info.ModDate; } catch { }
                                try { info.PropAuthor = pdfDoc.Info.Author?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                                // PDF reading fills no last-saved-by value.
                                try { info.PropTitle = pdfDoc.Info.Title?.ReplaceLineEndings(LineEndingReplacement); } catch { }
                            }
                            break;
                    }
                }
                catch (Exception)
                {
                    // A document that cannot be opened counts as a match instead of being
                    // rejected.
                    return true;
                }

            }

            // MinValue is treated as "no value" so that an unset embedded date leads to the
            // file-date fallback below.
            if (info.PropDateCreated == DateTime.MinValue)
                info.PropDateCreated = null;
            if (info.PropDateLastSaved == DateTime.MinValue)
                info.PropDateLastSaved = null;

            if (info.PropDateCreated != null)
            {
                // Matches if either embedded date is in range. A null last-saved date makes its
                // comparison false, so only the creation date can match then.
                return (info.PropDateCreated < this.DateBefore && info.PropDateCreated >= this.DateAfter) ||
                       (info.PropDateLastSaved < this.DateBefore && info.PropDateLastSaved >= this.DateAfter);
            }
            // Fallback when no embedded creation time is known: the file system's created or
            // modified date must be in range.
            return (info.DateCreated < this.DateBefore && info.DateCreated >= this.DateAfter) ||
                   (info.DateModified < this.DateBefore && info.DateModified >= this.DateAfter);
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement eMain = base.SaveToXml(xml);

            XmlElement eDateBefore = xml.CreateElement("DateBefore");
            // Written without time zone or fractions of a second, so a round trip through XML
            // drops sub-second parts.
            eDateBefore.InnerText = DateBefore.ToString("yyyy-MM-ddTHH:mm:ss");
            eMain.AppendChild(eDateBefore);

            // The variable is reused for the second element, which holds DateAfter.
            eDateBefore = xml.CreateElement("DateAfter");
            eDateBefore.InnerText = DateAfter.ToString("yyyy-MM-ddTHH:mm:ss");
            eMain.AppendChild(eDateBefore);

            return eMain;
        }

        public override PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The base fields are loaded first, then the two bounds are read from the same node.
            base.LoadFromXml(xnMain, optional);

            DateBefore = SettingsLoader.LoadDateTime(xnMain, "DateBefore", optional);
            DateAfter = SettingsLoader.LoadDateTime(xnMain, "DateAfter", optional);

            return this;
        }
    }
}
