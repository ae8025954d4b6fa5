using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Styles;
using Brateria.Components.UiProviders;

namespace Brateria.Components.Components.EvviviaIconButton
{
    /// <summary>
    /// Renders an icon-only button or a link that looks like one. The label is
    /// used for assistive technology and tooltips; icon markup is never the only
    /// accessible name.
    /// </summary>
    public class EvviviaIconButton : ComponentBase
    {
        /// <summary>
        /// The required accessible name.
        /// </summary>
        [Parameter, EditorRequired]
        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// The icon rendered inside the button.
        /// </summary>
        [Parameter, EditorRequired]
        public EvviviaIcon Icon { get; set; }

        /// <summary>
        /// An alternative text to be displayed upon focus. Defaults to the
        /// required accessible Label.
        /// </summary>
        [Parameter]
        public string ToolTip { get; set; }

        /// <summary>
        /// Visual style of the button.
        /// </summary>
        [Parameter]
        public EvviviaVariant Variant { get; set; } = EvviviaVariant.Secondary;

        /// <summary>
        /// Size of the button.
        /// </summary>
        [Parameter]
        public Size Size { get; set; } = Size.Medium;

        /// <summary>
        /// Radius of the button.
        /// </summary>
        [Parameter]
        public Radius Radius { get; set; } = Radius.Medium;

        /// <summary>
        /// Indicates whether the button is in a loading state.
        /// </summary>
        [Parameter]
        public bool IsLoading { get; set; }

        /// <summary>
        /// Indicates whether the button is disabled.
        /// </summary>
        [Parameter]
        public bool Disabled { get; set; }

        /// <summary>
        /// Optional url that renders a styled anchor instead of a native button.
        /// </summary>
        [Parameter]
        public string Href { get; set; }

        /// <summary>
        /// Not used when the button is a link.
        /// </summary>
        [Parameter]
        public EventCallback OnClick { get; set; }

        /// <summary>
        /// Unmatched parameters are used as additional attributes.
        /// </summary>
        [Parameter(CaptureUnmatchedValues = true)]
        public IReadOnlyDictionary<string, object> AdditionalAttributes { get; set; }

        /// <summary>
        /// The provider's ButtonAdapter type decides the actual markup; this component only builds
        /// the model.
        /// </summary>
        [Inject] private IEvviviaUiProvider UiProvider { get; set; }

        /// <summary>
        /// Icon-only: Text stays null and Label is the sole accessible name. A blank or whitespace
        /// ToolTip falls back to Label.
        /// </summary>
        private EvviviaButtonModel BuildModel() => new EvviviaButtonModel
        {
            Text = null,
            AriaLabel = Label,
            ToolTip = string.IsNullOrWhiteSpace(ToolTip) ? Label : ToolTip,
            Href = Href,
            Variant = Variant,
            Size = Size,
            Radius = Radius,
            IsLoading = IsLoading,
            Disabled = Disabled,
            Icon = Icon,
            IsIconOnly = true,
            OnClick = OnClick,
            AdditionalAttributes = EvviviaAttributes.Guard(AdditionalAttributes, "EvviviaIconButton", EvviviaButtonModel.ReservedAttributes)
        };

        /// <summary>
        /// A new model and dictionary are built on every render, so the adapter always receives the
        /// current parameter values.
        /// </summary>
        private IDictionary<string, object> AdapterParameters => new Dictionary<string, object>
        {
            ["Model"] = BuildModel()
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // DynamicComponent renders the adapter type at runtime; the adapter must declare a
            // parameter named "Model" of EvviviaButtonModel.
            builder.OpenComponent<DynamicComponent>(0);
            builder.AddComponentParameter(1, "Type", UiProvider.ButtonAdapter);
            builder.AddComponentParameter(2, "Parameters", AdapterParameters);
            builder.CloseComponent();
        }
    }
}
