using Brateria.Enterprise.ContentMatching;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// The OCR content of one benchmark document: its text, layout and sidecar, as BenchmarkOcrCache made or reused it.
/// </summary>
public sealed record BenchmarkOcrDocument(
    BenchmarkDatasetDocument Source,
    string ContentId,
    string Text,
    LayoutDocument? Layout,
    string CachePath,
    bool CacheHit,
    int PageCount,
    double ExtractionMilliseconds);
