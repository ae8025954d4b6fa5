/*
 * Locates values in workflow documents by reading barcodes and running the locator's patterns over
 * the decoded text. Execute walks each file that passes the name filter page by page. A page's
 * stored recognition result for the chosen barcode profile is reused; otherwise the profile's
 * engine runs and its output is cached on the page. The hits then get a confidence boost and are
 * filtered. The profile is never held directly: each access resolves the stored Guid through the
 * static GetExtractionBarcodeSettings event, so a handler must be attached before any member that
 * reads BarcodeSettings runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Scripting.Objects;
using LocatorTypes = Brateria.Enterprise.Common.Interfaces.LocatorTypes;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

[Serializable]
public class BarcodeLocator : BaseLocator
{
    /// <summary>
    /// Resolves a profile Guid to its recognition settings; with several subscribers only the last
    /// handler's return value is used.
    /// </summary>
    public static event Func<Guid, BaseRecognitionSettings> GetExtractionBarcodeSettings;

    public override LocatorTypes LocatorType => LocatorTypes.BarcodeLocator;

    private Guid _barcodeSettingsId;

    public Guid BarcodeSettingsId
    {
        get => _barcodeSettingsId;
        set
        {
            // Guid.Empty is ignored and the previous id is kept, so loading an empty element or
            // replacing with an empty id never clears the profile.
            if (!value.Equals(Guid.Empty))
            {
                _barcodeSettingsId = value;
            }
        }
    }

    /// <summary>
    /// Resolved again on every read rather than cached; Execute reads it several times per file and
    /// per page.
    /// </summary>
    public SettingsProfile BarcodeSettings => GetExtractionBarcodeSettings(_barcodeSettingsId);

    public override string RecogProfileName => BarcodeSettings.Name;

    private List<IAlternative> PerformSearch(PdfReader reader, string sFileName)
    {
        return reader.SearchBarcode(sFileName, Patterns, Region);
    }

    /// <summary>
    /// True only when the profile's engine settings are the ABBYY barcode type; any other type, or
    /// null engine settings, gives false.
    /// </summary>
    public override bool IsRecognitionAbbyy => (BarcodeSettings as BaseRecognitionSettings).RecogEngineSettings is BarcodeEngineAbbyySettings;

    public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
    {
        var returnValues = new List<IAlternative>();

        progress?.Report(new ProgressMessage("Executing barcode locator: " + Name, processId, ProgressTypes.Normal));

        // Checked before any page range is touched, so this throw needs nothing restored.
        if (Patterns.Count(p => p.Enabled) == 0)
        {
            throw new Exception("Locator contains no enabled patterns");
        }
        // Both searchable-page ranges are saved here and put back in the finally block, because
        // ignorePageRestrictions overwrites them on the locator's region and on the profile
        // returned by the handler.
        var baseSearchablePages = Region.SearchablePages;
        var barcodeSearchablePages = (BarcodeSettings as BaseRecognitionSettings).Region.SearchablePages;
        try
        {
        if (ignorePageRestrictions)
        {
            // "1-N" widens both ranges to every page for this run only.
            Region.SearchablePages = "1-N";
            (BarcodeSettings as BaseRecognitionSettings).Region.SearchablePages = "1-N";
        }

        var alternatives = new List<IAlternative>();

        // Only file input is supported; when targetText and files are both null, nothing is
        // searched and an empty list is stored and returned.
        if (targetText != null)
        {
            throw new Exception("Barcode locator cannot be executed on this target");
        }
        else if (files != null)
        {
            // fileCriteria is a regex matched case-insensitively against each original file name;
            // the default ".*" accepts every name, and files with a blank name are searched
            // whatever the criteria.
            var regex = new Regex(fileCriteria, RegexOptions.IgnoreCase);

            foreach (var file in files)
            {
                // alternatives serves only this check: with stopOnFirst, no further file is opened
                // once an earlier file yielded a hit, while the page loop of the current file does
                // not check it.
                if (stopOnFirst && alternatives.Any()) break;

                if (string.IsNullOrWhiteSpace(file.OriginalFileName) || regex.IsMatch(file.OriginalFileName))
                {
                    ct.ThrowIfCancellationRequested();

                    // Files stored with a .none extension are skipped.
                    if (file != null && !Path.GetExtension(file.StoredFullName).Equals(".none"))
                    {
                        var altFile = new List<IAlternative>();

                        // Recognition runs only when no page of the file carries a result for this
                        // profile; if any page has one, the else branch searches stored results
                        // only, and pages without one pass a null result to SearchRegex.
                        if (!file.Media.Any(q => q.OcrResults.Any(p => p.ProfileId.Equals(BarcodeSettingsId))))
                        {
                            for (int i = 0; i < file.Media.Count; i++)
                            {
                                var ocrR = file.Media[i].OcrResults.FirstOrDefault(p => p.ProfileId.Equals(BarcodeSettingsId));
                                if (ocrR != null)
                                {
                                    var bReader = new BarcodeReader();

                                    var altList = bReader.SearchRegex(ocrR, Patterns, Region, ExcludePatterns, IgnoreEmptyAlternatives, i, stopOnFirst);

                                    if (altList != null)
                                    {
                                        altFile.AddRange(altList);
                                    }
                                }
                                else
                                {
                                    // The profile must be a BarcodeSettings here; otherwise bs is
                                    // null and reading its engine type throws.
                                    var bs = BarcodeSettings as Recognition.Settings.BarcodeSettings;
                                    List<OcrResult> ocrResults;
                                    if (bs.BarcodeEngineType == BarcodeEngineTypes.AbbyyReader)
                                    {
                                        var abbyyWrapper = Abbyy.Abstractions.AbbyyEngineServiceFactory.Create();
                                        ocrResults = abbyyWrapper.PerformRecognition(file.Media[i].FileName, bs, null, docProcess, file, progress, processId, ct);
                                    }
                                    else
                                    {
                                        var reader = new Brateria.Enterprise.Activities.Recognition.Recognizer(progress, processId, ct);
                                        ocrResults = reader.PerformBarcode(file.Media[i].FileName, bs, null, docProcess, file);
                                    }

                                    // New results are cached on the page, so a later call finds
                                    // them and takes the else branch instead of recognising again.
                                    file.Media[i].OcrResults.AddRange(ocrResults);
                                    // Distinct removes repeated entries by OcrResult equality
                                    // after the append.
                                    file.Media[i].OcrResults = file.Media[i].OcrResults.Distinct().ToList();

                                    var bReader = new BarcodeReader();
                                    // Only the result produced for this profile is searched, even
                                    // if the engine returned others.
                                    var altList = bReader.SearchRegex(ocrResults.FirstOrDefault(p => p.ProfileId.Equals(BarcodeSettingsId)), Patterns, Region, ExcludePatterns, IgnoreEmptyAlternatives, i, stopOnFirst);

                                    if (altList != null)
                                    {
                                        altFile.AddRange(altList);
                                    }
                                }
                            }
                        }
                        else
                        {
                            for (int i = 0; i < file.Media.Count; i++)
                            {
                                var ocrR = file.Media[i].OcrResults.FirstOrDefault(p => p.ProfileId.Equals(BarcodeSettingsId));

                                var bReader = new BarcodeReader();

                                var altList = bReader.SearchRegex(ocrR, Patterns, Region, ExcludePatterns, IgnoreEmptyAlternatives, i, stopOnFirst);

                                if (altList != null)
                                {
                                    altFile.AddRange(altList);
                                }
                            }
                        }

                        // Turn up confidence of barcodes
                        if (altFile != null)
                        {
                            alternatives.AddRange(altFile);
                        }

                        // Each barcode hit gets 100 added to its confidence before filtering, so a
                        // hit at 80 enters FilterAlternatives at 180.
                        altFile.ForEach(p => p.Confidence += 100);

                        // Filtering runs once per file, and only the filtered hits reach the
                        // return value.
                        returnValues.AddRange(FilterAlternatives(altFile, progress, processId, ct, docProcess));

                        altFile.Clear();
                    }
                }
            }
        }

        }
        finally
        {
            // Runs even when cancellation or an engine error throws, so a forced "1-N" never
            // outlives this call.
            Region.SearchablePages = baseSearchablePages;
            (BarcodeSettings as BaseRecognitionSettings).Region.SearchablePages = barcodeSearchablePages;
        }

        // The filtered list, not the unfiltered alternatives, is stored on the locator and
        // returned.
        StoredAlternatives = returnValues;

        return returnValues;
    }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var xmlMain = base.SaveToXml(xml);

        var xnFileName = xml.CreateElement("BarcodeSettingsId");
        // Only the profile id is saved, not the profile itself, inside the element the base class
        // wrote.
        xnFileName.InnerText = BarcodeSettingsId.ToString();
        xmlMain.AppendChild(xnFileName);

        return xmlMain;
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        BarcodeSettingsId = SettingsLoader.LoadGuid(xnMain, "BarcodeSettingsId", optional);

        return this;
    }

    public override List<ValidateResult> Validate()
    {
        var validates = base.Validate();

        // A missing or default profile is reported as a validation result rather than thrown.
        if (BarcodeSettings == null || BarcodeSettings.IsDefault)
        {
            validates.Add(new ValidateResult("No barcode recognition profile selected"));
        }

        return validates;
    }

    public override void StoreItems()
    {
        base.StoreItems();

        // The resolved profile is added to the stored components and asked to store its own items
        // as well.
        StoredComponents.Add(BarcodeSettings);
        BarcodeSettings.StoreItems();
    }

    public override bool HasComponentId(Guid id)
    {
        // True when either the base locator or the barcode profile id matches.
        if (base.HasComponentId(id))
        {
            return true;
        }
        if (BarcodeSettingsId.Equals(id))
        {
            return true;
        }
        return false;
    }

    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        base.ReplaceComponentId(oldId, newId);

        // Only the profile reference is swapped; the setter ignores an empty newId.
        if (BarcodeSettingsId.Equals(oldId))
        {
            BarcodeSettingsId = newId;
        }
    }
}
