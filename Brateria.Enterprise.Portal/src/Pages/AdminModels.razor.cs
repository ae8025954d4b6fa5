/*
 * Renders the admin page that lists trained models grouped into folders and shows evaluation
 * metrics for a chosen model, building the Blazor render tree by hand instead of from Razor
 * markup. Page state comes from the AdminModelsModel base class: FolderLoadError and ModelFolders
 * feed the left column, SelectedModel feeds the right, and each model button passes its path to
 * the base's OnModelClicked. BuildRenderTree lays out the submenu, the title, the folder accordion
 * and, only when SelectedModel is set, the detail tables and confusion matrix image. Small static
 * helpers emit headings, tables and cells so every metric table shares one set of inline styles.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common;
using Serilog;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;


using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using System.IO;
using System.Text.Json;


namespace Brateria.Enterprise.Portal.Pages
{
    /// <summary>
    /// The Authorize attributes apply together, so a user must be signed in and satisfy both the
    /// AppAdmin and ClaimGlobalAdmin policies to reach /adminmodels.
    /// </summary>
    [Authorize]
    [Authorize(Policy = "AppAdmin")]
    [Authorize(Policy = "ClaimGlobalAdmin")]
    [Route("/adminmodels")]
	public class AdminModels : AdminModelsModel
	{
		/// <summary>
		/// Keys such as Models_Title are looked up in the resources tied to AdminRoles, not to a
		/// type of this page.
		/// </summary>
		[Inject] IStringLocalizer<AdminRoles> L { get; set; }

		/// <summary>
		/// Raw markup written at the top of the page. It holds an SVG sprite whose symbols are
		/// hidden by zero size and can be referenced by id, plus a link to css/Admin.css.
		/// AddMarkupContent inserts it as HTML without escaping, so it must stay well formed.
		/// </summary>
		private const string IconsMarkup = "<svg aria-hidden=\"true\" style=\"position: absolute; width: 0; height: 0; overflow: hidden;\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\"><defs><symbol id=\"icon-edit\" viewBox=\"0 0 32 32\"><path d=\"M4 23v5h5l14.747-14.747-5-5-14.747 14.747zM27.613 9.387c0.52-0.52 0.52-1.36 0-1.88l-3.12-3.12c-0.52-0.52-1.36-0.52-1.88 0l-2.44 2.44 5 5 2.44-2.44z\"></path></symbol>\r\n        <symbol id=\"icon-delete\" viewBox=\"0 0 32 32\"><path d=\"M8 25.333c0 1.467 1.2 2.667 2.667 2.667h10.667c1.467 0 2.667-1.2 2.667-2.667v-16h-16v16zM25.333 5.333h-4.667l-1.333-1.333h-6.667l-1.333 1.333h-4.667v2.667h18.667v-2.667z\"></path></symbol>\r\n        <symbol id=\"icon-save\" viewBox=\"0 0 32 32\"><path d=\"M22.667 4h-16c-1.48 0-2.667 1.2-2.667 2.667v18.667c0 1.467 1.187 2.667 2.667 2.667h18.667c1.467 0 2.667-1.2 2.667-2.667v-16l-5.333-5.333zM16 25.333c-2.213 0-4-1.787-4-4s1.787-4 4-4 4 1.787 4 4-1.787 4-4 4zM20 12h-13.333v-5.333h13.333v5.333z\"></path></symbol>\r\n        <symbol id=\"icon-cancel\" viewBox=\"0 0 32 32\"><path d=\"M16 2.667c-7.373 0-13.333 5.96-13.333 13.333s5.96 13.333 13.333 13.333 13.333-5.96 13.333-13.333-5.96-13.333-13.333-13.333zM22.667 20.787l-1.88 1.88-4.787-4.787-4.787 4.787-1.88-1.88 4.787-4.787-4.787-4.787 1.88-1.88 4.787 4.787 4.787-4.787 1.88 1.88-4.787 4.787 4.787 4.787z\"></path></symbol>\r\n        <symbol id=\"icon-add_circle_outline\" viewBox=\"0 0 32 32\"><path d=\"M17.333 9.333h-2.667v5.333h-5.333v2.667h5.333v5.333h2.667v-5.333h5.333v-2.667h-5.333v-5.333zM16 2.667c-7.36 0-13.333 5.973-13.333 13.333s5.973 13.333 13.333 13.333 13.333-5.973 13.333-13.333-5.973-13.333-13.333-13.333zM16 26.667c-5.88 0-10.667-4.787-10.667-10.667s4.787-10.667 10.667-10.667 10.667 4.787 10.667 10.667-4.787 10.667-10.667 10.667z\"></path></symbol></defs></svg>\r\n\r\n<link rel=\"stylesheet\" type=\"text/css\" href=\"css/Admin.css\">\r\n\r\n";

		/// <summary>
		/// Inline styles shared by every metric table and cell. CellLeft and CellRight differ only
		/// in alignment, and CellPlain leaves alignment to the browser default.
		/// </summary>
		private const string TableStyle = "border-collapse: collapse; width: 100%; font-family: var(--ox-font-family-sans); font-size: 14px;";
		private const string CellLeft = "border: 1px solid #ddd; padding: 8px; text-align: left;";
		private const string CellRight = "border: 1px solid #ddd; padding: 8px; text-align: right;";
		private const string CellPlain = "border: 1px solid #ddd; padding: 8px;";
		/// <summary>
		/// Whitespace-only markup placed between some menu items. It adds text between the li
		/// elements but no element.
		/// </summary>
		private const string MenuSpacing = "\r\n        ";

		/// <summary>
		/// Returns the localizer's LocalizedString as a plain string through its implicit
		/// conversion.
		/// </summary>
		private string Text(string key) => L[key];

		/// <summary>
		/// Open and close calls must balance across this method and the helpers it calls. The
		/// content div encloses the submenu, the title block and a margin div whose row holds the
		/// col-3 list from RenderModelList and the col-9 detail column.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.AddMarkupContent(0, IconsMarkup);

			builder.OpenElement(1, "div");
			builder.AddAttribute(2, "class", "content");
			builder.AddAttribute(3, "style", "padding-top: 66px;");

			RenderSubmenu(builder);

			builder.AddMarkupContent(10, "\r\n\r\n\t");
			builder.OpenElement(11, "div");
			builder.AddAttribute(12, "class", "outer");
			builder.OpenElement(13, "div");
			builder.AddAttribute(14, "class", "first title");
			builder.AddContent(15, Text("Models_Title"));
			builder.CloseElement();
			builder.CloseElement();

			builder.AddMarkupContent(16, "\r\n\r\n    ");
			builder.OpenElement(17, "div");
			builder.AddAttribute(18, "style", "margin: 30px 40px;");
			builder.OpenElement(19, "div");
			builder.AddAttribute(20, "class", "row");

			RenderModelList(builder);

			builder.AddMarkupContent(21, "\r\n\t\t\t");
			builder.OpenElement(22, "div");
			builder.AddAttribute(23, "class", "col-9");
			// The col-9 column is emitted even when nothing is selected and is only filled when
			// SelectedModel is set. RenderSelectedModel dereferences SelectedModel without a check
			// of its own.
			if (SelectedModel != null)
			{
				RenderSelectedModel(builder);
			}
			builder.CloseElement();

			// These three closes end the row, the margin div and the content div, in that order.
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// Builds the admin navigation list. Some links depend on the authentication type and on
		/// Global.EnableJwtViews, and the Models entry gets the active flag because this is that
		/// page.
		/// </summary>
		private void RenderSubmenu(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "nav");
			builder.AddAttribute(1, "class", "submenu");
			builder.AddAttribute(2, "aria-label", "Sub navigation");
			builder.OpenElement(3, "ul");

			AddMenuItem(builder, "/adminusers", Text("Users"));
			// The Groups link appears only for Database and Windows authentication.
			if (Global.AuthenticationType == AuthenticationTypes.Database
				|| Global.AuthenticationType == AuthenticationTypes.Windows
				|| Global.AuthenticationType == AuthenticationTypes.Windows)
			{
				AddMenuItem(builder, "/admingroups", Text("Groups"));
			}
			AddMenuItem(builder, "/adminroles", Text("Roles"));
			builder.AddMarkupContent(4, MenuSpacing);
			AddMenuItem(builder, "/admindeps", Text("Departments"));
			builder.AddMarkupContent(5, MenuSpacing);
			AddMenuItem(builder, "/admintenants", Text("Tenants"));
			builder.AddMarkupContent(6, MenuSpacing);
			AddMenuItem(builder, "/adminprojects", Text("Projects"));
			builder.AddMarkupContent(7, MenuSpacing);
			AddMenuItem(builder, "/adminaccounts", Text("Accounts"));
			builder.AddMarkupContent(8, MenuSpacing);
			AddMenuItem(builder, "/adminworkflows", Text("Workflows"));
			builder.AddMarkupContent(9, MenuSpacing);
			AddMenuItem(builder, "/adminservices", Text("Services"));
			if (Global.EnableJwtViews)
			{
				AddMenuItem(builder, "/adminexternalsystems", Text("ExternalSystems"));
			}
			AddMenuItem(builder, "/adminsettings", Text("Settings"));
			builder.AddMarkupContent(10, "\r\n\t\t\t");
			// Only this item passes true, which adds the active class to its li.
			AddMenuItem(builder, "/adminmodels", Text("Models"), true);
			builder.AddMarkupContent(11, MenuSpacing);

			// The Inventories link appears only for users who meet the ClaimGlobalAdmin policy.
			// The authentication state handed to the child content is ignored and a fixed list
			// item is written. Unlike the other entries, its label is not localized.
			builder.OpenComponent<AuthorizeView>(12);
			builder.AddComponentParameter(13, "Policy", "ClaimGlobalAdmin");
			builder.AddAttribute(14, "ChildContent", (RenderFragment<AuthenticationState>)(context => inner =>
				inner.AddMarkupContent(15, "<li><a href=\"/admininventories\">Inventories</a></li>")));
			builder.CloseComponent();

			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// Writes one li containing a link. When active is true, class active is added to the li.
		/// Sequence numbers restart at 0 on each call, so repeated items share the same numbers
		/// inside the ul.
		/// </summary>
		private static void AddMenuItem(RenderTreeBuilder builder, string href, string text, bool active = false)
		{
			builder.OpenElement(0, "li");
			if (active)
			{
				builder.AddAttribute(1, "class", "active");
			}
			builder.OpenElement(2, "a");
			builder.AddAttribute(3, "href", href);
			builder.AddContent(4, text);
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// Left column logic: a non-blank FolderLoadError takes precedence over everything else.
		/// With no error and no folders, a notice is shown. Otherwise each folder becomes an
		/// accordion item numbered by its position.
		/// </summary>
		private void RenderModelList(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "col-3");
			builder.OpenElement(2, "h4");
			builder.AddContent(3, Text("Models_Usable"));
			builder.CloseElement();

			if (!string.IsNullOrWhiteSpace(FolderLoadError))
			{
				builder.OpenElement(4, "div");
				builder.AddAttribute(5, "class", "error");
				builder.AddContent(6, FolderLoadError);
				builder.CloseElement();
			}
			else if (ModelFolders.Count == 0)
			{
				builder.OpenElement(7, "div");
				builder.AddContent(8, Text("Models_NoFolders"));
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(9, "div");
				builder.AddAttribute(10, "class", "accordion");
				builder.AddAttribute(11, "id", "modelsAccordion");
				// The index gives each folder a distinct collapse id. For example, the third
				// folder gets index 2 and so the id collapse2.
				int index = 0;
				foreach (var folder in ModelFolders)
				{
					RenderFolder(builder, folder, index);
					index++;
				}
				builder.CloseElement();
			}

			builder.CloseElement();
		}

		/// <summary>
		/// Wires up Bootstrap's collapse behaviour. The button's data-bs-target "#collapseN" and
		/// aria-controls both name the body div with id collapseN, so clicking the button toggles
		/// that div in the browser. Each item starts closed, marked by the button's collapsed
		/// class, aria-expanded false, and the body div's missing show class.
		/// </summary>
		private void RenderFolder(RenderTreeBuilder builder, ModelFolderInfo folder, int index)
		{
			string collapseId = $"collapse{index}";

			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "accordion-item");
			builder.OpenElement(2, "h2");
			builder.AddAttribute(3, "class", "accordion-header");
			builder.OpenElement(4, "button");
			builder.AddAttribute(5, "class", "accordion-button collapsed");
			builder.AddAttribute(6, "type", "button");
			builder.AddAttribute(7, "data-bs-toggle", "collapse");
			builder.AddAttribute(8, "aria-expanded", "false");
			builder.AddAttribute(9, "data-bs-target", "#" + collapseId);
			builder.AddAttribute(10, "aria-controls", collapseId);
			builder.AddContent(11, folder.Name);
			builder.CloseElement();
			builder.CloseElement();

			builder.AddMarkupContent(12, "\r\n\t\t\t\t\t\t\t\t");
			builder.OpenElement(13, "div");
			builder.AddAttribute(14, "id", collapseId);
			builder.AddAttribute(15, "class", "accordion-collapse collapse");
			builder.OpenElement(16, "div");
			builder.AddAttribute(17, "class", "accordion-body");
			// A folder with no models still gets an accordion item, showing a muted notice instead
			// of buttons.
			if (folder.Models.Count == 0)
			{
				builder.OpenElement(18, "div");
				builder.AddAttribute(19, "style", "font-size: 0.9em; opacity: 0.8;");
				builder.AddContent(20, Text("Models_NoModelsInFolder"));
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(21, "div");
				builder.AddAttribute(22, "class", "d-flex flex-column align-items-start");
				// The foreach variable is new on each iteration, so each button's callback
				// captures its own FullPath. Creating the callback with this makes the component
				// re-render after OnModelClicked runs. The full path also appears as the tooltip.
				foreach (var model in folder.Models)
				{
					builder.OpenComponent<EvviviaButton>(23);
					builder.AddComponentParameter(24, "ButtonText", model.Name);
					builder.AddComponentParameter(25, "OnButtonClick", EventCallback.Factory.Create(this, () => OnModelClicked(model.FullPath)));
					builder.AddComponentParameter(26, "Variant", EvviviaVariant.Outlined);
					builder.AddComponentParameter(27, "ToolTip", model.FullPath);
					builder.CloseComponent();
				}
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// Builds the right-hand detail view: a col-4 column with five tables, and a col-8 column
		/// with the confusion matrix image. OpenTable leaves its table open, so each table below
		/// ends with one close for tbody and one for the table.
		/// </summary>
		private void RenderSelectedModel(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "row");
			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "col-4");

			AddHeading(builder, Text("Models_OverallPerformance"), false);
			OpenTable(builder);
			builder.OpenElement(4, "thead");
			builder.OpenElement(5, "tr");
			// Passing null content leaves the corner header cell empty above the row labels.
			AddCell(builder, "th", CellLeft, null);
			AddCell(builder, "th", CellRight, Text("Models_Precision"));
			AddCell(builder, "th", CellRight, Text("Models_Recall"));
			AddCell(builder, "th", CellRight, Text("Models_F1"));
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(6, "tbody");
			builder.OpenElement(7, "tr");
			AddCell(builder, "td", CellLeft, Text("Models_MacroAvg"));
			// Scores are shown with three decimals, so 0.87654 becomes 0.877. The decimal
			// separator follows the current culture.
			AddCell(builder, "td", CellRight, SelectedModel.MacroAvg.Precision.ToString("0.000"));
			AddCell(builder, "td", CellRight, SelectedModel.MacroAvg.Recall.ToString("0.000"));
			AddCell(builder, "td", CellRight, SelectedModel.MacroAvg.F1.ToString("0.000"));
			builder.CloseElement();
			builder.OpenElement(8, "tr");
			AddCell(builder, "td", CellLeft, Text("Models_WeightedAvg"));
			AddCell(builder, "td", CellRight, SelectedModel.WeightedAvg.Precision.ToString("0.000"));
			AddCell(builder, "td", CellRight, SelectedModel.WeightedAvg.Recall.ToString("0.000"));
			AddCell(builder, "td", CellRight, SelectedModel.WeightedAvg.F1.ToString("0.000"));
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			AddHeading(builder, Text("Models_PerLabelPerformance"), true);
			OpenTable(builder);
			builder.OpenElement(9, "thead");
			builder.OpenElement(10, "tr");
			AddCell(builder, "th", CellLeft, Text("Models_Label"));
			AddCell(builder, "th", CellRight, Text("Models_Precision"));
			AddCell(builder, "th", CellRight, Text("Models_Recall"));
			AddCell(builder, "th", CellRight, Text("Models_F1"));
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(11, "tbody");
			// Adds one row per entry in SelectedModel.PerLabel, in list order. An empty list
			// leaves a table with only its header.
			foreach (var metric in SelectedModel.PerLabel)
			{
				builder.OpenElement(12, "tr");
				AddCell(builder, "td", CellPlain, metric.Label);
				AddCell(builder, "td", CellRight, metric.Precision.ToString("0.000"));
				AddCell(builder, "td", CellRight, metric.Recall.ToString("0.000"));
				AddCell(builder, "td", CellRight, metric.F1.ToString("0.000"));
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();

			AddHeading(builder, Text("Models_DatasetSplit"), true);
			OpenTable(builder);
			builder.OpenElement(13, "thead");
			builder.OpenElement(14, "tr");
			AddCell(builder, "th", CellRight, Text("Models_Total"));
			AddCell(builder, "th", CellRight, Text("Models_Train"));
			AddCell(builder, "th", CellRight, Text("Models_Validation"));
			AddCell(builder, "th", CellRight, Text("Models_Test"));
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(15, "tbody");
			builder.OpenElement(16, "tr");
			// Counts are passed as objects, and AddContent writes their string form into the cell.
			AddCell(builder, "td", CellRight, SelectedModel.DatasetSplit.Total);
			AddCell(builder, "td", CellRight, SelectedModel.DatasetSplit.TrainTotal);
			AddCell(builder, "td", CellRight, SelectedModel.DatasetSplit.ValTotal);
			AddCell(builder, "td", CellRight, SelectedModel.DatasetSplit.TestTotal);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			AddHeading(builder, Text("Models_PerLabelDatasetSplit"), true);
			OpenTable(builder);
			builder.OpenElement(17, "thead");
			builder.OpenElement(18, "tr");
			AddCell(builder, "th", CellLeft, Text("Models_Label"));
			AddCell(builder, "th", CellRight, Text("Models_Total"));
			AddCell(builder, "th", CellRight, Text("Models_Train"));
			AddCell(builder, "th", CellRight, Text("Models_Validation"));
			AddCell(builder, "th", CellRight, Text("Models_Test"));
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(19, "tbody");
			// Same row-per-label pattern as the metric table above, drawn from
			// DatasetSplit.PerLabel.
			foreach (var split in SelectedModel.DatasetSplit.PerLabel)
			{
				builder.OpenElement(20, "tr");
				AddCell(builder, "td", CellLeft, split.Label);
				AddCell(builder, "td", CellRight, split.Total);
				AddCell(builder, "td", CellRight, split.Train);
				AddCell(builder, "td", CellRight, split.Validation);
				AddCell(builder, "td", CellRight, split.Test);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();

			AddHeading(builder, Text("Models_ModelInfo"), true);
			OpenTable(builder);
			builder.OpenElement(21, "thead");
			builder.OpenElement(22, "tr");
			AddCell(builder, "th", CellLeft, Text("Models_TrainingTimeSec"));
			AddCell(builder, "th", CellLeft, Text("Models_TrainingTimeMin"));
			AddCell(builder, "th", CellLeft, Text("Models_TrainedDateUtc"));
			AddCell(builder, "th", CellLeft, Text("Models_Epochs"));
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(23, "tbody");
			builder.OpenElement(24, "tr");
			AddCell(builder, "td", CellLeft, SelectedModel.TrainingTimeSeconds);
			AddCell(builder, "td", CellLeft, SelectedModel.TrainingTimeMinutes);
			// Format "u" writes the universal sortable pattern: date, then time, then a trailing
			// Z.
			AddCell(builder, "td", CellLeft, SelectedModel.CreatedUtc.ToString("u"));
			AddCell(builder, "td", CellLeft, "3");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			// Closes the col-4 column opened at the start of this method.
			builder.CloseElement();

			builder.OpenElement(25, "div");
			builder.AddAttribute(26, "class", "col-8");
			AddHeading(builder, Text("Models_ConfusionMatrix"), false);
			builder.OpenElement(27, "img");
			builder.AddAttribute(28, "class", "w-100");
			// The PNG is embedded as a data URI built by prefixing the stored text.
			// ConfusionMatrixBase64 must therefore hold only the base64 payload, without its own
			// data: prefix.
			builder.AddAttribute(29, "src", "data:image/png;base64," + SelectedModel.ConfusionMatrixBase64);
			builder.CloseElement();
			builder.CloseElement();

			// Closes the row that holds both the col-4 and col-8 columns.
			builder.CloseElement();
		}

		/// <summary>
		/// Writes an h4 heading. When spaced is true it adds the mt-4 class, which separates a
		/// later table from the one above it; the first heading in each column passes false.
		/// </summary>
		private static void AddHeading(RenderTreeBuilder builder, string text, bool spaced)
		{
			builder.OpenElement(0, "h4");
			if (spaced)
			{
				builder.AddAttribute(1, "class", "mt-4");
			}
			builder.AddContent(2, text);
			builder.CloseElement();
		}

		/// <summary>
		/// Opens a table with the shared style but does not close it. The caller must add the
		/// closing CloseElement after its tbody.
		/// </summary>
		private static void OpenTable(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "table");
			builder.AddAttribute(1, "style", TableStyle);
		}

		/// <summary>
		/// Writes one th or td with the given inline style. The content is an object, so a string,
		/// a number or null can be passed.
		/// </summary>
		private static void AddCell(RenderTreeBuilder builder, string element, string style, object content)
		{
			builder.OpenElement(0, element);
			builder.AddAttribute(1, "style", style);
			builder.AddContent(2, content);
			builder.CloseElement();
		}
	}
}
