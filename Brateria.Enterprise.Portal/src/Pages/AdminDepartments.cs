/*
 * Builds the department administration page directly as a Blazor render tree. The page has a
 * hidden SVG icon sprite and a stylesheet link, a sub-navigation menu, a header with an add
 * button, and an in-cell editable Telerik grid over the inherited Roles list of RoleViewModel
 * rows. BuildRenderTree builds the outer layout and passes BuildGridColumns to the grid as its
 * column fragment. BuildGridColumns relies on the AddColumn, AddCommandButton and AddNavItem
 * helpers, each of which wraps its output in its own region. Cell editors write selections
 * straight into the row's RoleViewModel, and the inherited UpdateHandler, CreateHandler and
 * DeleteHandler receive the grid's command events.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.Portal;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Shared.Components;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Styles;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Brateria.Enterprise.Portal.Pages;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Common.Structures;
using Brateria.Components.Components.EvviviaCombobox;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Portal.Pages
{
	[Authorize]
	[Authorize(Policy = "AppAdmin")]
	[Route("/admindeps")]

	public class AdminDepartments : AdminDepartmentsModel
	{
		/// <summary>
		/// A hidden SVG sprite whose symbol ids are referenced by AddCommandButton through "#" plus
		/// its icon argument, so each icon name passed there must match one of these ids. The
		/// Admin.css link is emitted in the same markup block.
		/// </summary>
		private const string IconDefinitions =
			"<svg aria-hidden=\"true\" style=\"position: absolute; width: 0; height: 0; overflow: hidden;\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\"><defs>" +
			"<symbol id=\"icon-edit\" viewBox=\"0 0 32 32\"><path d=\"M4 23v5h5l14.747-14.747-5-5-14.747 14.747zM27.613 9.387c0.52-0.52 0.52-1.36 0-1.88l-3.12-3.12c-0.52-0.52-1.36-0.52-1.88 0l-2.44 2.44 5 5 2.44-2.44z\"></path></symbol>\r\n        " +
			"<symbol id=\"icon-delete\" viewBox=\"0 0 32 32\"><path d=\"M8 25.333c0 1.467 1.2 2.667 2.667 2.667h10.667c1.467 0 2.667-1.2 2.667-2.667v-16h-16v16zM25.333 5.333h-4.667l-1.333-1.333h-6.667l-1.333 1.333h-4.667v2.667h18.667v-2.667z\"></path></symbol>\r\n        " +
			"<symbol id=\"icon-save\" viewBox=\"0 0 32 32\"><path d=\"M22.667 4h-16c-1.48 0-2.667 1.2-2.667 2.667v18.667c0 1.467 1.187 2.667 2.667 2.667h18.667c1.467 0 2.667-1.2 2.667-2.667v-16l-5.333-5.333zM16 25.333c-2.213 0-4-1.787-4-4s1.787-4 4-4 4 1.787 4 4-1.787 4-4 4zM20 12h-13.333v-5.333h13.333v5.333z\"></path></symbol>\r\n        " +
			"<symbol id=\"icon-cancel\" viewBox=\"0 0 32 32\"><path d=\"M16 2.667c-7.373 0-13.333 5.96-13.333 13.333s5.96 13.333 13.333 13.333 13.333-5.96 13.333-13.333-5.96-13.333-13.333-13.333zM22.667 20.787l-1.88 1.88-4.787-4.787-4.787 4.787-1.88-1.88 4.787-4.787-4.787-4.787 1.88-1.88 4.787 4.787 4.787-4.787 1.88 1.88-4.787 4.787 4.787 4.787z\"></path></symbol>\r\n        " +
			"<symbol id=\"icon-add_circle_outline\" viewBox=\"0 0 32 32\"><path d=\"M17.333 9.333h-2.667v5.333h-5.333v2.667h5.333v5.333h2.667v-5.333h5.333v-2.667h-5.333v-5.333zM16 2.667c-7.36 0-13.333 5.973-13.333 13.333s5.973 13.333 13.333 13.333 13.333-5.973 13.333-13.333-5.973-13.333-13.333-13.333zM16 26.667c-5.88 0-10.667-4.787-10.667-10.667s4.787-10.667 10.667-10.667 10.667 4.787 10.667 10.667-4.787 10.667-10.667 10.667z\"></path></symbol>" +
			"</defs></svg>\r\n\r\n" +
			"<link rel=\"stylesheet\" type=\"text/css\" href=\"css/Admin.css\">\r\n\r\n";

		/// <summary>
		/// Keys are resolved against the resources of AdminRoles, so every key used on this page
		/// must exist there.
		/// </summary>
		[Inject]
		private IStringLocalizer<AdminRoles> L { get; set; }

		/// <summary>
		/// The localizer returns a LocalizedString, which converts implicitly to string; by the
		/// localizer's standard behaviour, a missing key comes back as the key name itself.
		/// </summary>
		private string Text(string name) => L[name];

		/// <summary>
		/// Sequence numbers are fixed literals per call site, as Blazor's diffing expects. Items
		/// that are conditionally skipped keep their own numbers, so leaving one out does not shift
		/// the others.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Emitted first so the sprite symbols sit in the DOM ahead of the grid buttons that
			// reference them.
			builder.AddMarkupContent(0, IconDefinitions);

			builder.OpenElement(1, "div");
			builder.AddAttribute(2, "class", "content");
			builder.AddAttribute(3, "style", "padding-top: 66px;");
			builder.OpenElement(4, "nav");
			builder.AddAttribute(5, "class", "submenu");
			builder.AddAttribute(6, "aria-label", "Sub navigation");
			builder.OpenElement(7, "ul");

			AddNavItem(builder, 8, "/adminusers", Text("Users"));
			// The Groups link appears only for the Database and Windows authentication types. For
			// any other type, sequence 9 is simply absent.
			if (Global.AuthenticationType == AuthenticationTypes.Database || Global.AuthenticationType == AuthenticationTypes.Windows || Global.AuthenticationType == AuthenticationTypes.Windows)
			{
				AddNavItem(builder, 9, "/admingroups", Text("Groups"));
			}
			AddNavItem(builder, 10, "/adminroles", Text("Roles"));
			AddNavItem(builder, 11, "/admindeps", Text("Departments"), true);

			// Renders the extra links only for users who satisfy the ClaimGlobalAdmin policy. The
			// fragment gets its own builder, so its sequence numbers start again at 0.
			builder.OpenComponent<AuthorizeView>(12);
			builder.AddComponentParameter(13, "Policy", "ClaimGlobalAdmin");
			builder.AddComponentParameter(14, "Authorized", (RenderFragment<AuthenticationState>)(context => adminBuilder =>
			{
				AddNavItem(adminBuilder, 0, "/admintenants", Text("Tenants"));
				AddNavItem(adminBuilder, 1, "/adminprojects", Text("Projects"));
				AddNavItem(adminBuilder, 2, "/adminaccounts", Text("Accounts"));
				AddNavItem(adminBuilder, 3, "/adminworkflows", Text("Workflows"));
				AddNavItem(adminBuilder, 4, "/adminservices", Text("Services"));
				// The ExternalSystems link additionally depends on the Global.EnableJwtViews
				// switch.
				if (Global.EnableJwtViews)
				{
					AddNavItem(adminBuilder, 5, "/adminexternalsystems", Text("ExternalSystems"));
				}
				AddNavItem(adminBuilder, 6, "/adminsettings", Text("Settings"));
				AddNavItem(adminBuilder, 7, "/adminmodels", Text("Models"));
			}));
			builder.CloseComponent();

			// AuthorizeView renders ChildContent only when the user is authorized, so the
			// Inventories link is gated by the same policy and placed after the other admin links.
			builder.OpenComponent<AuthorizeView>(15);
			builder.AddComponentParameter(16, "Policy", "ClaimGlobalAdmin");
			builder.AddComponentParameter(17, "ChildContent", (RenderFragment<AuthenticationState>)(context => adminBuilder =>
			{
				adminBuilder.AddMarkupContent(0, "<li><a href=\"/admininventories\">Inventories</a></li>");
			}));
			builder.CloseComponent();

			// These three closes end the ul, the nav and the "content" div, in that order. The
			// header and grid that follow are therefore siblings of that div, not children of it.
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(18, "div");
			builder.AddAttribute(19, "class", "outer");
			builder.OpenElement(20, "div");
			builder.AddAttribute(21, "class", "first title");
			builder.AddContent(22, Text("Departments_Title"));
			builder.CloseElement();
			builder.OpenElement(23, "div");
			builder.AddAttribute(24, "class", "third");
			builder.OpenComponent<EvviviaButton>(25);
			builder.AddComponentParameter(26, "ButtonText", Text("Button_Department_Add"));
			// Creating the callback with this as receiver makes the component re-render after
			// AddNewRole runs.
			builder.AddComponentParameter(27, "OnButtonClick", EventCallback.Factory.Create(this, AddNewRole));
			builder.AddComponentParameter(28, "Variant", EvviviaVariant.Primary);
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseElement();

			// No grid is rendered at all while Roles is still null.
			if (Roles != null)
			{
				builder.OpenComponent<TelerikGrid<RoleViewModel>>(29);
				builder.AddComponentParameter(30, "Data", Roles);
				builder.AddComponentParameter(31, "Height", "calc(100vh - 258px)");
				builder.AddComponentParameter(32, "Pageable", false);
				builder.AddComponentParameter(33, "Sortable", true);
				builder.AddComponentParameter(34, "Resizable", false);
				// In in-cell mode, clicking a cell opens that column's editor template. OnUpdate
				// handles committed edits of existing rows, and OnCreate handles newly added rows.
				builder.AddComponentParameter(35, "EditMode", GridEditMode.Incell);
				builder.AddAttribute(36, "size", "bottomBorder usergrid");
				builder.AddComponentParameter(37, "OnUpdate", EventCallback.Factory.Create<GridCommandEventArgs>(this, UpdateHandler));
				builder.AddComponentParameter(38, "OnCreate", EventCallback.Factory.Create<GridCommandEventArgs>(this, CreateHandler));
				builder.AddComponentParameter(39, "FilterMode", GridFilterMode.FilterRow);
				// The grid invokes this fragment with its own builder, so BuildGridColumns numbers
				// its items independently of this method.
				builder.AddComponentParameter(40, "GridColumns", (RenderFragment)BuildGridColumns);
				// GridRef stays null until the grid has rendered once and the capture has run.
				builder.AddComponentReferenceCapture(41, component => GridRef = (TelerikGrid<RoleViewModel>)component);
				builder.CloseComponent();
			}
		}

		/// <summary>
		/// Filter slots map one to one to columns: FilterValString1 Name, 2 Projects, 3 Accounts, 4
		/// Tenant, 5 ExternalSystem. Name gets no editor template, so the grid's own editor for
		/// that field is used.
		/// </summary>
		private void BuildGridColumns(RenderTreeBuilder builder)
		{
			AddColumn(builder, 0, "Name", Text("Name"), role => role.Name, null,
				() => FilterValString1, value => FilterValString1 = value);

			AddColumn(builder, 1, "ProjectsString", Text("Projects"), role => role.ProjectsString,
				context => editorBuilder =>
				{
					// The grid passes the row item as context; the code relies on it being a
					// RoleViewModel.
					RoleViewModel role = context as RoleViewModel;
					editorBuilder.OpenComponent<PortalMultiSelect<string>>(0);
					editorBuilder.AddComponentParameter(1, "Placeholder", Text("PlaceHolder_Select_Projects"));
					// The options are rebuilt from AllProjects on every render. A selection
					// replaces role.Projects at once, while the cell and the Field binding use
					// ProjectsString.
					editorBuilder.AddComponentParameter(2, "Options", PortalOptions.From<string>(AllProjects));
					editorBuilder.AddComponentParameter(3, "Values", role.Projects);
					editorBuilder.AddComponentParameter(4, "ValuesChanged", EventCallback.Factory.Create<List<string>>(this, value => role.Projects = value));
					editorBuilder.CloseComponent();
				},
				() => FilterValString2, value => FilterValString2 = value);

			AddColumn(builder, 2, "AccountsString", Text("Accounts"), role => role.AccountsString,
				context => editorBuilder =>
				{
					RoleViewModel role = context as RoleViewModel;
					editorBuilder.OpenComponent<PortalMultiSelect<string>>(0);
					editorBuilder.AddComponentParameter(1, "Placeholder", Text("PlaceHolder_Select_Accounts"));
					editorBuilder.AddComponentParameter(2, "Options", PortalOptions.From<string>(AllAccounts));
					editorBuilder.AddComponentParameter(3, "Values", role.Accounts);
					editorBuilder.AddComponentParameter(4, "ValuesChanged", EventCallback.Factory.Create<List<string>>(this, value => role.Accounts = value));
					editorBuilder.CloseComponent();
				},
				() => FilterValString3, value => FilterValString3 = value);

			// The Tenant and ExternalSystem columns exist only for global admins, and
			// ExternalSystem also needs EnableJwtViews. Their sequences 3 and 4 are reserved even
			// when those columns are absent.
			if (HasGlobalAdmin())
			{
				AddColumn(builder, 3, "TenantName", Text("Tenant"), role => role.TenantName,
					context => editorBuilder =>
					{
						RoleViewModel role = context as RoleViewModel;
						editorBuilder.OpenComponent<EvviviaCombobox<string>>(0);
						editorBuilder.AddComponentParameter(1, "Options", PortalOptions.From<Tenants, string>(AllTenants, item => item.Name, item => item.Name));
						// A tenant cannot be cleared once chosen, whereas the external system
						// combobox below is clearable, so that value can be emptied.
						editorBuilder.AddComponentParameter(2, "Clearable", false);
						editorBuilder.AddComponentParameter(3, "Value", role.TenantName);
						editorBuilder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, value => role.TenantName = value));
						editorBuilder.CloseComponent();
					},
					() => FilterValString4, value => FilterValString4 = value);

				if (Global.EnableJwtViews)
				{
					AddColumn(builder, 4, "ExternalSystemName", Text("ExternalSystem"), role => role.ExternalSystemName,
						context => editorBuilder =>
						{
							RoleViewModel role = context as RoleViewModel;
							editorBuilder.OpenComponent<EvviviaCombobox<string>>(0);
							editorBuilder.AddComponentParameter(1, "Options", PortalOptions.From<ExternalSystems, string>(AllExternalSystems, item => item.Name, item => item.Name));
							editorBuilder.AddComponentParameter(2, "Clearable", true);
							editorBuilder.AddComponentParameter(3, "Value", role.ExternalSystemName);
							editorBuilder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, value => role.ExternalSystemName = value));
							editorBuilder.CloseComponent();
						},
						() => FilterValString5, value => FilterValString5 = value);
				}
			}

			// Edit and Delete show while a row is not being edited, and Cancel and Save show only
			// in edit mode through ShowInEdit. Only Delete routes to a page handler. The others
			// rely on the grid's built-in command names.
			builder.OpenComponent<GridCommandColumn>(5);
			builder.AddComponentParameter(6, "Width", "114px");
			builder.AddComponentParameter(7, "Title", Text("Actions"));
			builder.AddComponentParameter(8, "ChildContent", (RenderFragment<object>)(context => commandBuilder =>
			{
				commandBuilder.OpenElement(0, "div");
				commandBuilder.AddAttribute(1, "style", "display: inline-flex; flex-wrap:nowrap;");
				AddCommandButton(commandBuilder, 2, "Edit", "Button_Department_Modify", "icon-edit", false, null);
				AddCommandButton(commandBuilder, 3, "Cancel", "Button_Department_Discard", "icon-cancel", true, null);
				AddCommandButton(commandBuilder, 4, "Delete", "Button_Department_Delete", "icon-delete", false,
					EventCallback.Factory.Create<GridCommandEventArgs>(this, DeleteHandler));
				AddCommandButton(commandBuilder, 5, "Save", "Button_Department_Save", "icon-save", true, null);
				commandBuilder.CloseElement();
			}));
			builder.CloseComponent();
		}

		/// <summary>
		/// Emits one grid column inside its own region, so its inner numbers 0 to 6 never clash
		/// with the caller's sequences. The display function supplies both the cell text and its
		/// tooltip, and the getFilter/setFilter pair binds the column's filter input to one of the
		/// FilterValString slots.
		/// </summary>
		private void AddColumn(RenderTreeBuilder builder, int sequence, string field, string title,
			Func<RoleViewModel, string> display, RenderFragment<object> editor,
			Func<string> getFilter, Action<string> setFilter)
		{
			builder.OpenRegion(sequence);
			builder.OpenComponent<GridColumn>(0);
			builder.AddComponentParameter(1, "Field", field);
			builder.AddComponentParameter(2, "Title", title);
			builder.AddComponentParameter(3, "Width", "auto");
			builder.AddComponentParameter(4, "Template", (RenderFragment<object>)(context => cellBuilder =>
			{
				RoleViewModel role = context as RoleViewModel;
				cellBuilder.OpenElement(0, "div");
				cellBuilder.AddAttribute(1, "class", "grid-cell-ellipsis");
				// The full text is repeated as a tooltip because the grid-cell-ellipsis class can
				// visually truncate it.
				cellBuilder.AddAttribute(2, "title", display(role));
				cellBuilder.AddContent(3, display(role));
				cellBuilder.CloseElement();
			}));
			if (editor != null)
			{
				// The EditorTemplate parameter is added only when an editor is supplied. Otherwise
				// the grid keeps its default editing for that field.
				builder.AddComponentParameter(5, "EditorTemplate", editor);
			}
			builder.AddComponentParameter(6, "FilterCellTemplate", (RenderFragment<FilterCellTemplateContext>)(context => filterBuilder =>
			{
				// Each filter cell overwrites this shared field as it renders, so after several
				// columns render it holds the context of the last one that did.
				theFilterContext = context;
				filterBuilder.OpenElement(0, "div");
				filterBuilder.AddAttribute(1, "style", "flex-grow: 1;");
				// Key presses bubble from the text input to this wrapper div, which hands them to
				// FilterOnEnter.
				filterBuilder.AddAttribute(2, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => FilterOnEnter(args)));
				filterBuilder.OpenComponent<EvviviaTextInput>(3);
				// Input mode pushes the text through setFilter on each keystroke instead of only
				// on change.
				filterBuilder.AddComponentParameter(4, "UpdateOn", EvviviaUpdateOn.Input);
				filterBuilder.AddComponentParameter(5, "Value", getFilter());
				filterBuilder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, setFilter));
				filterBuilder.CloseComponent();
				filterBuilder.CloseElement();
			}));
			builder.CloseComponent();
			builder.CloseRegion();
		}

		/// <summary>
		/// onClick is nullable so that only buttons given a handler get an OnClick parameter.
		/// ShowInEdit is set only when true, leaving the grid default in place otherwise. For
		/// example, icon "icon-save" yields a use reference to "#icon-save" in the sprite.
		/// </summary>
		private void AddCommandButton(RenderTreeBuilder builder, int sequence, string command, string titleKey, string icon,
			bool showInEdit, EventCallback<GridCommandEventArgs>? onClick)
		{
			builder.OpenRegion(sequence);
			builder.OpenComponent<GridCommandButton>(0);
			builder.AddComponentParameter(1, "Command", command);
			builder.AddComponentParameter(2, "Class", "iconbutton");
			if (showInEdit)
			{
				builder.AddComponentParameter(3, "ShowInEdit", true);
			}
			if (onClick.HasValue)
			{
				builder.AddComponentParameter(4, "OnClick", onClick.Value);
			}
			builder.AddComponentParameter(5, "Title", Text(titleKey));
			builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(iconBuilder =>
				iconBuilder.AddMarkupContent(0, "<svg class=\"icon\"><use xlink:href=\"#" + icon + "\"></use></svg>")));
			builder.CloseComponent();
			builder.CloseRegion();
		}

		/// <summary>
		/// Wraps each menu entry in a region so its inner numbers 0 to 4 stay local; this lets
		/// callers skip a sequence such as 9 without side effects. Only the Departments entry
		/// passes active, which gives its li the "active" class.
		/// </summary>
		private static void AddNavItem(RenderTreeBuilder builder, int sequence, string href, string text, bool active = false)
		{
			builder.OpenRegion(sequence);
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
			builder.CloseRegion();
		}
	}
}
