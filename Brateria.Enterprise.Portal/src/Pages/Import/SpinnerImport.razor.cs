/*
 * Draws a full-window busy overlay for the import page: a translucent layer over the page, a
 * spinning ring, the view model's SpinnerMessage and a localized Cancel button. The CSS it needs
 * is emitted as a style block on every render, so the component carries its own styling. Pressing
 * Cancel calls InitializeCancelBatch on the view model; the component holds no other state.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Data.ImportBatch;
using Brateria.Enterprise.Portal.Data.Shared;
using Brateria.Enterprise.Portal.Pages;

namespace Brateria.Enterprise.Portal.Pages.Import
{
    [Authorize]
    public class SpinnerImport : ComponentBase, IDisposable
    {
        /// <summary>
        /// The overlay sits at z-index 10001 and the container at 10002, so the ring, text and
        /// button stay above the layer that covers the whole viewport and catches clicks meant for
        /// the page below. The container is fixed 430px from the top and 40px from the left, and is
        /// 450px wide.
        /// </summary>
        private const string SpinnerStyle =
            "<style>\r\n" +
            "    .spinner-container-imp {\r\n" +
            "        display: flex;\r\n" +
            "        flex-direction: column;\r\n" +
            "        position: fixed;\r\n" +
            "        z-index: 10002;\r\n" +
            "        top: 430px;\r\n" +
            "        left: 40px;\r\n" +
            "        width: 450px;\r\n" +
            "    }\r\n\r\n" +
            "    .spinneroverlay {\r\n" +
            "        width: 100%;\r\n" +
            "        height: 100%;\r\n" +
            "        opacity: 0.5;\r\n" +
            "        position: fixed;\r\n" +
            "        top: 0;\r\n" +
            "        left: 0;\r\n" +
            "        z-index: 10001;\r\n" +
            "    }\r\n\r\n" +
            "    .spinnerglobal {\r\n" +
            "        border: 16px solid silver;\r\n" +
            "        border-top: 16px solid #337AB7;\r\n" +
            "        border-radius: 50%;\r\n" +
            "        width: 80px;\r\n" +
            "        height: 80px;\r\n" +
            "        animation: spin 700ms linear infinite;\r\n" +
            "        align-self:center;\r\n" +
            "    }\r\n\r\n" +
            "    .spinnertext-imp {\r\n" +
            "        align-self: center;\r\n" +
            "        margin-top: 24px;\r\n" +
            "        color: var(--color-strong);\r\n" +
            "    }\r\n\r\n" +
            "    .spinnerbtncancel {\r\n" +
            "        margin-top: 24px;\r\n" +
            "        width: 200px;\r\n" +
            "        margin-left: auto;\r\n" +
            "        margin-right: auto;\r\n" +
            "    }\r\n" +
            "</style>";

        /// <summary>
        /// Strings are looked up through the Index page's resources.
        /// </summary>
        [Inject] private IStringLocalizer<Index> L { get; set; } = null!;

        [Parameter] public ImportBatchViewModel ViewModel { get; set; }

        protected override void OnInitialized()
        {

        }

        /// <summary>
        /// Drops this component's reference when it is removed; the view model object itself is
        /// left to its owner.
        /// </summary>
        public void Dispose()
        {
            ViewModel = null;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Added as raw markup, so the HTML and CSS are inserted as written.
            builder.AddMarkupContent(0, SpinnerStyle);
            builder.AddMarkupContent(1, "<div class=\"spinneroverlay\"></div>");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "spinner-container-imp");
            builder.AddMarkupContent(4, "<div class=\"spinnerglobal\"></div>");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "spinnertext-imp");
            // Added as text content, so the message is HTML-encoded rather than parsed as markup.
            // ViewModel must be set before rendering.
            builder.AddContent(7, ViewModel.SpinnerMessage);
            builder.CloseElement();
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "btn btnprimary below spinnerbtncancel");
            // The handler only starts cancellation through the view model. This component
            // re-renders afterwards because it is the callback's receiver.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ViewModel.InitializeCancelBatch(); }));
            builder.OpenElement(11, "span");
            builder.AddContent(12, L["Cancel"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

    }
}
