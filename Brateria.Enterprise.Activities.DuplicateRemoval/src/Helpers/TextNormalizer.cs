using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Activities.DuplicateRemoval.Helpers;

public static class TextNormalizer
{
	/// <summary>
	/// How aggressive the OCR character-level corrections should be
	/// </summary>
	public enum OcrNormalizationLevel
	{
		/// <summary>
		/// Safe corrections only: '0' → 'o', '1' → 'l', '9' → 'g',
		/// 'vv' → 'w'. These correct common OCR misreads with near-zero
		/// risk of destroying legitimate words.
		/// </summary>
		Soft,

		/// <summary>
		/// Includes all soft corrections plus: '2' → 'z', '3' → 'e',
		/// '4' → 'a', '5' → 's', '6' → 'g', '7' → 't', '8' → 'b',
		/// 'rn' → 'm', 'cl' → 'd', 'q' → 'g', 'u' → 'v',
		/// 'nn' → 'n', 'll' → 'l', 'li' → 'h', 'c' → 'e',
		/// 'f' → 't', 'p' → 'b'.
		/// Useful for matching hard OCR of logos, certificates,
		/// and fancy fonts. Higher false-positive risk.
		/// </summary>
		Aggressive,

		/// <summary>No OCR character corrections — only Unicode,
		/// case, whitespace, punctuation, and small-word normalization.</summary>
		None
	}

