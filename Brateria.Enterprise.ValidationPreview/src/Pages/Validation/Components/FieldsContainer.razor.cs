/*
 * Renders a preview of a validation form as a Blazor component, built by hand on a
 * RenderTreeBuilder: a style block, then a MatTabGroup whose tabs each hold an accordion of form
 * items. BuildRenderTree hands off to RenderTabs, RenderAccordion and RenderSelectedTabItems
 * through render fragments. RenderSelectedTabItems dispatches on item type and passes combiners to
 * the grid renderers and expanders to RenderExpanderPanel and RenderExpanderItems. All state lives
 * on the FieldsViewModel parameter: Tabs and SelectedTabIndex choose what shows, Fields supplies
 * the per-control view models looked up by field name, and StringBuilder collects the names of
 * fields that have no view model, which replaces items with a missing-fields message. Rendering
 * also writes TabIndex and DisplayName onto those view models and seeds empty combobox lists.
 */
using MatBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ValidationPreview.Data;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using System.Linq;
using System.Threading.Tasks;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    /// <summary>
    /// Builds all of its output in BuildRenderTree. The constant sequence numbers passed to the
    /// builder identify each frame for Blazor's diff, so a call site keeps its number across
    /// renders and every loop pass reuses the same numbers.
    /// </summary>
    public class FieldsContainer : ComponentBase
    {
        /// <summary>
        /// CSS class added to controls that need extra top margin: checkboxes without their own
        /// label, and, inside combiners, buttons and unlabelled fields that sit beside a labelled
        /// field.
        /// </summary>
        private const string TopMarginClass = "btncomptopmargin";

        /// <summary>
        /// Supplied by the parent and read on every render. Only BuildRenderTree checks it and its
        /// Tabs for null; every helper below assumes both are set.
        /// </summary>
        [Parameter]
        public BaseFieldsViewModel FieldsViewModel { get; set; }

        /// <summary>
        /// Lets outside code request a re-render. InvokeAsync runs StateHasChanged on the
        /// renderer's dispatcher, so the call works from any thread, and the method returns true
        /// once that has finished.
        /// </summary>
        public async Task<bool> NotifyStateHasChanged()
        {
            await InvokeAsync(StateHasChanged);
            return true;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The style block is emitted before the null check, so it renders even when there are
            // no tabs. With exactly one tab, the tab underline indicator gets opacity 0, and
            // otherwise 1. The mattabhidden rule hides tabs that RenderTabs gives that class.
            builder.OpenElement(0, "style");
            builder.AddMarkupContent(1, "\r\n    .mdc-tab-indicator__content--underline {\r\n        opacity: ");
            // The null-conditional checks keep this line working when FieldsViewModel or Tabs is
            // null, and in that case opacity is 1.
            builder.AddContent(2, FieldsViewModel?.Tabs != null && FieldsViewModel.Tabs.Count == 1 ? "0 !important" : "1");
            builder.AddMarkupContent(3, ";\r\n    }\r\n\r\n     .mattabhidden\r\n    {\r\n        display: none;\r\n    }\r\n");
            builder.CloseElement();

            // Without a view model or tabs, nothing beyond the style block renders.
            if (FieldsViewModel?.Tabs == null)
            {
                return;
            }

            builder.OpenComponent<MatTabGroup>(4);
            // A single tab hides the header entirely, which matches the hidden underline set in
            // the style block.
            builder.AddComponentParameter(5, "HideTabHeader", FieldsViewModel.Tabs.Count == 1);
            builder.AddComponentParameter(6, "ActiveIndex", FieldsViewModel.SelectedTabIndex);
            // Two-way binding: when the user switches tabs, the new index is written back to
            // SelectedTabIndex, which RenderSelectedTabItems reads to pick the items to show.
            builder.AddComponentParameter(7, "ActiveIndexChanged", EventCallback.Factory.Create<int>(this, value => FieldsViewModel.SelectedTabIndex = value));
            // Tab content is passed as a render fragment, so RenderTabs runs when MatTabGroup
            // renders its child content, not inline here.
            builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderTabs);
            builder.CloseComponent();
        }

        /// <summary>
        /// Emits one MatTab per entry in Tabs, in order. Every tab gets the same RenderAccordion
        /// fragment, which shows the items of the tab at SelectedTabIndex rather than those of the
        /// tab in the loop.
        /// </summary>
        private void RenderTabs(RenderTreeBuilder builder)
        {
            foreach (ValidationFormTab tab in FieldsViewModel.Tabs)
            {
                // Empties the shared missing-field buffer for each tab. RenderSelectedTabItems
                // appends to it and does not clear it between items.
                FieldsViewModel.StringBuilder.Clear();
                builder.OpenComponent<MatTab>(9);
                builder.AddComponentParameter(10, "Label", tab.Name);
                // Tabs whose name is blank or whitespace get mattabhidden, which the style block
                // sets to display: none.
                builder.AddComponentParameter(11, "Class", string.IsNullOrWhiteSpace(tab.Name) ? "mattabhidden" : "");
                builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderAccordion);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Wraps the selected tab's items in an accordion. Multi lets several expansion panels stay
        /// open at once.
        /// </summary>
        private void RenderAccordion(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MatAccordion>(13);
            builder.AddComponentParameter(14, "Multi", true);
            builder.AddAttribute(15, "ChildContent", (RenderFragment)RenderSelectedTabItems);
            builder.CloseComponent();
        }

        /// <summary>
        /// Each item goes through two phases. First, every field it holds directly, or through a
        /// direct combiner, is checked for a view model in Fields. Then, only if the buffer is
        /// still empty, the item is rendered by its type. Labels, buttons, lookup buttons, tables,
        /// comboboxes, checkboxes, text boxes, combiners and expanders are handled; any other type
        /// renders nothing.
        /// </summary>
        private void RenderSelectedTabItems(RenderTreeBuilder builder)
        {
            foreach (ValidationFormBaseItem item in FieldsViewModel.Tabs[FieldsViewModel.SelectedTabIndex].Items)
            {
                // Captured per item so it can be stamped onto each field view model and carried
                // into the expander lambdas.
                int tabIndex = FieldsViewModel.SelectedTabIndex;

                // A top-level field with no view model is only recorded, not rendered. continue
                // leaves its name in the buffer and skips the rest of this pass, including the
                // missing-fields check below.
                if (item is ValidationFormField && !HasFieldViewModel(item.Name))
                {
                    FieldsViewModel.StringBuilder.AppendLine(item.Name);
                    continue;
                }

                // Expanders are checked one level deep: their direct fields, plus the fields
                // inside direct combiner children. Expander children of an expander are not
                // inspected.
                if (item is ValidationFormExpander checkedExpander)
                {
                    foreach (ValidationFormBaseItem child in checkedExpander.Items)
                    {
                        if (child is ValidationFormField && !HasFieldViewModel(child.Name))
                        {
                            FieldsViewModel.StringBuilder.AppendLine(child.Name);
                        }
                        else if (child is ValidationFormCombiner childCombiner)
                        {
                            AppendMissingCombinerFields(childCombiner);
                        }
                    }
                }

                // Combiner children are checked through the same helper, which inspects only the
                // combiner's direct field children.
                if (item is ValidationFormCombiner checkedCombiner)
                {
                    AppendMissingCombinerFields(checkedCombiner);
                }

                // Any recorded name replaces this item with a plain text block listing the names,
                // one per AppendLine. The buffer is not cleared inside this loop, so once it is
                // non-empty, this item and every later item in the tab take this branch with the
                // accumulated names.
                if (FieldsViewModel.StringBuilder.Length != 0)
                {
                    builder.OpenElement(165, "div");
                    builder.AddContent(166, "Missing fields: ");
                    builder.AddContent(167, FieldsViewModel.StringBuilder.ToString());
                    builder.CloseElement();
                    continue;
                }

                // Type dispatch for an item whose fields all have view models. At tab level,
                // buttons, lookup buttons and text boxes get AddMargins; the same controls inside
                // expanders do not.
                if (item is ValidationFormLabel label)
                {
                    builder.OpenElement(16, "div");
                    builder.AddAttribute(17, "class", "label");
                    builder.AddContent(18, label.Text);
                    builder.CloseElement();
                }
                else if (item is ValidationFormButton button)
                {
                    builder.OpenComponent<ValidationButton>(19);
                    builder.AddComponentParameter(20, "Parent", FieldsViewModel);
                    builder.AddComponentParameter(21, "Btn", button);
                    builder.AddComponentParameter(22, "AddMargins", true);
                    builder.CloseComponent();
                }
                else if (item is ValidationFormLookupButton lookupButton)
                {
                    builder.OpenComponent<ValidationButtonDb>(23);
                    builder.AddComponentParameter(24, "Parent", FieldsViewModel);
                    builder.AddComponentParameter(25, "Btn", lookupButton);
                    builder.AddComponentParameter(26, "AddMargins", true);
                    builder.CloseComponent();
                }
                else if (item is ValidationFormTable table)
                {
                    // FindTableViewModel returns the first table view model in Fields whatever
                    // table this is, so every table item binds to that same view model.
                    builder.OpenComponent<ValidationGrid>(27);
                    builder.AddComponentParameter(28, "Field", FindTableViewModel());
                    builder.AddComponentParameter(29, "Table", table);
                    builder.AddComponentParameter(30, "Parent", FieldsViewModel);
                    builder.CloseComponent();
                }
                else if (item is ValidationFormField field)
                {
                    if (field is ValidationFormCombobox combobox)
                    {
                        // FindFieldViewModel matches by name. The earlier HasFieldViewModel check
                        // guarantees a match exists, but the cast yields null if the matching
                        // entry is not a FieldComboboxViewModel.
                        FieldComboboxViewModel comboboxViewModel = FindFieldViewModel<FieldComboboxViewModel>(combobox.Name);
                        // Each render writes TabIndex and DisplayName onto the view model, so
                        // these reflect the last render that showed the field.
                        comboboxViewModel.TabIndex = tabIndex;
                        comboboxViewModel.DisplayName = field.LabelText;
                        // Seeds placeholder options only while the list is empty, so repeated
                        // renders add nothing more. For example, a combobox named Status gets
                        // Status value 1, Status value 2 and Status value 3.
                        AddSampleItems(comboboxViewModel, combobox.Name);
                        builder.OpenComponent<ValidationCombobox>(31);
                        builder.AddComponentParameter(32, "Field", comboboxViewModel);
                        builder.AddComponentParameter(33, "FieldsVm", FieldsViewModel);
                        // Comboboxes are always right-aligned, while checkboxes and text boxes
                        // take their model's HorizontalContentAlignment.
                        builder.AddComponentParameter(34, "TextAlignment", "right");
                        builder.AddComponentParameter(35, "Label", combobox.LabelText);
                        builder.AddComponentParameter(36, "AddMargins", true);
                        builder.CloseComponent();
                    }
                    else if (field is ValidationFormCheckbox checkbox)
                    {
                        FieldCheckboxViewModel checkboxViewModel = FindFieldViewModel<FieldCheckboxViewModel>(checkbox.Name);
                        checkboxViewModel.TabIndex = tabIndex;
                        checkboxViewModel.DisplayName = field.LabelText;
                        builder.OpenComponent<ValidationCheckBox>(37);
                        builder.AddComponentParameter(38, "Field", checkboxViewModel);
                        builder.AddComponentParameter(39, "FieldsVm", FieldsViewModel);
                        builder.AddComponentParameter(40, "Label", checkbox.LabelText);
                        builder.AddComponentParameter(41, "TextAlignment", checkbox.HorizontalContentAlignment.ToString());
                        // A checkbox without its own label gets the top margin class, even outside
                        // a combiner.
                        builder.AddComponentParameter(42, "Class", !checkbox.HasLabel ? TopMarginClass : "");
                        builder.CloseComponent();
                    }
                    else if (field is ValidationFormTextBox textBox)
                    {
                        FieldTextboxViewModel textboxViewModel = FindFieldViewModel<FieldTextboxViewModel>(textBox.Name);
                        textboxViewModel.TabIndex = tabIndex;
                        textboxViewModel.DisplayName = field.LabelText;
                        builder.OpenComponent<ValidationTextBox>(43);
                        builder.AddComponentParameter(44, "Field", textboxViewModel);
                        builder.AddComponentParameter(45, "FieldsVm", FieldsViewModel);
                        builder.AddComponentParameter(46, "Label", textBox.LabelText);
                        builder.AddComponentParameter(47, "TextAlignment", textBox.HorizontalContentAlignment.ToString());
                        builder.AddComponentParameter(48, "AddMargins", true);
                        builder.CloseComponent();
                    }
                }
                else if (item is ValidationFormCombiner combiner)
                {
                    // Tab-level combiners use RenderTabCombiner, whose grid also carries
                    // fieldcontainermargins; combiners inside expanders use RenderExpanderCombiner
                    // instead.
                    RenderTabCombiner(builder, combiner, tabIndex);
                }
                else if (item is ValidationFormExpander expander)
                {
                    // The panel starts in the model's IsExpanded state. The lambda captures this
                    // iteration's expander and tabIndex, so the panel body renders them when
                    // MatExpansionPanel asks for its content.
                    builder.OpenComponent<MatExpansionPanel>(85);
                    builder.AddComponentParameter(86, "Expanded", expander.IsExpanded);
                    builder.AddComponentParameter(87, "Style", "margin: 0px;");
                    builder.AddAttribute(88, "ChildContent", (RenderFragment)(panelBuilder => RenderExpanderPanel(panelBuilder, expander, tabIndex)));
                    builder.CloseComponent();
                }
            }
        }

        /// <summary>
        /// Lays out a combiner's items as one CSS grid row, with column widths from GetGridColumns.
        /// Only labels, buttons, lookup buttons, tables and the three field kinds are drawn; nested
        /// combiners or expanders render nothing. The missing-field check for this combiner already
        /// ran in RenderSelectedTabItems, so FindFieldViewModel finds each field's entry here.
        /// </summary>
        private void RenderTabCombiner(RenderTreeBuilder builder, ValidationFormCombiner combiner, int tabIndex)
        {
            // True when some field in the combiner has label text. Buttons, lookup buttons, and
            // unlabelled comboboxes and text boxes then get TopMarginClass, while checkboxes here
            // key only on their own HasLabel.
            bool hasLabeledField = HasLabeledField(combiner);

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "grid-container-comb fieldcontainermargins");
            // Example: ColWidths 2;1 with two items gives the style grid-template-columns: 2fr
            // 1fr;.
            builder.AddAttribute(51, "style", " grid-template-columns: " + GetGridColumns(combiner) + ";");
            foreach (ValidationFormBaseItem item in combiner.Items)
            {
                if (item is ValidationFormLabel label)
                {
                    builder.OpenElement(52, "div");
                    builder.AddAttribute(53, "class", "label");
                    builder.AddContent(54, label.Text);
                    builder.CloseElement();
                }
                else if (item is ValidationFormButton button)
                {
                    builder.OpenComponent<ValidationButton>(55);
                    builder.AddComponentParameter(56, "Parent", FieldsViewModel);
                    builder.AddComponentParameter(57, "Btn", button);
                    builder.AddComponentParameter(58, "Class", hasLabeledField ? TopMarginClass : "");
                    builder.CloseComponent();
                }
                else if (item is ValidationFormLookupButton lookupButton)
                {
                    builder.OpenComponent<ValidationButtonDb>(59);
                    builder.AddComponentParameter(60, "Parent", FieldsViewModel);
                    builder.AddComponentParameter(61, "Btn", lookupButton);
                    builder.AddComponentParameter(62, "Class", hasLabeledField ? TopMarginClass : "");
                    builder.CloseComponent();
                }
                else if (item is ValidationFormTable table)
                {
                    builder.OpenComponent<ValidationGrid>(63);
                    builder.AddComponentParameter(64, "Field", FindTableViewModel());
                    builder.AddComponentParameter(65, "Table", table);
                    builder.AddComponentParameter(66, "Parent", FieldsViewModel);
                    builder.CloseComponent();
                }
                else if (item is ValidationFormField field)
                {
                    if (field is ValidationFormCombobox combobox)
                    {
                        FieldComboboxViewModel comboboxViewModel = FindFieldViewModel<FieldComboboxViewModel>(combobox.Name);
                        comboboxViewModel.TabIndex = tabIndex;
                        comboboxViewModel.DisplayName = field.LabelText;
                        AddSampleItems(comboboxViewModel, combobox.Name);
                        builder.OpenComponent<ValidationCombobox>(67);
                        builder.AddComponentParameter(68, "Field", comboboxViewModel);
                        builder.AddComponentParameter(69, "FieldsVm", FieldsViewModel);
                        builder.AddComponentParameter(70, "TextAlignment", "right");
                        builder.AddComponentParameter(71, "Label", combobox.LabelText);
                        builder.AddComponentParameter(72, "Class", hasLabeledField && !combobox.HasLabel ? TopMarginClass : "");
                        builder.CloseComponent();
                    }
                    else if (field is ValidationFormCheckbox checkbox)
                    {
                        FieldCheckboxViewModel checkboxViewModel = FindFieldViewModel<FieldCheckboxViewModel>(checkbox.Name);
                        checkboxViewModel.TabIndex = tabIndex;
                        checkboxViewModel.DisplayName = field.LabelText;
                        builder.OpenComponent<ValidationCheckBox>(73);
                        builder.AddComponentParameter(74, "Field", checkboxViewModel);
                        builder.AddComponentParameter(75, "FieldsVm", FieldsViewModel);
                        builder.AddComponentParameter(76, "Label", checkbox.LabelText);
                        builder.AddComponentParameter(77, "TextAlignment", checkbox.HorizontalContentAlignment.ToString());
                        builder.AddComponentParameter(78, "Class", !checkbox.HasLabel ? TopMarginClass : "");
                        builder.CloseComponent();
                    }
                    else if (field is ValidationFormTextBox textBox)
                    {
                        FieldTextboxViewModel textboxViewModel = FindFieldViewModel<FieldTextboxViewModel>(textBox.Name);
                        textboxViewModel.TabIndex = tabIndex;
                        textboxViewModel.DisplayName = field.LabelText;
                        builder.OpenComponent<ValidationTextBox>(79);
                        builder.AddComponentParameter(80, "Field", textboxViewModel);
                        builder.AddComponentParameter(81, "FieldsVm", FieldsViewModel);
                        builder.AddComponentParameter(82, "Label", textBox.LabelText);
                        builder.AddComponentParameter(83, "TextAlignment", textBox.HorizontalContentAlignment.ToString());
                        builder.AddComponentParameter(84, "Class", hasLabeledField && !textBox.HasLabel ? TopMarginClass : "");
                        builder.CloseComponent();
                    }
                }
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the panel in two parts, in order: a summary whose header text is expander.Header,
        /// then details holding the expander's items. Both parts are fragments, so the nested
        /// lambdas run when the MatBlazor components render their content.
        /// </summary>
        private void RenderExpanderPanel(RenderTreeBuilder builder, ValidationFormExpander expander, int tabIndex)
        {
            builder.OpenComponent<MatExpansionPanelSummary>(89);
            builder.AddComponentParameter(90, "Class", "expanderstyle");
            builder.AddComponentParameter(91, "Style", "height: 35px; fontweight: 500; fontsize: 12px; fontfamily: Rubik; padding-right: 16px; border-radius: 0px;");
            builder.AddAttribute(92, "ChildContent", (RenderFragment)(summaryBuilder =>
            {
                summaryBuilder.OpenComponent<MatExpansionPanelHeader>(93);
                summaryBuilder.AddComponentParameter(94, "Style", "height: 35px; fontweight: 500; fontsize: 12px; fontfamily: Rubik; flex-basis: 100%;");
                // The header content is just the expander's Header string, added as text.
                summaryBuilder.AddAttribute(95, "ChildContent", (RenderFragment)(headerBuilder => headerBuilder.AddContent(96, expander.Header)));
                summaryBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MatExpansionPanelDetails>(98);
            builder.AddComponentParameter(99, "Style", "padding-top: 0px; padding-bottom: 16px; margin-bottom:0px; padding-left: 16px; padding-right: 16px;");
            // The details body renders the items through RenderExpanderItems, with the tabIndex
            // captured at tab level.
            builder.AddAttribute(100, "ChildContent", (RenderFragment)(detailsBuilder => RenderExpanderItems(detailsBuilder, expander, tabIndex)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses the same type dispatch as the tab level, but without AddMargins and without its own
        /// missing-field check. That check ran for the expander's direct children in
        /// RenderSelectedTabItems, which is why FindFieldViewModel finds each field here. An
        /// expander inside an expander has no branch and renders nothing.
        /// </summary>
        private void RenderExpanderItems(RenderTreeBuilder builder, ValidationFormExpander expander, int tabIndex)
        {
            foreach (ValidationFormBaseItem item in expander.Items)
            {
                if (item is ValidationFormLabel label)
                {
                    builder.OpenElement(101, "div");
                    builder.AddAttribute(102, "class", "label");
                    builder.AddContent(103, label.Text);
                    builder.CloseElement();
                }
                else if (item is ValidationFormButton button)
                {
                    builder.OpenComponent<ValidationButton>(104);
                    builder.AddComponentParameter(105, "Parent", FieldsViewModel);
                    builder.AddComponentParameter(106, "Btn", button);
                    builder.CloseComponent();
                }
                else if (item is ValidationFormLookupButton lookupButton)
                {
                    builder.OpenComponent<ValidationButtonDb>(107);
                    builder.AddComponentParameter(108, "Parent", FieldsViewModel);
                    builder.AddComponentParameter(109, "Btn", lookupButton);
                    builder.CloseComponent();
                }
                else if (item is ValidationFormTable table)
                {
                    builder.OpenComponent<ValidationGrid>(110);
                    builder.AddComponentParameter(111, "Field", FindTableViewModel());
                    builder.AddComponentParameter(112, "Table", table);
                    builder.AddComponentParameter(113, "Parent", FieldsViewModel);
                    builder.CloseComponent();
                }
                else if (item is ValidationFormField field)
                {
                    if (field is ValidationFormCombobox combobox)
                    {
                        // The combobox is seeded and right-aligned as at tab level, but gets no
                        // margin parameter.
                        FieldComboboxViewModel comboboxViewModel = FindFieldViewModel<FieldComboboxViewModel>(combobox.Name);
                        comboboxViewModel.TabIndex = tabIndex;
                        comboboxViewModel.DisplayName = field.LabelText;
                        AddSampleItems(comboboxViewModel, combobox.Name);
                        builder.OpenComponent<ValidationCombobox>(114);
                        builder.AddComponentParameter(115, "Field", comboboxViewModel);
                        builder.AddComponentParameter(116, "FieldsVm", FieldsViewModel);
                        builder.AddComponentParameter(117, "TextAlignment", "right");
                        builder.AddComponentParameter(118, "Label", combobox.LabelText);
                        builder.CloseComponent();
                    }
                    else if (field is ValidationFormCheckbox checkbox)
                    {
                        FieldCheckboxViewModel checkboxViewModel = FindFieldViewModel<FieldCheckboxViewModel>(checkbox.Name);
                        checkboxViewModel.TabIndex = tabIndex;
                        checkboxViewModel.DisplayName = field.LabelText;
                        builder.OpenComponent<ValidationCheckBox>(119);
                        builder.AddComponentParameter(120, "Field", checkboxViewModel);
                        builder.AddComponentParameter(121, "FieldsVm", FieldsViewModel);
                        builder.AddComponentParameter(122, "Label", checkbox.LabelText);
                        builder.AddComponentParameter(123, "TextAlignment", checkbox.HorizontalContentAlignment.ToString());
                        builder.AddComponentParameter(124, "Class", !checkbox.HasLabel ? TopMarginClass : "");
                        builder.CloseComponent();
                    }
                    else if (field is ValidationFormTextBox textBox)
                    {
                        FieldTextboxViewModel textboxViewModel = FindFieldViewModel<FieldTextboxViewModel>(textBox.Name);
                        textboxViewModel.TabIndex = tabIndex;
                        textboxViewModel.DisplayName = field.LabelText;
                        builder.OpenComponent<ValidationTextBox>(125);
                        builder.AddComponentParameter(126, "Field", textboxViewModel);
                        builder.AddComponentParameter(127, "FieldsVm", FieldsViewModel);
                        builder.AddComponentParameter(128, "Label", textBox.LabelText);
                        builder.AddComponentParameter(129, "TextAlignment", textBox.HorizontalContentAlignment.ToString());
                        builder.CloseComponent();
                    }
                }
                else if (item is ValidationFormCombiner combiner)
                {
                    // Nested combiners use the expander variant, whose grid lacks
                    // fieldcontainermargins.
                    RenderExpanderCombiner(builder, combiner, tabIndex);
                }
            }
        }

        /// <summary>
        /// Same grid layout as RenderTabCombiner, but the grid uses only the grid-container-comb
        /// class. Margin rules differ: plain buttons get no Class, while lookup buttons, and
        /// unlabelled fields of every kind including checkboxes, get TopMarginClass when a sibling
        /// field has label text.
        /// </summary>
        private void RenderExpanderCombiner(RenderTreeBuilder builder, ValidationFormCombiner combiner, int tabIndex)
        {
            bool hasLabeledField = HasLabeledField(combiner);

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "grid-container-comb");
            builder.AddAttribute(132, "style", " grid-template-columns: " + GetGridColumns(combiner) + ";");
            foreach (ValidationFormBaseItem item in combiner.Items)
            {
                if (item is ValidationFormLabel label)
                {
                    builder.OpenElement(133, "div");
                    builder.AddAttribute(134, "class", "label");
                    builder.AddContent(135, label.Text);
                    builder.CloseElement();
                }
                else if (item is ValidationFormButton button)
                {
                    builder.OpenComponent<ValidationButton>(136);
                    builder.AddComponentParameter(137, "Parent", FieldsViewModel);
                    builder.AddComponentParameter(138, "Btn", button);
                    builder.CloseComponent();
                }
                else if (item is ValidationFormLookupButton lookupButton)
                {
                    builder.OpenComponent<ValidationButtonDb>(139);
                    builder.AddComponentParameter(140, "Parent", FieldsViewModel);
                    builder.AddComponentParameter(141, "Btn", lookupButton);
                    // Only lookup buttons take the label-driven margin here; plain
                    // ValidationButton items in an expander combiner get none.
                    builder.AddComponentParameter(142, "Class", hasLabeledField ? TopMarginClass : "");
                    builder.CloseComponent();
                }
                else if (item is ValidationFormTable table)
                {
                    builder.OpenComponent<ValidationGrid>(143);
                    builder.AddComponentParameter(144, "Field", FindTableViewModel());
                    builder.AddComponentParameter(145, "Table", table);
                    builder.AddComponentParameter(146, "Parent", FieldsViewModel);
                    builder.CloseComponent();
                }
                else if (item is ValidationFormField field)
                {
                    if (field is ValidationFormCombobox combobox)
                    {
                        FieldComboboxViewModel comboboxViewModel = FindFieldViewModel<FieldComboboxViewModel>(combobox.Name);
                        comboboxViewModel.TabIndex = tabIndex;
                        comboboxViewModel.DisplayName = field.LabelText;
                        AddSampleItems(comboboxViewModel, combobox.Name);
                        builder.OpenComponent<ValidationCombobox>(147);
                        builder.AddComponentParameter(148, "Field", comboboxViewModel);
                        builder.AddComponentParameter(149, "FieldsVm", FieldsViewModel);
                        builder.AddComponentParameter(150, "TextAlignment", "right");
                        builder.AddComponentParameter(151, "Label", combobox.LabelText);
                        builder.AddComponentParameter(152, "Class", hasLabeledField && !combobox.HasLabel ? TopMarginClass : "");
                        builder.CloseComponent();
                    }
                    else if (field is ValidationFormCheckbox checkbox)
                    {
                        FieldCheckboxViewModel checkboxViewModel = FindFieldViewModel<FieldCheckboxViewModel>(checkbox.Name);
                        checkboxViewModel.TabIndex = tabIndex;
                        checkboxViewModel.DisplayName = field.LabelText;
                        builder.OpenComponent<ValidationCheckBox>(153);
                        builder.AddComponentParameter(154, "Field", checkboxViewModel);
                        builder.AddComponentParameter(155, "FieldsVm", FieldsViewModel);
                        builder.AddComponentParameter(156, "Label", checkbox.LabelText);
                        builder.AddComponentParameter(157, "TextAlignment", checkbox.HorizontalContentAlignment.ToString());
                        builder.AddComponentParameter(158, "Class", hasLabeledField && !checkbox.HasLabel ? TopMarginClass : "");
                        builder.CloseComponent();
                    }
                    else if (field is ValidationFormTextBox textBox)
                    {
                        FieldTextboxViewModel textboxViewModel = FindFieldViewModel<FieldTextboxViewModel>(textBox.Name);
                        textboxViewModel.TabIndex = tabIndex;
                        textboxViewModel.DisplayName = field.LabelText;
                        builder.OpenComponent<ValidationTextBox>(159);
                        builder.AddComponentParameter(160, "Field", textboxViewModel);
                        builder.AddComponentParameter(161, "FieldsVm", FieldsViewModel);
                        builder.AddComponentParameter(162, "Label", textBox.LabelText);
                        builder.AddComponentParameter(163, "TextAlignment", textBox.HorizontalContentAlignment.ToString());
                        builder.AddComponentParameter(164, "Class", hasLabeledField && !textBox.HasLabel ? TopMarginClass : "");
                        builder.CloseComponent();
                    }
                }
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Appends the names of the combiner's direct field children that have no view model, one
        /// per line. Non-field children, such as nested combiners, are not inspected.
        /// </summary>
        private void AppendMissingCombinerFields(ValidationFormCombiner combiner)
        {
            foreach (ValidationFormBaseItem child in combiner.Items)
            {
                if (child is ValidationFormField && !HasFieldViewModel(child.Name))
                {
                    FieldsViewModel.StringBuilder.AppendLine(child.Name);
                }
            }
        }

        /// <summary>
        /// Matches by exact, case-sensitive string equality on Field.Name, skipping table view
        /// models. Field and its Name are dereferenced on every non-table entry, so they must be
        /// non-null.
        /// </summary>
        private bool HasFieldViewModel(string name)
        {
            return FieldsViewModel.Fields.Any(p => !(p is FieldTableViewModel) && p.Field.Name.Equals(name));
        }

        /// <summary>
        /// Uses the same predicate as HasFieldViewModel, so it succeeds whenever that method
        /// returned true. First throws InvalidOperationException when nothing matches, and as T
        /// returns null when the match is not a T. Duplicate names resolve to the earliest entry in
        /// Fields.
        /// </summary>
        private T FindFieldViewModel<T>(string name) where T : FieldBaseViewModel
        {
            return FieldsViewModel.Fields.First(p => !(p is FieldTableViewModel) && p.Field.Name.Equals(name)) as T;
        }

        /// <summary>
        /// Returns the first table view model in Fields, so every table on the form shares it.
        /// Throws InvalidOperationException when Fields holds none.
        /// </summary>
        private FieldTableViewModel FindTableViewModel()
        {
            return FieldsViewModel.Fields.First(p => p is FieldTableViewModel) as FieldTableViewModel;
        }

        /// <summary>
        /// Adds three placeholder items built from the field name, but only to an empty list, so
        /// calling it on every render leaves the list unchanged after the first call.
        /// </summary>
        private static void AddSampleItems(FieldComboboxViewModel viewModel, string name)
        {
            if (!viewModel.Items.Any())
            {
                viewModel.Items.Add(new ValidationListItem(name + " value 1"));
                viewModel.Items.Add(new ValidationListItem(name + " value 2"));
                viewModel.Items.Add(new ValidationListItem(name + " value 3"));
            }
        }

        /// <summary>
        /// Turns the semicolon-separated ColWidths into fr units when there is exactly one width
        /// per item; otherwise every item gets an equal 1fr. For example, 2;1;1 with three items
        /// gives 2fr 1fr 1fr, but 2;1 with three items gives 1fr 1fr 1fr.
        /// </summary>
        private static string GetGridColumns(ValidationFormCombiner combiner)
        {
            // Split always returns at least one entry, so a combiner with no items takes the
            // fallback branch and yields an empty string.
            string[] widths = combiner.ColWidths.Split(';');
            string columns = "";
            if (widths.Length == combiner.Items.Count)
            {
                foreach (string width in widths)
                {
                    // Each width is copied verbatim before fr, so the values are not validated.
                    // Every entry gets a leading space, and Trim removes the one before the first.
                    columns = columns + " " + width + "fr";
                }
            }
            else
            {
                for (int i = 0; i < combiner.Items.Count; i++)
                {
                    columns += " 1fr";
                }
            }
            return columns.Trim();
        }

        /// <summary>
        /// Looks at LabelText rather than HasLabel, and only at direct field children. Text that is
        /// only whitespace counts as no label.
        /// </summary>
        private static bool HasLabeledField(ValidationFormCombiner combiner)
        {
            return combiner.Items.Any(p => p is ValidationFormField field && !string.IsNullOrWhiteSpace(field.LabelText));
        }
    }
}
