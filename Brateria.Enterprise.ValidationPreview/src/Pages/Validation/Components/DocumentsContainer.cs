/*
 * Renders the view model's documents as a list: one div per document with three caption rows, and
 * "selected-item" added to the active one. Clicking an item makes it
 * ViewModel.CurrentDocumentViewer. NotifyStateHasChanged lets code outside the render cycle ask
 * for a redraw.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.ValidationPreview.Data;
using Brateria.Enterprise.ValidationPreview.Data.Validation.StructureViewModels;
using System.Threading.Tasks;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    /// <summary>
    /// The list of the preview's documents, built by hand in BuildRenderTree like the other
    /// containers: each item shows its three captions, and a click opens the document.
    /// </summary>
    public class DocumentsContainer : ComponentBase
    {
        [Parameter]
        public BaseBatchViewModel ViewModel { get; set; }

        /// <summary>
        /// InvokeAsync runs StateHasChanged on the renderer's context, so any thread may call this.
        /// The task ends after that call and always yields true.
        /// </summary>
        public async Task<bool> NotifyStateHasChanged()
        {
            await InvokeAsync(StateHasChanged);
            return true;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Without a view model or a document list nothing renders, not even the container div.
            if (ViewModel?.Documents == null)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "documentscontainer");
            foreach (TreeDocumentViewModel document in ViewModel.Documents)
            {
                builder.OpenElement(2, "div");
                // Because each item is keyed by its document object, the diff matches elements to
                // documents rather than to positions when the list is reordered or changed.
                builder.SetKey(document);
                builder.AddAttribute(3, "id", document.Id);
                builder.AddAttribute(4, "class", "listview-item " + (document.IsActive ? "selected-item" : ""));
                // foreach gives each iteration its own variable, so every handler sets its own
                // document. With this as the receiver, the component re-renders after the click.
                builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs _) => { ViewModel.CurrentDocumentViewer = document; }));
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "doccaption1");
                builder.AddContent(8, document.DocumentCaption1);
                builder.CloseElement();
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "doccaption2");
                builder.AddContent(11, document.DocumentCaption2);
                builder.CloseElement();
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "doccaption3");
                builder.AddContent(14, document.DocumentCaption3);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
