/*
 * Tracks a certification budget across training events through a ledger file under a root folder,
 * which records per-label attempt counts and the risk-split groups already consumed. Reserve
 * derives the next attempt number per label and the still-unused risk groups, then writes that
 * reservation into the event folder without touching the ledger. Commit later folds a reservation
 * into the ledger for the labels actually attempted. Because Reserve never updates the ledger,
 * reserving twice before a commit yields the same attempt numbers. Both files are replaced through
 * a temporary file and a move.
 */
using System.Text.Json;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>An atomic per-label attempt lease; the complete budget reserved before training.</summary>
internal sealed record CertificationReservation(
    Dictionary<string, int> Attempts,
    string[] RiskGroups);

internal static class CertificationLedger
{
    /// <summary>
    /// With reuseCompleted set and a stored certification.json present, the stored reservation is
    /// returned as is and the ledger is not read.
    /// </summary>
    internal static CertificationReservation Reserve(
        string root, string eventFolder,
        IReadOnlyList<string> labels,
        IEnumerable<OptimizedDocumentRow> rows,
        bool reuseCompleted = false)
    {
        static JsonSerializerOptions serializerOptions() => new(JsonSerializerDefaults.Web);
        var jsonOptions = serializerOptions();
        var reservationPath = Path.Combine(eventFolder, "certification.json");
        // A completed event may be corrected in place but must train exactly its reserved budget.
        if (reuseCompleted && File.Exists(reservationPath))
        {
            return JsonSerializer.Deserialize<CertificationReservation>(
                File.ReadAllText(reservationPath), jsonOptions)!;
        }
        var ledgerPath = Path.Combine(root, "certification-ledger.json");
        var current = File.Exists(ledgerPath)
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(ledgerPath), jsonOptions)!
            : new State(
                new Dictionary<string, int>(StringComparer.Ordinal),
                new HashSet<string>(StringComparer.Ordinal));
        // Each attempt is the ledger count plus one; for example, ledger {"a":2} with labels a and
        // b gives {a:3, b:1}. A duplicate label makes ToDictionary throw.
        var reservation = new CertificationReservation(
            labels.ToDictionary(label => label, label => current.Attempts.TryGetValue(label, out var n) ? n + 1 : 1),
            rows.Where(row => row.Split == "risk" && row.IndependentLabelReview)
                .Select(row => string.IsNullOrEmpty(row.GroupId) ? row.Id : row.GroupId)
                .Distinct()
                .Where(group => !current.UsedGroups.Contains(group))
                .ToArray());
        // This overwrites any earlier reservation in the event folder, and a later reuseCompleted
        // call reads it back.
        Write(reservationPath, reservation, jsonOptions);
        return reservation;
    }

    internal static void Commit(
        string root, string eventFolder, CertificationReservation reservation,
        IReadOnlyCollection<string> attemptedLabels)
    {
        // An empty attempted list leaves the ledger untouched and records nothing for this
        // reservation.
        if (attemptedLabels.Count == 0)
            return;
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var path = Path.Combine(root, "certification-ledger.json");
        var current = File.Exists(path)
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(path), options)!
            : new State(
                new Dictionary<string, int>(StringComparer.Ordinal),
                new HashSet<string>(StringComparer.Ordinal));
        // A ledger without a CommittedReservations property deserializes it as null, so an empty
        // set is substituted before Add is called.
        current = current with { CommittedReservations = current.CommittedReservations
            ?? new HashSet<string>(StringComparer.Ordinal) };
        // The key hashes the event folder together with the serialized reservation, so committing
        // the same reservation for the same event again returns without changes.
        var reservationKey = ClassificationTrainingExample.Hash(
            eventFolder + JsonSerializer.Serialize(reservation, options));
        if (!current.CommittedReservations.Add(reservationKey))
            return;
        foreach (var label in attemptedLabels)
            current.Attempts[label] = Math.Max(current.Attempts.GetValueOrDefault(label), reservation.Attempts[label]);
        // Every reserved risk group is marked used, whichever labels were attempted.
        current.UsedGroups.UnionWith(reservation.RiskGroups);
        Write(path, current, options);
    }

    /// <summary>
    /// The target is replaced by a fully written temporary file rather than being written in place.
    /// </summary>
    private static void Write<T>(string path, T value, JsonSerializerOptions options)
    {
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, options));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>
    /// Attempts holds the last attempt number per label, UsedGroups holds the consumed risk groups,
    /// and CommittedReservations holds the keys of reservations already applied.
    /// </summary>
    private sealed record State(
        Dictionary<string, int> Attempts,
        HashSet<string> UsedGroups,
        HashSet<string>? CommittedReservations = null);
}
