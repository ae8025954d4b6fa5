/*
 * Record holding one labeled text with its path and a pending flag.
 */
namespace Brateria.Enterprise.ClassBuilderBert;

internal sealed record RawOptimizedDocument(
    string Id,
    string Label,
    string Text,
    string Path,
    bool Pending);