	/// <summary>
	/// Normalizes text by removing diacritics/accents, converting to lowercase,
	/// removing extra whitespace and punctuation, filtering out short insignificant
	/// words, and applying OCR error corrections.
	/// </summary>
	/// <param name="input">The text to normalize.</param>
	/// <param name="profile">
	/// How aggressive the OCR corrections should be. Default: <see cref="OcrNormalizationLevel.Soft" />.
	/// </param>
	/// <returns>The normalized text with accents removed, lowercased, punctuation stripped, short words removed, and OCR errors corrected.</returns>
	public static string Normalize(string input,
		OcrNormalizationLevel profile = OcrNormalizationLevel.Soft)
	{
		// Null, empty and whitespace-only input return empty here. Input made only of one- and
		// two-character words also ends up empty.
		if (string.IsNullOrWhiteSpace(input))
		{
			return string.Empty;
		}

		// 1. Unicode normalization to remove diacritics
		var normalized = input.Normalize(NormalizationForm.FormD);
		var sb = new StringBuilder(normalized.Length);

		// FormD splits 'é' into 'e' plus a combining accent, which is dropped: 'café' → 'cafe'.
		// Letters with no decomposition, like 'ø', pass through.
		foreach (var ch in normalized)
		{
			// Drop non-spacing marks (i.e., accents)
			if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
			{
				sb.Append(ch);
			}
		}

		// Only space, CR, LF and tab split words below. Other separators, punctuation and
		// remaining non-ASCII letters are deleted outright, joining neighbours: 'co-op' → 'coop'.
		var noAccents = sb.ToString().Normalize(NormalizationForm.FormC);

		// 2. Convert to lowercase
		var lower = noAccents.ToLowerInvariant();

		// 3. Collapse extra whitespace
		var cleaned = string.Join(" ", lower.Split([' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries));

		// 4. Remove punctuation like commas, periods, dashes
		cleaned = Regex.Replace(cleaned, @"[^a-z0-9 ]", "");

		// 5. Correct common OCR errors based on the selected profile
		cleaned = CorrectOcrErrors(cleaned, profile);

		// 6. Remove small words, often insignificant in matching (articles, prepositions, etc.)
		// It matches whole words (1 or 2 chars) surrounded by word boundaries.
		cleaned = Regex.Replace(cleaned, @"\b\w{1,2}\b", "");

		// 7. Final trim and replace multiple spaces (resulting from step 6)
		cleaned = Regex.Replace(cleaned, @"\s{2,}", " ")
			.Trim();

		// Example: 'Café No. 10, Paris' → 'cafe no 10 paris' → Soft OCR 'cafe no lo paris' → 'cafe
		// paris'.
		return cleaned;
	}

	// ── OCR correction data ──────────────────────────────

	/// <summary>Single-character confusions that are safe in all levels.</summary>
	private static readonly Dictionary<char, char> _softSingles = new()
	{
		['0'] = 'o', // zero → oh
		['1'] = 'l', // one  → lowercase L
		['9'] = 'g', // nine → g
	};

	/// <summary>Single-character confusions that need context or are riskier.</summary>
	private static readonly Dictionary<char, char> _aggressiveSingles = new()
	{
		// Digits commonly misread as letters
		['2'] = 'z',
		['3'] = 'e',
		['4'] = 'a',
		['5'] = 's',
		['6'] = 'g',
		['7'] = 't', // ⚠ can conflict with legit digits in IDs
		['8'] = 'b',
	};

	/// <summary>
	/// Additional single-char mappings enabled only at Aggressive level.
	/// Uses context-aware replacement (only between word characters).
	/// </summary>
	private static readonly Dictionary<char, char> _aggressiveExtras = new()
	{
		['q'] = 'g',
		['u'] = 'v',
		['c'] = 'e',
		['f'] = 't',
		['p'] = 'b',
	};

	/// <summary>Multi-character confusions safe at all levels.</summary>
	private static readonly (string pattern, char replacement)[] _multiPairs =
	[
		("vv", 'w'), // double-v often renders 'w'
	];

	/// <summary>Multi-character confusions only at Aggressive level.</summary>
	private static readonly (string pattern, char replacement)[] _multiPairsAggressive =
	[
		("rn", 'm'),
		("cl", 'd'),
		("nn", 'n'), // ⚠ legitimate in words like "connection" — but rare enough for visual match
		("ll", 'l'), // ⚠ legit in words like "hello" — rare for visual match
		("li", 'h'),
	];

	/// <summary>Pre-indexed multi-pair lookups for fast correction.</summary>
	private static readonly Dictionary<char, List<(string pattern, char replacement)>> _multiIndexSoft =
		_multiPairs.GroupBy(p => p.pattern[0])
			.ToDictionary(g => g.Key, g => g.ToList());

	/// <summary>
	/// Static initializers run in text order, so both indexes must stay below the pair arrays they
	/// group. Placed above them, they would read null and type initialization would fail.
	/// </summary>
	private static readonly Dictionary<char, List<(string pattern, char replacement)>> _multiIndexAggressive =
		_multiPairs.Concat(_multiPairsAggressive).GroupBy(p => p.pattern[0])
			.ToDictionary(g => g.Key, g => g.ToList());

	// ── Main correction engine ───────────────────────────

	/// <summary>
	/// Applies OCR character corrections on a single pass over the text.
	/// At every position:
	///   1. Try to match multi-char pairs against the
	///      pre-indexed dictionary — O(1) lookup per starting char.
	///   2. Fall back to single-char map.
	///   3. At Aggressive level, also check context-aware extras.
	/// </summary>
	private static string CorrectOcrErrors(string text, OcrNormalizationLevel profile)
	{
		if (profile == OcrNormalizationLevel.None || string.IsNullOrEmpty(text))
		{
			return text;
		}

		var span = text.AsSpan();
		var sb = new StringBuilder(span.Length);
		var i = 0;

		// Only Aggressive uses its own pair index; any other level reaching here uses the soft
		// one.
		var multiIndex = profile == OcrNormalizationLevel.Aggressive
			? _multiIndexAggressive
			: _multiIndexSoft;

		while (i < span.Length)
		{
			var c = span[i];

			// ── Try multi-pair match ──
			if (multiIndex.TryGetValue(c, out var candidates))
			{
				var matched = false;
				// Candidates are tried in declaration order, and the first with context wins:
				// 'alli' → 'ali' via 'll', so 'li' is never tried there.
				foreach (var (pattern, replacement) in candidates)
				{
					var len = pattern.Length;
					if (i + len <= span.Length && span.Slice(i, len)
						    .SequenceEqual(pattern.AsSpan()))
					{
						// Preserve word boundaries — patterns at the start or
						// end of a word stay untouched. Only correct when there's
						// a word character on each side.
						var prevOk = i > 0 && IsWordChar(span[i - 1]);
						var nextOk = i + len < span.Length && IsWordChar(span[i + len]);
						if (prevOk && nextOk)
						{
							sb.Append(replacement);
							// Output is never rescanned, so replacements don't chain: 'avvvb' →
							// 'awvb'.
							i += len;
							matched = true;
							break;
						}
					}
				}

				if (matched)
				{
					continue;
				}
			}

			// ── Try single-char map ──
			if (_softSingles.TryGetValue(c, out var singleReplacement))
			{
				// Soft singles need no context, so digits inside numbers change too: '2019' →
				// '2olg'.
				c = singleReplacement;
			}

			// Each stage looks up the already-mapped c. No current mapped value is also a later
			// key, so nothing chains, but adding one would.
			if (profile == OcrNormalizationLevel.Aggressive &&
			    _aggressiveSingles.TryGetValue(c, out var aGreSingle))
			{
				// Only apply aggressive single-char replacements when at least
				// one neighbor is a letter — avoids destroying standalone numbers.
				var prevIsLetter = i > 0 && IsLetter(span[i - 1]);
				// Neighbours are read from the uncorrected span, so a digit beside '0' is not
				// beside a letter: '03' → 'o3'.
				var nextIsLetter = i + 1 < span.Length && IsLetter(span[i + 1]);
				if (prevIsLetter || nextIsLetter)
				{
					c = aGreSingle;
				}
			}

			// ── Try context-aware extras (Aggressive only) ──
			// These have modest false-positive risk so we require
			// word-character context on BOTH sides.
			if (profile == OcrNormalizationLevel.Aggressive &&
			    _aggressiveExtras.TryGetValue(c, out var extra))
			{
				// Only apply context-aware extras when both neighbours are
				// word characters — these single chars (q, u, c, f, p) are
				// too common as legitimate standalone words.
				var prevIsWord = i > 0 && IsWordChar(span[i - 1]);
				// Example: 'cup' → 'cvp'. The 'c' and 'p' sit at word edges and stay.
				var nextIsWord = i + 1 < span.Length && IsWordChar(span[i + 1]);
				if (prevIsWord && nextIsWord)
				{
					c = extra;
				}
			}

			sb.Append(c);
			i++;
		}

		return sb.ToString();
	}

	/// <summary>
	/// Only ASCII lowercase letters and digits count, so a space or either end of the text always
	/// acts as a boundary.
	/// </summary>
	private static bool IsWordChar(char ch) =>
		ch is >= 'a' and <= 'z' or >= '0' and <= '9';

	private static bool IsLetter(char ch) =>
		ch is >= 'a' and <= 'z';
}
