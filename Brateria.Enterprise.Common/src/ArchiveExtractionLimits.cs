namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Limits ZipExtractor applies to each archive against archive bombs. A limit of zero or less
    /// means unlimited.
    /// </summary>
    public class ArchiveExtractionLimits
    {
        public int MaxEntries { get; set; } = 10000;
        /// <summary>Uncompressed size of one entry: 1 GiB.</summary>
        public long MaxEntryBytes { get; set; } = 1L << 30;
        /// <summary>Uncompressed size of all entries of one archive: 4 GiB.</summary>
        public long MaxTotalExtractedBytes { get; set; } = 4L << 30;
        /// <summary>Uncompressed size divided by compressed size, per entry.</summary>
        public double MaxCompressionRatio { get; set; } = 100;
    }
}
