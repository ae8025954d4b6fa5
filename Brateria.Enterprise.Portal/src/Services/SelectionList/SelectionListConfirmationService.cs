/*
 * Confirms a reviewer's selection-list decision for a claimed document revision by writing one
 * validation result and moving the document on, inside one database transaction. The flow checks
 * document access and replays any result already stored under the confirmation ID. It then
 * requires the lease and validates the decision against the configuration snapshot the revision's
 * input was prepared with. Next it builds the MDTO values with a request hash, and finally
 * rechecks access and commits under the inventory write lock. A replay recomputes the hash from
 * the incoming request, so a reused ID carrying a different decision is rejected.
 */
namespace Brateria.Enterprise.Portal.Services.SelectionList;

using System.Security.Claims;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using Brateria.Enterprise.Activities.Inventory.Services;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;

/// <summary>Completes a one-shot human decision transactionally. If a response is lost, the caller repeats the same confirmation ID and receives the stored outcome.</summary>
public sealed class SelectionListConfirmationService(SelectionListAccessService access)
{
    /// <summary>
    /// Replays also pass through ConfirmCoreAsync, so they are timed under confirm.total as well.
    /// </summary>
    public Task<SelectionListValidationResult> ConfirmAsync(ClaimsPrincipal principal, SelectionListDocument state, SelectionListDecision decision, Guid confirmationId, CancellationToken ct = default) =>
        SelectionListTelemetry.MeasureAsync("confirm.total", () => ConfirmCoreAsync(principal, state, decision, confirmationId, ct));

