/*
 * Renders a tabbed form of validation items from a BaseFieldsViewModel, building the Blazor render
 * tree in C# rather than from markup. BuildRenderTree opens one tab per entry in
 * FieldsViewModel.Tabs and passes each tab's items to BuildTabContent. That method first checks
 * that every form field has a matching view model in FieldsViewModel.Fields, collecting the names
 * of those that don't in the shared FieldsViewModel.StringBuilder. Items that pass are drawn as
 * labels, buttons, grids, comboboxes, checkboxes, text boxes, grid-laid combiners or collapsible
 * expanders, with BuildExpanderContent and BuildExpanderCombiner handling expanders. The Prepare
 * helpers look up each field's view model and write the tab index and display name onto it during
 * every render.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaDisclosure;
using Brateria.Components.Components.EvviviaTabs;
using Brateria.Components.Styles;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using System.Linq;

namespace Brateria.Enterprise.Portal.Pages.Validation.Components;

[Authorize]
public class FieldsContainer : ComponentBase
{
	[Inject]
	IStringLocalizer<ValidationBatch> L { get; set; }

	/// <summary>
	/// Supplies the tabs, the field view models and the StringBuilder used by the missing-field
	/// checks; rendering also writes to it (selected tab, tab index, display names, combobox
	/// items).
	/// </summary>
	[Parameter]
	public BaseFieldsViewModel FieldsViewModel { get; set; }

	protected override void OnInitialized()
	{
	}

	/// <summary>
	/// InvokeAsync runs StateHasChanged on the renderer's dispatcher, so a caller outside that
	/// context can request a re-render; the returned value is always true.
	/// </summary>
	public async Task<bool> NotifyStateHasChanged()
	{
		await InvokeAsync(StateHasChanged);
		return true;
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Renders nothing while the view model or its tab list is null. An empty tab list still
		// renders an empty EvviviaTabs.
		if (FieldsViewModel?.Tabs == null)
			return;

		builder.OpenComponent<EvviviaTabs>(0);
		builder.AddComponentParameter(1, "PanelRendering", TabPanelRendering.All);
		// Only a tab list with exactly one entry gets the portal-single-tab class; several tabs,
		// or none, pass null.
		builder.AddComponentParameter(2, "Class", FieldsViewModel.Tabs.Count == 1 ? "portal-single-tab" : null);
		builder.AddComponentParameter(3, "AriaLabel", "Validatievelden");
		builder.AddComponentParameter(4, "SelectedIndex", FieldsViewModel.SelectedTabIndex);
		// The callback writes the user's choice back into the view model, so the selection
		// survives re-renders; because this component is the receiver, invoking it also re-renders
		// FieldsContainer.
		builder.AddComponentParameter(5, "SelectedIndexChanged", EventCallback.Factory.Create<int>(this, value => { FieldsViewModel.SelectedTabIndex = value; }));
		builder.AddAttribute(6, "ChildContent", (RenderFragment)(tabsBuilder =>
		{
			foreach (var tab in FieldsViewModel.Tabs)
			{
				FieldsViewModel.StringBuilder.Clear();
				tabsBuilder.OpenComponent<EvviviaTab>(7);
				// Tabs whose name is null, empty or whitespace get the title Velden.
				tabsBuilder.AddComponentParameter(8, "Title", string.IsNullOrWhiteSpace(tab.Name) ? "Velden" : tab.Name);
				// The fragment runs later, but foreach gives each iteration its own tab variable,
				// so each panel captures and renders its own tab.
				tabsBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(tabBuilder => BuildTabContent(tabBuilder, tab)));
				tabsBuilder.CloseComponent();
			}
		}));
		builder.CloseComponent();
	}

	/// <summary>
	/// Renders one tab's items in order inside a portal-validation-sections div. Before drawing an
	/// item it checks that item, and for expanders and combiners their direct children, for form
	/// fields with no view model; this pass is what keeps the First call in FindFieldViewModel from
	/// throwing, since BuildExpanderContent does no check of its own.
	/// </summary>
	private void BuildTabContent(RenderTreeBuilder builder, ValidationFormTab tab)
	{
		// The tab content renders after the tab loop, so the shared list is emptied again here
		// before this tab's items are checked.
		FieldsViewModel.StringBuilder.Clear();
		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "class", "portal-validation-sections");
		foreach (var item in tab.Items)
		{
			// IndexOf returns the first position of this tab in Tabs; the value is the same for
			// every item of the tab and is written onto each prepared field view model.
			var tabIndex = FieldsViewModel.Tabs.IndexOf(tab);

			// A field item with no view model only adds its name and moves on, so nothing is drawn
			// for it; the name appears in the message of a later item of the same tab, if one
			// follows.
			if (IsFieldMissing(item))
			{
				FieldsViewModel.StringBuilder.AppendLine(item.Name);
				continue;
			}

			// Only the expander's direct children and the children of its combiners are checked,
			// one level deep, which is as far as BuildExpanderContent and BuildExpanderCombiner
			// render.
			if (item is ValidationFormExpander expanderToCheck)
			{
				foreach (var child in expanderToCheck.Items)
				{
					if (IsFieldMissing(child))
						FieldsViewModel.StringBuilder.AppendLine(child.Name);
					else if (child is ValidationFormCombiner childCombiner)
						AppendMissingCombinerFields(childCombiner);
				}
			}

			if (item is ValidationFormCombiner combinerToCheck)
				AppendMissingCombinerFields(combinerToCheck);

			// The builder is cleared only at the start of the tab, so once any name is collected
			// this item and every later item in the tab show the message with all names gathered
			// so far instead of their own content. Example: items A (missing), B and C give no
			// output for A and the message listing A for both B and C.
			if (FieldsViewModel.StringBuilder.Length != 0)
			{
				builder.OpenElement(150, "div");
				builder.AddContent(151, L["Message_MissingFields"].Value);
				builder.AddContent(152, " ");
				// Names were added with AppendLine and so are separated by newlines, which HTML
				// text collapses into spaces unless styling keeps them.
				builder.AddContent(153, FieldsViewModel.StringBuilder.ToString());
				builder.CloseElement();
				continue;
			}

			// Item types are tested in this order and the first match wins; an item of any type
			// not listed renders nothing.
			if (item is ValidationFormLabel label)
			{
				builder.OpenElement(12, "div");
				builder.AddAttribute(13, "class", "label");
				builder.AddContent(14, label.Text);
				builder.CloseElement();
			}
			else if (item is ValidationFormButton button)
			{
				builder.OpenComponent<ValidationButton>(15);
				builder.AddComponentParameter(16, "Parent", FieldsViewModel);
				builder.AddComponentParameter(17, "Btn", button);
				builder.AddComponentParameter(18, "AddMargins", true);
				builder.CloseComponent();
			}
			else if (item is ValidationFormLookupButton lookupButton)
			{
				builder.OpenComponent<ValidationButtonDb>(19);
				builder.AddComponentParameter(20, "Parent", FieldsViewModel);
				builder.AddComponentParameter(21, "Btn", lookupButton);
				builder.AddComponentParameter(22, "AddMargins", true);
				builder.CloseComponent();
			}
			else if (item is ValidationFormTable table)
			{
				builder.OpenComponent<ValidationGrid>(23);
				// Every table gets the first FieldTableViewModel in Fields, whichever table it is;
				// First throws InvalidOperationException if Fields holds none.
				builder.AddComponentParameter(24, "Field", FindTableViewModel());
				builder.AddComponentParameter(25, "Table", table);
				builder.AddComponentParameter(26, "Parent", FieldsViewModel);
				builder.CloseComponent();
			}
			else if (item is ValidationFormField field)
			{
				// Only these three field kinds are drawn; any other ValidationFormField subtype
				// falls through with no output.
				if (field is ValidationFormCombobox combobox)
				{
					var comboboxViewModel = PrepareCombobox(combobox, tabIndex);
					builder.OpenComponent<ValidationCombobox>(27);
					builder.AddComponentParameter(28, "Field", comboboxViewModel);
					builder.AddComponentParameter(29, "FieldsVm", FieldsViewModel);
					// Comboboxes are always right aligned, while checkboxes and text boxes pass
					// their item's HorizontalContentAlignment as text.
					builder.AddComponentParameter(30, "TextAlignment", "right");
					builder.AddComponentParameter(31, "Label", combobox.LabelText);
					builder.AddComponentParameter(32, "AddMargins", true);
					builder.CloseComponent();
				}
				else if (field is ValidationFormCheckbox checkbox)
				{
					var checkboxViewModel = PrepareCheckbox(checkbox, tabIndex);
					builder.OpenComponent<ValidationCheckBox>(33);
					builder.AddComponentParameter(34, "Field", checkboxViewModel);
					builder.AddComponentParameter(35, "FieldsVm", FieldsViewModel);
					builder.AddComponentParameter(36, "Label", checkbox.LabelText);
					builder.AddComponentParameter(37, "TextAlignment", checkbox.HorizontalContentAlignment.ToString());
					// At tab level the top-margin class depends only on whether the checkbox
					// itself has no label.
					builder.AddComponentParameter(38, "Class", !checkbox.HasLabel ? "btncomptopmargin" : "");
					builder.CloseComponent();
				}
				else if (field is ValidationFormTextBox textBox)
				{
					var textboxViewModel = PrepareTextbox(textBox, tabIndex);
					builder.OpenComponent<ValidationTextBox>(39);
					builder.AddComponentParameter(40, "Field", textboxViewModel);
					builder.AddComponentParameter(41, "FieldsVm", FieldsViewModel);
					builder.AddComponentParameter(42, "Label", textBox.LabelText);
					builder.AddComponentParameter(43, "TextAlignment", textBox.HorizontalContentAlignment.ToString());
					builder.AddComponentParameter(44, "AddMargins", true);
					builder.CloseComponent();
				}
			}
			else if (item is ValidationFormCombiner combiner)
			{
				BuildCombiner(builder, combiner, tabIndex);
			}
			else if (item is ValidationFormExpander expander)
			{
				builder.OpenComponent<EvviviaDisclosure>(81);
				builder.AddComponentParameter(82, "Title", expander.Header);
				builder.AddComponentParameter(83, "Open", expander.IsExpanded);
				// Open is bound two-way to expander.IsExpanded, so the open state lives on the
				// form item and survives re-renders.
				builder.AddComponentParameter(84, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => { expander.IsExpanded = value; }));
				builder.AddAttribute(85, "ChildContent", (RenderFragment)(expanderBuilder => BuildExpanderContent(expanderBuilder, expander, tabIndex)));
				builder.CloseComponent();
			}
		}
		builder.CloseElement();
	}

	/// <summary>
	/// Lays a combiner's items out as CSS grid columns sized by GetGridColumns; a combiner or
	/// expander nested inside is not drawn. hasLabels is true when any field child has label text,
	/// and it decides which children get the btncomptopmargin class.
	/// </summary>
	private void BuildCombiner(RenderTreeBuilder builder, ValidationFormCombiner combiner, int tabIndex)
	{
		var columns = GetGridColumns(combiner);
		var hasLabels = HasLabels(combiner);

		builder.OpenElement(45, "div");
		builder.AddAttribute(46, "class", "grid-container-comb fieldcontainermargins");
		// Example: ColWidths "2;1;1" on three items gives the style " grid-template-columns: 2fr
		// 1fr 1fr;".
		builder.AddAttribute(47, "style", " grid-template-columns: " + columns + ";");
		foreach (var item in combiner.Items)
		{
			if (item is ValidationFormLabel label)
			{
				builder.OpenElement(48, "div");
				builder.AddAttribute(49, "class", "label");
				builder.AddContent(50, label.Text);
				builder.CloseElement();
			}
			else if (item is ValidationFormButton button)
			{
				builder.OpenComponent<ValidationButton>(51);
				builder.AddComponentParameter(52, "Parent", FieldsViewModel);
				builder.AddComponentParameter(53, "Btn", button);
				// Buttons get the top-margin class whenever any sibling field has a label.
				builder.AddComponentParameter(54, "Class", hasLabels ? "btncomptopmargin" : "");
				builder.CloseComponent();
			}
			else if (item is ValidationFormLookupButton lookupButton)
			{
				builder.OpenComponent<ValidationButtonDb>(55);
				builder.AddComponentParameter(56, "Parent", FieldsViewModel);
				builder.AddComponentParameter(57, "Btn", lookupButton);
				builder.AddComponentParameter(58, "Class", hasLabels ? "btncomptopmargin" : "");
				builder.CloseComponent();
			}
			else if (item is ValidationFormTable table)
			{
				builder.OpenComponent<ValidationGrid>(59);
				builder.AddComponentParameter(60, "Field", FindTableViewModel());
				builder.AddComponentParameter(61, "Table", table);
				builder.AddComponentParameter(62, "Parent", FieldsViewModel);
				builder.CloseComponent();
			}
			else if (item is ValidationFormField field)
			{
				if (field is ValidationFormCombobox combobox)
				{
					var comboboxViewModel = PrepareCombobox(combobox, tabIndex);
					builder.OpenComponent<ValidationCombobox>(63);
					builder.AddComponentParameter(64, "Field", comboboxViewModel);
					builder.AddComponentParameter(65, "FieldsVm", FieldsViewModel);
					builder.AddComponentParameter(66, "TextAlignment", "right");
					builder.AddComponentParameter(67, "Label", combobox.LabelText);
					// Comboboxes and text boxes get the class only when a sibling is labelled and
					// they are not; checkboxes get it whenever they have no label, whatever their
					// siblings.
					builder.AddComponentParameter(68, "Class", hasLabels && !combobox.HasLabel ? "btncomptopmargin" : "");
					builder.CloseComponent();
				}
				else if (field is ValidationFormCheckbox checkbox)
				{
					var checkboxViewModel = PrepareCheckbox(checkbox, tabIndex);
					builder.OpenComponent<ValidationCheckBox>(69);
					builder.AddComponentParameter(70, "Field", checkboxViewModel);
					builder.AddComponentParameter(71, "FieldsVm", FieldsViewModel);
					builder.AddComponentParameter(72, "Label", checkbox.LabelText);
					builder.AddComponentParameter(73, "TextAlignment", checkbox.HorizontalContentAlignment.ToString());
					builder.AddComponentParameter(74, "Class", !checkbox.HasLabel ? "btncomptopmargin" : "");
					builder.CloseComponent();
				}
				else if (field is ValidationFormTextBox textBox)
				{
					var textboxViewModel = PrepareTextbox(textBox, tabIndex);
					builder.OpenComponent<ValidationTextBox>(75);
					builder.AddComponentParameter(76, "Field", textboxViewModel);
					builder.AddComponentParameter(77, "FieldsVm", FieldsViewModel);
					builder.AddComponentParameter(78, "Label", textBox.LabelText);
					builder.AddComponentParameter(79, "TextAlignment", textBox.HorizontalContentAlignment.ToString());
					builder.AddComponentParameter(80, "Class", hasLabels && !textBox.HasLabel ? "btncomptopmargin" : "");
					builder.CloseComponent();
				}
			}
		}
		builder.CloseElement();
	}

	/// <summary>
	/// Draws an expander's items when the disclosure renders its content. It follows the tab-level
	/// branches without AddMargins or missing-field checks, relying on BuildTabContent having
	/// checked these children already; a nested expander renders nothing, and combiners go to
	/// BuildExpanderCombiner.
	/// </summary>
	private void BuildExpanderContent(RenderTreeBuilder builder, ValidationFormExpander expander, int tabIndex)
	{
		foreach (var item in expander.Items)
		{
			if (item is ValidationFormLabel label)
			{
				builder.OpenElement(86, "div");
				builder.AddAttribute(87, "class", "label");
				builder.AddContent(88, label.Text);
				builder.CloseElement();
			}
			else if (item is ValidationFormButton button)
			{
				builder.OpenComponent<ValidationButton>(89);
				builder.AddComponentParameter(90, "Parent", FieldsViewModel);
				builder.AddComponentParameter(91, "Btn", button);
				builder.CloseComponent();
			}
			else if (item is ValidationFormLookupButton lookupButton)
			{
				builder.OpenComponent<ValidationButtonDb>(92);
				builder.AddComponentParameter(93, "Parent", FieldsViewModel);
				builder.AddComponentParameter(94, "Btn", lookupButton);
				builder.CloseComponent();
			}
			else if (item is ValidationFormTable table)
			{
				builder.OpenComponent<ValidationGrid>(95);
				builder.AddComponentParameter(96, "Field", FindTableViewModel());
				builder.AddComponentParameter(97, "Table", table);
				builder.AddComponentParameter(98, "Parent", FieldsViewModel);
				builder.CloseComponent();
			}
			else if (item is ValidationFormField field)
			{
				if (field is ValidationFormCombobox combobox)
				{
					var comboboxViewModel = PrepareCombobox(combobox, tabIndex);
					builder.OpenComponent<ValidationCombobox>(99);
					builder.AddComponentParameter(100, "Field", comboboxViewModel);
					builder.AddComponentParameter(101, "FieldsVm", FieldsViewModel);
					builder.AddComponentParameter(102, "TextAlignment", "right");
					builder.AddComponentParameter(103, "Label", combobox.LabelText);
					builder.CloseComponent();
				}
				else if (field is ValidationFormCheckbox checkbox)
				{
					var checkboxViewModel = PrepareCheckbox(checkbox, tabIndex);
					builder.OpenComponent<ValidationCheckBox>(104);
					builder.AddComponentParameter(105, "Field", checkboxViewModel);
					builder.AddComponentParameter(106, "FieldsVm", FieldsViewModel);
					builder.AddComponentParameter(107, "Label", checkbox.LabelText);
					builder.AddComponentParameter(108, "TextAlignment", checkbox.HorizontalContentAlignment.ToString());
					builder.AddComponentParameter(109, "Class", !checkbox.HasLabel ? "btncomptopmargin" : "");
					builder.CloseComponent();
				}
				else if (field is ValidationFormTextBox textBox)
				{
					var textboxViewModel = PrepareTextbox(textBox, tabIndex);
					builder.OpenComponent<ValidationTextBox>(110);
					builder.AddComponentParameter(111, "Field", textboxViewModel);
					builder.AddComponentParameter(112, "FieldsVm", FieldsViewModel);
					builder.AddComponentParameter(113, "Label", textBox.LabelText);
					builder.AddComponentParameter(114, "TextAlignment", textBox.HorizontalContentAlignment.ToString());
					builder.CloseComponent();
				}
			}
			else if (item is ValidationFormCombiner combiner)
			{
				BuildExpanderCombiner(builder, combiner, tabIndex);
			}
		}
	}

	/// <summary>
	/// Same grid layout as BuildCombiner but without the fieldcontainermargins class. Plain buttons
	/// get no class here, while lookup buttons, comboboxes, checkboxes and text boxes follow the
	/// hasLabels rules; unlike in BuildCombiner, a checkbox also needs a labelled sibling to get
	/// the class.
	/// </summary>
	private void BuildExpanderCombiner(RenderTreeBuilder builder, ValidationFormCombiner combiner, int tabIndex)
	{
		var columns = GetGridColumns(combiner);
		var hasLabels = HasLabels(combiner);

		builder.OpenElement(115, "div");
		builder.AddAttribute(116, "class", "grid-container-comb");
		builder.AddAttribute(117, "style", " grid-template-columns: " + columns + ";");
		foreach (var item in combiner.Items)
		{
			if (item is ValidationFormLabel label)
			{
				builder.OpenElement(118, "div");
				builder.AddAttribute(119, "class", "label");
				builder.AddContent(120, label.Text);
				builder.CloseElement();
			}
			else if (item is ValidationFormButton button)
			{
				builder.OpenComponent<ValidationButton>(121);
				builder.AddComponentParameter(122, "Parent", FieldsViewModel);
				builder.AddComponentParameter(123, "Btn", button);
				builder.CloseComponent();
			}
			else if (item is ValidationFormLookupButton lookupButton)
			{
				builder.OpenComponent<ValidationButtonDb>(124);
				builder.AddComponentParameter(125, "Parent", FieldsViewModel);
				builder.AddComponentParameter(126, "Btn", lookupButton);
				builder.AddComponentParameter(127, "Class", hasLabels ? "btncomptopmargin" : "");
				builder.CloseComponent();
			}
			else if (item is ValidationFormTable table)
			{
				builder.OpenComponent<ValidationGrid>(128);
				builder.AddComponentParameter(129, "Field", FindTableViewModel());
				builder.AddComponentParameter(130, "Table", table);
				builder.AddComponentParameter(131, "Parent", FieldsViewModel);
				builder.CloseComponent();
			}
			else if (item is ValidationFormField field)
			{
				if (field is ValidationFormCombobox combobox)
				{
					var comboboxViewModel = PrepareCombobox(combobox, tabIndex);
					builder.OpenComponent<ValidationCombobox>(132);
					builder.AddComponentParameter(133, "Field", comboboxViewModel);
					builder.AddComponentParameter(134, "FieldsVm", FieldsViewModel);
					builder.AddComponentParameter(135, "TextAlignment", "right");
					builder.AddComponentParameter(136, "Label", combobox.LabelText);
					builder.AddComponentParameter(137, "Class", hasLabels && !combobox.HasLabel ? "btncomptopmargin" : "");
					builder.CloseComponent();
				}
				else if (field is ValidationFormCheckbox checkbox)
				{
					var checkboxViewModel = PrepareCheckbox(checkbox, tabIndex);
					builder.OpenComponent<ValidationCheckBox>(138);
					builder.AddComponentParameter(139, "Field", checkboxViewModel);
					builder.AddComponentParameter(140, "FieldsVm", FieldsViewModel);
					builder.AddComponentParameter(141, "Label", checkbox.LabelText);
					builder.AddComponentParameter(142, "TextAlignment", checkbox.HorizontalContentAlignment.ToString());
					builder.AddComponentParameter(143, "Class", hasLabels && !checkbox.HasLabel ? "btncomptopmargin" : "");
					builder.CloseComponent();
				}
				else if (field is ValidationFormTextBox textBox)
				{
					var textboxViewModel = PrepareTextbox(textBox, tabIndex);
					builder.OpenComponent<ValidationTextBox>(144);
					builder.AddComponentParameter(145, "Field", textboxViewModel);
					builder.AddComponentParameter(146, "FieldsVm", FieldsViewModel);
					builder.AddComponentParameter(147, "Label", textBox.LabelText);
					builder.AddComponentParameter(148, "TextAlignment", textBox.HorizontalContentAlignment.ToString());
					builder.AddComponentParameter(149, "Class", hasLabels && !textBox.HasLabel ? "btncomptopmargin" : "");
					builder.CloseComponent();
				}
			}
		}
		builder.CloseElement();
	}

	/// <summary>
	/// Adds, one per line, the name of each direct child of the combiner that is a field without a
	/// view model; deeper levels are not searched.
	/// </summary>
	private void AppendMissingCombinerFields(ValidationFormCombiner combiner)
	{
		foreach (var child in combiner.Items)
		{
			if (IsFieldMissing(child))
				FieldsViewModel.StringBuilder.AppendLine(child.Name);
		}
	}

	/// <summary>
	/// Only ValidationFormField items can count as missing; any other item passes. A field is
	/// missing when no non-table view model in Fields has a Field.Name equal to its Name.
	/// </summary>
	private bool IsFieldMissing(ValidationFormBaseItem item)
	{
		return item is ValidationFormField && !FieldsViewModel.Fields.Any(p => IsViewModelFor(p, item));
	}

	private static bool IsViewModelFor(FieldBaseViewModel viewModel, ValidationFormBaseItem item)
	{
		// Table view models are excluded, so a table never stands in for a field. string.Equals
		// here is ordinal and case-sensitive, so "Amount" does not match "amount", and a null item
		// name matches nothing.
		return viewModel is not FieldTableViewModel && viewModel.Field.Name.Equals(item.Name);
	}

	private FieldBaseViewModel FindFieldViewModel(ValidationFormBaseItem item)
	{
		// First throws InvalidOperationException when nothing matches, so callers rely on
		// IsFieldMissing having passed for this item; with duplicate names the first matching view
		// model wins.
		return FieldsViewModel.Fields.First(p => IsViewModelFor(p, item));
	}

	private FieldTableViewModel FindTableViewModel()
	{
		// Returns the first table view model in Fields; First throws if there is none.
		return FieldsViewModel.Fields.First(p => p is FieldTableViewModel) as FieldTableViewModel;
	}

	private FieldComboboxViewModel PrepareCombobox(ValidationFormCombobox combobox, int tabIndex)
	{
		// If the matching view model is not a FieldComboboxViewModel, the as cast yields null and
		// the next line throws NullReferenceException.
		var viewModel = FindFieldViewModel(combobox) as FieldComboboxViewModel;
		viewModel.TabIndex = tabIndex;
		viewModel.DisplayName = combobox.LabelText;
		// An empty item list is filled with three entries built from the field name, for example
		// Country value 1, Country value 2 and Country value 3 for a combobox named Country. They
		// go into the view model's own list, so later renders find it non-empty and add nothing
		// more.
		if (!viewModel.Items.Any())
		{
			viewModel.Items.Add(new ValidationListItem(combobox.Name + " value 1"));
			viewModel.Items.Add(new ValidationListItem(combobox.Name + " value 2"));
			viewModel.Items.Add(new ValidationListItem(combobox.Name + " value 3"));
		}
		return viewModel;
	}

	private FieldCheckboxViewModel PrepareCheckbox(ValidationFormCheckbox checkbox, int tabIndex)
	{
		// As in PrepareCombobox, TabIndex and DisplayName are overwritten on the view model at
		// each render, and a view model of another type gives null and a NullReferenceException.
		var viewModel = FindFieldViewModel(checkbox) as FieldCheckboxViewModel;
		viewModel.TabIndex = tabIndex;
		viewModel.DisplayName = checkbox.LabelText;
		return viewModel;
	}

	private FieldTextboxViewModel PrepareTextbox(ValidationFormTextBox textBox, int tabIndex)
	{
		// Same lookup and writes as PrepareCheckbox, for text boxes.
		var viewModel = FindFieldViewModel(textBox) as FieldTextboxViewModel;
		viewModel.TabIndex = tabIndex;
		viewModel.DisplayName = textBox.LabelText;
		return viewModel;
	}

	private static string GetGridColumns(ValidationFormCombiner combiner)
	{
		// Widths are used only when their count equals the item count; otherwise every item gets
		// 1fr. Example: "2;1" with three items gives "1fr 1fr 1fr". Each width text is copied
		// unchanged in front of fr.
		var widths = combiner.ColWidths.Split(';');
		var columns = "";
		if (widths.Length == combiner.Items.Count)
		{
			foreach (var width in widths)
				columns = columns + " " + width + "fr";
		}
		else
		{
			for (int i = 0; i < combiner.Items.Count; i++)
				columns += " 1fr";
		}
		// Trim drops the space that the concatenation puts before the first column.
		return columns.Trim();
	}

	private static bool HasLabels(ValidationFormCombiner combiner)
	{
		// Counts only ValidationFormField children whose LabelText is not null, empty or
		// whitespace.
		return combiner.Items.Any(p => p is ValidationFormField field && !string.IsNullOrWhiteSpace(field.LabelText));
	}
}
