/*
 * Holds one page of items along with the total record and page counts.
 */
namespace Brateria.Enterprise.Portal.Data
{
    public class PagedResult<T>
    {
        public List<T> Items { get; set; }
        public int TotalRecords { get; set; }
        public int TotalPages { get; set; }
    }
}