    private async Task<SelectionListValidationResult> ConfirmCoreAsync(ClaimsPrincipal principal, SelectionListDocument state, SelectionListDecision decision, Guid confirmationId, CancellationToken ct)
    {
        // The confirmation ID is the idempotency key that every replay lookup searches on, so an
        // empty one is refused.
        if (confirmationId == Guid.Empty) throw new ArgumentException("Een bevestigings-ID is verplicht.");
        // Markings must be non-null here because Values and RequestHash call Canonical on them.
        if (state == null || decision?.Conditions == null || decision.Markings == null) throw new ArgumentException("De beoordeling ontbreekt.");
        // The connection string is kept so the second access check before the write can detect
        // that the inventory now points elsewhere.
        var repository = await access.RequireDocumentAsync(principal, state.Claim.InventoryId, state.Claim.DocumentId, ct);
        var connectionString = repository.ConnectionString;
        await using SqlDbContext db = repository.Open();
        // A retry after a lost response must succeed even though the successful commit already
        // removed the lease, so the stored result is looked up before the lease is demanded.
        if (await db.SelectionListValidationResults.AsNoTracking().SingleOrDefaultAsync(r => r.ConfirmationId == confirmationId, ct) is { } prior)
            return Replay(prior, state, decision, repository.Actor);

        try { await SelectionListLeaseService.RequireAsync(db, repository, state.Claim, ct); }
        catch (InvalidOperationException)
        {
            // A lease failure can mean a concurrent request with this ID has just committed and
            // removed the lease, so the result is looked up once more before the error is
            // rethrown.
            if (await db.SelectionListValidationResults.AsNoTracking().SingleOrDefaultAsync(r => r.ConfirmationId == confirmationId, ct) is { } completed) return Replay(completed, state, decision, repository.Actor);
            throw;
        }

        // SingleAsync throws when no prepared input exists for this document revision.
        var input = await db.SelectionListValidationInputs.AsNoTracking().Include(i => i.ConfigurationSnapshot)
                        .SingleAsync(i => i.DocumentId == state.Claim.DocumentId && i.Revision == state.Claim.Revision, ct);
        // Both the snapshot ID and its profile version must match the session's snapshot,
        // otherwise the decision was made against outdated configuration.
        if (input.ConfigurationSnapshotId != state.Snapshot.Id || input.ConfigurationSnapshot.ProfileVersion != state.Snapshot.ProfileVersion)
            throw new InvalidOperationException("De profielversie is niet meer geldig voor dit document.");
        var settings = SelectionListPreparationService.ReadConfiguration(input.ConfigurationSnapshot);
        var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(input.ConfigurationSnapshot.CatalogJson)!;
        SelectionListDecisionRules.Validate(settings, catalog, decision);
        if (!state.Form.ValidateForConfirmation()) throw new InvalidOperationException(state.Form.Error ?? "De MDTO-velden zijn nog niet geldig.");

        // New confirmations are always stamped schema version 2, which tells Replay to use the
        // hash that covers markings and the deviation reason.
        var valuesFile = SelectionListConfirmationService.Values(state, decision); valuesFile.SchemaVersion = 2;
        var process = catalog.Processes.SingleOrDefault(p => p.ProcessKey == decision.ClassKey);
        var rule = process?.ValuationRules.SingleOrDefault(r => r.RuleId == decision.ValuationRuleId);
        valuesFile.OriginalValuationAction = rule?.Action;
        // A hotspot marking overrides the rule: with rule action X and Hotspot set,
        // OriginalValuationAction is X and EffectiveValuationAction is "Preserve". Both stay null
        // when the class or rule is absent from the catalog and there is no hotspot.
        valuesFile.EffectiveValuationAction = valuesFile.Markings.Hotspot ? "Preserve" : rule?.Action;
        valuesFile.DestructionSuspended = valuesFile.Markings.LegalHold;
        valuesFile.AnonymizationProcessStep = valuesFile.Markings.Anonymize ? SelectionListConfirmationService.Empty(settings.AnonymizationProcessStepName) : null;
        valuesFile.PublicationProcessStep = valuesFile.Markings.Publication ? SelectionListConfirmationService.Empty(settings.PublicationProcessStepName) : null;
        // Hashed with the default version 2, matching the SchemaVersion set above.
        valuesFile.RequestSha256 = SelectionListConfirmationService.RequestHash(state, decision, valuesFile.Fields);

        var result = new SelectionListValidationResult
        {
            ConfirmationId = confirmationId, DocumentId = state.Claim.DocumentId, Revision = state.Claim.Revision,
            ClassKey = SelectionListConfirmationService.Empty(decision.ClassKey), SubclassKey = SelectionListConfirmationService.Empty(decision.SubclassKey),
            ValuationRuleId = SelectionListConfirmationService.Empty(decision.ValuationRuleId), OtherOutcomeCode = SelectionListConfirmationService.Empty(decision.OtherOutcomeCode),
            OutcomeExplanation = SelectionListConfirmationService.Empty(decision.Explanation?.Trim()),
            MdtoJson = JsonSerializer.Serialize(valuesFile), ConfirmedBy = repository.Actor
        };

        // Access is resolved again just before writing; a changed connection string means the open
        // context targets an inventory store that is no longer configured.
        repository = await access.RequireDocumentAsync(principal, state.Claim.InventoryId, state.Claim.DocumentId, ct);
        if (!string.Equals(connectionString, repository.ConnectionString, StringComparison.Ordinal)) throw new InvalidOperationException("De inventoryconfiguratie is gewijzigd. Open het document opnieuw.");
        // Disposed when the method returns, so it times everything from opening the transaction to
        // the final commit.
        using var _commit = SelectionListTelemetry.Time("confirm.commit.database");
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // After the write lock is taken, the lookup is repeated so that two concurrent requests
        // with the same ID store one row; the later one commits its empty transaction and returns
        // a replay.
        await InventoryWriteLock.AcquireAsync(db, ct);
        if (await db.SelectionListValidationResults.AsNoTracking().SingleOrDefaultAsync(r => r.ConfirmationId == confirmationId, ct) is { } existing)
        {
            var replay = SelectionListConfirmationService.Replay(existing, state, decision, repository.Actor);
            await tx.CommitAsync(ct);
            return replay;
        }
        // The lease is required again inside the transaction and returned so it can be removed at
        // commit.
        var lease = await SelectionListLeaseService.RequireAsync(db, repository, state.Claim, ct);
        var document = await db.Documents.SingleAsync(d => d.Id == state.Claim.DocumentId, ct);
        // Database server time is used for ConfirmedAt, the transition and ProcessedAt, so all
        // three carry the same timestamp.
        var now = await SelectionListLeaseService.ServerTime(db, ct);
        var nextStep = valuesFile.Markings.NextStep(settings);
        ProcessStepDefinition? highlighted = null;
        if (nextStep != null)
        {
            // The row lock holds the step definition until commit, so it cannot be changed between
            // this check and the transition.
            highlighted = await db.ProcessStepDefinitions.FromSqlInterpolated($"SELECT * FROM \"ProcessStepDefinitions\" WHERE \"StepName\" = {nextStep} FOR SHARE").SingleOrDefaultAsync(ct);
            // A step that routes back to the current validation step is rejected along with
            // missing or inactive steps.
            if (highlighted is not { IsActive: true } || highlighted.Id == state.Claim.StepId)
                throw new InvalidOperationException("De ingestelde vervolgstap ontbreekt, is uitgeschakeld of verwijst naar de huidige validatiestap. Er is niets opgeslagen.");
        }
        result.ConfirmedAt = now; db.SelectionListValidationResults.Add(result);
        // Without a next step the document is Completed; with one it becomes Ready for that step,
        // and ProcessedAt stays null.
        SelectionListLeaseService.Transition(db, document, highlighted == null ? DocumentState.Completed : DocumentState.Ready, now, repository.Actor, $"Selection-list confirmation {confirmationId:D}", highlighted?.Id);
        document.ProcessedAt = highlighted == null ? now : null; document.ErrorMessage = null;
        // Removing the lease ends the claim, which is why later retries depend on the replay
        // lookups.
        db.Remove(lease);
        await db.SaveChangesAsync(ct); await tx.CommitAsync(ct);
        return result;
    }
    /// <summary>
    /// Returns the stored result only when document, revision and actor match and the stored hash
    /// equals one recomputed at the stored schema version. A version-1 result also refuses requests
    /// carrying any marking or a deviation reason, because its hash does not cover them. Unreadable
    /// or null JSON fails the version test and is rejected as a reused ID.
    /// </summary>
    private static SelectionListValidationResult Replay(SelectionListValidationResult result, SelectionListDocument state, SelectionListDecision decision, string actor)
    {
        var f = JsonSerializer.Deserialize<SelectionListConfirmedMdto>(result.MdtoJson);
        var requestedNewEvidence = decision.Markings == null || decision.Markings.Hotspot || decision.Markings.LegalHold ||
            decision.Markings.Doubt || decision.Markings.Anonymize || decision.Markings.Publication || !string.IsNullOrEmpty(decision.DeviationReason);
        if (f?.SchemaVersion == 1 && requestedNewEvidence) throw new InvalidOperationException("Een bestaande beoordeling kan niet met nieuwe markeringen worden herhaald.");
        var valuesMatch = result.DocumentId == state.Claim.DocumentId && result.Revision == state.Claim.Revision && result.ConfirmedBy == actor;
        if (!valuesMatch || f?.SchemaVersion is not 1 and not 2 || f.RequestSha256 != RequestHash(state, decision, Values(state, decision).Fields, f.SchemaVersion)) throw new InvalidOperationException("Deze bevestigings-ID is al gebruikt voor een andere beoordeling.");
        return result;
    }
    /// <summary>
    /// Only fields with a form result are kept, sorted by ordinal name, with null alternative
    /// values turned into empty strings; conditions are sorted the same way.
    /// </summary>
    private static SelectionListConfirmedMdto Values(SelectionListDocument state, SelectionListDecision decision) => new()
    {
        Fields = state.Form.Settings.DocumentValFields.OrderBy(f => f.Name, StringComparer.Ordinal).Where(f => state.Form.Result(f.Name) != null).ToDictionary(f => f.Name, f => state.Form.Result(f.Name).Alternatives.Select(a => a.Value ?? "").ToArray(), StringComparer.Ordinal),
        Markings = decision.Markings.Canonical(),
        DeviationReason = Empty(decision.DeviationReason),
        Conditions = decision.Conditions.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
    };
    /// <summary>
    /// The anonymous property names, including ProcessTypeKey, MotivationText and Labels, are part
    /// of the hashed JSON, so renaming any of them changes every stored version-1 hash. The session
    /// ID and token are included, so the same decision from another session hashes differently.
    /// </summary>
    private static string LegacyRequestHash(SelectionListDocument state, SelectionListDecision decision, Dictionary<string, string[]> fields) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        { state.Claim.InventoryId, state.Claim.DocumentId, state.Claim.Revision, state.Claim.SessionId, state.Claim.Token, state.Snapshot.Id, ClassKey = Empty(decision.ClassKey), SubclassKey = Empty(decision.SubclassKey), ProcessTypeKey = Empty(decision.ValuationRuleId), OtherOutcomeCode = Empty(decision.OtherOutcomeCode), MotivationText = Empty(decision.Explanation?.Trim()), Labels = decision.Conditions.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new { p.Key, p.Value }), Fields = fields }))));
    /// <summary>
    /// Any version other than 1 produces the version-2 hash, which wraps the legacy hash with the
    /// canonical markings and the deviation reason.
    /// </summary>
    private static string RequestHash(SelectionListDocument state, SelectionListDecision decision, Dictionary<string, string[]> fields, int version = 2) =>
        version != 1 ? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { Legacy = LegacyRequestHash(state, decision, fields), Markings = decision.Markings.Canonical(), DeviationReason = Empty(decision.DeviationReason) })))) : LegacyRequestHash(state, decision, fields);
    /// <summary>
    /// Maps empty strings to null so blank and missing inputs are stored and hashed alike.
    /// </summary>
    private static string? Empty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
