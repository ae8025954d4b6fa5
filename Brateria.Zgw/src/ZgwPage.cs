/*
 * One page of results, with an optional count and strings for the next and previous pages.
 */
namespace Brateria.Zgw;

public sealed class ZgwPage<T>
{
    public long? Count { get; set; }
    public string? Next { get; set; }
    public string? Previous { get; set; }
    public List<T> Results { get; set; } = [];
}
