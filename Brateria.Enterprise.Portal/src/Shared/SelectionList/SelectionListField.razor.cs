/*
 * Renders one field of a SelectionListForm as a labelled checkbox, dropdown or text input, chosen
 * by Kind, and renders nothing when the form has no such field or marks it invisible. Value,
 * editability, error and confirmation state are all read from Form using Name and Row. Every
 * write, option reload and confirmation runs inside the Run delegate passed in by the parent.
 * Dropdown options are loaded each time the select opens, so the list is empty until then. A
 * confirm button is added for editable fields whose result is not yet confirmed.
 */
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Models;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Services.SelectionList;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Portal.Shared.SelectionList;

[Authorize]
public class SelectionListField : ComponentBase
{
    /// <summary>
    /// Unique per component instance, so several rows showing the same Name still get distinct
    /// control ids.
    /// </summary>
    private readonly string _id = $"slv-field-{Guid.NewGuid():N}";
    /// <summary>
    /// Holds the last result of Form.Options, read by the Options getter on the next render.
    /// </summary>
    private IReadOnlyList<ValidationListItem> _options = [];

    [Parameter] public SelectionListForm Form { get; set; } = default!;
    [Parameter] public string Name { get; set; } = default!;
    [Parameter] public string Label { get; set; } = default!;
    [Parameter] public string Kind { get; set; } = "text";
    [Parameter] public int Row { get; set; }
    [Parameter] public bool Multiline { get; set; }
    [Parameter] public Func<Action, Task> Run { get; set; } = default!;

    private IReadOnlyList<EvviviaOption<string>> Options
    {
        get
        {
            // The list is rebuilt on every read. It holds the loaded options, then the current
            // value if that value is non-empty and not among them, then a blank "—" entry put
            // first. Example: options A and B with stored value C give "", A, B, C.
            var options = _options
                .Select(option => new EvviviaOption<string>(option.Value, option.DisplayValue))
                .ToList();
            var value = Form.Value(Name, Row);
            if (!string.IsNullOrEmpty(value) && options.All(option => option.Value != value))
                options.Add(new EvviviaOption<string>(value, value));
            options.Insert(0, new EvviviaOption<string>("", "—"));
            return options;
        }
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var field = Form.Field(Name);
        // Without a field definition, or while the field is hidden, nothing is rendered.
        if (field is null || !field.IsVisible)
            return;

        __builder.OpenComponent<EvviviaField>(0);
        // Only the checkbox kind gets the inline layout class; other kinds pass null.
        __builder.AddComponentParameter(1, "Class", Kind == "check" ? "portal-inline-field" : null);
        __builder.AddComponentParameter(2, "Label", Label);
        __builder.AddComponentParameter(3, "ControlId", _id);
        __builder.AddComponentParameter(4, "Required", field.IsRequired);
        __builder.AddComponentParameter(5, "Error", Form.FieldError(Name));
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildFieldContent);
        __builder.CloseComponent();
    }

    private void BuildFieldContent(RenderTreeBuilder builder)
    {
        if (Kind == "check")
        {
            builder.OpenComponent<EvviviaCheckbox>(7);
            // Stored text that bool.TryParse rejects, including null or empty, shows as unchecked.
            // A toggle is written back as bool.ToString text.
            builder.AddComponentParameter(8, "Value", bool.TryParse(Form.Value(Name, Row), out var v) && v);
            builder.AddComponentParameter(9, "Disabled", !Form.Editable(Name));
            builder.AddComponentParameter(10, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => Change(value.ToString())));
            builder.CloseComponent();
        }
        else if (Kind == "combo")
        {
            builder.OpenComponent<EvviviaSelect<string>>(11);
            builder.AddComponentParameter(12, "Options", Options);
            builder.AddComponentParameter(13, "Value", Form.Value(Name, Row));
            builder.AddComponentParameter(14, "Disabled", !Form.Editable(Name));
            builder.AddComponentParameter(15, "OpenChanged",
                EventCallback.Factory.Create<bool>(this, open => open ? RefreshOptions() : Task.CompletedTask));
            builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, Change));
            builder.AddComponentParameter(17, "Placeholder", "—");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<EvviviaTextInput>(18);
            builder.AddComponentParameter(19, "Value", Form.Value(Name, Row));
            builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, Change));
            builder.AddComponentParameter(21, "UpdateOn", EvviviaUpdateOn.Change);
            builder.AddComponentParameter(22, "ReadOnly", !Form.Editable(Name));
            builder.AddComponentParameter(23, "Multiline", Multiline);
            builder.AddComponentParameter(24, "Rows", 3);
            builder.CloseComponent();
        }

        // A null result hides the button, as does a result that is already confirmed.
        if (Form.Editable(Name) && Form.Result(Name)?.IsValidationConfirmed == false)
        {
            builder.OpenComponent<EvviviaButton>(25);
            builder.AddComponentParameter(26, "ButtonText", "Veld bevestigen");
            builder.AddComponentParameter(27, "Variant", EvviviaVariant.Secondary);
            builder.AddComponentParameter(28, "Size", Size.Small);
            builder.AddComponentParameter(29, "OnButtonClick",
                EventCallback.Factory.Create(this, () => Run(() => Form.ConfirmField(Name))));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Row selects which row's value is set; Run lets the parent decide how the form change is
    /// executed and awaited.
    /// </summary>
    private Task Change(string value) => Run(() => Form.SetValue(Name, value, Row));

    /// <summary>
    /// Replaces the whole options list with Form.Options, inside Run like every other form call.
    /// </summary>
    private Task RefreshOptions() => Run(() => _options = Form.Options(Name));
}
