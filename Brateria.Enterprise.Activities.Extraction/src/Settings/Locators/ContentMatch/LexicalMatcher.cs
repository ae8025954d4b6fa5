using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch
{
    /// <summary>
    /// Pure TF-IDF-ish similarity against the catalog's pre-tokenised process term weights. This is the
    /// guaranteed-no-external-dependency path.
    /// </summary>
    public sealed class LexicalMatcher
    {
        private readonly ContentCatalog _cat;
        private readonly ContentMatchOptions _opt;
        /// <summary>Per-term inverse document frequency across the catalog (log scaled and smoothed).</summary>
        private readonly Dictionary<string, double> _idf = new Dictionary<string, double>();

        /// <summary>
        /// IDF = ln(1 + n/df), so it is always above 0. Example with 10 processes: a term in 2 of
        /// them gets ln 6 ≈ 1.79, and a term in all 10 gets ln 2 ≈ 0.69.
        /// </summary>
        public LexicalMatcher(ContentCatalog cat, ContentMatchOptions opt)
        {
            _cat = cat;
            _opt = opt;
            var df = new Dictionary<string, int>();
            int n = Math.Max(1, _cat.Processes.Count);
            foreach (var p in _cat.Processes)
                foreach (var k in p.TermWeights.Keys)
                    df[k] = df.TryGetValue(k, out var x) ? x + 1 : 1;
            foreach (var kv in df)
                _idf[kv.Key] = Math.Log(1.0 + (double)n / kv.Value);
        }

        public List<MethodScore> Rank(string documentText)
        {
            // A set, so a word repeated in the document counts once.
            var docTokens = new HashSet<string>(DutchTextNormalizer.Tokenize(documentText));
            var docNorm = DutchTextNormalizer.Normalize(documentText);
            var scored = new List<(string id, double s)>(_cat.Processes.Count);

            foreach (var p in _cat.Processes)
            {
                // Compute the raw weighted overlap between doc tokens and the process term-weights.
                double denom = p.TermWeights.Values.Sum();
                if (denom <= 0) denom = 1;
                double overlap = 0;
                foreach (var kv in p.TermWeights)
                {
                    if (!docTokens.Contains(kv.Key)) continue;
                    double idf = _idf.TryGetValue(kv.Key, out var v) ? v : 1.0;
                    overlap += kv.Value * idf;
                }
                // Length-aware: divide by sqrt(denom) so short-keyword processes do not automatically win.
                double lexical = overlap / Math.Sqrt(denom);

                // Phrase triggers are an additional signal.
                double phraseBoost = 0;
                foreach (var ph in p.TriggerPhrasesNorm)
                    if (docNorm.Contains(ph, StringComparison.Ordinal)) phraseBoost += _opt.WeightTrigger;

                scored.Add((p.Id, lexical + phraseBoost));
            }

            // Divide by the maximum score for a readable, comparable final score range.
            double max = scored.Count > 0 ? scored.Max(s => s.s) : 0;
            // When the best score is 0 or below, max becomes 1 and scores stay raw. Otherwise the
            // top process scores 1.0. Rank is 0-based in descending score order.
            if (max <= 0) max = 1;
            return scored.OrderByDescending(s => s.s).Select((s, i) => new MethodScore
            {
                ProcessId = s.id,
                Score = s.s / max,
                Rank = i,
            }).ToList();
        }
    }
}
