/*
 * Runs the lookup dialog's search when Enter is pressed: it clears the rows, awaits the search,
 * then asks for a lookup refresh after the next render. LoadingSignVisible has three states: null
 * while a search is running and the sign is hidden, true once the sign is shown, and false when
 * the search is done.
 */
#nullable enable

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ValidationPreview.Data;
using Brateria.Enterprise.ValidationPreview.Data.Validation;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Telerik.Blazor.Components;
using static Telerik.Blazor.StringFilterOperator;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    public partial class LookupDialog
    {
        private async Task OnKeyDown(KeyboardEventArgs args, int index)
        {
            if (args.Key.Equals("Enter"))
            {
                await OnLookupSearchRecordsAsync();
            }
        }
        private async Task OnLookupSearchRecordsAsync()
        {
            // Null marks the search as running; ShowSpinner shows the sign only if this is still
            // null after 800 ms, so a search that ends sooner never shows the sign.
            LoadingSignVisible = null;
            // Not awaited, so the delay runs alongside the search.
            _ = ShowSpinner();
            Rows.Clear();
            await OnLookupSearchRecords();
            LoadingSignVisible = false;
            StateHasChanged();
            ViewModel.AfterRenderAction = AfterRenderActions.RefreshLookup;
        }

        private async Task ShowSpinner()
        {
            await Task.Delay(800);
            if (LoadingSignVisible == null)
            {
                LoadingSignVisible = true;
                StateHasChanged();
            }
        }
    }
}
