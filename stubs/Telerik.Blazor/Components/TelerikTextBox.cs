// Stand-in for Telerik UI for Blazor: TelerikTextBox as a plain text input bound to Value; OnChange gets the
// value when the input is left or Enter is pressed, as in the real component.
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components
{
    public class TelerikTextBox : ComponentBase
    {
        [Parameter] public string Value { get; set; }
        [Parameter] public EventCallback<string> ValueChanged { get; set; }
        [Parameter] public Expression<Func<string>> ValueExpression { get; set; }
        [Parameter] public string Width { get; set; }
        [Parameter] public string Class { get; set; }
        [Parameter] public EventCallback<object> OnChange { get; set; }

        private async Task ChangedAsync(ChangeEventArgs args)
        {
            Value = args.Value?.ToString();
            await ValueChanged.InvokeAsync(Value);
            await OnChange.InvokeAsync(Value);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "k-textbox k-input " + Class);
            builder.AddAttribute(2, "style", Width != null ? $"width: {Width};" : null);
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "class", "k-input-inner");
            builder.AddAttribute(5, "value", Value);
            builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangedAsync));
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
