namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Totals of one OCR preparation run, with the prepared documents in input order.
/// </summary>
public sealed record BenchmarkOcrAudit(
    int CacheHits,
    int Generated,
    int EmptyDocuments,
    int Pages,
    double ExtractionMilliseconds,
    IReadOnlyList<BenchmarkOcrDocument> Documents);
