/*
 * Row shape returned by the claim query: id, file name and extension.
 */
namespace Brateria.Enterprise.Metadata.Entities;

public class ClaimedDocument
{
    public long Id { get; set; }
    public string FileName { get; set; }
    public string Extension { get; set; }
}
