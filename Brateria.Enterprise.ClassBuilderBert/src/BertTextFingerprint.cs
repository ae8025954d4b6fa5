using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// Computes deterministic locality-sensitive text fingerprints for replay diversity selection.
/// </summary>
/// <remarks>
/// SimHash is fast and deterministic, so selection does not introduce non-determinism.
/// </remarks>
public static class BertTextFingerprint
{
    /// <summary>
    /// Creates a 64-bit SimHash over normalized five-word shingles.
    /// </summary>
    public static ulong ComputeSimHash(string text)
    {
        // Text must be non-null. Every character that is not a letter or digit becomes a
        // separator, including each half of a surrogate pair, so case and punctuation do not
        // change the fingerprint.
        var normalized = new string(text
            .ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : ' ')
            .ToArray());

        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            // All empty or punctuation-only texts share fingerprint 0.
            return 0;
        }

        var counters = new int[64];
        // A text under five words forms one shingle of all its tokens. For example, 7 tokens give
        // 3 shingles, starting at 0, 1 and 2.
        var shingleLength = Math.Min(5, tokens.Length);
        for (var start = 0; start <= tokens.Length - shingleLength; start++)
        {
            var shingle = string.Join(' ', tokens.AsSpan(start, shingleLength).ToArray());
            var hash = BinaryPrimitives.ReadUInt64LittleEndian(SHA256.HashData(Encoding.UTF8.GetBytes(shingle)));
            for (var bit = 0; bit < 64; bit++)
            {
                counters[bit] += (hash >> bit & 1UL) != 0 ? 1 : -1;
            }
        }

        ulong fingerprint = 0;
        for (var bit = 0; bit < 64; bit++)
        {
            // A zero counter, meaning the votes were equal, sets the bit.
            if (counters[bit] >= 0) fingerprint |= 1UL << bit;
        }

        return fingerprint;
    }
}
