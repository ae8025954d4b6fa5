/*
 * Runs one pending JavaScript action after each render and turns an Enter key press in the search
 * box into a document search on the view model. The view model holds the pending action in
 * AfterRenderAction, so the request is made by setting that value and causing a render. After the
 * JavaScript call returns, the value is reset to None. Errors from the interop call or from the
 * search are logged and not rethrown. NotifyStateHasChanged gives callers outside the render flow
 * a way to request a rerender.
 */
using BlazorPro.BlazorSize;
using Serilog;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.Portal.Data;

namespace Brateria.Enterprise.Portal.Pages.Components
{
    public class DocumentsContainerModel : ComponentBase, IDisposable
    {
        [Inject] protected IJSRuntime JSRuntime { get; set; }
        [Parameter]
        public BaseBatchViewModel ViewModel { get; set; }

        private readonly BrowserWindowSize _browser = new BrowserWindowSize();

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Until the parent supplies ViewModel, renders do nothing here.
            if (ViewModel != null)
            {
                try
                {
                    switch (ViewModel.AfterRenderAction)
                    {
                        case AfterRenderActions.ResizeCanvas:
                            await JSRuntime.InvokeVoidAsync("refreshCanvasSize");
                            // The reset runs only after the interop call returns. If the call
                            // throws, the action stays set and is tried again on the next render.
                            ViewModel.AfterRenderAction = AfterRenderActions.None;

                            break;
                        
                        case AfterRenderActions.ActiveDocIntoView:
                            await JSRuntime.InvokeVoidAsync("scrollActiveDocIntoView");
                            ViewModel.AfterRenderAction = AfterRenderActions.None;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "OnAfterRenderAsync error: {Exception}", ex.Message);
                }
            }
        }

        public void SearchKeyDown(KeyboardEventArgs args)
        {
            try
            {
                // The comparison is ordinal and case-sensitive, so only the exact key name "Enter"
                // starts a search; every other key is ignored.
                if (args.Key.Equals("Enter"))
                {
                    ViewModel.SearchDocument();
                    this.StateHasChanged();
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex, "SearchKeyDown error: {Exception}", ex.Message);
            }
        }

        public async Task<bool> NotifyStateHasChanged()
        {
            // InvokeAsync moves the StateHasChanged call onto the renderer's synchronization
            // context, so this can be awaited from code that runs off the UI thread. The true
            // result is fixed.
            await InvokeAsync(() => StateHasChanged());
            return true;
        }

        void IDisposable.Dispose()
        {
        }
    }
}
