/*
 * Holds the state and behaviour behind the document review actions panel: four expand flags for
 * its collapsible sections, a search key handler, and a hook that runs a pending scroll request
 * after rendering. The view model passed in as a parameter records which scroll is wanted in
 * AfterRenderAction. After the next render, this component calls the matching JavaScript function
 * and clears the request. Code running outside the render cycle can ask for a re-render through
 * NotifyStateHasChanged.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaTooltip;
using Telerik.Blazor.Components;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Portal.Data.DocReview;
using Brateria.Enterprise.Portal.Pages.DocReview;

namespace Brateria.Enterprise.Portal.Pages.DocReview.Components
{
    public class ActionsContainerDModel : ComponentBase
    {
        [Inject] protected IJSRuntime JSRuntime { get; set; } = null!;
        [Parameter] public DocReviewBatchViewModel ViewModel { get; set; }

        internal FieldsContainerD FieldsContainer { get; set; }

        /// <summary>
        /// All four sections start expanded. Each Toggle method flips one flag and leaves
        /// re-rendering to the caller, as happens after a UI event handled by this component.
        /// </summary>
        internal bool IsDocTypesListExpanded { get; set; } = true;
        internal bool IsFieldsClassExpanded { get; set; } = true;
        internal bool IsFieldsMetaExpanded { get; set; } = true;
        internal bool IsFieldsExtractionExpanded { get; set; } = true;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (ViewModel != null)
            {
                // This runs after every render, not just the first, so a request set at any time
                // is served once on the following render. None or any other value does nothing, as
                // does a null ViewModel.
                switch (ViewModel.AfterRenderAction)
                {
                    case AfterRenderActions.ActiveSearchResultIntoView:
                        await JSRuntime.InvokeVoidAsync("scrollActiveSearchResultIntoView");
                        // The request is cleared after the call so the next render does not scroll
                        // again.
                        ViewModel.AfterRenderAction = AfterRenderActions.None;
                        break;
                    case AfterRenderActions.ActiveZoneIntoView:
                        await JSRuntime.InvokeVoidAsync("scrollActiveZoneIntoView");
                        ViewModel.AfterRenderAction = AfterRenderActions.None;
                        break;
                }
            }
        }
        /// <summary>
        /// Only the Enter key triggers a re-render; all other keys are ignored.
        /// </summary>
        public async void SearchKeyDown(KeyboardEventArgs args)
        {
            if (args.Key.Equals("Enter"))
            {
                StateHasChanged();
            }
        }
        public void NotifyStateHasChanged()
        {
            // InvokeAsync moves the render onto the component's dispatcher, so this method can be
            // called from code running outside it. The returned task is not awaited.
            InvokeAsync(StateHasChanged);
        }
        internal void ToggleIsDocTypesListCollapse()
        {
            IsDocTypesListExpanded = !IsDocTypesListExpanded;
        }
        internal void ToggleIsFieldsClassCollapse()
        {
            IsFieldsClassExpanded = !IsFieldsClassExpanded;
        }
        internal void ToggleIsFieldsMetaCollapse()
        {
            IsFieldsMetaExpanded = !IsFieldsMetaExpanded;
        }
        internal void ToggleIsFieldsExtractionCollapse()
        {
            IsFieldsExtractionExpanded = !IsFieldsExtractionExpanded;
        }
    }
}
