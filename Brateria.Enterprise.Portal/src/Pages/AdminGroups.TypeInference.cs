/*
 * Builds a Telerik grid and two PortalMultiSelect variants into a render tree with typed
 * parameters, so the item or value type is taken from the arguments passed. Each method opens one
 * component at sequence number seq, adds each parameter as a named attribute at its own sequence
 * number, and closes the component. The attribute names must match the component's parameter names
 * exactly. The grid method also hands the created grid instance back through a callback. The two
 * multiselect methods differ only in the Disabled attribute.
 */
namespace __Blazor.Brateria.Enterprise.Portal.Pages.AdminGroups
{
    /// <summary>
    /// The helpers the Razor compiler writes for the generic components of this page (as
    /// AdminRoles.cs holds its own): they take the item or value type from the arguments.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// TItem is taken from __arg0, the grid's data, and the same TItem types the instance
        /// passed to __arg11, so the data and the stored grid reference always agree.
        /// </summary>
        public static void CreateTelerikGrid_0<TItem>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.Boolean __arg2, int __seq3, global::System.Boolean __arg3, int __seq4, global::System.Boolean __arg4, int __seq5, global::Telerik.Blazor.GridEditMode __arg5, int __seq6, global::System.String __arg6, int __seq7, global::Microsoft.AspNetCore.Components.EventCallback<global::Telerik.Blazor.Components.GridCommandEventArgs> __arg7, int __seq8, global::Microsoft.AspNetCore.Components.EventCallback<global::Telerik.Blazor.Components.GridCommandEventArgs> __arg8, int __seq9, global::Telerik.Blazor.GridFilterMode __arg9, int __seq10, global::Microsoft.AspNetCore.Components.RenderFragment __arg10, int __seq11, global::System.Action<global::Telerik.Blazor.Components.TelerikGrid<TItem>> __arg11)
        {
        // Every attribute added before CloseComponent belongs to this component, so OpenComponent
        // and CloseComponent must stay paired.
        __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikGrid<TItem>>(seq);
        // The render tree matches frames by sequence number between renders, so each __seqN must
        // stay fixed and distinct within the component.
        __builder.AddAttribute(__seq0, "Data", __arg0);
        __builder.AddAttribute(__seq1, "Height", __arg1);
        __builder.AddAttribute(__seq2, "Resizable", __arg2);
        __builder.AddAttribute(__seq3, "Reorderable", __arg3);
        __builder.AddAttribute(__seq4, "Pageable", __arg4);
        __builder.AddAttribute(__seq5, "EditMode", __arg5);
        __builder.AddAttribute(__seq6, "Class", __arg6);
        __builder.AddAttribute(__seq7, "OnUpdate", __arg7);
        __builder.AddAttribute(__seq8, "OnCreate", __arg8);
        __builder.AddAttribute(__seq9, "FilterMode", __arg9);
        __builder.AddAttribute(__seq10, "GridColumns", __arg10);
        // Kept after all attributes, because the render tree builder accepts attributes only
        // directly after the component is opened; the captured instance is cast to
        // TelerikGrid<TItem> before __arg11 receives it.
        __builder.AddComponentReferenceCapture(__seq11, (__inst) => __arg11((global::Telerik.Blazor.Components.TelerikGrid<TItem>)__inst));
        __builder.CloseComponent();
        }
        /// <summary>
        /// TValue is taken from the options, the value list or the callback; Values and
        /// ValuesChanged together form the pair that two-way binding of Values uses.
        /// </summary>
        public static void CreatePortalMultiSelect_1<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.Collections.Generic.IReadOnlyList<global::Brateria.Components.Models.EvviviaOption<TValue>> __arg1, int __seq2, global::System.Collections.Generic.List<TValue> __arg2, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<global::System.Collections.Generic.List<TValue>> __arg3)
        {
        __builder.OpenComponent<global::Brateria.Enterprise.Portal.Shared.Components.PortalMultiSelect<TValue>>(seq);
        __builder.AddAttribute(__seq0, "Placeholder", __arg0);
        __builder.AddAttribute(__seq1, "Options", __arg1);
        __builder.AddAttribute(__seq2, "Values", __arg2);
        __builder.AddAttribute(__seq3, "ValuesChanged", __arg3);
        __builder.CloseComponent();
        }
        /// <summary>
        /// Same as the method above, with a Disabled flag added between Options and Values.
        /// </summary>
        public static void CreatePortalMultiSelect_2<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.Collections.Generic.IReadOnlyList<global::Brateria.Components.Models.EvviviaOption<TValue>> __arg1, int __seq2, global::System.Boolean __arg2, int __seq3, global::System.Collections.Generic.List<TValue> __arg3, int __seq4, global::Microsoft.AspNetCore.Components.EventCallback<global::System.Collections.Generic.List<TValue>> __arg4)
        {
        __builder.OpenComponent<global::Brateria.Enterprise.Portal.Shared.Components.PortalMultiSelect<TValue>>(seq);
        __builder.AddAttribute(__seq0, "Placeholder", __arg0);
        __builder.AddAttribute(__seq1, "Options", __arg1);
        __builder.AddAttribute(__seq2, "Disabled", __arg2);
        __builder.AddAttribute(__seq3, "Values", __arg3);
        __builder.AddAttribute(__seq4, "ValuesChanged", __arg4);
        __builder.CloseComponent();
        }
    }
}
