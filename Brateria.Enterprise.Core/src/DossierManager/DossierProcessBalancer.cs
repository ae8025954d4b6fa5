/*
 * Picks which queued dossier-manager process runs next so that dossiers of one project, priority
 * and category take turns. Select starts from the process the caller would run; for one with a
 * parsable dossier tag it reloads candidates through loadCandidates at most every 30 seconds and
 * adds the caller's process. It keeps one candidate per dossier, ordered by when that dossier last
 * got a turn within the account scope, and confirms at most three through findEligible. Claimed
 * should follow each dispatch, giving the dossier the next turn number. Candidate cache and turn
 * history persist in the instance between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Core.DossierManager;

public sealed class DossierProcessBalancer
{
    private readonly TimeProvider clock;

    private readonly Dictionary<int, DossierBalanceCandidate> candidates = [];
    /// <summary>
    /// Last claim sequence per scope, category, priority, project and dossier; a missing key reads
    /// as 0, so never-claimed dossiers sort first.
    /// </summary>
    private readonly Dictionary<(string Scope, int Category, int Priority, int ProjectId, int DossierId), long> turns = [];
    private long sequence;
    /// <summary>
    /// Null until the first load, which forces Select to load candidates on its first balanced
    /// call.
    /// </summary>
    private long? refreshedAt;

    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);

    public DossierProcessBalancer(IEnumerable<int> accounts, TimeProvider clock = null)
    {
        AccountIds = accounts.Distinct().OrderBy(id => id).ToArray();
        this.clock = clock ?? TimeProvider.System;
    }

    public IReadOnlyList<int> AccountIds { get; }

    /// <summary>
    /// Among the dossiers queued for the same project, priority and category within the dispatching
    /// accounts, prefers the one least recently claimed; up to three of them are tried in turn.
    /// </summary>
    public Process Select(
        Process regular,
        IReadOnlyCollection<int> accounts,
        int category,
        Func<IEnumerable<DossierBalanceCandidate>> loadCandidates,
        Func<int, Process> findEligible)
    {
        if (!CanBalance(regular))
        {
            return regular;
        }

        if (!refreshedAt.HasValue || clock.GetElapsedTime(refreshedAt.Value) >= RefreshInterval)
        {
            var loaded = loadCandidates();
            candidates.Clear();
            foreach (var candidate in loaded)
            {
                // Candidates whose tag does not parse are dropped; DossierId is filled here
                // because it is internal and comes only from the tag.
                if (TryGetDossierId(candidate.Tag, out var loadedDossierId))
                {
                    candidate.DossierId = loadedDossierId;
                    candidates[candidate.Id] = candidate;
                }
            }

            var waiting = candidates.Values
                .Select(candidate => (candidate.ProjectId, candidate.DossierId))
                .ToHashSet();
            // Turn records are dropped for project and dossier pairs no longer waiting; scope,
            // category and priority are ignored here, so a dossier still queued anywhere keeps all
            // its records.
            foreach (var key in turns.Keys.Where(k => !waiting.Contains((k.ProjectId, k.DossierId))).ToArray())
            {
                turns.Remove(key);
            }

            refreshedAt = clock.GetTimestamp();
        }

        TryGetDossierId(regular.ProcessTagDescription, out var regularDossierId);
        // The regular process is added or overwritten on every call, even between reloads, so it
        // always competes in its own group.
        candidates[regular.Id] = new DossierBalanceCandidate
        {
            Id = regular.Id,
            ProjectId = regular.ProjectId.Value,
            AccountId = regular.AccountId.Value,
            Priority = regular.Priority,
            Category = category,
            DossierId = regularDossierId,
            Tag = regular.ProcessTagDescription
        };

        // Account sets share turn history regardless of order or duplicates: {5, 2, 5} and {2, 5}
        // both give scope "2,5".
        var scope = AccountScope(accounts);
        var allowedAccounts = accounts.ToHashSet();
        // Keeps candidates matching the regular process's project, priority and category within
        // the allowed accounts, takes the lowest Id per dossier, then orders by last turn and Id;
        // dossiers A (turn 0, Id 12), B (turn 7, Id 10) and C (turn 3, Id 15) give A, C, B.
        var selectedGroup = candidates.Values
            .Where(candidate =>
                candidate.ProjectId == regular.ProjectId &&
                candidate.Category == category &&
                candidate.Priority == regular.Priority &&
                allowedAccounts.Contains(candidate.AccountId))
            .GroupBy(candidate => (candidate.ProjectId, candidate.DossierId))
            .Select(group => group.MinBy(candidate => candidate.Id))
            .OrderBy(candidate => turns.GetValueOrDefault((scope, category, candidate.Priority, candidate.ProjectId, candidate.DossierId)))
            .ThenBy(candidate => candidate.Id)
            .Take(3)
            .ToArray();

        foreach (var candidate in selectedGroup)
        {
            // Reaching the regular process itself returns it without asking findEligible.
            if (candidate.Id == regular.Id)
            {
                return regular;
            }

            // The process from findEligible must still match the cached project, account, priority
            // and dossier; otherwise the cache entry is stale.
            var selected = findEligible(candidate.Id);
            if (CanBalance(selected) &&
                selected.ProjectId == candidate.ProjectId &&
                selected.AccountId == candidate.AccountId &&
                selected.Priority == candidate.Priority &&
                TryGetDossierId(selected.ProcessTagDescription, out var selectedDossierId) &&
                selectedDossierId == candidate.DossierId)
            {
                return selected;
            }

            // A stale or ineligible candidate leaves the cache until the next reload, and the next
            // of the three is tried.
            candidates.Remove(candidate.Id);
        }

        return regular;
    }

    public void Claimed(Process process, IReadOnlyCollection<int> accounts, int category)
    {
        if (!CanBalance(process))
        {
            return;
        }

        TryGetDossierId(process.ProcessTagDescription, out var dossierId);
        // Each claim stamps the dossier with the next sequence number, moving it behind every
        // dossier claimed earlier in that scope and behind never-claimed ones, which read as 0.
        turns[(AccountScope(accounts), category, process.Priority, process.ProjectId!.Value, dossierId)] = ++sequence;
        candidates.Remove(process.Id);
    }

    private static string AccountScope(IEnumerable<int> accounts)
    {
        return string.Join(",", accounts.Distinct().OrderBy(id => id));
    }

    private static bool CanBalance(Process process)
    {
        return process is
        {
            IsDossierManagerProcess: true,
            ProjectId: not null,
            AccountId: not null
        } && TryGetDossierId(process.ProcessTagDescription, out _);
    }

    /// <summary>
    /// Accepts "DossierId:&lt;n&gt;" optionally followed by "-DocumentId:&lt;m&gt;",
    /// case-insensitive, with whitespace allowed around parts; both numbers must be positive plain
    /// digits. "dossierid: 42 - DocumentId: 7 x" gives 42, while "DossierId:+5", "DossierId:0" and
    /// "DossierId:42-DocumentId:7x" fail.
    /// </summary>
    public static bool TryGetDossierId(string tag, out int dossierId)
    {
        dossierId = 0;
        if (tag is null)
        {
            return false;
        }

        var value = tag.AsSpan().Trim();
        const string prefix = "DossierId:";
        if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        value = value[prefix.Length..].Trim();
        var separator = value.IndexOf('-');
        var idText = separator < 0 ? value : value[..separator].Trim();
        if (idText.IsEmpty || idText.ContainsAnyExceptInRange('0', '9') || !int.TryParse(idText, out dossierId) || dossierId <= 0)
        {
            return false;
        }

        if (separator < 0)
        {
            return true;
        }

        value = value[(separator + 1)..].Trim();
        const string documentPrefix = "DocumentId:";
        // When the DocumentId part fails, false is returned but dossierId keeps the parsed number:
        // "DossierId:42-Foo" leaves 42.
        if (!value.StartsWith(documentPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        value = value[documentPrefix.Length..].Trim();
        var end = 0;
        while (end < value.Length && char.IsAsciiDigit(value[end]))
        {
            end++;
        }

        return end > 0 &&
               int.TryParse(value[..end], out var documentId) &&
               documentId > 0 &&
               (end == value.Length || char.IsWhiteSpace(value[end]) || value[end] == '-');
    }
}

/// <summary>
/// Filled by the loadCandidates callback passed to Select; DossierId is internal and set by the
/// balancer from Tag.
/// </summary>
public sealed class DossierBalanceCandidate
{
    public int Id { get; set; }

    public int ProjectId { get; set; }

    public int AccountId { get; set; }

    public int Priority { get; set; }

    public int Category { get; set; }

    public string Tag { get; set; }

    internal int DossierId { get; set; }
}
