// Stand-in for Telerik UI for Blazor: TelerikComboBox as a text input with a datalist of Data's TextField values;
// with AllowCustom any typed text is taken, otherwise only a listed one.
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components
{
    public class TelerikComboBox<TItem, TValue> : ComponentBase
    {
        private readonly string _listId = "k-combobox-" + Guid.NewGuid().ToString("N");

        [Parameter] public IEnumerable<TItem> Data { get; set; }
        [Parameter] public string TextField { get; set; } = "Text";
        [Parameter] public string ValueField { get; set; } = "Value";
        [Parameter] public TValue Value { get; set; }
        [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
        [Parameter] public Expression<Func<TValue>> ValueExpression { get; set; }
        [Parameter] public bool AllowCustom { get; set; }
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public string Id { get; set; }
        [Parameter] public string Width { get; set; }
        /// <summary>The datalist of the browser filters the typed text itself.</summary>
        [Parameter] public bool Filterable { get; set; }
        /// <summary>
        /// FilterOperator is never read in this stub, so matching while the user types is whatever
        /// the browser's datalist does. Telerik instead filters its own popup list with this
        /// operator when Filterable is set.
        /// </summary>
        [Parameter] public StringFilterOperator FilterOperator { get; set; } = StringFilterOperator.StartsWith;

        /// <summary>The list of a datalist opens in the browser; focusing the input is what the server can do.</summary>
        public Task Open() => _input.FocusAsync().AsTask();

        private ElementReference _input;

        private static object Read(object item, string field) => item?.GetType().GetProperty(field)?.GetValue(item);

        private string TextOf(TValue value)
        {
            var item = (Data ?? Enumerable.Empty<TItem>()).FirstOrDefault(i => Equals(Read(i, ValueField), value));
            return item != null ? Read(item, TextField)?.ToString() : AllowCustom ? value?.ToString() : null;
        }

        private async Task ChangedAsync(ChangeEventArgs args)
        {
            var text = args.Value?.ToString() ?? string.Empty;
            var item = (Data ?? Enumerable.Empty<TItem>()).FirstOrDefault(i => string.Equals(Read(i, TextField)?.ToString(), text, StringComparison.CurrentCultureIgnoreCase));
            object value;
            if (item != null)
            {
                value = Read(item, ValueField);
            }
            else if (AllowCustom || text.Length == 0)
            {
                value = text.Length == 0 ? default(TValue) : Convert.ChangeType(text, Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue), System.Globalization.CultureInfo.CurrentCulture);
            }
            else
            {
                // Text that is no item is not taken: the box shows the current value again.
                StateHasChanged();
                return;
            }
            Value = (TValue)value;
            await ValueChanged.InvokeAsync(Value);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", Enabled ? "k-combobox" : "k-combobox k-disabled");
            builder.AddAttribute(2, "style", Width != null ? $"width: {Width};" : null);
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "id", Id);
            builder.AddAttribute(5, "class", "k-input-inner");
            builder.AddAttribute(6, "role", "combobox");
            builder.AddAttribute(7, "list", _listId);
            builder.AddAttribute(8, "value", TextOf(Value));
            builder.AddAttribute(9, "disabled", !Enabled);
            builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangedAsync));
            builder.AddElementReferenceCapture(15, reference => _input = reference);
            builder.CloseElement();
            builder.OpenElement(11, "datalist");
            builder.AddAttribute(12, "id", _listId);
            foreach (var item in Data ?? Enumerable.Empty<TItem>())
            {
                builder.OpenElement(13, "option");
                builder.AddAttribute(14, "value", Read(item, TextField)?.ToString());
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
