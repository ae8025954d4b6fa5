/*
 * Rebuilds a workflow document from a confirmed selection-list result so it can be applied
 * downstream. LoadAsync reads the newest prepared input revision and the confirmed result for that
 * same revision. It checks the confirmed payload against the configuration snapshot pinned to that
 * input, then loads the hash-checked prepared workflow document. Unless the caller's current media
 * is complete and kept, each published artifact is copied into a fresh subfolder of the working
 * folder and verified, and the document's file paths are redirected to those copies. Confirmed
 * values are finally written into the document's extraction results through Set.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common.Storage;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brateria.Enterprise.Activities.Inventory.Services;

/// <summary>
/// Each LoadAsync call opens and disposes its own database context, so the only state shared
/// between calls is the connection string and the file storage.
/// </summary>
public sealed class SelectionListResultService
{
    private string connectionString;
    private readonly IFileStorage files;

    public SelectionListResultService(string connectionString, IFileStorage? storage = null)
    {
        this.connectionString = connectionString;
        // FileStorage.Current is read once here, so a later change to it does not reach an
        // existing instance.
        files = storage ?? FileStorage.Current;
    }

    /// <summary>
    /// currentDocument matters only when the input has a manifest; it supplies the media that may
    /// be kept and the external id that must match documentId.
    /// </summary>
    public async Task<SelectionListAppliedResult> LoadAsync(long documentId, string workingFolder, CancellationToken ct = default, WorkflowDocument? currentDocument = null)
    {
        // Relative paths are rejected before any database work, because the containment check and
        // the folder creation below compare and build full paths.
        if (!Path.IsPathFullyQualified(workingFolder)) throw new ArgumentException("An absolute working folder is required.");
        await using var context = InventoryDatabase.Create(connectionString);
        var document = await context.Documents.AsNoTracking().SingleAsync(d => d.Id == documentId, ct);
        if (document.ParentDocumentId is not null) throw new InvalidOperationException("Embedded documents have no independent selection-list result.");
        // The highest Revision wins, and the result must carry that exact revision, so a
        // confirmation of an older revision is reported as unconfirmed rather than applied.
        var input = await context.SelectionListValidationInputs.AsNoTracking()
            .Include(i => i.ConfigurationSnapshot)
            .Include(i => i.Artifacts)
            .Where(i => i.DocumentId == documentId)
            .OrderByDescending(i => i.Revision)
            .FirstOrDefaultAsync(ct) ?? throw new InvalidOperationException("The document has no prepared selection-list input.");
        var result = await context.SelectionListValidationResults.AsNoTracking()
            .SingleOrDefaultAsync(r => r.DocumentId == documentId && r.Revision == input.Revision, ct)
            ?? throw new InvalidOperationException("The current selection-list input has not been confirmed.");
        var profile = SelectionListPreparationService.ReadConfiguration(input.ConfigurationSnapshot);
        var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(input.ConfigurationSnapshot.CatalogJson)!;
        var payload = JsonSerializer.Deserialize<SelectionListConfirmedMdto>(result.MdtoJson);
        // Payloads are accepted only with schema version 1 or 2, non-null Fields and Conditions,
        // and a 64-character RequestSha256.
        if (payload is null || payload.SchemaVersion is not 1 and not 2 || payload.Fields is null || payload.Conditions is null || payload.RequestSha256?.Length != 64)
            throw new InvalidDataException("The confirmed MDTO payload is invalid or has an unsupported version.");
        // Field names are compared ordinally, so a name differing only in case counts as outside
        // the profile.
        var fields = profile.StoredValidationProfile.DocumentValFields.Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
        if (payload.Fields.Any(pair => !fields.Contains(pair.Key) || pair.Value is null || pair.Value.Any(v => v is null)))
            throw new InvalidDataException("The result contains fields outside its pinned validation profile.");
        SelectionListValuationRule? valuation = null;
        // An other outcome and a classification exclude each other: a non-empty OtherOutcomeCode
        // must be listed in the profile and must leave class, subclass and valuation unset.
        if (!string.IsNullOrEmpty(result.OtherOutcomeCode))
        {
            if (profile.OtherOutcomes.All(o => o.Code != result.OtherOutcomeCode) || result.ClassKey is not null || result.SubclassKey is not null || result.ValuationRuleId is not null)
                throw new InvalidDataException("The confirmed other outcome is inconsistent.");
        }
        else
        {
            var process = catalog.Processes.SingleOrDefault(p => p.ProcessKey == result.ClassKey) ?? throw new InvalidDataException("The confirmed classification is missing from its catalog.");
            valuation = process.ValuationRules.SingleOrDefault(r => r.Enabled && r.RuleId == result.ValuationRuleId) ?? throw new InvalidDataException("The confirmed valuation is missing from its catalog.");
            // Example: a process whose subprocess A allows rules 3 and 4 rejects SubclassKey A
            // with rule 5; a process with no subprocesses requires SubclassKey to be null.
            if ((process.Subprocesses.Count > 0 && !process.Subprocesses.Any(s => s.SubprocessKey == result.SubclassKey && s.ValuationRuleIds.Contains(valuation.RuleId))) ||
                (process.Subprocesses.Count == 0 && result.SubclassKey is not null)) throw new InvalidDataException("The confirmed subtype does not match its valuation.");
        }
        if (payload.SchemaVersion == 2)
        {
            if (payload.Markings is null) throw new InvalidDataException("The confirmed markings are missing.");
            payload.Markings.Validate(profile);
            // The stored effects must equal those derived from the markings. For example, Hotspot
            // with a Destroy rule needs original "Destroy" and effective "Preserve", and a step
            // name is expected only when its marking is set and the profile names a step.
            if (payload.OriginalValuationAction != valuation?.Action || payload.EffectiveValuationAction != (payload.Markings.Hotspot ? "Preserve" : valuation?.Action) ||
                payload.DestructionSuspended != payload.Markings.LegalHold || payload.AnonymizationProcessStep != (payload.Markings.Anonymize && !string.IsNullOrEmpty(profile.AnonymizationProcessStepName) ? profile.AnonymizationProcessStepName : null) ||
                payload.PublicationProcessStep != (payload.Markings.Publication && !string.IsNullOrEmpty(profile.PublicationProcessStepName) ? profile.PublicationProcessStepName : null))
                throw new InvalidDataException("The confirmed marking effects do not match the pinned profile.");
        }
        // Single requires exactly one workflow-document artifact; the bytes are length- and
        // hash-checked before they are parsed.
        var artifact = input.Artifacts.Single(a => a.Kind is SelectionListArtifactKind.WorkflowDocument); byte[] wfdBytes = ReadVerified(artifact);
        var doc = SelectionListDocumentStorage.Read(wfdBytes);
        var manifest = SelectionListPreparationService.ReadManifest(input);
        bool retainImportedMedia = false;
        if (manifest is not null)
        {
            if (currentDocument is not null && currentDocument.DocumentIdExternalInt != documentId)
                throw new InvalidDataException("The imported document identifies a different inventory document.");
            var currentMedia = currentDocument?.Media;
            // Media is kept only when the caller's document has at least one medium and every
            // medium names an existing file.
            retainImportedMedia = currentMedia?.Count > 0 && currentMedia.All(m => !string.IsNullOrWhiteSpace(m.FileName) && files.Exists(m.FileName!));
            // Without kept media, loading continues only if the manifest has KeepPdf set and no
            // current medium has an existing file; a partial set of files also stops here.
            if (!retainImportedMedia && (!manifest.KeepPdf || (currentMedia is not null && currentMedia.Any(m => !string.IsNullOrWhiteSpace(m.FileName) && files.Exists(m.FileName!)))))
                throw new InvalidOperationException("No complete document files are available. Retrieve the original document from its source in the downstream workflow before applying the confirmed result.");
        }
        // A trailing separator makes the StartsWith test below compare whole folder names, so a
        // sibling that merely shares a prefix is not rejected.
        var base_ = Path.GetFullPath(workingFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var published in input.Artifacts)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(published.StoragePath))!.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Rejects a working folder equal to or inside any artifact's folder, compared
            // case-insensitively, so the copies cannot land in the published set.
            if (base_.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The working folder must be outside the immutable publication.");
        }
        // A new GUID per call keeps repeated loads of one confirmation apart, which the CreateNew
        // mode below relies on.
        string folder2 = Path.Combine(base_, "selection-list-" + result.ConfirmationId.ToString("N"), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder2);
        var copies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // When imported media is kept, this filter yields nothing and no copies are made.
        foreach (var published in input.Artifacts.Where(a => !retainImportedMedia && a.Kind is not SelectionListArtifactKind.WorkflowDocument))
        {
            ct.ThrowIfCancellationRequested();
            // Example: kind 2, page 3 and source extension ".png" give "2-3.png"; two artifacts
            // mapping to one name make CreateNew fail.
            string target = Path.Combine(folder2, $"{(int)published.Kind}-{published.PageNumber}{Path.GetExtension(published.StoragePath)}");
            using var source = files.OpenRead(published.StoragePath);
            using var destination = new FileStream(target, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            // Flushing to disk and rewinding lets the length and hash checks read the written copy
            // itself, not the source stream.
            await source.CopyToAsync(destination, ct); destination.Flush(true); destination.Position = 0;
            if (destination.Length != published.ByteLength || Convert.ToHexStringLower(SHA256.HashData(destination)) != published.Sha256)
                throw new InvalidDataException("A prepared artifact is damaged; no result was applied.");
            // Keyed case-insensitively by original storage path, which is how LocalCopy resolves
            // the document's references; a repeated storage path makes Add throw.
            copies.Add(published.StoragePath, target);
        }
        // Kept media replaces the prepared document's media list wholesale, so none of its paths
        // are rewritten.
        if (retainImportedMedia) doc.Media = currentDocument!.Media;
        else
        {
            foreach (Medium medium in doc.Media)
            {
                medium.FileName = LocalCopy(medium.FileName);
                medium.FileNameUnmodified = LocalCopy(medium.FileNameUnmodified);
                medium.FileNameUnredacted = LocalCopy(medium.FileNameUnredacted);
                medium.MarkdownFile = LocalCopy(medium.MarkdownFile);
                medium.OcrResultsExportFile = LocalCopy(medium.OcrResultsExportFile);
                // Thumbnails are cleared rather than copied, so pages keep only their main file.
                foreach (var page in medium.ValidationPages) { page.FileName = LocalCopy(page.FileName); page.Thumbnail = null; }
            }
        }
        // Payload fields are written first, so an output field sharing a name with a payload field
        // is overwritten by the calls that follow.
        foreach (var pair in payload.Fields) Set(doc, pair.Key, pair.Value);
        var output = profile.OutputFields;
        Set(doc, output.ClassKeyField, result.ClassKey);
        Set(doc, output.SubclassKeyField, result.SubclassKey);
        Set(doc, output.ValuationRuleIdField, result.ValuationRuleId);
        Set(doc, output.ValuationActionField, payload.SchemaVersion == 2 ? payload.EffectiveValuationAction : valuation?.Action);
        // Retention period and trigger are filled only when the effective action (schema 2) or the
        // catalog action (schema 1) is "Destroy"; for an other outcome the valuation is null and
        // both are blank.
        Set(doc, output.RetentionPeriodField, (payload.SchemaVersion == 2 ? payload.EffectiveValuationAction : valuation?.Action) == "Destroy" ? valuation?.Period : null);
        Set(doc, output.RetentionTriggerField, (payload.SchemaVersion == 2 ? payload.EffectiveValuationAction : valuation?.Action) == "Destroy" ? valuation?.Trigger?.Description : null);
        Set(doc, output.OtherOutcomeField, result.OtherOutcomeCode);
        Set(doc, output.ExplanationField, result.OutcomeExplanation);
        if (payload.SchemaVersion == 2)
        {
            Set(doc, output.OriginalValuationActionField, payload.OriginalValuationAction);
            // Boolean markings are stored as the text "True" or "False".
            Set(doc, output.HotspotField, payload.Markings.Hotspot.ToString()); Set(doc, output.HotspotCodeField, payload.Markings.HotspotCode); Set(doc, output.HotspotExplanationField, payload.Markings.HotspotExplanation);
            Set(doc, output.LegalHoldField, payload.Markings.LegalHold.ToString()); Set(doc, output.LegalHoldExplanationField, payload.Markings.LegalHoldExplanation);
            Set(doc, output.DoubtField, payload.Markings.Doubt.ToString());
            Set(doc, output.AnonymizeField, payload.Markings.Anonymize.ToString());
            Set(doc, output.PublicationField, payload.Markings.Publication.ToString()); Set(doc, output.PublicationCodeField, payload.Markings.PublicationCode);
            Set(doc, output.DeviationReasonField, payload.DeviationReason);
            Set(doc, output.DestructionSuspendedField, payload.DestructionSuspended.ToString());
            Set(doc, output.AnonymizationProcessStepField, payload.AnonymizationProcessStep);
            Set(doc, output.PublicationProcessStepField, payload.PublicationProcessStep);
        }
        return new SelectionListAppliedResult(result.ConfirmationId, result.Revision, doc);
        // Rejects the file when either its byte count or its lowercase hex SHA-256 differs from
        // the recorded artifact values.
        byte[] ReadVerified(SelectionListValidationArtifact artifact)
        {
            byte[] bytes = files.ReadAllBytes(artifact.StoragePath);
            if (bytes.Length != artifact.ByteLength || Convert.ToHexStringLower(SHA256.HashData(bytes)) != artifact.Sha256) throw new InvalidDataException("The prepared WFD is damaged.");
            return bytes;
        }
        // Blank paths pass through unchanged; any other path must be one of the verified copies,
        // otherwise loading fails before the result is returned.
        string? LocalCopy(string? path) => string.IsNullOrWhiteSpace(path) ? path : copies.GetValueOrDefault(path) ?? throw new InvalidDataException("The prepared WFD references an unpublished file.");
    }

    /// <summary>
    /// Upserts a named extraction result, replacing all its alternatives and marking it modified
    /// and confirmed.
    /// </summary>
    private static void Set(WorkflowDocument document, string name, params string?[] values)
    {
        // SingleOrDefault throws if the document already holds two results with this field name.
        var result = document.ExtractionResults.Results.SingleOrDefault(r => r.ExtractionField.Name == name);
        if (result is null)
        {
            result = new Brateria.Enterprise.Activities.Extraction.Settings.ExtractionResult { ExtractionField = new Brateria.Enterprise.Activities.Extraction.Settings.ExtractionField { Name = name } };
            document.ExtractionResults.Results.Add(result);
        }
        result.Alternatives.Clear();
        // Null values become empty-string alternatives, so an unset output still leaves one
        // confirmed alternative.
        result.Alternatives.AddRange(values.Select(v => new Alternative { Value = v ?? "" }));
        result.IsValidationModified = true; result.IsValidationConfirmed = true;
    }
}
