// Stand-in for Telerik.DataSource (Telerik UI for Blazor): sort and group descriptors.
namespace Telerik.DataSource
{
    public enum ListSortDirection
    {
        Ascending,
        Descending
    }

    public class SortDescriptor
    {
        public SortDescriptor()
        {
        }

        public SortDescriptor(string member, ListSortDirection sortDirection)
        {
            Member = member;
            SortDirection = sortDirection;
        }

        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    public class GroupDescriptor : SortDescriptor
    {
        /// <summary>
        /// Unlike Telerik's, this group descriptor carries no aggregate functions.
        /// </summary>
        public Type MemberType { get; set; }
    }
}
