// Stand-in for Telerik UI for Blazor: TelerikContextMenu shows Data as a plain list at the point ShowAsync gives,
// with sub-menus from each item's Items; a click on an item raises OnClick and closes the menu.
using System.Collections;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components
{
    public class TelerikContextMenu<TItem> : ComponentBase
    {
        private bool _visible;
        private double _x;
        private double _y;

        [Parameter] public IEnumerable<TItem> Data { get; set; }
        [Parameter] public EventCallback<TItem> OnClick { get; set; }
        [Parameter] public string TextField { get; set; } = "Text";
        [Parameter] public string IconField { get; set; } = "Icon";
        [Parameter] public string DisabledField { get; set; } = "Disabled";
        [Parameter] public string SeparatorField { get; set; } = "Separator";
        [Parameter] public string ItemsField { get; set; } = "Items";

        /// <summary>Opens the menu with its top left corner at the page coordinates.</summary>
        public Task ShowAsync(double x, double y)
        {
            _x = x;
            _y = y;
            _visible = true;
            StateHasChanged();
            return Task.CompletedTask;
        }

        public Task HideAsync()
        {
            _visible = false;
            StateHasChanged();
            return Task.CompletedTask;
        }

        private static object Read(object item, string field) =>
            string.IsNullOrEmpty(field) ? null : item?.GetType().GetProperty(field)?.GetValue(item);

        private async Task ClickAsync(TItem item)
        {
            _visible = false;
            await OnClick.InvokeAsync(item);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!_visible)
            {
                return;
            }
            // A click anywhere outside the menu lands on this layer and closes it.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-context-menu-backdrop");
            builder.AddAttribute(2, "style", "position: fixed; inset: 0; z-index: 10000;");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideAsync));
            builder.AddAttribute(4, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, HideAsync));
            builder.AddEventPreventDefaultAttribute(5, "oncontextmenu", true);
            builder.CloseElement();
            builder.OpenRegion(6);
            RenderList(builder, Data, $"position: fixed; left: {_x.ToString(System.Globalization.CultureInfo.InvariantCulture)}px; top: {_y.ToString(System.Globalization.CultureInfo.InvariantCulture)}px; z-index: 10001;");
            builder.CloseRegion();
        }

        private void RenderList(RenderTreeBuilder builder, IEnumerable<TItem> items, string style)
        {
            builder.OpenElement(0, "ul");
            builder.AddAttribute(1, "class", "k-context-menu k-menu-group");
            builder.AddAttribute(2, "role", "menu");
            builder.AddAttribute(3, "style", style);
            foreach (var item in items ?? Enumerable.Empty<TItem>())
            {
                if (Read(item, SeparatorField) is true)
                {
                    builder.OpenElement(4, "li");
                    builder.AddAttribute(5, "class", "k-separator");
                    builder.AddAttribute(6, "role", "separator");
                    builder.CloseElement();
                    continue;
                }
                var disabled = Read(item, DisabledField) is true;
                var children = (Read(item, ItemsField) as IEnumerable)?.OfType<TItem>().ToList();
                builder.OpenElement(7, "li");
                builder.AddAttribute(8, "class", disabled ? "k-item k-menu-item k-disabled" : "k-item k-menu-item");
                builder.AddAttribute(9, "role", "menuitem");
                builder.AddAttribute(10, "aria-disabled", disabled ? "true" : null);
                if (!disabled && (children == null || children.Count == 0))
                {
                    builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClickAsync(item)));
                }
                builder.AddEventStopPropagationAttribute(12, "onclick", true);
                // An ISvgIcon in the icon field is not drawn as an icon here. Its ToString text is
                // appended to a k-i- class name, unlike Telerik, which renders SVG icons given
                // this way.
                var icon = Read(item, IconField)?.ToString();
                if (!string.IsNullOrEmpty(icon))
                {
                    builder.OpenElement(13, "span");
                    builder.AddAttribute(14, "class", "k-icon k-i-" + icon);
                    builder.AddAttribute(15, "aria-hidden", "true");
                    builder.CloseElement();
                }
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "k-menu-link-text");
                builder.AddContent(18, Read(item, TextField)?.ToString());
                builder.CloseElement();
                if (children is { Count: > 0 })
                {
                    builder.OpenRegion(19);
                    // Sub-menus are always shown, expanded in place below their parent item.
                    // Telerik instead opens each one as its own popup when the parent is hovered
                    // or clicked.
                    RenderList(builder, children, "position: relative; margin-left: 1em;");
                    builder.CloseRegion();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
