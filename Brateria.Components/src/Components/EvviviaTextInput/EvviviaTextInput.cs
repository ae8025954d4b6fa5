using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.Icons;
using Brateria.Components.Styles;
using Brateria.Components.UiProviders;
using Brateria.Components.Components.EvviviaTextInput.Adapters;

namespace Brateria.Components.Components.EvviviaTextInput;

/// <summary>
/// The entry tier of an input: it owns every piece of logic behind the field.
/// Everything specific to what the field looks like is delegated to the
/// adapter below it, which the UI provider supplies and a design system can
/// replace outright in its own library.
/// </summary>
/// <remarks>
/// <para>
/// <c>Multiline</c> decides two things at once, and that asymmetry lives here
/// alone: a multi-line field is a <c>textarea</c> with no icon and no clear
/// button, and the adapter reads that grouping from one place rather than
/// re-deriving it in Razor.
/// </para>
/// <para>
/// <c>UpdateOn</c> is how the field schedules its own commits: <c>Input</c>
/// (the default) for live filter tables, <c>Change</c> for forms committed
/// on blur. Splitting this axis off <see cref="ValueChanged"/> (which EvviviaField
/// validation rides) keeps the rule identical across every adapter.
/// </para>
/// </remarks>
public class EvviviaTextInput : ComponentBase
{
    /// <summary>
    /// When cascaded, this is handed to EvviviaFieldWiring.Resolve. The model takes its id, accessible
    /// name, disabled, required, invalid and describedby values only from that wiring, never
    /// straight from the parameters.
    /// </summary>
    [CascadingParameter]
    private EvviviaFieldContext? Field { get; set; }


    /// <summary>
    /// These are the attribute names this component sets on the native element itself. They go to
    /// EvviviaAttributes.Guard together with AdditionalAttributes, so the two sets are checked against
    /// each other in one place.
    /// </summary>
    private static readonly string[] Reserved =
    {
        "id", "class", "type", "value", "placeholder", "disabled", "required",
        "readonly", "maxlength", "rows", "aria-label", "aria-describedby", "aria-invalid",
    };


    /// <summary>
    /// The id of the native field element. When the field sits inside an
    /// <c>EvviviaField</c>, that field supplies the field's control id instead.
    /// </summary>
    [Parameter]
    public string InputId { get; set; } = $"evvivia-text-input-{Guid.NewGuid():N}";


    /// <summary>
    /// No copy of the text is kept here. Every render passes this value straight into the model, so
    /// the displayed value follows whatever the parent last supplied.
    /// </summary>
    [Parameter]
    public string Value { get; set; } = string.Empty;


