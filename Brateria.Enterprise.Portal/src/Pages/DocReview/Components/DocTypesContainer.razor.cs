/*
 * Renders one tab per document-type group of a review batch, each holding a filter box and a tree
 * of document types, and sends user actions back into the batch view model. BuildRenderTree builds
 * the tabs, and BuildTypeGroup fills each tab with a text input and a tree whose callbacks lead to
 * OnFilter, SelectType and OnEnterKeyPressed. Choosing a type that has children only expands its
 * ancestor chain. Choosing a leaf reclassifies the document and moves browser focus through a
 * JavaScript function. The filter text, expanded nodes and selection are kept on each group view
 * model, so every render reads them again.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaTabs;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaTree;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data.DocReview;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Portal.Pages.DocReview.Components
{
    [Authorize]
    public class DocTypesContainerD : ComponentBase
    {
        [Inject] private IStringLocalizer<DocReviewBatch> L { get; set; } = default!;
        [Inject] protected IJSRuntime JSRuntime { get; set; } = default!;

        [Parameter]
        public DocReviewBatchViewModel ViewModel { get; set; } = default!;

        public void OnFilter(DocReviewTypeGroupViewModel group, string input)
        {
            group.ChangeValues(input);
            // Calling StateHasChanged through InvokeAsync runs the re-render on the renderer's
            // dispatcher after ChangeValues has updated the group's filtered items.
            InvokeAsync(StateHasChanged);
        }

        public async Task OnSelect(DocReviewTypeGroupViewModel group, IEnumerable<object> selectedItems)
        {
            // The input is turned into a list once, so the First calls below and the later
            // assignment to SelectedTreeDocTypes all use that same list.
            selectedItems = selectedItems.ToList();

            // SelectType passes a one-element array, so the first item is the node the user chose.
            var selectedDocType = selectedItems.First() as TreeDocType;

            if (selectedDocType!.HasChildren)
            {
                var treeDocTypeIds = new List<TreeDocType>();
                var temp = selectedDocType;
                // Climbs the parent links and collects each ancestor in turn. For node C with
                // parent B, whose parent A has no parent, the list ends as [B, A].
                while (temp.ParentIdValue != null)
                {
                    treeDocTypeIds.Add(group.TreeDocTypes.First(p => p.Id == temp.ParentIdValue));
                    temp = treeDocTypeIds.LastOrDefault();
                }

                // The expanded set becomes the chosen node plus its ancestors, for example [C, B,
                // A]. This replaces the earlier expansion, and the method returns without
                // reclassifying.
                var list = new List<object> { selectedItems.First() };
                list.AddRange(treeDocTypeIds);
                group.ExpandedItems = list;
                return;
            }

            group.SelectedTreeDocTypes = selectedItems;

            ViewModel.ReclassifyDoc(group.Group.Id, selectedDocType.Id);

            // The first field also becomes SelectedField, and its Name is used as the element id
            // to focus. With no fields, focus moves to the zone canvas.
            if (ViewModel.FieldsViewModel.Fields.Any())
            {
                ViewModel.FieldsViewModel.SelectedField = ViewModel.FieldsViewModel.Fields.First();
                await JSRuntime.InvokeVoidAsync("focusInputFromBlazor", "#" + ViewModel.FieldsViewModel.Fields.First().Name);
            }
            else
            {
                await JSRuntime.InvokeVoidAsync("focusInputFromBlazor", "#zoneCanvas");
            }

        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Nothing is rendered until the ViewModel parameter has been supplied.
            if (ViewModel == null)
            {
                return;
            }

            builder.OpenComponent<EvviviaTabs>(0);
            builder.AddComponentParameter(1, "PanelRendering", TabPanelRendering.Lazy);
            builder.AddComponentParameter(2, "SelectedIndex", ViewModel.SelectedTypeGroupIndex);
            builder.AddComponentParameter(3, "SelectedIndexChanged",
                EventCallback.Factory.Create<int>(this, index => ViewModel.SetSelectedTypeGroupIndex(index)));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(tabsBuilder =>
            {
                foreach (var group in ViewModel.TypeGroups)
                {
                    // Every loop pass reuses sequence numbers 5 to 7. Blazor sequence numbers mark
                    // positions in the code, not separate instances.
                    tabsBuilder.OpenComponent<EvviviaTab>(5);
                    tabsBuilder.AddComponentParameter(6, "Title", group.DisplayName);
                    tabsBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(tabBuilder => BuildTypeGroup(tabBuilder, group)));
                    tabsBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        private void BuildTypeGroup(RenderTreeBuilder builder, DocReviewTypeGroupViewModel group)
        {
            builder.OpenComponent<EvviviaTextInput>(8);
            builder.AddComponentParameter(9, "Value", group.FilteredValue);
            builder.AddComponentParameter(10, "Placeholder", (string)L["Filter_Placeholder"]);
            builder.AddComponentParameter(11, "ValueChanged",
                EventCallback.Factory.Create<string>(this, input => OnFilter(group, input)));
            // With input-level updates, the filter runs on every keystroke. The group id in
            // InputId gives each tab's box its own element id.
            builder.AddComponentParameter(12, "UpdateOn", EvviviaUpdateOn.Input);
            builder.AddComponentParameter(13, "InputId", $"filter-value-{group.Group.Id}");
            builder.CloseComponent();
            builder.AddMarkupContent(14, "\r\n\r\n                ");

            builder.OpenComponent<EvviviaTree<TreeDocType>>(15);
            builder.AddComponentParameter(16, "Class", "treeviewDocTypes");
            // Only filtered items without a parent are roots, and children are looked up in the
            // same filtered list. A matching child whose parent was filtered out is therefore not
            // shown.
            builder.AddComponentParameter(17, "Items",
                (IReadOnlyList<TreeDocType>)group.FilteredDocTypes.Where(item => item.ParentIdValue == null).ToArray());
            builder.AddComponentParameter(18, "Key", (Func<TreeDocType, string>)(item => item.Id.ToString()));
            builder.AddComponentParameter(19, "Children",
                (Func<TreeDocType, IReadOnlyList<TreeDocType>>)(item =>
                    group.FilteredDocTypes.Where(child => child.ParentIdValue == item.Id).ToArray()));
            // Expansion is passed as Id strings, the same form the Key function produces. Both
            // code paths that write ExpandedItems store TreeDocType objects, so this cast holds.
            builder.AddComponentParameter(20, "Expanded",
                (IReadOnlySet<string>)group.ExpandedItems.Cast<TreeDocType>().Select(item => item.Id.ToString()).ToHashSet());
            builder.AddComponentParameter(21, "ExpandedChanged",
                EventCallback.Factory.Create<IReadOnlySet<string>>(this, keys =>
                {
                    // Keys coming back from the tree are mapped to the matching items in the full,
                    // unfiltered TreeDocTypes list.
                    group.ExpandedItems = group.TreeDocTypes
                        .Where(item => keys.Contains(item.Id.ToString()))
                        .Cast<object>()
                        .ToArray();
                }));
            // Only the first selected item is marked. The value is null when nothing is selected.
            builder.AddComponentParameter(22, "Selected",
                group.SelectedTreeDocTypes.Cast<TreeDocType>().FirstOrDefault()?.Id.ToString());
            builder.AddComponentParameter(23, "SelectedChanged",
                EventCallback.Factory.Create<string>(this, key => SelectType(group, key)));
            builder.AddComponentParameter(24, "OnActivate",
                EventCallback.Factory.Create<TreeDocType>(this, OnEnterKeyPressed));
            builder.AddComponentParameter(25, "AriaLabel", group.DisplayName);
            builder.AddComponentParameter(26, "SearchText", (Func<TreeDocType, string>)(item => item.DisplayName));
            builder.AddComponentParameter(27, "ToggleLabel", (Func<TreeDocType, string>)(item => item.DisplayName));
            builder.AddAttribute(28, "ItemTemplate",
                (RenderFragment<TreeDocType>)(item => itemBuilder => itemBuilder.AddContent(29, item.DisplayName)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Enter on a leaf hands off to the view model's EnterKeyPressed. On a node with children
        /// it completes and does nothing.
        /// </summary>
        private Task OnEnterKeyPressed(TreeDocType item)
        {
            if (!item.HasChildren)
            {
                return ViewModel.EnterKeyPressed();
            }

            return Task.CompletedTask;
        }

        private async Task SelectType(DocReviewTypeGroupViewModel group, string key)
        {
            // The key is compared with Id.ToString(), matching the tree's Key function. The search
            // covers the full list, and a key with no match is ignored.
            var item = group.TreeDocTypes.FirstOrDefault(item => item.Id.ToString() == key);
            if (item != null)
            {
                await OnSelect(group, new[] { item });
            }
        }
    }
}
