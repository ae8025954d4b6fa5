/*
 * Splits OCR'd benchmark documents into a probe set and an incoming stream. Every shuffle uses one
 * Random seeded from the caller, so the same input and seed give the same split. The probe takes
 * documents per label while keeping at least one unselected document for that label, then fills
 * any free slots. The rest become the incoming stream, either shuffled or interleaved by label.
 * The build throws when fewer than two labels have documents or when the stream is too short.
 */
namespace Brateria.Enterprise.TestSuite;

internal sealed record BenchmarkDocumentStream(
    IReadOnlyList<BenchmarkOcrDocument> Probe,
    IReadOnlyList<BenchmarkOcrDocument> Incoming);

internal static class BenchmarkStreamBuilder
{
    public static BenchmarkDocumentStream Build(
        IReadOnlyList<BenchmarkOcrDocument> source,
        IReadOnlyList<string> labels,
        int seed,
        int probeSize,
        int requiredIncoming,
        BenchmarkSamplingScenario scenario)
    {
        var random = new Random(seed);
        // Labels keep their catalog order and are matched with exact, case-sensitive equality.
        var populatedLabels = labels.Where(label => source.Any(document => document.Source.CanonicalLabel == label)).ToArray();
        if (populatedLabels.Length < 2)
        {
            throw new InvalidOperationException("At least two catalog labels need usable benchmark documents after OCR.");
        }

        var byLabel = populatedLabels.ToDictionary(label => label, label => Shuffle(source.Where(document => document.Source.CanonicalLabel == label).ToList(), random), StringComparer.Ordinal);
        var probe = new List<BenchmarkOcrDocument>();
        var selected = new HashSet<string>(StringComparer.Ordinal);
        if (probeSize > 0)
        {
            // With probeSize 10 and 3 populated labels, each label gets up to 3 documents. With
            // probeSize 2 and 3 labels, each gets 1 but the probeSize cap stops the probe at 2.
            var perClass = Math.Max(1, probeSize / populatedLabels.Length);
            foreach (var label in populatedLabels)
            {
                // A label with one document gives nothing to the probe. A label with 4 documents
                // and perClass 3 gives 3 and keeps 1 back.
                var singletonReserve = Math.Max(0, byLabel[label].Count - 1);
                foreach (var document in byLabel[label].Take(Math.Min(singletonReserve, perClass)))
                {
                    // Selection is keyed by ContentId, so copies of the same content are only
                    // taken once.
                    if (probe.Count < probeSize && selected.Add(document.ContentId))
                    {
                        probe.Add(document);
                    }
                }
            }

            foreach (var document in Shuffle(source.Where(document => !selected.Contains(document.ContentId)).ToList(), random))
            {
                if (probe.Count >= probeSize)
                {
                    break;
                }

                // The count includes the current document, so a document is added only if at least
                // one other unselected document of its label would remain.
                var groupCount = source.Count(item => item.Source.CanonicalLabel == document.Source.CanonicalLabel && !selected.Contains(item.ContentId));
                if (groupCount > 1 && selected.Add(document.ContentId))
                {
                    probe.Add(document);
                }
            }
        }

        // This excludes every document whose ContentId was selected, including copies of probe
        // content that were not placed in the probe themselves.
        var remaining = source.Where(document => !selected.Contains(document.ContentId)).ToList();
        IReadOnlyList<BenchmarkOcrDocument> incoming = scenario switch
        {
            BenchmarkSamplingScenario.Natural => Shuffle(remaining, random),
            BenchmarkSamplingScenario.Balanced => BuildBalanced(remaining, populatedLabels, random),
            _ => throw new ArgumentOutOfRangeException(nameof(scenario))
        };

        if (incoming.Count < requiredIncoming)
        {
            throw new InvalidOperationException($"Insufficient unique documents: {requiredIncoming} incoming documents required, {incoming.Count} available after the probe set.");
        }

        // The stream is cut to exactly requiredIncoming items; any extra documents are dropped.
        return new BenchmarkDocumentStream(probe, incoming.Take(requiredIncoming).ToArray());
    }

    /// <summary>
    /// Takes one document per label on each sweep, in a shuffled label order, until every queue is
    /// empty. With A holding 3 documents, B holding 1 and the order B, A, the output is B1, A1, A2,
    /// A3. Documents whose label is not in labels are never queued.
    /// </summary>
    private static IReadOnlyList<BenchmarkOcrDocument> BuildBalanced(IReadOnlyList<BenchmarkOcrDocument> source, IReadOnlyList<string> labels, Random random)
    {
        var order = Shuffle(labels.ToList(), random);
        var queues = labels.ToDictionary(label => label, label => new Queue<BenchmarkOcrDocument>(Shuffle(source.Where(document => document.Source.CanonicalLabel == label).ToList(), random)), StringComparer.Ordinal);
        var output = new List<BenchmarkOcrDocument>(source.Count);
        while (queues.Values.Any(queue => queue.Count > 0))
        {
            foreach (var label in order)
            {
                if (queues[label].TryDequeue(out var document))
                {
                    output.Add(document);
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Fisher–Yates shuffle done in place; the same list is returned.
    /// </summary>
    private static List<T> Shuffle<T>(List<T> values, Random random)
    {
        for (var index = values.Count - 1; index > 0; index--)
        {
            var other = random.Next(index + 1);
            (values[index], values[other]) = (values[other], values[index]);
        }

        return values;
    }
}
