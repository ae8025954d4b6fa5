/*
 * Renders one ValidationTextBox for each entry in the bound view model's Fields, in list order.
 * Each box gets its own field, the shared parent model, the field's DisplayName as its label, and
 * margins switched on.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Pages.Validation.Components;

namespace Brateria.Enterprise.Portal.Pages.DocReview.Components;

[Authorize]
public class FieldsContainerD : ComponentBase
{
  /// <summary>
  /// This must be set before the first render, because the loop reads FieldsViewModel.Fields and a
  /// null value throws NullReferenceException.
  /// </summary>
  [Parameter]
  public BaseFieldsViewModel FieldsViewModel { get; set; }

  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    // The loop casts each entry, so any field that is not a FieldTextboxViewModel throws
    // InvalidCastException.
    foreach (Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels.FieldTextboxViewModel fieldsViewModel in this.FieldsViewModel.Fields)
    {
      // The sequence numbers 0 to 4 repeat on each pass of the loop and no key is given, so Blazor
      // matches the boxes to earlier renders by their position.
      __builder.OpenComponent<ValidationTextBox>(0);
      __builder.AddComponentParameter(1, "Field", (object) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels.FieldTextboxViewModel>(fieldsViewModel));
      // Every box receives the same parent model instance alongside its own field.
      __builder.AddComponentParameter(2, "FieldsVm", (object) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BaseFieldsViewModel>(this.FieldsViewModel));
      __builder.AddComponentParameter(3, "Label", (object) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(fieldsViewModel.DisplayName));
      __builder.AddComponentParameter(4, "AddMargins", (object) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
      __builder.CloseComponent();
    }
  }

  /// <summary>
  /// Goes through InvokeAsync so code off the render dispatcher can request a re-render.
  /// </summary>
  public void NotifyStateHasChanged() => this.InvokeAsync(new Action (this.StateHasChanged));
}
