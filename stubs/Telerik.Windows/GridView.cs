// Stand-in for Telerik UI for WPF: RadGridView on the WPF DataGrid. Its columns are DataGrid columns whose cell
// content is a GridViewCell, so that cell styles, style selectors and the context menu find the cell.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls
{
    public enum GridViewLengthUnitType
    {
        Auto,
        Pixel,
        SizeToCells,
        SizeToHeader,
        Star,
    }

    public struct GridViewLength
    {
        public GridViewLength(double value, GridViewLengthUnitType type)
        {
            this.Value = value;
            this.UnitType = type;
        }

        public double Value { get; }

        public GridViewLengthUnitType UnitType { get; }

        public static implicit operator DataGridLength(GridViewLength length) =>
            new DataGridLength(length.Value, (DataGridLengthUnitType)length.UnitType);
    }

    public class GridViewBeginningEditRoutedEventArgs : CancelRoutedEventArgs
    {
        public GridViewRow Row { get; set; }
    }

    public class GridViewDeletingEventArgs : CancelRoutedEventArgs
    {
        public IEnumerable<object> Items { get; set; }
    }

    public class GridViewRowEditEndedEventArgs : EventArgs
    {
        public GridViewRow Row { get; set; }
    }

    public class GridViewAutoGeneratingColumnEventArgs : EventArgs
    {
        public GridViewColumn Column { get; set; }

        public bool Cancel { get; set; }
    }

    /// <summary>A data grid with Telerik's column, event and sorting names.</summary>
    public class RadGridView : DataGrid
    {
        public RadGridView()
        {
            this.CanUserAddRows = false;
            this.Columns = new GridViewColumnCollection(base.Columns);
            base.Columns.CollectionChanged += (s, e) =>
            {
                foreach (var column in e.NewItems?.OfType<GridViewColumn>() ?? [])
                {
                    column.Attach(this.DataControl);
                }
            };
            this.DataControl = new GridViewDataControl(new DataItemCollection(this.Items));
            this.SortDescriptors.CollectionChanged += (s, e) =>
            {
                base.Items.SortDescriptions.Clear();
                foreach (var sort in this.SortDescriptors)
                {
                    base.Items.SortDescriptions.Add(new SortDescription(sort.Column.SortMemberPath, sort.SortDirection));
                }
            };
        }

        public new GridViewColumnCollection Columns { get; }

        internal GridViewDataControl DataControl { get; }

        public ObservableCollection<ColumnSortDescriptor> SortDescriptors { get; } = new ObservableCollection<ColumnSortDescriptor>();

        /// <summary>
        /// Only stored here: this stub has no group panel, whereas the library shows or hides the
        /// panel into which columns are dragged to group rows.
        /// </summary>
        public bool ShowGroupPanel { get; set; }

        public Visibility RowIndicatorVisibility
        {
            get => this.HeadersVisibility.HasFlag(DataGridHeadersVisibility.Row) ? Visibility.Visible : Visibility.Collapsed;
            // The headers are switched as a whole, so setting Visible also brings back the column
            // headers and Collapsed keeps only them; the library sets the row indicator apart from
            // the column headers.
            set => this.HeadersVisibility = value == Visibility.Visible ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column;
        }

        /// <summary>Setting null clears the current cell.</summary>
        public GridViewCellInfo CurrentCellInfo
        {
            get => this.CurrentCell.IsValid ? new GridViewCellInfo(this.CurrentCell.Item, this.CurrentCell.Column as GridViewColumn) : null;
            set => this.CurrentCell = value == null ? default : new DataGridCellInfo(value.Item, value.Column);
        }

        public new event EventHandler<GridViewBeginningEditRoutedEventArgs> BeginningEdit;

        public event EventHandler<GridViewDeletingEventArgs> Deleting;

        public event EventHandler<RowLoadedEventArgs> RowLoaded;

        public event EventHandler<GridViewRowEditEndedEventArgs> RowEditEnded;

        public new event EventHandler<GridViewAutoGeneratingColumnEventArgs> AutoGeneratingColumn;

        protected override DependencyObject GetContainerForItemOverride() => new GridViewRow();

        protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
        {
            var args = new GridViewBeginningEditRoutedEventArgs { Row = e.Row as GridViewRow };
            this.BeginningEdit?.Invoke(this, args);
            e.Cancel |= args.Cancel;
            base.OnBeginningEdit(e);
        }

        protected override void OnRowEditEnding(DataGridRowEditEndingEventArgs e)
        {
            base.OnRowEditEnding(e);
            if (!e.Cancel)
            {
                // The event is queued on the dispatcher and reaches handlers only after the
                // DataGrid has finished ending the edit, rather than within the ending of the edit
                // as in the library.
                this.Dispatcher.InvokeAsync(() => this.RowEditEnded?.Invoke(this, new GridViewRowEditEndedEventArgs { Row = e.Row as GridViewRow }));
            }
        }

        protected override void OnExecutedDelete(ExecutedRoutedEventArgs e)
        {
            var args = new GridViewDeletingEventArgs { Items = this.SelectedItems.Cast<object>().ToList() };
            this.Deleting?.Invoke(this, args);
            if (!args.Cancel)
            {
                base.OnExecutedDelete(e);
            }
        }

        protected override void OnLoadingRow(DataGridRowEventArgs e)
        {
            base.OnLoadingRow(e);
            if (this.RowLoaded != null && e.Row is GridViewRow row)
            {
                RoutedEventHandler loaded = null;
                loaded = (s, a) =>
                {
                    row.Loaded -= loaded;
                    this.RowLoaded?.Invoke(this, new RowLoadedEventArgs { Row = row });
                };
                row.Loaded += loaded;
            }
        }

        // Generated columns are GridViewDataColumns, so that Columns and the handlers see Telerik columns.
        protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
        {
            var column = new GridViewDataColumn { Header = e.PropertyName, DataMemberBinding = new Binding(e.PropertyName) };
            var args = new GridViewAutoGeneratingColumnEventArgs { Column = column };
            this.AutoGeneratingColumn?.Invoke(this, args);
            e.Column = args.Column;
            e.Cancel |= args.Cancel;
            base.OnAutoGeneratingColumn(e);
        }
    }

    /// <summary>The grid's columns, looked up by position or by UniqueName.</summary>
    public class GridViewColumnCollection : IList, IEnumerable<GridViewColumn>
    {
        private readonly ObservableCollection<DataGridColumn> columns;

        internal GridViewColumnCollection(ObservableCollection<DataGridColumn> columns)
        {
            this.columns = columns;
        }

        public int Count => this.columns.Count;

        public GridViewColumn this[int index] => (GridViewColumn)this.columns[index];

        public GridViewColumn this[string uniqueName] => this.FirstOrDefault(c => c.UniqueName == uniqueName);

        public void Add(GridViewColumn column) => this.columns.Add(column);

        public bool Remove(GridViewColumn column) => this.columns.Remove(column);

        public void Clear() => this.columns.Clear();

        public IEnumerator<GridViewColumn> GetEnumerator() => this.columns.OfType<GridViewColumn>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        bool IList.IsFixedSize => false;

        bool IList.IsReadOnly => false;

        bool ICollection.IsSynchronized => false;

        object ICollection.SyncRoot => this.columns;

        object IList.this[int index]
        {
            get => this.columns[index];
            set => this.columns[index] = (DataGridColumn)value;
        }

        int IList.Add(object value)
        {
            this.columns.Add((DataGridColumn)value);
            return this.columns.Count - 1;
        }

        bool IList.Contains(object value) => this.columns.Contains(value as DataGridColumn);

        int IList.IndexOf(object value) => this.columns.IndexOf(value as DataGridColumn);

        void IList.Insert(int index, object value) => this.columns.Insert(index, (DataGridColumn)value);

        void IList.Remove(object value) => this.columns.Remove(value as DataGridColumn);

        void IList.RemoveAt(int index) => this.columns.RemoveAt(index);

        void ICollection.CopyTo(Array array, int index) => ((ICollection)this.columns).CopyTo(array, index);
    }

    /// <summary>
    /// A column whose cells hold the element that CreateCellElement (or CreateCellEditElement while editing) makes,
    /// inside a GridViewCell that takes the column's CellStyle or CellStyleSelector.
    /// </summary>
    [System.Windows.Markup.RuntimeNameProperty(nameof(Name))]
    public class GridViewColumn : DataGridColumn
    {
        private GridViewDataControl dataControl;
        private string uniqueName;
        private ColumnFilterDescriptor columnFilterDescriptor;

        public GridViewColumn()
        {
            this.CanUserSort = true;
        }

        public GridViewDataControl DataControl => this.dataControl;

        public string Name { get; set; }

        public string UniqueName
        {
            get => this.uniqueName ?? this.SortMemberPath;
            set => this.uniqueName = value;
        }

        public bool IsVisible
        {
            get => this.Visibility == Visibility.Visible;
            set => this.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public new Style CellStyle { get; set; }

        public StyleSelector CellStyleSelector { get; set; }

        /// <summary>The column's filter on the grid's rows.</summary>
        public ColumnFilterDescriptor ColumnFilterDescriptor => this.columnFilterDescriptor ??= new ColumnFilterDescriptor(this);

        public virtual FrameworkElement CreateCellElement(GridViewCell cell, object dataItem) => null;

        public virtual FrameworkElement CreateCellEditElement(GridViewCell cell, object dataItem) => this.CreateCellElement(cell, dataItem);

        /// <summary>Makes the cells again.</summary>
        public void Refresh()
        {
            // Unlike the library, which redraws this column's cells, this refreshes the whole item
            // view later on the dispatcher, so every row is rebuilt and the filter and sorting are
            // applied again; before the column joins a grid it does nothing.
            this.Dispatcher.InvokeAsync(() => this.dataControl?.Items.Refresh());
        }

        /// <summary>
        /// Called here only from Attach, with DataControl, while the library's columns report their
        /// other property changes through it as well.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem) => this.Cell(dataItem, false);

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) => this.Cell(dataItem, true);

        internal void Attach(GridViewDataControl grid)
        {
            this.dataControl = grid;
            this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.DataControl)));
        }

        private GridViewCell Cell(object dataItem, bool editing)
        {
            var cell = new GridViewCell { Column = this, DataContext = dataItem };
            cell.Style = this.CellStyleSelector?.SelectStyle(dataItem, cell) ?? this.CellStyle;
            cell.Content = editing ? this.CreateCellEditElement(cell, dataItem) : this.CreateCellElement(cell, dataItem);
            return cell;
        }
    }

    public class GridViewBoundColumnBase : GridViewColumn
    {
        private Binding dataMemberBinding;

        public Binding DataMemberBinding
        {
            get => this.dataMemberBinding;
            set
            {
                this.dataMemberBinding = value;
                this.SortMemberPath = value?.Path?.Path;
            }
        }
    }

    /// <summary>Shows the bound value as text and edits it in a text box.</summary>
    public class GridViewDataColumn : GridViewBoundColumnBase
    {
        public override FrameworkElement CreateCellElement(GridViewCell cell, object dataItem)
        {
            var text = new TextBlock();
            if (this.DataMemberBinding != null)
            {
                text.SetBinding(TextBlock.TextProperty, this.DataMemberBinding);
            }

            return text;
        }

        public override FrameworkElement CreateCellEditElement(GridViewCell cell, object dataItem)
        {
            var box = new TextBox();
            if (this.DataMemberBinding != null)
            {
                box.SetBinding(TextBox.TextProperty, this.DataMemberBinding);
            }

            return box;
        }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>The grid as its columns see it: its items.</summary>
    public class GridViewDataControl
    {
        internal GridViewDataControl(DataItemCollection items)
        {
            this.Items = items;
        }

        public DataItemCollection Items { get; }
    }

    /// <summary>
    /// A column's filter: the grid shows the rows whose value in the column is one of the distinct values (every row when
    /// there are none). Changes apply at once, or at ResumeNotifications after SuspendNotifications.
    /// </summary>
    public class ColumnFilterDescriptor
    {
        private readonly GridViewColumn column;
        private bool suspended;

        internal ColumnFilterDescriptor(GridViewColumn column)
        {
            this.column = column;
            this.DistinctFilter = new DistinctValuesFilterDescriptor(this.Apply);
        }

        public DistinctValuesFilterDescriptor DistinctFilter { get; }

        public void SuspendNotifications() => this.suspended = true;

        public void ResumeNotifications()
        {
            this.suspended = false;
            this.Apply();
        }

        private void Apply()
        {
            var items = this.column.DataControl?.Items;
            if (this.suspended || items == null)
            {
                return;
            }

            var path = this.column.SortMemberPath;
            var values = this.DistinctFilter.Values;
            // The filter set here replaces the view's single Filter, so the last column to apply
            // its filter wins, where the library combines the filters of all columns. The value is
            // read by reflection as one property named by the whole SortMemberPath, so a dotted
            // path such as "A.B" gives null for every row and only values of null match.
            items.Filter = values.Count == 0 || string.IsNullOrEmpty(path)
                ? null
                : item => values.Contains(item?.GetType().GetProperty(path)?.GetValue(item));
        }
    }

    public class DistinctValuesFilterDescriptor
    {
        private readonly Action changed;

        internal DistinctValuesFilterDescriptor(Action changed)
        {
            this.changed = changed;
        }

        internal List<object> Values { get; } = new List<object>();

        public void AddDistinctValue(object value)
        {
            this.Values.Add(value);
            this.changed();
        }

        public void Clear()
        {
            this.Values.Clear();
            this.changed();
        }
    }

    public class GridViewCellBase : ContentControl
    {
        public GridViewColumn Column { get; internal set; }
    }

    public class GridViewCell : GridViewCellBase
    {
        public GridViewDataColumn DataColumn => this.Column as GridViewDataColumn;

        public GridViewCell()
        {
            this.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        }

        public bool IsInEditMode => FindAncestor<DataGridCell>(this)?.IsEditing == true;

        public bool IsSelected
        {
            get => FindAncestor<DataGridCell>(this)?.IsSelected == true;
            set
            {
                if (FindAncestor<DataGridCell>(this) is DataGridCell cell)
                {
                    cell.IsSelected = value;
                }
            }
        }

        /// <summary>Whether this is the grid's current cell; setting it makes it so.</summary>
        public bool IsCurrent
        {
            get => FindAncestor<DataGrid>(this) is DataGrid grid && grid.CurrentCell.Column == this.Column && Equals(grid.CurrentCell.Item, this.DataContext);
            set
            {
                if (value && FindAncestor<DataGrid>(this) is DataGrid grid)
                {
                    grid.CurrentCell = new DataGridCellInfo(this.DataContext, this.Column);
                }
            }
        }

        internal static T FindAncestor<T>(DependencyObject element)
            where T : DependencyObject
        {
            while (element != null && element is not T)
            {
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }

            return element as T;
        }
    }

    public class GridViewRow : DataGridRow
    {
        /// <summary>The GridViewCells of the row's columns.</summary>
        public IList<GridViewCellBase> Cells
        {
            get
            {
                var cells = new List<GridViewCellBase>();
                var pending = new Stack<DependencyObject>();
                pending.Push(this);
                while (pending.Count > 0)
                {
                    var element = pending.Pop();
                    if (element is GridViewCellBase cell)
                    {
                        cells.Add(cell);
                        continue;
                    }

                    for (int i = VisualTreeHelper.GetChildrenCount(element) - 1; i >= 0; i--)
                    {
                        pending.Push(VisualTreeHelper.GetChild(element, i));
                    }
                }

                return cells;
            }
        }
    }

    public class RowLoadedEventArgs : EventArgs
    {
        public GridViewRow Row { get; set; }
    }

    public class GridViewCellInfo
    {
        public GridViewCellInfo(object item, GridViewColumn column)
        {
            this.Item = item;
            this.Column = column;
        }

        public object Item { get; }

        public GridViewColumn Column { get; }
    }

    public class ColumnSortDescriptor
    {
        public GridViewColumn Column { get; set; }

        public ListSortDirection SortDirection { get; set; }
    }
}

namespace Telerik.Windows.Data
{
    /// <summary>The items of a grid, with a public CollectionChanged.</summary>
    public class DataItemCollection : IEnumerable, INotifyCollectionChanged
    {
        private readonly ItemCollection items;

        internal DataItemCollection(ItemCollection items)
        {
            this.items = items;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add => ((INotifyCollectionChanged)this.items).CollectionChanged += value;
            remove => ((INotifyCollectionChanged)this.items).CollectionChanged -= value;
        }

        public int Count => this.items.Count;

        public object this[int index] => this.items[index];

        public int IndexOf(object item) => this.items.IndexOf(item);

        public void Refresh() => this.items.Refresh();

        internal Predicate<object> Filter
        {
            set => this.items.Filter = value;
        }

        public IEnumerator GetEnumerator() => ((IEnumerable)this.items).GetEnumerator();
    }
}
