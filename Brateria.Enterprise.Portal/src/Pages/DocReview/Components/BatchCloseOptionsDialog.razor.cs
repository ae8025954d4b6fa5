/*
 * Renders a dialog for choosing how to close a document review batch, driven entirely by the
 * BatchCloseOptionsDialogVm held on the DocReviewBatchViewModel parameter. The dialog is open only
 * while that view model exists and its IsVisible is true. Inside, a radio group edits its Option
 * and a text input edits its Note, and both are written straight back to the view model through
 * two-way bindings. Cancel discards the view model, while the dialog's own close only hides it.
 * Execute hands control to HandleBatchCloseOptions on the parent view model.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Data.DocReview;
using Brateria.Enterprise.Portal.Data.DocReview.Dialogs;
using Brateria.Enterprise.Portal.Data.Validation.Dialogs;

namespace Brateria.Enterprise.Portal.Pages.DocReview.Components;

[Authorize]
public class BatchCloseOptionsDialogD : ComponentBase
{
  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    __builder.OpenComponent<Brateria.Components.Components.EvviviaWorkspaceDialog.EvviviaWorkspaceDialog>(0);
    // Open is recomputed from the view model on every render, so this component keeps no open
    // state of its own. Clearing IsVisible or nulling BatchCloseOptionsDialogVm elsewhere closes
    // the dialog at the next render.
    __builder.AddComponentParameter(1, "Open", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(ViewModel.BatchCloseOptionsDialogVm != null && ViewModel.BatchCloseOptionsDialogVm.IsVisible));
    __builder.AddComponentParameter(2, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["BatchClose_Title"]));
    __builder.AddComponentParameter(3, "OnClose", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create((object)this, (Action) (() =>
    {
    // Hides the dialog but keeps the view model, so the chosen option and note are still there if
    // it is shown again. Cancel has already dropped the view model when the dialog reports its close.
    if (ViewModel.BatchCloseOptionsDialogVm != null)
        ViewModel.BatchCloseOptionsDialogVm.IsVisible = false;
    }))));
    __builder.AddAttribute(4, "ChildContent", (RenderFragment) (__builder2 =>
    {
      // The body renders only while the view model exists. The bindings below read
      // BatchCloseOptionsDialogVm without checking it, so this test keeps them from touching null
      // after Cancel has cleared it.
      if (ViewModel.BatchCloseOptionsDialogVm != null)
      {
        __builder2.OpenComponent<Brateria.Components.Components.EvviviaChoiceGroup.EvviviaRadioGroup<BatchCloseOptions>>(5);
        __builder2.AddComponentParameter(6, "Legend", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["BatchClose_Title"]));
        // CloseOptions() runs on every render, so the option list is rebuilt each time and always
        // reflects the current CanClose value.
        __builder2.AddComponentParameter(7, "Options", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<Brateria.Components.Components.EvviviaChoiceGroup.EvviviaRadioGroup<BatchCloseOptions>.Option>>(CloseOptions()));
        __builder2.AddComponentParameter(8, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BatchCloseOptions>(ViewModel.BatchCloseOptionsDialogVm.Option));
        // This is a two-way binding: the group shows Option and writes the user's choice back into
        // it. The callback is created with this component as receiver, so this component
        // re-renders after each change.
        __builder2.AddComponentParameter(9, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<BatchCloseOptions>>(EventCallback.Factory.Create<BatchCloseOptions>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<BatchCloseOptions>((object)this, (Action<BatchCloseOptions>) (__value => ViewModel.BatchCloseOptionsDialogVm.Option = __value), ViewModel.BatchCloseOptionsDialogVm.Option))));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(10, "\r\n            ");
        __builder2.OpenComponent<Brateria.Components.Components.EvviviaField.EvviviaField>(11);
        __builder2.AddComponentParameter(12, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Notes"]));
        __builder2.AddAttribute(13, "ChildContent", (RenderFragment) (__builder3 =>
        {
        __builder3.OpenComponent<Brateria.Components.Components.EvviviaTextInput.EvviviaTextInput>(14);
        // UpdateOn is set to Input. The binding below writes every value the input reports
        // straight into Note on the view model.
        __builder3.AddComponentParameter(15, "UpdateOn", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Brateria.Components.Styles.EvviviaUpdateOn>(Brateria.Components.Styles.EvviviaUpdateOn.Input));
        __builder3.AddComponentParameter(16, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ViewModel.BatchCloseOptionsDialogVm.Note));
        __builder3.AddComponentParameter(17, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>((object)this, (Action<string>) (__value => ViewModel.BatchCloseOptionsDialogVm.Note = __value), ViewModel.BatchCloseOptionsDialogVm.Note))));
        __builder3.CloseComponent();
        }));
        __builder2.CloseComponent();
      }
    }));
    __builder.AddAttribute(18, "Actions", (RenderFragment) (__builder2 =>
    {
      __builder2.OpenComponent<Brateria.Components.Components.EvviviaButton.EvviviaButton>(19);
      __builder2.AddComponentParameter(20, "ButtonText", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Button_Cancel"]));
      __builder2.AddComponentParameter(21, "OnButtonClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create((object)this, (Action) (() =>
      {
      // Nulling the view model both closes the dialog, because Open requires it, and discards the
      // chosen option and note.
      ViewModel.BatchCloseOptionsDialogVm = null;
      }))));
      __builder2.AddComponentParameter(22, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Brateria.Components.Styles.EvviviaVariant>(Brateria.Components.Styles.EvviviaVariant.Secondary));
      __builder2.CloseComponent();
      __builder2.AddMarkupContent(23, "\r\n        ");
      __builder2.OpenComponent<Brateria.Components.Components.EvviviaButton.EvviviaButton>(24);
      __builder2.AddComponentParameter(25, "ButtonText", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Button_Execute"]));
      // The task returned by HandleBatchCloseOptions is handed to the event callback, which awaits
      // it. Whether the dialog then stays open depends on what that method leaves in
      // BatchCloseOptionsDialogVm.
      __builder2.AddComponentParameter(26, "OnButtonClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create((object)this, (Func<Task>) (() => ViewModel?.HandleBatchCloseOptions()))));
      __builder2.CloseComponent();
    }));
    __builder.CloseComponent();
  }

  /// <summary>
  /// The parent must always pass a non-null value, because the render reads
  /// ViewModel.BatchCloseOptionsDialogVm without checking ViewModel itself.
  /// </summary>
  [Parameter]
  public DocReviewBatchViewModel ViewModel { get; set; }

  /// <summary>
  /// Builds the six close choices in display order. When there is no dialog view model it returns
  /// an empty array instead of null.
  /// </summary>
  private IReadOnlyList<Brateria.Components.Components.EvviviaChoiceGroup.EvviviaRadioGroup<BatchCloseOptions>.Option> CloseOptions()
  {
    if(ViewModel?.BatchCloseOptionsDialogVm == null)
    {
      return Array.Empty<Brateria.Components.Components.EvviviaChoiceGroup.EvviviaRadioGroup<BatchCloseOptions>.Option>();
    }

    var viewModel = ViewModel.BatchCloseOptionsDialogVm;

    List<Brateria.Components.Components.EvviviaChoiceGroup.EvviviaRadioGroup<BatchCloseOptions>.Option> result = new();

    result.Add(new Brateria.Components.Components.EvviviaChoiceGroup.EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.SuspendWithChanges, (string)L["SuspendAndSave"]));
    result.Add(new Brateria.Components.Components.EvviviaChoiceGroup.EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.SuspendWithoutChanges,(string) L["SuspendNoSave"]));
    // Close is the only entry built with the four-argument constructor: it passes null third and
    // the view model's CanClose fourth. The other five entries use the two-argument form.
    result.Add(new Brateria.Components.Components.EvviviaChoiceGroup.EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.Close,  (string)L["Close"], null,  viewModel.CanClose));
    result.Add(new Brateria.Components.Components.EvviviaChoiceGroup.EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.Reject,  (string)L["Reject"]));
    result.Add(new Brateria.Components.Components.EvviviaChoiceGroup.EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.Delete,  (string)L["Delete"]));
    result.Add(new Brateria.Components.Components.EvviviaChoiceGroup.EvviviaRadioGroup<BatchCloseOptions>.Option(BatchCloseOptions.MoveToError,  (string)L["MoveToError"]));
    return result; 
  }

  /// <summary>
  /// The dialog title, option labels, field label and button texts are all looked up through this
  /// localizer.
  /// </summary>
  [Inject]
  private IStringLocalizer<ZoneSelectionBatch> L { get; set; }
}
