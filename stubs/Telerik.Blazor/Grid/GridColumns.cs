// Stand-in for Telerik UI for Blazor: the grid's column components. They render nothing themselves; each
// registers with the grid around it, which draws header, filter and body cells from their parameters.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Telerik.DataSource;

namespace Telerik.Blazor.Components
{
    internal interface ITelerikGrid
    {
        void AddColumn(GridColumnBase column);
        void RemoveColumn(GridColumnBase column);
        void SetPagerSettings(GridPagerSettings settings);
    }

    public abstract class GridColumnBase : ComponentBase, IDisposable
    {
        [CascadingParameter] internal ITelerikGrid Grid { get; set; }

        [Parameter] public string Title { get; set; }
        [Parameter] public string Width { get; set; }
        [Parameter] public bool? Visible { get; set; }

        protected override void OnInitialized() => Grid?.AddColumn(this);

        public void Dispose() => Grid?.RemoveColumn(this);
    }

    public class GridColumn : GridColumnBase
    {
        /// <summary>The member of the row this column shows, edits, sorts, filters and groups by.</summary>
        [Parameter] public string Field { get; set; }

        /// <summary>The member's type, where it cannot be read from the row type.</summary>
        [Parameter] public Type FieldType { get; set; }

        [Parameter] public RenderFragment HeaderTemplate { get; set; }
        [Parameter] public RenderFragment<object> Template { get; set; }
        [Parameter] public RenderFragment<object> EditorTemplate { get; set; }
        [Parameter] public RenderFragment<FilterCellTemplateContext> FilterCellTemplate { get; set; }
        [Parameter] public RenderFragment<FilterMenuTemplateContext> FilterMenuTemplate { get; set; }
        [Parameter] public RenderFragment<GridGroupHeaderTemplateContext> GroupHeaderTemplate { get; set; }

        [Parameter] public bool Editable { get; set; } = true;
        [Parameter] public bool Filterable { get; set; } = true;
        [Parameter] public bool Sortable { get; set; } = true;

        /// <summary>A composite format such as "{0:dd/MM/yyyy HH:mm:ss}" for the shown value.</summary>
        [Parameter] public string DisplayFormat { get; set; }

        /// <summary>The operator the built-in filter cell uses; by default Contains for text, IsEqualTo otherwise.</summary>
        [Parameter] public FilterOperator? DefaultFilterOperator { get; set; }

        /// <summary>Kept for the markup; the plain table has no column resizing.</summary>
        [Parameter] public decimal? MinResizableWidth { get; set; }
    }

    public class GridCheckboxColumn : GridColumnBase
    {
        /// <summary>Shows a header checkbox that selects or clears every row of the page.</summary>
        [Parameter] public bool SelectAll { get; set; }
    }

    public class GridCommandColumn : GridColumnBase
    {
        /// <summary>The buttons of one row; the context is the row.</summary>
        [Parameter] public RenderFragment<object> ChildContent { get; set; }
    }

    /// <summary>Pager options, placed inside the grid's GridSettings.</summary>
    public class GridPagerSettings : ComponentBase
    {
        [CascadingParameter] internal ITelerikGrid Grid { get; set; }

        /// <summary>The page sizes offered; a null entry offers all rows on one page.</summary>
        [Parameter] public List<int?> PageSizes { get; set; }
        [Parameter] public int ButtonCount { get; set; } = 10;
        [Parameter] public PagerInputType InputType { get; set; } = PagerInputType.Buttons;

        protected override void OnParametersSet() => Grid?.SetPagerSettings(this);
    }

    /// <summary>A button that runs a grid command (Add, Edit, Save, Cancel, Delete, or a name of the page's own).</summary>
    public class GridCommandButton : ComponentBase
    {
        [CascadingParameter] internal GridCommandContext Context { get; set; }

        [Parameter] public string Command { get; set; }
        [Parameter] public EventCallback<GridCommandEventArgs> OnClick { get; set; }

        /// <summary>True: shown only while the row is edited; false: only while it is not.</summary>
        [Parameter] public bool ShowInEdit { get; set; }
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public string Class { get; set; }
        [Parameter] public string Title { get; set; }

        /// <summary>An ISvgIcon drawn before the content.</summary>
        [Parameter] public object Icon { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            if (Context == null || (!Context.IsToolbar && ShowInEdit != Context.InEdit))
            {
                return;
            }
            CommandButtonMarkup.Render(builder, this, "k-grid-" + Command?.ToLowerInvariant(), Class, Title, Enabled, Icon, ChildContent,
                () => Context.ExecuteAsync(this));
        }
    }

    /// <summary>What a command button knows of where it sits: the row (null in the toolbar) and the grid's handler.</summary>
    internal sealed class GridCommandContext
    {
        public object Item { get; init; }
        public bool InEdit { get; init; }
        public bool IsToolbar { get; init; }
        public Func<GridCommandButton, Task> Execute { get; init; }

        public Task ExecuteAsync(GridCommandButton button) => Execute(button);
    }

    internal static class CommandButtonMarkup
    {
        public static void Render(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder, object receiver, string commandClass,
            string cssClass, string title, bool enabled, object icon, RenderFragment content, Func<Task> onClick)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", string.Join(" ", new[] { "k-button", commandClass, cssClass }.Where(c => !string.IsNullOrWhiteSpace(c))));
            builder.AddAttribute(3, "title", title);
            builder.AddAttribute(4, "disabled", !enabled);
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(receiver, onClick));
            builder.AddEventStopPropagationAttribute(6, "onclick", true);
            if (icon is Telerik.SvgIcons.ISvgIcon svg)
            {
                builder.AddMarkupContent(7, "<svg class=\"k-svg-icon k-svg-i-" + svg.Name + "\" viewBox=\"0 0 24 24\" width=\"16\" height=\"16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" aria-hidden=\"true\">" + svg.Content + "</svg>");
            }
            builder.AddContent(8, content);
            builder.CloseElement();
        }
    }
}
