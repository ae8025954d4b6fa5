// Stand-in for Telerik UI for Blazor: the grid's and list view's event arguments.
using Telerik.DataSource;

namespace Telerik.Blazor.Components
{
    public class GridCommandEventArgs
    {
        public GridCommandEventArgs()
        {
        }

        public GridCommandEventArgs(object item)
        {
            Item = item;
        }

        /// <summary>The row; on Save, the edited copy of it.</summary>
        public object Item { get; set; }

        /// <summary>True when the saved row is a new one (Add).</summary>
        public bool IsNew { get; set; }

        /// <summary>Set by a handler to stop the grid's own handling of the command.</summary>
        public bool IsCancelled { get; set; }

        /// <summary>The column edited in cell, if any.</summary>
        public string Field { get; set; }
    }

    public class GridReadEventArgs
    {
        public GridReadEventArgs(DataSourceRequest request)
        {
            Request = request;
        }

        public DataSourceRequest Request { get; }

        /// <summary>Set by the handler: the rows of the requested page and the total over all pages.</summary>
        public System.Collections.IEnumerable Data { get; set; }
        public int Total { get; set; }
    }

    public class GridRowClickEventArgs
    {
        public GridRowClickEventArgs(object item, EventArgs eventArgs)
        {
            Item = item;
            EventArgs = eventArgs;
        }

        public object Item { get; }

        /// <summary>The browser event: MouseEventArgs for a click or a context menu.</summary>
        public EventArgs EventArgs { get; }
    }

    public class ListViewCommandEventArgs
    {
        public ListViewCommandEventArgs(object item)
        {
            Item = item;
        }

        public object Item { get; set; }
        public bool IsNew { get; set; }
        public bool IsCancelled { get; set; }
    }
}
