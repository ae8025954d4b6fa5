// Stand-in for MatBlazor: MatTabGroup and MatTab. The group renders a header per tab (unless HideTabHeader)
// and the content of the active tab only.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MatBlazor
{
    public class MatTabGroup : ComponentBase
    {
        private readonly List<MatTab> tabs = new List<MatTab>();

        [Parameter] public bool HideTabHeader { get; set; }

        [Parameter] public int ActiveIndex { get; set; }

        [Parameter] public EventCallback<int> ActiveIndexChanged { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; }

        internal void AddTab(MatTab tab)
        {
            if (!tabs.Contains(tab))
            {
                tabs.Add(tab);
                StateHasChanged();
            }
        }

        internal void RemoveTab(MatTab tab)
        {
            if (tabs.Remove(tab))
            {
                StateHasChanged();
            }
        }

        internal bool IsActive(MatTab tab) => tabs.IndexOf(tab) == ActiveIndex;

        private async Task SelectAsync(int index)
        {
            ActiveIndex = index;
            await ActiveIndexChanged.InvokeAsync(index);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mat-tab-group");
            if (!HideTabHeader)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "mat-tab-bar");
                builder.AddAttribute(4, "role", "tablist");
                for (var i = 0; i < tabs.Count; i++)
                {
                    var index = i;
                    builder.OpenElement(5, "button");
                    builder.SetKey(tabs[i]);
                    builder.AddAttribute(6, "type", "button");
                    builder.AddAttribute(7, "role", "tab");
                    builder.AddAttribute(8, "class", "mat-tab " + (index == ActiveIndex ? "mat-tab--active " : "") + tabs[i].Class);
                    builder.AddAttribute(9, "aria-selected", index == ActiveIndex ? "true" : "false");
                    builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(index)));
                    builder.AddContent(11, tabs[i].Label);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenComponent<CascadingValue<MatTabGroup>>(12);
            builder.AddComponentParameter(13, "Value", this);
            builder.AddComponentParameter(14, "IsFixed", true);
            builder.AddComponentParameter(15, "ChildContent", ChildContent);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    public class MatTab : ComponentBase, IDisposable
    {
        [CascadingParameter] private MatTabGroup Group { get; set; }

        [Parameter] public string Label { get; set; }

        [Parameter] public string Class { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void OnInitialized()
        {
            Group?.AddTab(this);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Group == null || Group.IsActive(this))
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "mat-tab-content " + Class);
                builder.AddAttribute(2, "role", "tabpanel");
                builder.AddContent(3, ChildContent);
                builder.CloseElement();
            }
        }

        public void Dispose()
        {
            Group?.RemoveTab(this);
        }
    }
}
