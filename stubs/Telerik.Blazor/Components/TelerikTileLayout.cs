// Stand-in for Telerik UI for Blazor: TelerikTileLayout as a CSS grid of tiles with header and content. Tiles
// are not dragged here; their spans come from RowSpan/ColSpan, and GetState reports them.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components
{
    public class TelerikTileLayout : ComponentBase
    {
        private readonly List<TileLayoutItem> _items = new();

        [Parameter] public RenderFragment TileLayoutItems { get; set; }
        [Parameter] public int Columns { get; set; } = 1;
        [Parameter] public string ColumnWidth { get; set; } = "1fr";
        [Parameter] public string RowHeight { get; set; } = "1fr";
        [Parameter] public string Height { get; set; }
        /// <summary>
        /// In this stub, Resizable and Reorderable are accepted but never read, so tiles cannot be
        /// resized or dragged; in Telerik, setting them lets the user resize tiles and drag them
        /// into a new order.
        /// </summary>
        [Parameter] public bool Resizable { get; set; }
        [Parameter] public bool Reorderable { get; set; }
        [Parameter] public EventCallback<TileLayoutResizeEventArgs> OnResize { get; set; }

        public TileLayoutState GetState() => new()
        {
            ItemStates = _items.Select((item, index) => new TileLayoutItemState { Order = index, ColSpan = item.ColSpan, RowSpan = item.RowSpan }).ToList()
        };

        internal void Add(TileLayoutItem item)
        {
            _items.Add(item);
        }

        internal void Remove(TileLayoutItem item) => _items.Remove(item);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-tilelayout");
            builder.AddAttribute(2, "style", $"display: grid; grid-template-columns: repeat({Math.Max(Columns, 1)}, {ColumnWidth}); grid-auto-rows: {RowHeight}; gap: 16px;"
                + (Height != null ? $" height: {Height};" : null));
            builder.OpenComponent<CascadingValue<TelerikTileLayout>>(3);
            builder.AddComponentParameter(4, "Value", this);
            builder.AddComponentParameter(5, "IsFixed", true);
            builder.AddComponentParameter(6, "ChildContent", TileLayoutItems);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    public class TileLayoutItem : ComponentBase, IDisposable
    {
        [CascadingParameter] internal TelerikTileLayout Layout { get; set; }

        [Parameter] public int ColSpan { get; set; } = 1;
        [Parameter] public int RowSpan { get; set; } = 1;
        [Parameter] public RenderFragment HeaderTemplate { get; set; }
        [Parameter] public RenderFragment Content { get; set; }

        protected override void OnInitialized() => Layout?.Add(this);

        public void Dispose() => Layout?.Remove(this);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-tilelayout-item k-card");
            builder.AddAttribute(2, "style", $"grid-column-end: span {Math.Max(ColSpan, 1)}; grid-row-end: span {Math.Max(RowSpan, 1)}; display: flex; flex-direction: column; overflow: hidden;");
            if (HeaderTemplate != null)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "k-tilelayout-item-header k-card-header");
                builder.AddContent(5, HeaderTemplate);
                builder.CloseElement();
            }
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "k-tilelayout-item-body k-card-body");
            builder.AddAttribute(8, "style", "flex: 1; min-height: 0;");
            builder.AddContent(9, Content);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>The tiles' spans, in order.</summary>
    public class TileLayoutState
    {
        public List<TileLayoutItemState> ItemStates { get; set; } = new();
    }

    public class TileLayoutItemState
    {
        public int Order { get; set; }
        public int ColSpan { get; set; }
        public int RowSpan { get; set; }
    }

    /// <summary>Raised by a tile resize; the plain layout offers none, so it is never raised here.</summary>
    public class TileLayoutResizeEventArgs
    {
    }
}