    /// <summary>
    /// Invoked whenever the entered text is committed, per <see cref="UpdateOn"/>.
    /// </summary>
    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }


    [Parameter]
    public string Placeholder { get; set; } = string.Empty;


    /// <summary>
    /// When to commit the entered text to <see cref="ValueChanged"/>: as the
    /// user types or on commit/blur. <c>Input</c> is right for filter tables
    /// and other live controls; <c>Change</c> for forms committed on blur
    /// (see the type docs).
    /// </summary>
    [Parameter]
    public EvviviaUpdateOn UpdateOn { get; set; } = EvviviaUpdateOn.Input;


    /// <summary>
    /// An accessible name for the control. When the field sits inside an
    /// <c>EvviviaField</c>, that field's wired label supplies the name instead.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }


    [Parameter]
    public bool Disabled { get; set; }


    /// <summary>
    /// Has no effect when <see cref="Multiline"/> is set, since those render
    /// as <c>textarea</c> without a <c>type</c>.
    /// </summary>
    [Parameter]
    public InputType Type { get; set; } = InputType.Text;


    [Parameter]
    public bool Multiline { get; set; }


    /// <summary>
    /// The number of visible text rows; only used when <see cref="Multiline"/> is set.
    /// </summary>
    [Parameter]
    public int Rows { get; set; } = 4;


    /// <summary>
    /// Rendered inside the field, data-only: the adapter draws it. Ignored
    /// when <see cref="Multiline"/> is set, since a textarea renders no
    /// inset icon.
    /// </summary>
    [Parameter]
    public EvviviaIcon? Icon { get; set; }


    [Parameter]
    public IconPlace IconPlace { get; set; } = IconPlace.Start;


    [Parameter]
    public EventCallback<KeyboardEventArgs> OnKeyDown { get; set; }


    /// <summary>
    /// Opts the field into the lighter background treatment.
    /// </summary>
    [Parameter]
    public bool Light { get; set; }


    /// <summary>
    /// Turns the field into a search field: a <c>search</c> type, a magnifier
    /// icon before the control and a clear button. <c>UpdateOn</c>,
    /// <c>Value</c>, <c>Disabled</c>, and <c>OnKeyDown</c> keep working
    /// unchanged.
    /// </summary>
    [Parameter]
    public bool Search { get; set; }


    /// <summary>
    /// This is the accessible name of the clear button, which the model only offers when Search is
    /// set.
    /// </summary>
    [Parameter]
    public string ClearLabel { get; set; } = "Invoer wissen";


    [Parameter]
    public bool ReadOnly { get; set; }


    /// <summary>
    /// Caps the entered text at this many characters (the native
    /// <c>maxlength</c>, so the browser enforces it as the user types).
    /// Must be positive whenever it is set; this is checked each time the
    /// model handed to the adapter is built, so the check lives here rather
    /// than in every adapter. Leave null for an unlimited field.
    /// </summary>
    [Parameter]
    public int? MaxLength { get; set; }


    /// <summary>
    /// Supplies the adapter type that renders the field.
    /// </summary>
    [Inject]
    private IEvviviaUiProvider UiProvider { get; set; } = null!;


    /// <summary>
    /// A new dictionary is built on every read, so BuildModel runs, and MaxLength is validated, on
    /// every render. The key is the adapter's Model property name, which is the parameter
    /// DynamicComponent sets on it.
    /// </summary>
    private IDictionary<string, object> AdapterParameters => new Dictionary<string, object>
    {
        [nameof(IEvviviaAdapter<EvviviaTextInputModel>.Model)] = BuildModel()
    };


    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }


    private EvviviaFieldWiring Wiring => EvviviaFieldWiring.Resolve(Field, InputId, AriaLabel, Disabled);


    /// <summary>
    /// Search overrides three parameters and adds a fourth. With Search on, Type = Email, Icon = X
    /// and IconPlace = End, the model still gets a search type, the search icon at the start and
    /// Clearable = true. The caller's Type, Icon and IconPlace are ignored while Search is on.
    /// </summary>
    private EvviviaTextInputModel BuildModel() => new EvviviaTextInputModel
    {
        InputId = Wiring.ControlId,
        Value = Value,
        ValueChanged = ValueChanged,
        Placeholder = Placeholder,
        AriaLabel = Wiring.AriaLabel,
        Disabled = Wiring.IsDisabled,
        Type = Search ? InputType.Search : Type,
        Multiline = Multiline,
        Rows = Rows,
        Icon = Search ? EvviviaIcons.Search : Icon,
        IconPlace = Search ? IconPlace.Start : IconPlace,
        Light = Light,
        Clearable = Search,
        ClearLabel = ClearLabel,
        Required = Wiring.IsRequired,
        ReadOnly = ReadOnly,
        MaxLength = ValidMaxLength(),
        IsInvalid = Wiring.IsInvalid,
        DescribedBy = Wiring.DescribedBy,
        OnKeyDown = OnKeyDown,
        UpdateOn = UpdateOn,
        AdditionalAttributes = EvviviaAttributes.Guard(AdditionalAttributes, nameof(EvviviaTextInput), Reserved),
    };


    /// <summary>
    /// A value of zero or below throws while rendering rather than being clamped. So 0 and -5
    /// throw, 1 stays 1, and null stays null, which leaves the maxlength attribute off entirely.
    /// </summary>
    private int? ValidMaxLength() => MaxLength switch
    {
        > 0 => MaxLength,
        null => null,
        _ => throw new InvalidOperationException(
            $"{nameof(EvviviaTextInput)}.{nameof(MaxLength)} must be greater than zero; it was {MaxLength}. "
            + "Leave it unset for an unlimited field.")
    };


    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DynamicComponent>(0);
        // The concrete adapter comes from the UI provider, so whatever type it returns must accept
        // the Model parameter set below.
        builder.AddComponentParameter(1, "Type", UiProvider.TextInputAdapter);
        builder.AddComponentParameter(2, "Parameters", AdapterParameters);
        builder.CloseComponent();
    }
}
