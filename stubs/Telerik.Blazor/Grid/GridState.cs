// Stand-in for Telerik UI for Blazor: the grid state the portal reads, stores and sets back.
using Telerik.DataSource;

namespace Telerik.Blazor.Components
{
    public class GridState<TItem>
    {
        public ICollection<IFilterDescriptor> FilterDescriptors { get; set; } = new List<IFilterDescriptor>();
        public ICollection<SortDescriptor> SortDescriptors { get; set; } = new List<SortDescriptor>();
        public ICollection<GroupDescriptor> GroupDescriptors { get; set; } = new List<GroupDescriptor>();

        /// <summary>One entry per declared column, in declaration order.</summary>
        public ICollection<GridColumnState> ColumnStates { get; set; } = new List<GridColumnState>();

        public int? Page { get; set; }
        public int? PageSize { get; set; }

        /// <summary>The copy of the row being edited, the row it was copied from, and a new row being inserted.</summary>
        public TItem EditItem { get; set; }
        public TItem OriginalEditItem { get; set; }
        public TItem InsertedItem { get; set; }

        public ICollection<TItem> SelectedItems { get; set; } = new List<TItem>();
    }

    public class GridColumnState
    {
        public GridColumnState()
        {
        }

        public GridColumnState(int index, string width, bool visible)
        {
            Index = index;
            Width = width;
            Visible = visible;
        }

        /// <summary>Display position.</summary>
        public int Index { get; set; }
        public string Width { get; set; }
        public bool? Visible { get; set; }
    }

    public class GridStateEventArgs<TItem>
    {
        public GridState<TItem> GridState { get; set; }

        /// <summary>The GridState property that changed, e.g. "FilterDescriptors".</summary>
        public string PropertyName { get; set; }
    }
}
