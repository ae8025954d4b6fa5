/*
 * Immutable records for a tooltip entry, with its key, text, optional label and tokens, and for a
 * scored match of an entry.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Brateria.Enterprise.Common.ConfigurationMetadata;

public sealed record LegacyConfigurationTooltipEntry(string Key, string Text, string? Label, IReadOnlyList<string> Tokens);

public sealed record LegacyConfigurationTooltipMatch(string Key, string Text, string? Label, int Score, bool ExactPropertyMatch)
{
    /// <summary>
    /// Init-only, so the token counts are set in an object initializer after the positional values.
    /// </summary>
    public int PropertyTokenMatches { get; init; }

    public int ContextTokenMatches { get; init; }
}
