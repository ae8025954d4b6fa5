/*
 * Mutable holder that keeps a media index together with its Medium and OcrResult.
 */
namespace Brateria.Enterprise.Activities.Extraction.Helpers;

public sealed class OcrResultContext
{
    public int MediaIndex { get; set; }
    public Brateria.Enterprise.Common.Structures.Medium Medium { get; set; }
    public Brateria.Enterprise.Common.Structures.OcrResult OcrResult { get; set; }
}
