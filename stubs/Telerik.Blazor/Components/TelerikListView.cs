// Stand-in for Telerik UI for Blazor: TelerikListView draws each item of Data with Template (EditTemplate for
// the item in edit), with a plain pager; ListViewCommandButton runs Edit, Save and Cancel.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components
{
    public class TelerikListView<TItem> : ComponentBase
    {
        private TItem _editItem;
        private TItem _originalItem;
        private bool _editing;

        [Parameter] public IEnumerable<TItem> Data { get; set; }
        [Parameter] public RenderFragment<TItem> Template { get; set; }
        [Parameter] public RenderFragment<TItem> EditTemplate { get; set; }
        [Parameter] public EventCallback<ListViewCommandEventArgs> OnUpdate { get; set; }

        [Parameter] public bool Pageable { get; set; }
        [Parameter] public int PageSize { get; set; } = 10;

        /// <summary>1-based.</summary>
        [Parameter] public int Page { get; set; } = 1;
        [Parameter] public EventCallback<int> PageChanged { get; set; }

        [Parameter] public string Width { get; set; }
        [Parameter] public string Height { get; set; }
        [Parameter] public string Class { get; set; }

        private List<TItem> Items => (Data ?? Enumerable.Empty<TItem>()).ToList();

        private int PageCount => PageSize > 0 ? Math.Max(1, (int)Math.Ceiling(Items.Count / (double)PageSize)) : 1;

        private int CurrentPage => Math.Clamp(Page, 1, PageCount);

        private async Task GoToPageAsync(int page)
        {
            Page = Math.Clamp(page, 1, PageCount);
            await PageChanged.InvokeAsync(Page);
        }

        private async Task ExecuteAsync(ListViewCommandButton button, TItem item)
        {
            // Only Edit, Save and Cancel do anything in this stub. Add and Delete, which Telerik's
            // list view handles, fall through with no effect. Edit and Cancel also raise no OnEdit
            // or OnCancel event, as Telerik's do.
            switch (button.Command)
            {
                case "Edit":
                    _originalItem = item;
                    _editItem = ItemCopy.Of(item);
                    _editing = true;
                    break;
                case "Save":
                    var args = new ListViewCommandEventArgs(_editItem);
                    await OnUpdate.InvokeAsync(args);
                    if (!args.IsCancelled)
                    {
                        _editing = false;
                    }
                    break;
                case "Cancel":
                    _editing = false;
                    break;
            }
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var style = string.Join(" ", new[] { Width != null ? $"width: {Width};" : null, Height != null ? $"height: {Height};" : null }.Where(s => s != null));
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-listview " + Class);
            builder.AddAttribute(2, "style", style.Length == 0 ? null : style);
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "k-listview-content");
            var shown = Pageable && PageSize > 0 ? Items.Skip((CurrentPage - 1) * PageSize).Take(PageSize) : Items;
            foreach (var item in shown)
            {
                var editing = _editing && EqualityComparer<TItem>.Default.Equals(item, _originalItem);
                var current = editing ? _editItem : item;
                var fragment = editing && EditTemplate != null ? EditTemplate(current) : Template?.Invoke(current);
                builder.OpenComponent<CascadingValue<ListViewCommandContext>>(5);
                builder.AddComponentParameter(6, "Value", new ListViewCommandContext { Execute = b => ExecuteAsync(b, item) });
                builder.AddComponentParameter(7, "ChildContent", fragment);
                builder.CloseComponent();
            }
            builder.CloseElement();
            if (Pageable && PageCount > 1)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "k-pager");
                for (var page = 1; page <= PageCount; page++)
                {
                    var target = page;
                    builder.OpenElement(10, "button");
                    builder.AddAttribute(11, "type", "button");
                    builder.AddAttribute(12, "class", page == CurrentPage ? "k-button k-selected" : "k-button");
                    builder.AddAttribute(13, "aria-current", page == CurrentPage ? "page" : null);
                    builder.AddAttribute(14, "onclick", EventCallback.Factory.Create(this, () => GoToPageAsync(target)));
                    builder.AddContent(15, page);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    internal sealed class ListViewCommandContext
    {
        public Func<ListViewCommandButton, Task> Execute { get; init; }
    }

    /// <summary>A button inside a list view template that runs Edit, Save or Cancel on its item.</summary>
    public class ListViewCommandButton : ComponentBase
    {
        [CascadingParameter] internal ListViewCommandContext Context { get; set; }

        [Parameter] public string Command { get; set; }
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public string Class { get; set; }
        [Parameter] public string Title { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder) =>
            CommandButtonMarkup.Render(builder, this, "k-listview-" + Command?.ToLowerInvariant(), Class, Title, Enabled, null, ChildContent,
                () => Context?.Execute(this) ?? Task.CompletedTask);
    }
}
