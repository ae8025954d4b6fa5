/*
 * Builds the portal's top navigation bar in code through RenderTreeBuilder: a logo, a collapsible
 * list of links each shown only to users who meet its authorization policy, a what's-new overlay
 * and link gated by the AppOverview policy, and a settings dialog with language buttons and a
 * sign-out control. BuildRenderTree passes fragments to AuthorizeView, and those fragments read
 * the component's flags and HtmlContent. Click handlers flip those flags through EventCallback,
 * and Blazor then re-renders with the new classes and styles. The what's-new text is read from a
 * Markdown file and turned into HTML when the overlay opens. Picking a language reloads the page
 * through a culture endpoint that is given the current path to return to.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Markdig;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Security;
using System.Threading;

namespace Brateria.Enterprise.Portal.Shared
{
    [Authorize]
    public class Navbar : LayoutComponentBase
    {
        /// <summary>
        /// Shared icon markup appended after the "Logout" text in every sign-out variant, whether
        /// it is a link or a form button.
        /// </summary>
        private const string LogoutIcon =
            "<svg class=\"icon\" height=\"24px\" width=\"24px\" color=\"var(--color-strong)\"><use xlink:href=\"#icon-logout\"></use></svg>";

        /// <summary>
        /// Order of the language buttons in the settings dialog. Each code is compared in upper
        /// case with GetLanguageText and sent in lower case to SetDisplayLanguage.
        /// </summary>
        private static readonly string[] DisplayLanguages = { "EN", "NL", "FR", "DE" };

        /// <summary>
        /// Starts true, so the menu is collapsed on first render. Both the toggler button and a
        /// click anywhere inside the menu div flip it.
        /// </summary>
        private bool collapseNavMenu = true;

        /// <summary>
        /// When the menu is expanded this yields null, and the concatenation below then produces "
        /// navbar-collapse d-sm-inline-flex" without the collapse class.
        /// </summary>
        private string? NavMenuCssClass => collapseNavMenu ? "collapse" : null;
        
        /// <summary>
        /// env supplies ContentRootPath for the what's-new file, L looks up labels from the
        /// Pages.Index resources, and NavigationManager gives the current URI for the culture
        /// redirect.
        /// </summary>
        [Inject] private IWebHostEnvironment? env { get; set; }
        [Inject] private IStringLocalizer<Pages.Index> L { get; set; } = default!;
        [Inject] NavigationManager NavigationManager { get; set; } = default!;

        protected List<string> LanguageColl { get; } = new List<string>
        {
            "EN",
            "NL"
        };

        /// <summary>
        /// Replaced by AddPage and cleared by RemovePage.
        /// </summary>
        [Parameter] public CompBase PageModel { get; set; } = default!;

        /// <summary>
        /// Cascaded by name and written into the hidden __RequestVerificationToken field of the
        /// POST sign-out forms.
        /// </summary>
        [CascadingParameter(Name = "AntiforgeryToken")] public string AntiforgeryToken { get; set; } = default!;

        /// <summary>
        /// Drives the "active" class on the what's-new link. ToggleWhatsNew sets it to false on
        /// every click.
        /// </summary>
        public bool IsWhatsNewActive { get; set; } = false;
        /// <summary>
        /// Drives the "active" class on the overlay. It is flipped by the link, the backdrop and
        /// the close cross.
        /// </summary>
        public bool IsWhatsNewVisible { get; set; } = false;

        public bool IsUserSettingsVisible { get; set; } = false;

        #region Rendering

        /// <summary>
        /// Sequence numbers are fixed literals, so the diff can match frames across renders. Each
        /// AuthorizeView receives a RenderFragment&lt;AuthenticationState&gt; that ignores the
        /// state and returns one of the private render methods, which already match the
        /// RenderFragment signature.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The overlay is rendered before the nav element but only for users who pass
            // AppOverview. Its visibility depends only on the CSS class, so it stays in the DOM
            // when closed.
            RenderFragment<AuthenticationState> whatsNewOverlay = _ => RenderWhatsNewOverlay;
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddComponentParameter(1, "Policy", "AppOverview");
            builder.AddAttribute(2, "ChildContent", whatsNewOverlay);
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n");

            builder.OpenElement(4, "nav");
            builder.AddAttribute(5, "class", "navbar navbar-expand-sm navbar-dark fixed-top");
            builder.AddAttribute(6, "style", "background:var(--color-strong);");
            builder.AddMarkupContent(7, "<img style=\"height:40px; margin:5px; margin-left: 24px;\" src=\"images/Brateria-Logo-Wit.png\" alt=\"Brateria logo\">\n");
            builder.AddMarkupContent(8, "<a class=\"navbar-brand\" href=\"#\">BRATERIA Portal</a>\n");

            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "navbar-toggler");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "data-toggle", "collapse");
            builder.AddAttribute(14, "data-target", ".navbar-collapse");
            builder.AddAttribute(15, "aria-expanded", "false");
            builder.AddAttribute(16, "aria-label", L["ToggleNavigation_Label"].Value);
            builder.AddAttribute(17, "style", "outline:thin;");
            builder.AddMarkupContent(18, "<span class=\"navbar-toggler-icon\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n");

            builder.OpenElement(20, "div");
            // The click handler on this container also collapses the menu after a link inside it
            // is clicked, because the click bubbles up from the link.
            builder.AddAttribute(21, "class", NavMenuCssClass + " navbar-collapse d-sm-inline-flex");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));

            builder.OpenElement(23, "ul");
            builder.AddAttribute(24, "class", "navbar-nav flex-grow-1");
            // Each call gets its own outer sequence (25 to 29), and AddNavItem wraps its frames in
            // a region under that number.
            AddNavItem(builder, 25, "AppAdmin", "adminusers", "admin", L["Admin"]);
            AddNavItem(builder, 26, "AppMonitor", "monitorlist", "monitor", L["Monitor"]);
            AddNavItem(builder, 27, "AppReporting", "reportinggeneral", "reporting", L["Reporting"]);
            AddNavItem(builder, 28, "AppInventory", "inventorydashboard", "monitor", L["Inventory"]);
            AddNavItem(builder, 29, "AppSelectionListValidation", "selectionlists", "monitor", "Selectielijsten");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");

            RenderFragment<AuthenticationState> whatsNewLink = _ => RenderWhatsNewLink;
            builder.OpenComponent<AuthorizeView>(31);
            builder.AddComponentParameter(32, "Policy", "AppOverview");
            builder.AddAttribute(33, "ChildContent", whatsNewLink);
            builder.CloseComponent();
            builder.AddMarkupContent(34, "\n");

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "navbar-nav ml-auto");
            // This view uses the Authorized fragment with no policy, so the settings gear appears
            // for any authenticated user.
            RenderFragment<AuthenticationState> userSettings = _ => RenderUserSettings;
            builder.OpenComponent<AuthorizeView>(37);
            builder.AddAttribute(38, "Authorized", userSettings);
            builder.CloseComponent();
            builder.CloseElement();

            // Closes the collapsible div, and the next line closes the nav.
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderWhatsNewOverlay(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "whatsnew");
            // The empty string keeps the attribute present but with no class when the overlay is
            // closed.
            builder.AddAttribute(2, "class", IsWhatsNewVisible ? "active" : "");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "bg");
            // The backdrop and the cross both call ToggleWhatsNew, so either one closes the
            // overlay.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleWhatsNew));
            builder.CloseElement();
            builder.AddMarkupContent(6, "\n");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "inner");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "cross");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleWhatsNew));
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n");
            // HtmlContent is inserted as raw markup, not as escaped text. It holds the Markdig
            // output or the not-found paragraph from ToggleWhatsNew.
            builder.AddContent(13, new MarkupString(HtmlContent!));
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Each item is wrapped in its own AuthorizeView, so it is rendered only when the user
        /// satisfies the given policy. The region lets the inner sequences restart at 0 for every
        /// item without clashing with the caller's numbers.
        /// </summary>
        private void AddNavItem(RenderTreeBuilder builder, int sequence, string policy, string href, string icon, string text)
        {
            // The icon name is inserted into an xlink reference "#icon-{icon}". The text is added
            // as content, which escapes it.
            RenderFragment linkContent = link =>
            {
                link.AddMarkupContent(0, $"<svg class=\"icon\"><use xlink:href=\"#icon-{icon}\"></use></svg> ");
                link.AddContent(1, text);
            };

            // The closures capture href and the link content. NavLink adds its active class when
            // the current URL matches href.
            RenderFragment<AuthenticationState> item = _ => itemBuilder =>
            {
                itemBuilder.OpenElement(0, "li");
                itemBuilder.AddAttribute(1, "class", "nav-item");
                itemBuilder.OpenComponent<NavLink>(2);
                itemBuilder.AddComponentParameter(3, "class", "nav-link");
                itemBuilder.AddComponentParameter(4, "href", href);
                itemBuilder.AddAttribute(5, "ChildContent", linkContent);
                itemBuilder.CloseComponent();
                itemBuilder.CloseElement();
            };

            builder.OpenRegion(sequence);
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddComponentParameter(1, "Policy", policy);
            builder.AddAttribute(2, "ChildContent", item);
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n");
            builder.CloseRegion();
        }

        private void RenderWhatsNewLink(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "id", "whatsnew-link");
            // Only ToggleWhatsNew writes IsWhatsNewActive, and it always writes false, so the
            // class shown here depends on what that method last set.
            builder.AddAttribute(3, "class", IsWhatsNewActive ? "active" : "");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleWhatsNew));
            builder.OpenElement(5, "span");
            builder.AddContent(6, L["WhatsNew"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\n");
            builder.AddMarkupContent(8, "<svg class=\"icon\"><use xlink:href=\"#icon-help\"></use></svg>");
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderUserSettings(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // The gear and the dialog's close button share ToggleUserSettings, so each click
            // alternates between opening and closing.
            builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleUserSettings));
            builder.AddAttribute(2, "style", "align-self:center;");
            builder.AddMarkupContent(3, "<svg class=\"icon\" style=\"color: white; width: 40px; margin: 0px;\"><use xlink:href=\"#icon-settings\"></use></svg>");
            builder.CloseElement();
            builder.AddMarkupContent(4, "\n");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "k-dialog-wrapper");
            // The dialog is always rendered and only switched between display flex and none. The
            // 66px top margin places it below the fixed navbar.
            builder.AddAttribute(7, "style", $"display: {(IsUserSettingsVisible ? "flex" : "none")}; margin-top: 66px; justify-content: flex-start; align-items: flex-end;");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "k-window");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "windowheader");
            builder.OpenElement(12, "div");
            builder.AddContent(13, L["UserSettings_Title"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "iconbutton btnwindowclose");
            builder.AddAttribute(17, "style", "margin-left:auto;");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleUserSettings));
            builder.AddMarkupContent(19, "<svg class=\"icon\" style=\"width: 36px; height: 36px;\"><use xlink:href=\"#icon-windowclose\"></use></svg>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n<div class=\"hl\"></div>\n");

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "windowbody");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "language");
            foreach (var language in DisplayLanguages)
            {
                // Reusing sequences 25 to 30 on every loop pass is allowed. Frames are matched by
                // position within the loop, four buttons in all.
                builder.OpenElement(25, "button");
                // GetLanguageText is evaluated for each button. For example, with UI culture
                // "nl-NL" only the NL button gets "active".
                builder.AddAttribute(26, "class", GetLanguageText().Equals(language) ? "active" : "");
                builder.AddAttribute(27, "type", "button");
                // A foreach variable is scoped to each iteration, so each button's lambda keeps
                // its own code. For example, the DE button calls SetDisplayLanguage("de").
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDisplayLanguage(language.ToLowerInvariant())));
                builder.AddContent(29, language);
                builder.CloseElement();
                builder.AddMarkupContent(30, "\n");
            }
            builder.CloseElement();
            // The sign-out control is rendered inside windowbody, after the language buttons.
            RenderSignOut(builder, 31);
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n<div class=\"hl\"></div>");

            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderSignOut(RenderTreeBuilder builder, int sequence)
        {
            // Each branch uses its own sequence numbers (0, 10, 11, 20), so the diff never reuses one
            // sign-out variant's frames for another. An authentication type not listed here
            // renders no sign-out control.
            builder.OpenRegion(sequence);
            switch (Global.AuthenticationType)
            {
                // Azure AD signs out through a plain GET link to the MicrosoftIdentity sign-out
                // route.
                case AuthenticationTypes.AzureAd:
                    builder.OpenElement(0, "a");
                    builder.AddAttribute(1, "class", "signout");
                    builder.AddAttribute(2, "href", "MicrosoftIdentity/Account/SignOut");
                    builder.OpenElement(3, "span");
                    builder.AddContent(4, L["Logout"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(5, "\n");
                    builder.AddMarkupContent(6, LogoutIcon);
                    builder.CloseElement();
                    break;
                case AuthenticationTypes.Database:
                    // The portal's own sign-in signs out at /Logout.
                    builder.OpenElement(20, "a");
                    builder.AddAttribute(21, "class", "signout");
                    builder.AddAttribute(22, "href", "Logout");
                    builder.OpenElement(23, "span");
                    builder.AddContent(24, L["Logout"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(25, LogoutIcon);
                    builder.CloseElement();
                    break;
                // OAuth and SAML2 sign out by POSTing a form that carries the antiforgery token.
                // Their different region numbers (10, 11) keep the two forms apart in the diff.
                case AuthenticationTypes.OAuth:
                    AddSignOutForm(builder, 10, "Auth/logout-oauth");
                    break;
                case AuthenticationTypes.Saml2:
                    AddSignOutForm(builder, 11, "Auth/Logout-saml");
                    break;
            }
            builder.CloseRegion();
        }

        /// <summary>
        /// The form fields and the button use sequences 0 to 15 inside the given region. The hidden
        /// field name __RequestVerificationToken is the form field that ASP.NET Core antiforgery
        /// reads by default.
        /// </summary>
        private void AddSignOutForm(RenderTreeBuilder builder, int sequence, string action)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "form");
            builder.AddAttribute(1, "class", "signout-form");
            builder.AddAttribute(2, "method", "post");
            builder.AddAttribute(3, "action", action);
            builder.OpenElement(4, "input");
            builder.AddAttribute(5, "type", "hidden");
            builder.AddAttribute(6, "name", "__RequestVerificationToken");
            builder.AddAttribute(7, "value", AntiforgeryToken);
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "signout");
            builder.AddAttribute(11, "type", "submit");
            builder.OpenElement(12, "span");
            builder.AddContent(13, L["Logout"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n");
            builder.AddMarkupContent(15, LogoutIcon);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        #endregion

        #region Methods

        // Bestand met de "WhatsNew" informatie
        private string? HtmlContent { get; set; }

        /// <summary>
        /// Er is iets in het "WhatsNew" gebeurd. Op valt te denken aan op click. Deactiveer deze functionaliteit
        /// </summary>
        public void DeactivateWhatsNew()
        {
            IsWhatsNewActive = false;
        }

        /// <summary>
        /// Invoked through EventCallback, so Blazor re-renders after the flag changes and the
        /// dialog's display style follows it.
        /// </summary>
        public void ToggleUserSettings()
        {
            IsUserSettingsVisible = !IsUserSettingsVisible;
        }

        /// <summary>
        /// Activeren of deactiveren van het "What's new" overlay
        /// </summary>
        /// <returns></returns>
        public async Task ToggleWhatsNew()
        {
            // The file is read only on the transition to visible. Closing the overlay leaves the
            // last HtmlContent in place, and every reopening reads the file again, so edits show
            // without a restart.
            IsWhatsNewVisible = !IsWhatsNewVisible;

            if (IsWhatsNewVisible)
            {
                // The path is resolved under the application's content root, not under wwwroot.
                var path = Path.Combine(env.ContentRootPath, "Systemfiles\\whatsnew.md");

                if (File.Exists(path))
                {
                    var md = await File.ReadAllTextAsync(path);
                    // Markdig converts the whole file to an HTML string in one call. That string
                    // is then rendered unescaped by the overlay.
                    HtmlContent = Markdown.ToHtml(md);
                }
                else
                {
                    HtmlContent = "<p>Bestand niet gevonden.</p>";
                }
            }

            // Act upon WhatsNew informative
            DeactivateWhatsNew();
        }

        public void AddPage(CompBase page)
        {
            // Only assigns the field and does not call StateHasChanged itself.
            PageModel = page;
        }

        public void RemovePage()
        {
            PageModel = null;
        }

        private void ToggleNavMenu()
        {
            collapseNavMenu = !collapseNavMenu;
        }

        /// <summary>
        /// Get display language text
        /// </summary>
        /// <returns>Culture (EN/FR/DE/NL)</returns>
        private string GetLanguageText()
        {
            // The checks run in the order en, fr, de, nl, and the first substring found wins. For
            // example, "fr-BE" gives "FR", and a culture matching none of them, such as "es-ES",
            // falls back to "EN".
            string _cult = Thread.CurrentThread.CurrentUICulture.Name;
            if (_cult.Contains("en")) return "EN";
            if (_cult.Contains("fr")) return "FR";
            if (_cult.Contains("de")) return "DE";
            if (_cult.Contains("nl")) return "NL";
            return "EN";
        }

        /// <summary>
        /// Set display language culture
        /// </summary>
        /// <param name="culture">Culture</param>
        private void SetDisplayLanguage(string culture)
        {
            // The value is lowercased here even though the buttons already send lowercase codes,
            // so a caller can pass any case.
            culture = culture.ToLower();
            // The path and query are taken unescaped and then escaped once below, so an
            // already-encoded query is not double-encoded. For example, on /monitorlist?id=3,
            // choosing FR navigates to
            // /Culture/SetCulture?culture=fr&redirectUri=%2Fmonitorlist%3Fid%3D3.
            var uri = new Uri(NavigationManager.Uri).GetComponents(
                UriComponents.PathAndQuery, UriFormat.Unescaped);
            var query = $"?culture={Uri.EscapeDataString(culture)}&" +
                $"redirectUri={Uri.EscapeDataString(uri)}";
            // forceLoad makes a full browser request, so the server endpoint runs instead of
            // client-side routing, and the page reloads in the new culture.
            NavigationManager.NavigateTo("/Culture/SetCulture" + query, forceLoad: true);
        }
        #endregion
    }
}
