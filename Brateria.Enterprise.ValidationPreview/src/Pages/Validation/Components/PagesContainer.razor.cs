/*
 * Shows the pages of a PagesViewModel as a Telerik list view of thumbnails and writes page
 * selection back to that model. Each TreePageViewModel renders as a clickable div holding its
 * image, marked selected-item when IsSelected is set. The list's page size and current page come
 * from ItemsPerPage and PagerIndex, and PageChanged writes the new index back, so the view model
 * holds the list position.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.ValidationPreview.Data.Validation.PagesViewModels;
using Brateria.Enterprise.ValidationPreview.Data.Validation.StructureViewModels;
using Telerik.Blazor.Components;
using MBR = MatBlazor;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    public class PagesContainer : ComponentBase, IDisposable
    {
        #region Locals

        [Parameter]
        public PagesViewModel ViewModel { get; set; }

        #endregion

        #region Methods

        protected override void OnAfterRender(bool firstRender)
        {
        }

        void IDisposable.Dispose()
        {
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The template gets its own builder, so its sequence numbers only need to stay stable
            // within this lambda.
            RenderFragment<TreePageViewModel> itemTemplate = context => itemBuilder =>
            {
                itemBuilder.OpenElement(7, "div");
                itemBuilder.AddAttribute(8, "class", "listview-item " + (context.IsSelected ? "selected-item" : ""));
                // The lambda captures this item's context, so each div selects its own page;
                // IsSelected is only read here, never changed.
                itemBuilder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs _) => { ViewModel.SelectedPage = context; }));
                itemBuilder.OpenElement(10, "img");
                // PageBase64 goes into src unchanged, so it has to be a complete image URL the
                // browser can load.
                itemBuilder.AddAttribute(11, "src", context.PageBase64);
                itemBuilder.AddAttribute(12, "alt", "foo");
                itemBuilder.AddAttribute(13, "width", context.ImageWidth);
                itemBuilder.AddAttribute(14, "height", context.ImageHeight);
                itemBuilder.AddAttribute(15, "style", "border: 1px solid var(--color-greydark);");
                itemBuilder.CloseElement();
                itemBuilder.CloseElement();
            };

            builder.OpenComponent<TelerikListView<TreePageViewModel>>(0);
            builder.AddComponentParameter(1, "Data", ViewModel.Pages);
            // Pageable is false, so the list draws no pager of its own; PageSize and Page are
            // still passed from the view model.
            builder.AddComponentParameter(2, "Pageable", false);
            builder.AddComponentParameter(3, "PageSize", ViewModel.ItemsPerPage);
            builder.AddComponentParameter(4, "Page", ViewModel.PagerIndex);
            // A page change reported by the list is stored in PagerIndex, which the next render
            // passes back as Page.
            builder.AddComponentParameter(5, "PageChanged", EventCallback.Factory.Create<int>(this, (int value) => { ViewModel.PagerIndex = value; }));
            builder.AddComponentParameter(6, "Template", itemTemplate);
            builder.CloseComponent();
        }

        #endregion
    }
}
