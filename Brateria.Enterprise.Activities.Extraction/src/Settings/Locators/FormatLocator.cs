/*
 * Runs the locator's regex patterns over supplied text strings or workflow documents and returns
 * filtered alternatives. For documents, the normalized file extension decides the route: Word and
 * PowerPoint files are read directly, Excel pages are searched through their existing-text result,
 * and PDFs use existing text unless the OCR type forces the advanced engine. Anything still
 * unhandled goes to OCR through the result provider, unless the type is ExistingTextOnly. The OCR
 * profile comes from a static event handler when one is attached, otherwise from the stored
 * components that StoreItems fills. Execute may widen searchable pages temporarily and restores
 * them in a finally block.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Settings;
using System.Diagnostics.CodeAnalysis;

#endregion
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public class FormatLocator : BaseLocator
    {
        public override LocatorTypes LocatorType => LocatorTypes.FormatLocator;

        /// <summary>
        /// Because the event is static, one handler serves every FormatLocator instance, and when
        /// attached it takes precedence over StoredComponents in OcrSettings.
        /// </summary>
        public static event Func<Guid, Recognition.Settings.BaseRecognitionSettings> GetExtractionOcrSettings;

        public LocatorOcrTypes LocatorOcrType { get; set; }

        private Guid _ocrSettingsId;
        public Guid OcrSettingsId
        {
            get { return _ocrSettingsId; }
            set
            {
                // Guid.Empty is ignored, so loading a missing id or replacing with an empty id
                // keeps the current profile id.
                if (!value.Equals(Guid.Empty)) { _ocrSettingsId = value; }
            }
        }
        /// <summary>
        /// Resolved on every access: the event handler looks up _ocrSettingsId; otherwise it takes
        /// the first BaseRecognitionSettings in StoredComponents, or null when StoredComponents is
        /// null.
        /// </summary>
        public SettingsProfile OcrSettings => GetExtractionOcrSettings != null ? GetExtractionOcrSettings(_ocrSettingsId) : StoredComponents?.OfType<Recognition.Settings.BaseRecognitionSettings>().FirstOrDefault();
        
        public bool AnchorsInZone { get; set; }

        public override bool IsRecognitionAbbyy => (OcrSettings as Recognition.Settings.BaseRecognitionSettings).RecogEngineSettings is Recognition.Settings.Engines.OcrEngineAbbyySettings;
        public override string RecogProfileName => OcrSettings.Name;

        /// <summary>
        /// The OCR result half of the returned tuple is discarded by both callers.
        /// </summary>
        private ValueTuple<List<IAlternative>, OcrResult> PerformSearch(BaseTextReader reader, string sFileName, bool stopOnFirst) =>
            reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives, stopOnFirst);


        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            progress?.Report(new ProgressMessage("Executing format locator: " + Name, processId, ProgressTypes.Obsolete));

            var returnValue = new List<IAlternative>();

            // Checked before any input is looked at, so a locator with only disabled patterns
            // throws even when targetText and docs are both null.
            var patternCount = Patterns.Count(p => p.Enabled);
            if (patternCount == 0) throw new Exception("Locator contains no enabled patterns");

            var searchablePages = Region.SearchablePages;
            // Falls back to "1-N" when there is no recognition profile or region, and this value
            // is written back in the finally block.
            var ocrSearchablePages = (OcrSettings as  Recognition.Settings.BaseRecognitionSettings)?.Region?.SearchablePages ?? "1-N";
            try
            {
            // These assignments change the shared region objects themselves, which is why the
            // originals are captured above and restored in finally.
            if (ignorePageRestrictions)
            {
                Region.SearchablePages = "1-N";
                ((OcrSettings as Recognition.Settings.BaseRecognitionSettings).Region).SearchablePages = "1-N";
            }

            var alternatives = new List<IAlternative>();
            if (targetText != null)
            {
                var ocrReader = new OcrReader();
                // Plain strings are searched without region, anchors or exclude patterns, and the
                // matches are filtered once after the loop.
                foreach (var global in targetText)
                {
                    var sAlternatives = ocrReader.SearchRegex(global, Patterns, IgnoreEmptyAlternatives, stopOnFirst);
                    if (sAlternatives != null) alternatives.AddRange(sAlternatives);
                }

                returnValue.AddRange(FilterAlternatives(alternatives, progress, processId, ct, docProcess));
                // Cleared so the document pass below filters and returns only document matches and
                // does not repeat these.
                alternatives.Clear();
            }

            if (docs != null)
            {
                // The filter is case-insensitive, and the default ".*" accepts every name.
                var regex = new Regex(fileCriteria, RegexOptions.IgnoreCase);
                var ocrResultProvider = new Helpers.OcrResultProvider(processId, progress, ct);

                foreach (var doc in docs)
                {
                    // Results with a non-empty profile id are preferred. The chosen id overwrites
                    // OcrSettingsId on this instance and stays after Execute returns.
                    if (UseFirstAvailableOcrResult)
                    {
                        var ocrResult = doc.Media[0].OcrResults.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr && p.ProfileId != Guid.Empty);
                        if (ocrResult == null) ocrResult = doc.Media[0].OcrResults.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr);
                        if (ocrResult != null) OcrSettingsId = ocrResult.ProfileId;

                    }

                    // alternatives only grows at the end of each document, so stopOnFirst stops
                    // between documents, not partway through one.
                    if (stopOnFirst && alternatives.Any()) break;
                    // A blank original file name skips the filename filter, so such documents are
                    // always processed.
                    if (!string.IsNullOrWhiteSpace(doc.OriginalFileName))
                        if (!regex.IsMatch(doc.OriginalFileName)) continue;
                    ct.ThrowIfCancellationRequested();

                    if (doc == null) continue;
                    if (Path.GetExtension(doc.StoredFullName).Equals(".none")) continue;
                    var sAlternatives = new List<IAlternative>();
                    bool processDone = false;
                    // Example: ".tiff" becomes "TIF", ".jpeg" becomes "JPG" and ".htm" becomes
                    // "HTML", while ".html" stays "HTML" because it does not end with "HTM".
                    var ext = Path.GetExtension(doc.StoredFullName).ToUpper().Replace(".", "").Replace("TIFF", "TIF").Replace("JPEG", "JPG");
                    if (ext.EndsWith("HTM")) ext = ext.Replace("HTM", "HTML");

                    // Extensions that match no SupportedFileFormats name are skipped silently and
                    // add no alternatives.
                    if (Enum.GetNames(typeof(SupportedFileFormats)).Where(p => p.Equals(ext)).Any())
                    {
                        if (Enum.GetNames(typeof(SupportedFileFormatsWord)).Where(p => p.Equals(ext)).Any())
                        {
                            // Anchors are rejected for Word, Excel and PowerPoint, because these
                            // routes call searches that take no anchor list.
                            if (Anchors.Any()) throw new Exception($"Format locator {Name} contains anchors and cannot be used on a doc(x)");

                            (sAlternatives, _) = PerformSearch(new WordReader(), doc.StoredFullName, stopOnFirst);

                            var ocrResult = ocrResultProvider.GetOrGenerateExistingTextOcrResult(doc, OcrSettingsId, OcrSettings);

                            processDone = true;
                        }
                        // These extension checks are separate ifs, not else-ifs, and processDone
                        // is what keeps a handled file away from the OCR step below.
                        if (Enum.GetNames(typeof(SupportedFileFormatsExcel)).Where(p => p.Equals(ext)).Any())
                        {
                            if (Anchors.Any()) throw new Exception($"Format locator {Name} contains anchors and cannot be used on a xls(x)");
                            var ocrResult = ocrResultProvider.GetOrGenerateExistingTextOcrResult(doc, OcrSettingsId, OcrSettings);

                            // A null existing-text result leaves sAlternatives empty, but
                            // processDone is still set, so an Excel file never goes to OCR.
                            if (ocrResult != null)
                            {
                                var ocrReader = new OcrReader();

                                foreach (var page in ocrResult.Pages)
                                {
                                    var pAlts = ocrReader.SearchRegex(page.PlainText, Patterns, IgnoreEmptyAlternatives, stopOnFirst);

                                    if (pAlts != null)
                                    {
                                        // Plain page text carries no location, so each hit is
                                        // given the stored file name, media 0 and the page's
                                        // index.
                                        pAlts.ForEach(p =>
                                        {
                                            p.FileNameFull = doc.StoredFullName;
                                            p.MediaIndex = 0;
                                            p.PageIndex = page.PageIndex;
                                        });

                                        sAlternatives.AddRange(pAlts);
                                    }

                                    // With stopOnFirst, the remaining pages are skipped once this
                                    // file has produced any hit.
                                    if (stopOnFirst && sAlternatives.Any()) break;
                                }                                
                            }

                            processDone = true;
                        }
                        if (Enum.GetNames(typeof(SupportedFileFormatsPowerPoint)).Where(p => p.Equals(ext)).Any())
                        {
                            if (Anchors.Any()) throw new Exception($"Format locator {Name} contains anchors and cannot be used on a ppt(x)");

                            (sAlternatives, _) = PerformSearch(new PptReader(), doc.StoredFullName, stopOnFirst);

                            var ocrResult = ocrResultProvider.GetOrGenerateExistingTextOcrResult(doc, OcrSettingsId, OcrSettings);

                            processDone = true;
                        }

                        try
                        {
                            // ExistingTextOnly and UseAdvancedIfNoTextExists both try the PDF's
                            // existing text first, and only AlwaysUseAbbyy goes straight to OCR.
                            if (ext.Equals("PDF") && LocatorOcrType != LocatorOcrTypes.AlwaysUseAbbyy)
                            {
                                var ocrResult = ocrResultProvider.GetOrGenerateExistingTextOcrResult(doc, OcrSettingsId, OcrSettings);
                                // When no existing-text result comes back, processDone stays false
                                // and the file falls through to OCR, except under
                                // ExistingTextOnly.
                                if (ocrResult != null)
                                {
                                    // Existing PDF text is searched as media 0, with the full
                                    // region, anchor and exclude rules applied.
                                    var pAlts = new OcrReader().SearchRegex(ocrResult, Patterns, Region, Anchors, AnchorIgnoreChars, ExcludePatterns, IgnoreEmptyAlternatives, 0, AnchorsInZone, stopOnFirst);
                                    if (pAlts != null) sAlternatives.AddRange(pAlts);

                                    processDone = true;
                                }
                            }
                        }
                        // If no text, exception raised, we'll OCR this file instead of using existing text
                        catch (Exception)
                        {
                            // Under ExistingTextOnly there is no OCR fallback, so the failure
                            // propagates out of Execute after the finally block restores the
                            // pages.
                            if (LocatorOcrType == LocatorOcrTypes.ExistingTextOnly)
                            {
                                throw;
                            }

                            progress?.Report(new ProgressMessage($"Error extracting existing text from '{doc.StoredFullName}'. Performing Ocr instead."));
                        }

                        // Special case for PPT and Excel
                        // If Regex search works, we're done, no need for OCR
                        if (LocatorOcrType != LocatorOcrTypes.ExistingTextOnly && !processDone)
                        {
                            // allMedia asks for results for all media. Each result's MediaIndex is
                            // passed to the search, and stopOnFirst is not passed on here, so
                            // every OCR result is searched in full.
                            var ocrResults = ocrResultProvider.GetOrGenerateOcrResults(doc, OcrSettingsId, OcrSettings, LocatorOcrType, UseFirstAvailableOcrResult, docProcess, allMedia: true);

                            foreach (var ocrResult in ocrResults)
                            {
                                var pAlts = new OcrReader().SearchRegex(ocrResult.OcrResult, Patterns, Region, Anchors, AnchorIgnoreChars, ExcludePatterns, IgnoreEmptyAlternatives, ocrResult.MediaIndex, AnchorsInZone, false);
                                if (pAlts != null) sAlternatives.AddRange(pAlts);
                            }

                            processDone = true;
                        }
                        if (sAlternatives != null) alternatives.AddRange(sAlternatives);
                    }
                }

                returnValue.AddRange(FilterAlternatives(alternatives, progress, processId, ct, docProcess));
            }

            }
            finally
            {
                Region.SearchablePages = searchablePages;
                // The null check covers a profile that is missing or has no region, where the
                // earlier "1-N" default would have nothing to restore.
                if ((OcrSettings as Recognition.Settings.BaseRecognitionSettings)?.Region != null)
                    (OcrSettings as Recognition.Settings.BaseRecognitionSettings).Region.SearchablePages = ocrSearchablePages;
            }

            // Set only when Execute completes; an exception leaves the previous StoredAlternatives
            // in place.
            StoredAlternatives = returnValue;
            return returnValue;
        }

        public override List<ValidateResult> Validate()
        {
            var returnValue = base.Validate();

            // Each type needs a non-default OcrSettings profile with a matching engine: both
            // advanced types need Abbyy, and ExistingTextOnly needs ExistingText. A different
            // settings type fails the check too.
            switch (LocatorOcrType)
            {
                case LocatorOcrTypes.AlwaysUseAbbyy:
                    if (!(OcrSettings is Recognition.Settings.OcrSettings os) || os.IsDefault || os.OcrEngineType != Recognition.Settings.Engines.OcrEngineTypes.Abbyy)
                    {
                        returnValue.Add(new ValidateResult("Locator ocr type AlwaysUseAbbyy requires a profile with Ocr engine 'Advanced engine'"));
                    }
                    break;
                case LocatorOcrTypes.UseAdvancedIfNoTextExists:
                    if (!(OcrSettings is Recognition.Settings.OcrSettings os2) || os2.IsDefault || os2.OcrEngineType != Recognition.Settings.Engines.OcrEngineTypes.Abbyy)
                    {
                        returnValue.Add(new ValidateResult("Locator ocr type UseAdvancedIfNoTextExists requires a profile with Ocr engine 'Advanced engine'"));
                    }
                    break;
                case LocatorOcrTypes.ExistingTextOnly:
                    if (!(OcrSettings is Recognition.Settings.OcrSettings os3) || os3.IsDefault || os3.OcrEngineType != Recognition.Settings.Engines.OcrEngineTypes.ExistingText)
                    {
                        returnValue.Add(new ValidateResult("Locator ocr type ExistingTextOnly requires a profile with Ocr engine 'Existing text only'"));
                    }
                    break;
                default:
                    // An unknown enum value throws instead of adding a ValidateResult, so callers
                    // that collect results do not get a list back in that case.
                    throw new Exception("Unknown locator ocr type: " + LocatorOcrType.ToString());
            }

            return returnValue;
        }


        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = base.SaveToXml(xml);

            var xnLocatorOcrType = xml.CreateElement("LocatorOcrType");
            // The enum is stored as its integer value, so renumbering LocatorOcrTypes would change
            // what older saved XML loads as.
            xnLocatorOcrType.InnerText = ((int)LocatorOcrType).ToString();
            xnMain.AppendChild(xnLocatorOcrType);

            var xnOcrSettingsId = xml.CreateElement("OcrSettingsId");
            // Written in Guid's default format, which LoadFromXml reads back from the
            // "OcrSettingsId" element.
            xnOcrSettingsId.InnerText = OcrSettingsId.ToString();
            xnMain.AppendChild(xnOcrSettingsId);

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The base class loads shared locator fields first, and the element names read here
            // match those written by SaveToXml.
            base.LoadFromXml(xnMain, optional);
            LocatorOcrType = (LocatorOcrTypes)SettingsLoader.LoadInteger(xnMain, "LocatorOcrType", optional);
            // Because the setter ignores Guid.Empty, a missing optional id that loads as empty
            // leaves the current id unchanged.
            OcrSettingsId = SettingsLoader.LoadGuid(xnMain, "OcrSettingsId", optional);

            return this;
        }

        public override void StoreItems()
        {
            base.StoreItems();
            // Adding the resolved profile to StoredComponents lets OcrSettings find it later with
            // no event handler attached, and its own StoreItems then stores its nested items.
            StoredComponents.Add(OcrSettings);
            OcrSettings.StoreItems();
        }

        public override bool HasComponentId(Guid id)
        {
            if (base.HasComponentId(id)) return true;

            // The OCR profile id counts as a component of this locator alongside those the base
            // class checks.
            return OcrSettingsId.Equals(id);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);

            // Replacing with Guid.Empty does nothing here because the setter ignores empty ids.
            if (OcrSettingsId.Equals(oldId)) OcrSettingsId = newId;
        }
    }
}
