/*
 * Renders the group administration page: a submenu of admin links, a header with an external-id
 * toggle and add/import buttons, an in-cell editable Telerik grid of group rows, and an import
 * dialog. Apart from the localizer, the page keeps no state of its own. Rows, option lists, filter
 * strings, handlers and the grid reference all come from the AdminGroupsModel base, and the markup
 * only binds to them. Header and grid buttons call base-model callbacks, and each bound editor
 * writes back into a base-model property or into the row being edited. What appears depends on
 * Groups being non-null, ShowExternalObjectId, HasGlobalAdmin(), the authentication type and
 * Global.EnableJwtViews, all checked again on every render.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaCombobox;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Pages.Admin;
using Brateria.Enterprise.Portal.Shared.Components;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages;

/// <summary>
/// Both Authorize attributes apply, so a user must be authenticated and must also satisfy the
/// AppAdmin policy; the route matches the submenu entry that this page marks active.
/// </summary>
[Authorize]
[Authorize(Policy = "AppAdmin")]
[Route("/admingroups")]
public class AdminGroups : AdminGroupsModel
{
	/// <summary>
	/// Each sequence number belongs to one call site, and Blazor matches frames between renders by
	/// these numbers. Markup added here needs unused numbers that keep source order within its
	/// builder, or diffing between renders stops lining up.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		// The zero-size, absolutely positioned svg holds a sprite of symbols kept out of the
		// layout; the command buttons further down draw their icons by pointing use at these
		// symbol ids, so renaming or removing a symbol leaves its button empty. The stylesheet
		// link loads css/Admin.css along with the page.
		__builder.AddMarkupContent(0, "<svg aria-hidden=\"true\" style=\"position: absolute; width: 0; height: 0; overflow: hidden;\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\"><defs><symbol id=\"icon-edit\" viewBox=\"0 0 32 32\"><path d=\"M4 23v5h5l14.747-14.747-5-5-14.747 14.747zM27.613 9.387c0.52-0.52 0.52-1.36 0-1.88l-3.12-3.12c-0.52-0.52-1.36-0.52-1.88 0l-2.44 2.44 5 5 2.44-2.44z\"></path></symbol>\r\n        <symbol id=\"icon-delete\" viewBox=\"0 0 32 32\"><path d=\"M8 25.333c0 1.467 1.2 2.667 2.667 2.667h10.667c1.467 0 2.667-1.2 2.667-2.667v-16h-16v16zM25.333 5.333h-4.667l-1.333-1.333h-6.667l-1.333 1.333h-4.667v2.667h18.667v-2.667z\"></path></symbol>\r\n        <symbol id=\"icon-save\" viewBox=\"0 0 32 32\"><path d=\"M22.667 4h-16c-1.48 0-2.667 1.2-2.667 2.667v18.667c0 1.467 1.187 2.667 2.667 2.667h18.667c1.467 0 2.667-1.2 2.667-2.667v-16l-5.333-5.333zM16 25.333c-2.213 0-4-1.787-4-4s1.787-4 4-4 4 1.787 4 4-1.787 4-4 4zM20 12h-13.333v-5.333h13.333v5.333z\"></path></symbol>\r\n        <symbol id=\"icon-cancel\" viewBox=\"0 0 32 32\"><path d=\"M16 2.667c-7.373 0-13.333 5.96-13.333 13.333s5.96 13.333 13.333 13.333 13.333-5.96 13.333-13.333-5.96-13.333-13.333-13.333zM22.667 20.787l-1.88 1.88-4.787-4.787-4.787 4.787-1.88-1.88 4.787-4.787-4.787-4.787 1.88-1.88 4.787 4.787 4.787-4.787 1.88 1.88-4.787 4.787 4.787 4.787z\"></path></symbol>\r\n        <symbol id=\"icon-add_circle_outline\" viewBox=\"0 0 32 32\"><path d=\"M17.333 9.333h-2.667v5.333h-5.333v2.667h5.333v5.333h2.667v-5.333h5.333v-2.667h-5.333v-5.333zM16 2.667c-7.36 0-13.333 5.973-13.333 13.333s5.973 13.333 13.333 13.333 13.333-5.973 13.333-13.333-5.973-13.333-13.333-13.333zM16 26.667c-5.88 0-10.667-4.787-10.667-10.667s4.787-10.667 10.667-10.667 10.667 4.787 10.667 10.667-4.787 10.667-10.667 10.667z\"></path></symbol></defs></svg>\r\n\r\n<link rel=\"stylesheet\" type=\"text/css\" href=\"css/Admin.css\">\r\n\r\n");
		__builder.OpenElement(1, "div");
		__builder.AddAttribute(2, "class", "content");
		__builder.AddAttribute(3, "style", "padding-top: 66px;");
		// The submenu entries are plain anchors whose labels are looked up through L on every
		// render.
		__builder.OpenElement(4, "nav");
		__builder.AddAttribute(5, "class", "submenu");
		__builder.AddAttribute(6, "aria-label", "Sub navigation");
		__builder.OpenElement(7, "ul");

		__builder.OpenElement(8, "li");
		__builder.OpenElement(9, "a");
		__builder.AddAttribute(10, "href", "/adminusers");
		__builder.AddContent(11, L["Users"]);
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(12, "\r\n        ");

		__builder.OpenElement(13, "li");
		// Only the Groups entry carries the active class, because this page is served at
		// /admingroups.
		__builder.AddAttribute(14, "class", "active");
		__builder.OpenElement(15, "a");
		__builder.AddAttribute(16, "href", "/admingroups");
		__builder.AddContent(17, L["Groups"]);
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(18, "\r\n        ");

		__builder.OpenElement(19, "li");
		__builder.OpenElement(20, "a");
		__builder.AddAttribute(21, "href", "/adminroles");
		__builder.AddContent(22, L["Roles"]);
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(23, "\r\n        ");

		__builder.OpenElement(24, "li");
		__builder.OpenElement(25, "a");
		__builder.AddAttribute(26, "href", "/admindeps");
		__builder.AddContent(27, L["Departments"]);
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(28, "\r\n        ");

		// AuthorizeView renders the Authorized fragment only for users who meet the
		// ClaimGlobalAdmin policy; everyone else sees just the four entries above.
		__builder.OpenComponent<AuthorizeView>(29);
		__builder.AddAttribute(30, "Policy", "ClaimGlobalAdmin");
		__builder.AddAttribute(31, "Authorized", (RenderFragment<AuthenticationState>)((context) => (__builder2) => {
			__builder2.OpenElement(32, "li");
			__builder2.OpenElement(33, "a");
			__builder2.AddAttribute(34, "href", "/admintenants");
			__builder2.AddContent(35, L["Tenants"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(36, "\r\n                ");

			__builder2.OpenElement(37, "li");
			__builder2.OpenElement(38, "a");
			__builder2.AddAttribute(39, "href", "/adminprojects");
			__builder2.AddContent(40, L["Projects"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(41, "\r\n                ");

			__builder2.OpenElement(42, "li");
			__builder2.OpenElement(43, "a");
			__builder2.AddAttribute(44, "href", "/adminaccounts");
			__builder2.AddContent(45, L["Accounts"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(46, "\r\n                ");

			__builder2.OpenElement(47, "li");
			__builder2.OpenElement(48, "a");
			__builder2.AddAttribute(49, "href", "/adminworkflows");
			__builder2.AddContent(50, L["Workflows"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(51, "\r\n                ");

			__builder2.OpenElement(52, "li");
			__builder2.OpenElement(53, "a");
			__builder2.AddAttribute(54, "href", "/adminservices");
			__builder2.AddContent(55, L["Services"]);
			__builder2.CloseElement();
			__builder2.CloseElement();

			// The ExternalSystems entry depends on a global flag and not on the user, so all
			// global admins see it or none do.
			if (Global.EnableJwtViews)
			{
				__builder2.OpenElement(56, "li");
				__builder2.OpenElement(57, "a");
				__builder2.AddAttribute(58, "href", "/adminexternalsystems");
				__builder2.AddContent(59, L["ExternalSystems"]);
				__builder2.CloseElement();
				__builder2.CloseElement();
			}

			__builder2.OpenElement(60, "li");
			__builder2.OpenElement(61, "a");
			__builder2.AddAttribute(62, "href", "/adminsettings");
			__builder2.AddContent(63, L["Settings"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(64, "\r\n\t\t\t\t\t");

			__builder2.OpenElement(65, "li");
			__builder2.OpenElement(66, "a");
			__builder2.AddAttribute(67, "href", "/adminmodels");
			__builder2.AddContent(68, L["Models"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
		}));
		__builder.CloseComponent();
		__builder.AddMarkupContent(69, "\r\n        ");

		// A second AuthorizeView with the same policy; ChildContent is shown to authorized users
		// in the same way as Authorized, and its Inventories entry is fixed markup rather than a
		// localized label.
		__builder.OpenComponent<AuthorizeView>(70);
		__builder.AddAttribute(71, "Policy", "ClaimGlobalAdmin");
		__builder.AddAttribute(72, "ChildContent", (RenderFragment<AuthenticationState>)((context) => (__builder2) => {
			__builder2.AddMarkupContent(73, "<li><a href=\"/admininventories\">Inventories</a></li>");
		}));
		__builder.CloseComponent();

		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(74, "\r\n\r\n");

		__builder.OpenElement(75, "div");
		__builder.AddAttribute(76, "class", "outer");
		__builder.OpenElement(77, "div");
		__builder.AddAttribute(78, "class", "first title");
		__builder.AddContent(79, L["Groups_Title"]);
		__builder.CloseElement();
		__builder.AddMarkupContent(80, "\r\n    ");

		// The third block right-aligns the header controls and lets them wrap on narrow widths.
		__builder.OpenElement(81, "div");
		__builder.AddAttribute(82, "class", "third");
		__builder.AddAttribute(83, "style", "display:flex; align-items:center; justify-content:flex-end; gap:12px; flex-wrap:wrap;");

		// The checkbox is two-way bound to ShowExternalObjectId; changing it assigns the property
		// and re-renders the page, which adds or drops the GroupExtId column in the grid below.
		__builder.OpenComponent<EvviviaCheckbox>(84);
		__builder.AddAttribute(85, "Label", (string)L["ShowExternalObjectId"]);
		__builder.AddAttribute(86, "Value", ShowExternalObjectId);
		__builder.AddAttribute(87, "ValueChanged", RuntimeHelpers.CreateInferredEventCallback(this, __value => ShowExternalObjectId = __value, ShowExternalObjectId));
		__builder.CloseComponent();
		__builder.AddMarkupContent(88, "\r\n        ");

		__builder.OpenComponent<EvviviaButton>(89);
		__builder.AddAttribute(90, "ButtonText", (string)L["Button_Group_Add"]);
		// AddNewGroup is a base-model method invoked through an EventCallback, so the page
		// re-renders after it runs.
		__builder.AddAttribute(91, "OnButtonClick", EventCallback.Factory.Create(this, AddNewGroup));
		__builder.AddAttribute(92, "Variant", EvviviaVariant.Primary);
		__builder.CloseComponent();

		// Import is offered only when the portal uses AzureAd authentication; other modes get the
		// add button alone.
		if (Global.AuthenticationType == AuthenticationTypes.AzureAd)
		{
			__builder.OpenComponent<EvviviaButton>(93);
			__builder.AddAttribute(94, "ButtonText", (string)L["Button_Group_Import"]);
			__builder.AddAttribute(95, "OnButtonClick", EventCallback.Factory.Create(this, ShowImportGroupsDialog));
			__builder.AddAttribute(96, "Variant", EvviviaVariant.Primary);
			__builder.CloseComponent();
		}

		__builder.CloseElement();
		__builder.CloseElement();

		// Until Groups is assigned, no grid is rendered, only the header and the dialog; an empty
		// list still renders the grid with no rows.
		if (Groups != null)
		{
			// The grid is bound to the UserDataViewModel rows in Groups, uses in-cell editing and
			// a filter row, and gets UpdateHandler and CreateHandler as GridCommandEventArgs
			// callbacks. The final lambda stores the component reference in GridRef, which is set
			// only after the grid has rendered once.
			__Blazor.Brateria.Enterprise.Portal.Pages.AdminGroups.TypeInference.CreateTelerikGrid_0<UserDataViewModel>(__builder, 97, 98, Groups, 99, "calc(100vh - 258px)", 100, false, 101, true, 102, false, 103, GridEditMode.Incell, 104, "bottomBorder usergrid", 105, EventCallback.Factory.Create<GridCommandEventArgs>(this, UpdateHandler), 106, EventCallback.Factory.Create<GridCommandEventArgs>(this, CreateHandler), 107, GridFilterMode.FilterRow, 108, (__builder2) => {
				__builder2.OpenComponent<GridColumn>(109);
				__builder2.AddAttribute(110, "Field", "GroupName");
				__builder2.AddAttribute(111, "Title", (string)L["Name"]);
				__builder2.AddAttribute(112, "Width", "auto");
				// The grid hands each row in as object, so the template casts it back to
				// UserDataViewModel; the text goes into both the cell and its title so the full
				// value shows on hover when the ellipsis class cuts it short.
				__builder2.AddAttribute(113, "Template", (RenderFragment<object>)((context) => (__builder3) => {
					var a = context as UserDataViewModel;
					__builder3.OpenElement(114, "div");
					__builder3.AddAttribute(115, "class", "grid-cell-ellipsis");
					__builder3.AddAttribute(116, "title", a.GroupName);
					__builder3.AddContent(117, a.GroupName);
					__builder3.CloseElement();
				}));
				__builder2.AddAttribute(118, "FilterCellTemplate", (RenderFragment<FilterCellTemplateContext>)((context) => (__builder3) => {
					// Every filter cell template in this grid assigns this same field, so after a
					// render it holds the context of whichever filter cell rendered last.
					theFilterContext = context;
					__builder3.OpenElement(119, "div");
					__builder3.AddAttribute(120, "style", "flex-grow: 1;");
					// Key presses bubble from the text input up to this div and are passed to
					// FilterOnEnter; with UpdateOn set to Input, FilterValString1 is rewritten on
					// every keystroke instead of on blur.
					__builder3.AddAttribute(121, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => FilterOnEnter(args)));
					__builder3.OpenComponent<EvviviaTextInput>(122);
					__builder3.AddAttribute(123, "UpdateOn", EvviviaUpdateOn.Input);
					__builder3.AddAttribute(124, "Value", FilterValString1);
					__builder3.AddAttribute(125, "ValueChanged", RuntimeHelpers.CreateInferredEventCallback(this, __value => FilterValString1 = __value, FilterValString1));
					__builder3.CloseComponent();
					__builder3.CloseElement();
				}));
				__builder2.CloseComponent();

				// The external-id column exists only while the header toggle is on, and it filters
				// through FilterValString6, so each column keeps its own filter string.
				if (ShowExternalObjectId)
				{
					__builder2.OpenComponent<GridColumn>(126);
					__builder2.AddAttribute(127, "Field", "GroupExtId");
					__builder2.AddAttribute(128, "Title", (string)L["ExternalObjectId"]);
					__builder2.AddAttribute(129, "Width", "320px");
					__builder2.AddAttribute(130, "Template", (RenderFragment<object>)((context) => (__builder3) => {
						var a = context as UserDataViewModel;
						__builder3.OpenElement(131, "div");
						__builder3.AddAttribute(132, "class", "grid-cell-ellipsis");
						__builder3.AddAttribute(133, "title", a.GroupExtId);
						__builder3.AddContent(134, a.GroupExtId);
						__builder3.CloseElement();
					}));
					__builder2.AddAttribute(135, "FilterCellTemplate", (RenderFragment<FilterCellTemplateContext>)((context) => (__builder3) => {
						theFilterContext = context;
						__builder3.OpenElement(136, "div");
						__builder3.AddAttribute(137, "style", "flex-grow: 1;");
						__builder3.AddAttribute(138, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => FilterOnEnter(args)));
						__builder3.OpenComponent<EvviviaTextInput>(139);
						__builder3.AddAttribute(140, "UpdateOn", EvviviaUpdateOn.Input);
						__builder3.AddAttribute(141, "Value", FilterValString6);
						__builder3.AddAttribute(142, "ValueChanged", RuntimeHelpers.CreateInferredEventCallback(this, __value => FilterValString6 = __value, FilterValString6));
						__builder3.CloseComponent();
						__builder3.CloseElement();
					}));
					__builder2.CloseComponent();
				}

				__builder2.OpenComponent<GridColumn>(143);
				__builder2.AddAttribute(144, "Field", "UserRolesString");
				__builder2.AddAttribute(145, "Title", (string)L["UserRoles"]);
				__builder2.AddAttribute(146, "Width", "auto");
				// The cell shows UserRolesString, while the editor below reads and writes
				// UserRoles, so display and editing go through different properties of the row.
				__builder2.AddAttribute(147, "Template", (RenderFragment<object>)((context) => (__builder3) => {
					var a = context as UserDataViewModel;
					__builder3.OpenElement(148, "div");
					__builder3.AddAttribute(149, "class", "grid-cell-ellipsis");
					__builder3.AddAttribute(150, "title", a.UserRolesString);
					__builder3.AddContent(151, a.UserRolesString);
					__builder3.CloseElement();
				}));
				__builder2.AddAttribute(152, "EditorTemplate", (RenderFragment<object>)((context) => (__builder3) => {
					var user = context as UserDataViewModel;
					// The multiselect offers every entry in Roles as a string option and writes
					// the chosen list straight into the edited row's UserRoles.
					__Blazor.Brateria.Enterprise.Portal.Pages.AdminGroups.TypeInference.CreatePortalMultiSelect_1(__builder3, 153, 154, (string)L["PlaceHolder_Select_Roles"], 155, PortalOptions.From<string>(Roles), 156, user.UserRoles, 157, RuntimeHelpers.CreateInferredEventCallback(this, __value => user.UserRoles = __value, user.UserRoles));
				}));
				__builder2.AddAttribute(158, "FilterCellTemplate", (RenderFragment<FilterCellTemplateContext>)((context) => (__builder3) => {
					theFilterContext = context;
					__builder3.OpenElement(159, "div");
					__builder3.AddAttribute(160, "style", "flex-grow: 1;");
					__builder3.AddAttribute(161, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => FilterOnEnter(args)));
					__builder3.OpenComponent<EvviviaTextInput>(162);
					__builder3.AddAttribute(163, "UpdateOn", EvviviaUpdateOn.Input);
					// Filter strings map to columns as follows: name 1, roles 2, departments 3,
					// access labels 4, tenant 5 and external id 6.
					__builder3.AddAttribute(164, "Value", FilterValString2);
					__builder3.AddAttribute(165, "ValueChanged", RuntimeHelpers.CreateInferredEventCallback(this, __value => FilterValString2 = __value, FilterValString2));
					__builder3.CloseComponent();
					__builder3.CloseElement();
				}));
				__builder2.CloseComponent();
				__builder2.AddMarkupContent(166, "\r\n\r\n            ");

				__builder2.OpenComponent<GridColumn>(167);
				__builder2.AddAttribute(168, "Field", "DepartmentRolesString");
				__builder2.AddAttribute(169, "Title", (string)L["Departments"]);
				__builder2.AddAttribute(170, "Width", "auto");
				__builder2.AddAttribute(171, "Template", (RenderFragment<object>)((context) => (__builder3) => {
					var a = context as UserDataViewModel;
					__builder3.OpenElement(172, "div");
					__builder3.AddAttribute(173, "class", "grid-cell-ellipsis");
					__builder3.AddAttribute(174, "title", a.DepartmentRolesString);
					__builder3.AddContent(175, a.DepartmentRolesString);
					__builder3.CloseElement();
				}));
				__builder2.AddAttribute(176, "EditorTemplate", (RenderFragment<object>)((context) => (__builder3) => {
					var user = context as UserDataViewModel;
					// Departments.Any() is evaluated twice here. With no departments the
					// placeholder becomes the No_Available_Departments text and the flag passed
					// after the options becomes true; with at least one department the placeholder
					// asks the user to select and the flag is false.
					__Blazor.Brateria.Enterprise.Portal.Pages.AdminGroups.TypeInference.CreatePortalMultiSelect_2(__builder3, 177, 178, (string)(Departments.Any() ? L["PlaceHolder_Select_Departments"] : L["No_Available_Departments"]), 179, PortalOptions.From<string>(Departments), 180, !Departments.Any(), 181, user.DepartmentRoles, 182, RuntimeHelpers.CreateInferredEventCallback(this, __value => user.DepartmentRoles = __value, user.DepartmentRoles));
				}));
				__builder2.AddAttribute(183, "FilterCellTemplate", (RenderFragment<FilterCellTemplateContext>)((context) => (__builder3) => {
					theFilterContext = context;
					__builder3.OpenElement(184, "div");
					__builder3.AddAttribute(185, "style", "flex-grow: 1;");
					__builder3.AddAttribute(186, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => FilterOnEnter(args)));
					__builder3.OpenComponent<EvviviaTextInput>(187);
					__builder3.AddAttribute(188, "UpdateOn", EvviviaUpdateOn.Input);
					__builder3.AddAttribute(189, "Value", FilterValString3);
					__builder3.AddAttribute(190, "ValueChanged", RuntimeHelpers.CreateInferredEventCallback(this, __value => FilterValString3 = __value, FilterValString3));
					__builder3.CloseComponent();
					__builder3.CloseElement();
				}));
				__builder2.CloseComponent();
				__builder2.AddMarkupContent(191, "\r\n\r\n            ");

				__builder2.OpenComponent<GridColumn>(192);
				__builder2.AddAttribute(193, "Field", "AccessLabels");
				__builder2.AddAttribute(194, "Title", (string)L["Access labels"]);
				__builder2.AddAttribute(195, "Width", "auto");
				// The access labels column has no EditorTemplate, so in-cell editing uses the
				// grid's default editor for that field.
				__builder2.AddAttribute(196, "Template", (RenderFragment<object>)((context) => (__builder3) => {
					var a = context as UserDataViewModel;
					__builder3.OpenElement(197, "div");
					__builder3.AddAttribute(198, "class", "grid-cell-ellipsis");
					__builder3.AddAttribute(199, "title", a.AccessLabels);
					__builder3.AddContent(200, a.AccessLabels);
					__builder3.CloseElement();
				}));
				__builder2.AddAttribute(201, "FilterCellTemplate", (RenderFragment<FilterCellTemplateContext>)((context) => (__builder3) => {
					theFilterContext = context;
					__builder3.OpenElement(202, "div");
					__builder3.AddAttribute(203, "style", "flex-grow: 1;");
					__builder3.AddAttribute(204, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => FilterOnEnter(args)));
					__builder3.OpenComponent<EvviviaTextInput>(205);
					__builder3.AddAttribute(206, "UpdateOn", EvviviaUpdateOn.Input);
					__builder3.AddAttribute(207, "Value", FilterValString4);
					__builder3.AddAttribute(208, "ValueChanged", RuntimeHelpers.CreateInferredEventCallback(this, __value => FilterValString4 = __value, FilterValString4));
					__builder3.CloseComponent();
					__builder3.CloseElement();
				}));
				__builder2.CloseComponent();
				__builder2.AddMarkupContent(209, "\r\n\r\n            ");

				__builder2.OpenComponent<GridColumn>(210);
				__builder2.AddAttribute(211, "Field", "IsLocked");
				__builder2.AddAttribute(212, "Title", (string)L["Locked"]);
				__builder2.AddAttribute(213, "Width", "70px");
				// The locked column is marked non-filterable, so it gets no filter cell and needs
				// no filter string.
				__builder2.AddAttribute(214, "Filterable", false);
				__builder2.AddAttribute(215, "Template", (RenderFragment<object>)((context) => (__builder3) => {
					var a = context as UserDataViewModel;
					__builder3.OpenComponent<EvviviaCheckbox>(216);
					__builder3.AddAttribute(217, "Value", a.IsLocked);
					// In display mode the checkbox is disabled; IsLocked can only change through
					// the editor template while the row is being edited.
					__builder3.AddAttribute(218, "Disabled", true);
					__builder3.CloseComponent();
				}));
				__builder2.AddAttribute(219, "EditorTemplate", (RenderFragment<object>)((context) => (__builder3) => {
					var p = context as UserDataViewModel;
					__builder3.OpenComponent<EvviviaCheckbox>(220);
					__builder3.AddAttribute(221, "Value", p.IsLocked);
					// The editor binds directly to the row's IsLocked, so a click changes the row
					// object right away, before any save command runs.
					__builder3.AddAttribute(222, "ValueChanged", RuntimeHelpers.CreateInferredEventCallback(this, __value => p.IsLocked = __value, p.IsLocked));
					__builder3.CloseComponent();
				}));
				__builder2.CloseComponent();

				// The tenant column is added only when HasGlobalAdmin() returns true at render
				// time; other admins neither see nor edit a group's tenant.
				if (HasGlobalAdmin())
				{
					__builder2.OpenComponent<GridColumn>(223);
					__builder2.AddAttribute(224, "Field", "TenantName");
					__builder2.AddAttribute(225, "Title", (string)L["Tenant"]);
					__builder2.AddAttribute(226, "Width", "200px");
					__builder2.AddAttribute(227, "EditorTemplate", (RenderFragment<object>)((context) => (__builder3) => {
						var group = context as UserDataViewModel;
						__builder3.OpenComponent<EvviviaCombobox<string>>(228);
						// The options use each tenant's Name as both value and text, so the row
						// stores the tenant name; with Clearable set to false the combobox cannot
						// be cleared to an empty value.
						__builder3.AddAttribute(229, "Options", PortalOptions.From<Brateria.Enterprise.Common.Structures.Tenants, string>(Tenants, item => item.Name, item => item.Name));
						__builder3.AddAttribute(230, "Clearable", false);
						__builder3.AddAttribute(231, "Value", group.TenantName);
						__builder3.AddAttribute(232, "ValueChanged", RuntimeHelpers.CreateInferredEventCallback(this, __value => group.TenantName = __value, group.TenantName));
						__builder3.CloseComponent();
					}));
					__builder2.AddAttribute(233, "Template", (RenderFragment<object>)((context) => (__builder3) => {
						var a = context as UserDataViewModel;
						__builder3.OpenElement(234, "div");
						__builder3.AddAttribute(235, "class", "grid-cell-ellipsis");
						__builder3.AddAttribute(236, "title", a.TenantName);
						__builder3.AddContent(237, a.TenantName);
						__builder3.CloseElement();
					}));
					__builder2.AddAttribute(238, "FilterCellTemplate", (RenderFragment<FilterCellTemplateContext>)((context) => (__builder3) => {
						theFilterContext = context;
						__builder3.OpenElement(239, "div");
						__builder3.AddAttribute(240, "style", "flex-grow: 1;");
						__builder3.AddAttribute(241, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => FilterOnEnter(args)));
						__builder3.OpenComponent<EvviviaTextInput>(242);
						__builder3.AddAttribute(243, "UpdateOn", EvviviaUpdateOn.Input);
						__builder3.AddAttribute(244, "Value", FilterValString5);
						__builder3.AddAttribute(245, "ValueChanged", RuntimeHelpers.CreateInferredEventCallback(this, __value => FilterValString5 = __value, FilterValString5));
						__builder3.CloseComponent();
						__builder3.CloseElement();
					}));
					__builder2.CloseComponent();
				}

				// The command column holds four buttons. Edit and Delete show outside edit mode,
				// and Cancel and Save set ShowInEdit so they show while a row is being edited.
				// Only Delete has its own OnClick, wired to DeleteHandler. Each icon refers to a
				// symbol in the sprite at the top of the page.
				__builder2.OpenComponent<GridCommandColumn>(246);
				__builder2.AddAttribute(247, "Width", "114px");
				__builder2.AddAttribute(248, "Title", (string)L["Actions"]);
				__builder2.AddAttribute(249, "ChildContent", (RenderFragment<object>)((context) => (__builder3) => {
					__builder3.OpenElement(250, "div");
					__builder3.AddAttribute(251, "style", "display: inline-flex; flex-wrap:nowrap;");

					__builder3.OpenComponent<GridCommandButton>(252);
					__builder3.AddAttribute(253, "Command", "Edit");
					__builder3.AddAttribute(254, "Class", "iconbutton");
					__builder3.AddAttribute(255, "Title", (string)L["Button_Group_Modify"]);
					__builder3.AddAttribute(256, "ChildContent", (RenderFragment)((__builder4) => {
						__builder4.AddMarkupContent(257, "<svg class=\"icon\"><use xlink:href=\"#icon-edit\"></use></svg>");
					}));
					__builder3.CloseComponent();
					__builder3.AddMarkupContent(258, "\r\n                    ");

					__builder3.OpenComponent<GridCommandButton>(259);
					__builder3.AddAttribute(260, "Command", "Cancel");
					__builder3.AddAttribute(261, "Class", "iconbutton");
					__builder3.AddAttribute(262, "ShowInEdit", true);
					__builder3.AddAttribute(263, "Title", (string)L["Button_Group_Discard"]);
					__builder3.AddAttribute(264, "ChildContent", (RenderFragment)((__builder4) => {
						__builder4.AddMarkupContent(265, "<svg class=\"icon\"><use xlink:href=\"#icon-cancel\"></use></svg>");
					}));
					__builder3.CloseComponent();
					__builder3.AddMarkupContent(266, "\r\n                    ");

					__builder3.OpenComponent<GridCommandButton>(267);
					__builder3.AddAttribute(268, "Command", "Delete");
					__builder3.AddAttribute(269, "Class", "iconbutton");
					__builder3.AddAttribute(270, "OnClick", EventCallback.Factory.Create<GridCommandEventArgs>(this, DeleteHandler));
					__builder3.AddAttribute(271, "Title", (string)L["Button_Group_Delete"]);
					__builder3.AddAttribute(272, "ChildContent", (RenderFragment)((__builder4) => {
						__builder4.AddMarkupContent(273, "<svg class=\"icon\"><use xlink:href=\"#icon-delete\"></use></svg>");
					}));
					__builder3.CloseComponent();
					__builder3.AddMarkupContent(274, "\r\n                    ");

					__builder3.OpenComponent<GridCommandButton>(275);
					__builder3.AddAttribute(276, "Command", "Save");
					__builder3.AddAttribute(277, "Class", "iconbutton");
					__builder3.AddAttribute(278, "ShowInEdit", true);
					__builder3.AddAttribute(279, "Title", (string)L["Button_Group_Save"]);
					__builder3.AddAttribute(280, "ChildContent", (RenderFragment)((__builder4) => {
						__builder4.AddMarkupContent(281, "<svg class=\"icon\"><use xlink:href=\"#icon-save\"></use></svg>");
					}));
					__builder3.CloseComponent();

					__builder3.CloseElement();
				}));
				__builder2.CloseComponent();
			}, 282, __value => GridRef = __value);
		}

		if (this != null)
		{
			// The dialog receives this page as its AdminGroupsModel, so it works on the same
			// instance whose Groups, handlers and state the grid above uses.
			__builder.OpenComponent<ImportGroupsDialog>(283);
			__builder.AddAttribute(284, "ViewModel", (AdminGroupsModel)this);
			__builder.CloseComponent();
		}

		__builder.CloseElement();
	}

	/// <summary>
	/// The localizer is typed to AdminRoles, so every key on this page, such as Groups_Title or
	/// Button_Group_Add, resolves against that type's resources; the injector sets it before the
	/// first render.
	/// </summary>
	[Inject]
	private IStringLocalizer<AdminRoles> L { get; set; } = default;
}
