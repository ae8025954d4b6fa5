/*
 * Turns a batch that users have validated into stored field templates for later extraction.
 * ExecuteValidationTraining walks each export document and gathers the trainable locators used by
 * its extraction results. For each active locator, it keys a template on the value of the field
 * named by the locator's FieldTemplateId. Results that can be trained store their zone rectangle
 * and up to five nearby OCR text anchors, each normalised by FilterLettersOnly, in
 * FieldTemplateStore.Current. Results awaiting training are deleted from the template, and
 * never-extract results get a prevention marker.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Training;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core.Trainers;

/// <summary>
/// The primary-constructor progress sink is used only to report that a batch is excluded from
/// training.
/// </summary>
internal class ValidationTrainer(IProgress<ProgressMessage> progress)
{
    private readonly IProgress<ProgressMessage> _progress = progress;

    /// <summary>
    /// Throws if an active locator's template-id field is missing from a document, or if a result's
    /// media has no OCR result of type Ocr.
    /// </summary>
    internal void ExecuteValidationTraining(BaseDocumentProcess docProcess)
    {
        // An excluded batch is only reported; nothing is written to the template store.
        if (docProcess.ValidationTrainingPrevention)
        {
            _progress.Report(new ProgressMessage(
                "This batch was closed by a user without ValTraining claim and will not be used for training",
                docProcess.ProcessId, ProgressTypes.Normal));
            return;
        }

        // Captured once, so every zone written in this run carries the same DateCreated.
        var now = DateTime.Now;
        var usedLocators = new List<ITrainable>();

        foreach (var doc in docProcess.CurrentExportDocuments)
        {
            // Reused per document, so the locator set never carries over between documents.
            usedLocators.Clear();

            // Collect all distinct trainable locators used in this document
            foreach (var extrResult in doc.ExtractionResults.Results)
            {
                var locator = extrResult.ExtractionField.Locator;
                var loc = locator as ITrainable;
                // A ComboLocator stands for its first combo item whose locator is ITrainable. If
                // it has none, loc becomes null and the result is ignored. The same resolution is
                // repeated wherever a result is matched to a locator.
                if (locator is ComboLocator cl)
                    loc = cl.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.Locator as ITrainable;
                // Contains keeps each locator once per document, so it is trained only once even
                // when several fields share it.
                if (loc != null && !usedLocators.Contains(loc))
                    usedLocators.Add(loc);
            }

            foreach (var loc in usedLocators.Where(p => p.TrainingActivated))
            {
                var residualWordIds = new List<string>();
                // The template key is this field's value, matched by name case-insensitively. For
                // example, a FieldTemplateId of "vendor" with the value "ACME" selects the ACME
                // template for this locator and project.
                var extrResultForLoc = doc.ExtractionResults.Results
                    .FirstOrDefault(p => p.ExtractionField.Name.Equals(loc.FieldTemplateId, StringComparison.InvariantCultureIgnoreCase))
                    ?? throw new Exception($"Training for fields of locator '{(loc as ILocator)!.Name}' cannot be executed. Template Id field '{loc.FieldTemplateId}' does not exist in this document");

                var locatorId = (loc as ILocator)!.Id;
                var projectId = (loc as ILocator)!.ProjectId;

                // ── Normal training ───────────────────────────────────────────────
                foreach (var extractionResult in doc.ExtractionResults.Results
                    .Where(p => p.TrainingState == TrainingStates.CanBeTrained
                        && p.Alternatives.FirstOrDefault()?.Line != null))
                {
                    // Each trainable result is checked against the current locator. Because both
                    // operands are interface-typed, != compares references.
                    var res = extractionResult.ExtractionField.Locator;
                    var loc2 = res as ITrainable;
                    if (res is ComboLocator cl2)
                        loc2 = cl2.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.Locator as ITrainable;

                    if (loc2 == null || loc2 != loc) continue;

                    double regionLeft = extractionResult.Alternatives.First().Line.Left;
                    double regionTop = extractionResult.Alternatives.First().Line.Top;
                    double regionWidth = extractionResult.Alternatives.First().Line.Width;
                    double regionHeight = extractionResult.Alternatives.First().Line.Height;
                    // OCR page indexes start at 0, while stored pages start at 1. For example,
                    // PageIndex 0 is stored as Page 1.
                    int regionPage = extractionResult.Alternatives.First().Line.PageIndex + 1;
                    // Called for each trained result with the same arguments, so all results of
                    // one locator land in the same template.
                    int templateId = FieldTemplateStore.Current.GetOrCreateTemplate(projectId, locatorId, extrResultForLoc.Value ?? string.Empty);

                    // Scan all OCR lines for anchors
                    var sourceRegion = extractionResult.Alternatives.First().Line;
                    // These stay null until a qualifying line is found. Null anchors are later
                    // stored as empty text with distance 0.
                    OcrLine anchorLeft = null!, anchorTop = null!, anchorRight = null!, anchorBottom = null!, anchorTopLeft = null!;

                    // Only lines on the page that holds the value's first alternative are
                    // searched.
                    foreach (var line in doc.Media[extractionResult.Alternatives.First().MediaIndex]
                        .OcrResults.First(p => p.ResultType == RecogResultTypes.Ocr)
                        .Pages[sourceRegion.PageIndex].Lines)
                    {
                        // Zone starts directly at a word — check horizontal neighbours
                        if (line.Words.Any(p => p.Top == sourceRegion.Top && p.Left == sourceRegion.Left))
                        {
                            var lineLeft = new OcrLine();
                            foreach (var word in line.Words)
                                if (word.Left < sourceRegion.Left) lineLeft.Words.Add(word);
                            if (FilterLettersOnly(lineLeft.Text, residualWordIds) != null) anchorLeft = lineLeft;

                            var lineRight = new OcrLine();
                            foreach (var word in line.Words)
                                if (word.Left > sourceRegion.Right) lineRight.Words.Add(word);
                            if (FilterLettersOnly(lineRight.Text, residualWordIds) != null) anchorRight = lineRight;
                        }
                        else
                        {
                            // Horizontal band anchors (same row)
                            if (sourceRegion.Top < line.Bottom && sourceRegion.Bottom > line.Top)
                            {
                                // A same-row line wholly left of the value becomes the left anchor
                                // if it ends further right than the current one, so the nearest
                                // label on the left wins.
                                if (sourceRegion.Left > line.Right && (anchorLeft == null || line.Right > anchorLeft.Right))
                                    if (FilterLettersOnly(line.Text, residualWordIds) != null) anchorLeft = line;

                                // A same-row line wholly right of the value becomes the right
                                // anchor when there is no right anchor yet, or when it starts
                                // before the current right anchor's right edge.
                                if (sourceRegion.Right < line.Left && (anchorRight == null || line.Left < anchorRight.Right))
                                    if (FilterLettersOnly(line.Text, residualWordIds) != null) anchorRight = line;
                            }

                            // Vertical band anchors (same column)
                            if (sourceRegion.Left < line.Right && sourceRegion.Right > line.Left)
                            {
                                // Among lines above the value that overlap its columns, the one
                                // with the greatest Top, meaning the nearest above, is kept.
                                if (sourceRegion.Top > line.Top && (anchorTop == null || line.Top > anchorTop.Top))
                                {
                                    // Only words whose right edge lies within 0.15 of the value's
                                    // right edge are used. This keeps header text that is
                                    // right-aligned with the value column.
                                    var lineTop = new OcrLine();
                                    foreach (var word in line.Words)
                                        if (word.Left + word.Width > sourceRegion.Right - 0.15
                                            && word.Left + word.Width < sourceRegion.Right + 0.15)
                                            lineTop.Words.Add(word);

                                    // Filter residual words on the same row
                                    double valCenter = (sourceRegion.Left + sourceRegion.Right) / 2d;
                                    // valWord is the kept word spanning the value's horizontal
                                    // centre. Without one, the gap trimming is skipped.
                                    var valWord = lineTop.Words.FirstOrDefault(p => p.Left < valCenter && p.Right > valCenter);
                                    if (valWord != null)
                                    {
                                        var removeIdx = new List<OcrWord>();
                                        // A gap wider than 0.8 times the line height marks a
                                        // break. For height 0.02, gaps over 0.016 count. A break
                                        // left of valWord marks the word before the gap, and a
                                        // break right of it marks the word after the gap.
                                        for (int wIdx = 0; wIdx < lineTop.Words.Count - 1; wIdx++)
                                        {
                                            if (lineTop.Words[wIdx].Left < valWord.Left
                                                && lineTop.Words[wIdx + 1].Left - lineTop.Words[wIdx].Right > lineTop.Height * 0.8)
                                                removeIdx.Add(lineTop.Words[wIdx]);

                                            if (lineTop.Words[wIdx].Left > valWord.Left
                                                && lineTop.Words[wIdx].Left - lineTop.Words[wIdx - 1].Right > lineTop.Height * 0.8)
                                                removeIdx.Add(lineTop.Words[wIdx]);
                                        }

                                        // Each marked word drops itself and everything further out
                                        // on its side, so only the cluster of words around valWord
                                        // remains.
                                        foreach (var wtr in removeIdx)
                                        {
                                            if (wtr.Left < valWord.Left) lineTop.Words.RemoveAll(p => p.Left <= wtr.Left);
                                            if (wtr.Left > valWord.Left) lineTop.Words.RemoveAll(p => p.Left >= wtr.Left);
                                        }
                                    }

                                    // The anchor is taken only if at least four letters survive
                                    // filtering; otherwise the previous top anchor stays.
                                    if (FilterLettersOnly(lineTop.Text, residualWordIds) != null) anchorTop = lineTop;
                                }

                                // Among lines below the value that overlap its columns, a line
                                // replaces the current bottom anchor only if it ends above that
                                // anchor's top. It uses the same right-edge word selection,
                                // without gap trimming.
                                if (sourceRegion.Bottom < line.Top && (anchorBottom == null || line.Bottom < anchorBottom.Top))
                                {
                                    var lineBottom = new OcrLine();
                                    foreach (var word in line.Words)
                                        if (word.Left + word.Width > sourceRegion.Right - 0.15
                                            && word.Left + word.Width < sourceRegion.Right + 0.15)
                                            lineBottom.Words.Add(word);
                                    if (FilterLettersOnly(lineBottom.Text, residualWordIds) != null) anchorBottom = lineBottom;
                                }
                            }

                            // Top-left corner anchors
                            if (sourceRegion.Left > line.Right && sourceRegion.Top > line.Bottom)
                            {
                                // Every line wholly above and left of the value that passes the
                                // filter overwrites the previous one, so the last such line in
                                // page order is kept.
                                var lineTopLeft = new OcrLine();
                                foreach (var word in line.Words)
                                    if (word.Left + word.Width > sourceRegion.Right - 0.15
                                        && word.Left + word.Width < sourceRegion.Right + 0.15)
                                        lineTopLeft.Words.Add(word);
                                if (FilterLettersOnly(lineTopLeft.Text, residualWordIds) != null) anchorTopLeft = lineTopLeft;
                            }
                        }
                    }

                    // The field id comes from the trainable combo item for combo locators.
                    // Otherwise it is the alternative's TrainingInitialFieldId, falling back to
                    // the field's own locator field id.
                    var locatorFieldId = res is ComboLocator comboLoc3
                        ? comboLoc3.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)!.LocatorFieldId
                        : (extractionResult.Alternatives.First().TrainingInitialFieldId
                            ?? extractionResult.ExtractionField.LocatorField.Id);

                    var fieldName = res is ComboLocator comboLoc4
                        ? comboLoc4.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)!.LocatorField.Name
                        : extractionResult.ExtractionField.LocatorField.Name;

                    // The anchor text is filtered again, which gives an empty string for missing
                    // anchors. Distances are measured from the value's Left and Top. For example,
                    // a value Left of 0.6 and a left anchor Left of 0.1 give AnchorLeftDistance
                    // 0.5. Right and bottom distances are anchor Right minus value Left, and
                    // anchor Bottom minus value Top.
                    var storedZone = new StoredFieldZone
                    {
                        Left = regionLeft,
                        Top = regionTop,
                        Width = regionWidth,
                        Height = regionHeight,
                        Page = regionPage,
                        AnchorLeft = FilterLettersOnly(anchorLeft?.Text, residualWordIds),
                        AnchorTop = FilterLettersOnly(anchorTop?.Text, residualWordIds),
                        AnchorRight = FilterLettersOnly(anchorRight?.Text, residualWordIds),
                        AnchorBottom = FilterLettersOnly(anchorBottom?.Text, residualWordIds),
                        AnchorTopLeft = FilterLettersOnly(anchorTopLeft?.Text, residualWordIds),
                        AnchorLeftDistance = anchorLeft != null
                            ? extractionResult.Alternatives[0].Line.Left - anchorLeft.Left
                            : 0d,
                        AnchorTopDistance = anchorTop != null
                            ? extractionResult.Alternatives[0].Line.Top - anchorTop.Top
                            : 0d,
                        AnchorRightDistance = anchorRight != null
                            ? -extractionResult.Alternatives[0].Line.Left + anchorRight.Right
                            : 0d,
                        AnchorBottomDistance = anchorBottom != null
                            ? -extractionResult.Alternatives[0].Line.Top + anchorBottom.Bottom
                            : 0d,
                        AnchorTopLeftDistanceX = anchorTopLeft != null
                            ? extractionResult.Alternatives[0].Line.Left - anchorTopLeft.Left
                            : 0d,
                        AnchorTopLeftDistanceY = anchorTopLeft != null
                            ? extractionResult.Alternatives[0].Line.Top - anchorTopLeft.Top
                            : 0d,
                        DateCreated = now
                    };

                    // A null counter means the store has no change count for this field, and the
                    // zone is written directly.
                    int? changedCounter = FieldTemplateStore.Current.GetFieldChangedCounter(templateId, locatorFieldId);
                    if (changedCounter != null)
                    {
                        int minChangedCounter = 1;
                        // Only an InvoiceLocator can raise the threshold above 1.
                        if (loc is InvoiceLocator invoiceLocator)
                            minChangedCounter = invoiceLocator.MinChangedCounter;

                        // For example, with MinChangedCounter 3 and a counter of 2, the field is
                        // only marked as pending and its zone is not overwritten.
                        if (changedCounter.Value >= minChangedCounter)
                            FieldTemplateStore.Current.WriteFieldZone(templateId, locatorFieldId, fieldName, storedZone);
                        else
                            FieldTemplateStore.Current.MarkFieldPendingChange(templateId, locatorFieldId);
                    }
                    else
                    {
                        FieldTemplateStore.Current.WriteFieldZone(templateId, locatorFieldId, fieldName, storedZone);
                    }
                }

                // ── Deleted / prevented fields ────────────────────────────────────
                var modifiedResults = new List<IExtractionResult>();
                // Collects this locator's results whose training state is AwaitingTraining or
                // NeverExtract. Their template entries are updated after the normal training
                // above.
                foreach (var candidate in doc.ExtractionResults.Results
                    .Where(p => p.TrainingState == TrainingStates.AwaitingTraining
                             || p.TrainingState == TrainingStates.NeverExtract))
                {
                    var trainable = candidate.ExtractionField.Locator as ITrainable;
                    if (candidate.ExtractionField.Locator is ComboLocator comboLocator)
                        trainable = comboLocator.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)?.Locator as ITrainable;
                    if (trainable != null && trainable == loc)
                        modifiedResults.Add(candidate);
                }

                if (modifiedResults.Count > 0)
                {
                    // The same key as in normal training, so deletions and prevention markers hit
                    // the template that trained zones use.
                    int templateId = FieldTemplateStore.Current.GetOrCreateTemplate(projectId, locatorId, extrResultForLoc.Value ?? string.Empty);

                    // A template id of 0 skips all deletions and prevention markers.
                    if (templateId != 0)
                    {
                        foreach (var result in modifiedResults)
                        {
                            // Resolved the same way as locatorFieldId in normal training, so both
                            // paths address the same stored field.
                            Guid resultLocatorId = result.ExtractionField.Locator is ComboLocator comboLoc
                                ? comboLoc.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)!.LocatorFieldId
                                : (result.Alternatives.First().TrainingInitialFieldId ?? result.ExtractionField.LocatorField.Id);

                            string resultLocatorName = result.ExtractionField.Locator is ComboLocator comboLoc2
                                ? comboLoc2.ComboItems.FirstOrDefault(p => p.Locator is ITrainable)!.LocatorField.Name
                                : result.ExtractionField.LocatorField.Name;

                            switch (result.TrainingState)
                            {
                                case TrainingStates.AwaitingTraining:
                                    // An AwaitingTraining result removes its stored zone from the
                                    // template.
                                    FieldTemplateStore.Current.DeleteField(templateId, resultLocatorId);
                                    break;
                                case TrainingStates.NeverExtract:
                                    // A NeverExtract result is stored as a zone whose left anchor
                                    // is the prevention string, with the other anchors empty and
                                    // the coordinates left at their defaults.
                                    var preventZone = new StoredFieldZone
                                    {
                                        AnchorLeft = ExtractionResult.PreventExtractionString,
                                        AnchorTop = string.Empty,
                                        AnchorRight = string.Empty,
                                        AnchorBottom = string.Empty,
                                        AnchorTopLeft = string.Empty,
                                        DateCreated = now
                                    };
                                    FieldTemplateStore.Current.WriteFieldZone(templateId, resultLocatorId, resultLocatorName, preventZone);
                                    break;
                                // The filter above admits only the two handled states.
                                default:
                                    throw new Exception("Unhandled training state: " + result.TrainingState);
                            }
                        }
                    }
                }
            }
        }
    }

    // Helper

    string? FilterLettersOnly(string? val, List<string> ignores)
    {
        // Normalises anchor text into a compact lowercase letter key, or returns null if the key
        // is too short to use. Null input gives an empty string, which callers store for missing
        // anchors.
        if (val == null) return "";
        // Text that starts with any ignore prefix is returned unchanged, with no filtering or
        // length check.
        if (ignores.Any(p => val.StartsWith(p))) return val;

        // Digits 1 and 9 and the percent sign survive only when the text contains '%'. Every other
        // digit, space and punctuation mark is always dropped.
        string allowedChars = val.Contains("%") ? "abcdefghijklmnopqrstuvwxyz%19" : "abcdefghijklmnopqrstuvwxyz";
        string result = new(val.ToLower().Where(c => allowedChars.Contains(c)).ToArray());

        int pct = result.IndexOf("%");
        // A percent sign with characters before it keeps only the one character directly before
        // it. For example, "Tax 19%" filters to "tax19%", and the '9' before '%' is kept.
        // Stripping the digits gives "tax%", which becomes "tax9%".
        if (pct > 0 && (result.Contains("1") || result.Contains("9")))
        {
            char charBeforePct = result[pct - 1];
            allowedChars = "abcdefghijklmnopqrstuvwxyz%";
            result = new string(result.ToLower().Where(c => allowedChars.Contains(c)).ToArray());
            result = result.Replace("%", $"{charBeforePct}%");
        }

        // At least four characters must remain. For example, "No." reduces to "no" and gives null,
        // while "Invoice No." gives "invoiceno".
        return result.Length > 3 ? result : null;
    }
}
