/*
 * Renders the batch import page at "/importbatch" for users who pass authorization and the
 * "AppImportBatch" policy. The left column holds project, account and workflow pickers, a
 * description, extra fields and a file picker; the right column holds a file grid with per-file
 * status and the Import button. Each input writes its value straight back into the shared
 * ViewModel, and because each callback targets this component, every change re-renders the page,
 * so the cascading Disabled and placeholder rules run again. Reading files, building the lists and
 * uploading are all left to members of the ImportBatchModel base class, which this render code
 * only calls or reads.
 */
#pragma warning disable 1591

namespace Brateria.Enterprise.Portal.Pages
{
    using System;
    using System.Linq;
    using Brateria.Enterprise.Portal.Data.ImportBatch;

    /// <summary>
    /// The bare attribute and the policy attribute both apply, and ASP.NET Core requires every one
    /// of them to pass: an anonymous user is refused first, and a signed-in user is still refused
    /// unless the "AppImportBatch" policy succeeds.
    /// </summary>
    [global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute]
    [global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute(Policy = "AppImportBatch")]
    [global::Microsoft.AspNetCore.Components.LayoutAttribute(typeof(global::Brateria.Enterprise.Portal.Shared.MainLayout))]
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/importbatch")]
    public class ImportBatch : global::Brateria.Enterprise.Portal.Pages.ImportBatchModel
    {
        #pragma warning disable 1998
        /// <summary>
        /// Builds the whole page in one pass, guarded by ViewModel checks. When ViewModel is null,
        /// only the header and an empty "importcontainer" div render, because every later read of
        /// ViewModel sits inside the guard at the container. Each Open call is matched by a Close
        /// in both branches, so the element tree stays balanced whether or not ViewModel is set.
        /// The sequence numbers are fixed per source position and never reused, which is what lets
        /// Blazor diff one render against the next, so a new element needs its own number rather
        /// than a shifted one.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "content import-page");
            __builder.AddAttribute(2, "style", "padding-top: 66px;");
            // Emits the hidden zero-size icon sprite and the page stylesheet as one static markup
            // block. The back link below draws its arrow by pointing at the symbol id
            // "icon-arrowback", so renaming or removing that symbol leaves the button without its
            // icon.
            __builder.AddMarkupContent(3, "<svg aria-hidden=\"true\" style=\"position: absolute; width: 0; height: 0; overflow: hidden;\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\"><defs><symbol id=\"icon-actionblacklist\" viewBox=\"0 0 64 64\"><path d=\"M32 32c8.837 0 16-7.163 16-16s-7.163-16-16-16c-8.837 0-16 7.163-16 16v0c0 8.837 7.163 16 16 16v0zM32 40c-10.68 0-32 5.36-32 16v8h64v-8c0-10.64-21.32-16-32-16z\"></path></symbol>\r\n            <symbol id=\"icon-arrowback\" viewBox=\"0 0 20 16\"><path fill=\"#ccc\" d=\"M10.49 15.74c-.41.35-1.06.35-1.46 0L.63 8.62c-.41-.35-.41-.9 0-1.24L9.03.26c.41-.35 1.06-.35 1.46 0l.96.81c.41.35.4.92-.02 1.26l-5.2 4.21h12.41c.57 0 1.040.39 1.04.88v1.17c0 .49-.46.88-1.04.88H6.23l5.2 4.21c.42.34.43.91.02 1.26l-.96.8z\"></path></symbol>\r\n            <symbol id=\"icon-batchimport\" viewBox=\"0 0 64 64\"><path d=\"M51.6 26.773c-1.813-9.2-9.893-16.107-19.6-16.107-7.707 0-14.4 4.373-17.733 10.773-8.027 0.853-14.267 7.653-14.267 15.893 0 8.827 7.173 16 16 16h34.667c7.36 0 13.333-5.973 13.333-13.333 0-7.040-5.467-12.747-12.4-13.227zM37.333 34.667v10.667h-10.667v-10.667h-8l13.333-13.333 13.333 13.333h-8z\"></path></symbol></defs></svg>\r\n\r\n    <link rel=\"stylesheet\" type=\"text/css\" href=\"css/ImportBatch.css?v=layout-20261012\">");
#nullable restore
#line 13 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
// The null check runs first and short-circuits, so a page whose ViewModel is not yet set never
// reads IsUploading. When uploading, the spinner is placed before the header and form rather than
// replacing them, so the rest of the page still renders underneath it.
if (ViewModel != null && ViewModel.IsUploading)
{

#line default
#line hidden
#nullable disable
            __builder.OpenComponent<global::Brateria.Enterprise.Portal.Pages.Import.SpinnerImport>(4);
            // The spinner gets the whole ViewModel rather than just a flag, so whatever it shows
            // is read from the same object the form edits.
            __builder.AddComponentParameter(5, "ViewModel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brateria.Enterprise.Portal.Data.ImportBatch.ImportBatchViewModel>(
#nullable restore
#line 15 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                    ViewModel

#line default
#line hidden
#nullable disable
            ));
            __builder.CloseComponent();
#nullable restore
#line 16 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
}

#line default
#line hidden
#nullable disable
            // The header renders whether or not ViewModel exists: a back link to the site root
            // with a localized tooltip, then the localized page title.
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "outer import-header");
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "import-title");
            __builder.OpenElement(10, "a");
            __builder.AddAttribute(11, "class", "btn iconbutton");
            __builder.AddAttribute(12, "href", "/");
            __builder.AddAttribute(13, "title", (
#nullable restore
#line 21 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                        L["Back"]

#line default
#line hidden
#nullable disable
            )
            );
            __builder.AddAttribute(14, "style", (string)(
#nullable restore
#line 21 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                                                       "color: var(--color-strong)"

#line default
#line hidden
#nullable disable
            ));
            // Uses the "icon-arrowback" symbol from the sprite added at the top of this page, so
            // the sprite must be rendered before or alongside this element.
            __builder.AddMarkupContent(15, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowback\"></use></svg>");
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\r\n            ");
            __builder.OpenElement(17, "h1");
            __builder.AddContent(18, 
#nullable restore
#line 24 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
           L["ImportBatch"]

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\r\n\r\n    ");
            __builder.OpenElement(20, "div");
            __builder.AddAttribute(21, "class", "importcontainer");
#nullable restore
#line 29 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
         // Guards every ViewModel read in the form and grid. Without it, the first render before
         // the model is ready would throw on ViewModel.ProjectsList.
         if (ViewModel != null)
        {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "item-importleft");
#nullable restore
#line 32 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                 // The project picker is left out only when there is exactly one project. With
                 // zero projects it still shows, disabled, with the "NoProjectAvailable"
                 // placeholder. With, for example, three projects it shows enabled with
                 // "SelectProject". Nothing here fills SelectedProject in the single-project case,
                 // yet the account picker below stays disabled until SelectedProject holds
                 // non-blank text.
                 if (ViewModel.ProjectsList.Count != 1)
                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "importdiv");
            __builder.OpenComponent<global::Brateria.Components.Components.EvviviaField.EvviviaField>(26);
            __builder.AddComponentParameter(27, "Label", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 36 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                         L["Project"]

#line default
#line hidden
#nullable disable
            ));
            __builder.AddComponentParameter(28, "ControlId", "SelectedProject");
            // The child content is a separate render fragment with its own builder because the
            // field component renders it inside its own markup. Its sequence numbers still
            // continue the page's numbering.
            __builder.AddAttribute(29, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::Brateria.Components.Components.EvviviaSelect.EvviviaSelect<string>>(30);
                __builder2.AddComponentParameter(31, "Options", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::Brateria.Components.Models.EvviviaOption<string>>>(
#nullable restore
#line 39 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                          Brateria.Enterprise.Portal.Shared.Components.PortalOptions.From(ViewModel.ProjectsList)

#line default
#line hidden
#nullable disable
                ));
                // Disabled is driven only by whether the list is empty, so an enabled project
                // picker always has at least one option to choose.
                __builder2.AddComponentParameter(32, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
#nullable restore
#line 40 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                          !ViewModel.ProjectsList.Any()

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(33, "Placeholder", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 41 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                           ViewModel.ProjectsList.Any() ? L["SelectProject"] : L["NoProjectAvailable"]

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(34, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 42 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                      ViewModel.SelectedProject

#line default
#line hidden
#nullable disable
                ));
                // Two-way binding in effect: the select raises ValueChanged, the lambda stores the
                // new value in ViewModel.SelectedProject, and because the callback is created with
                // this as receiver, the page re-renders afterwards. That is how the account
                // picker's Disabled test sees the new project without any extra call.
                __builder2.AddComponentParameter(35, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ViewModel.SelectedProject = __value, ViewModel.SelectedProject))));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
#nullable restore
#line 45 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 46 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                 // Same rule as projects: hidden only when exactly one account exists, shown
                 // disabled with "NoAccountsAvailable" when there are none.
                 if (ViewModel.AccountsList.Count != 1)
                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "importdiv");
            __builder.OpenComponent<global::Brateria.Components.Components.EvviviaField.EvviviaField>(38);
            __builder.AddComponentParameter(39, "Label", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 50 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                         L["Account"]

#line default
#line hidden
#nullable disable
            ));
            __builder.AddComponentParameter(40, "ControlId", "SelectedAccount");
            __builder.AddAttribute(41, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::Brateria.Components.Components.EvviviaSelect.EvviviaSelect<string>>(42);
                __builder2.AddComponentParameter(43, "Options", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::Brateria.Components.Models.EvviviaOption<string>>>(
#nullable restore
#line 53 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                          Brateria.Enterprise.Portal.Shared.Components.PortalOptions.From(ViewModel.AccountsList)

#line default
#line hidden
#nullable disable
                ));
                // Chains the pickers: the account select stays disabled until SelectedProject
                // holds non-blank text and there is at least one account. For example,
                // SelectedProject = " " with five accounts is still disabled, because
                // IsNullOrWhiteSpace treats whitespace as blank.
                __builder2.AddComponentParameter(44, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
#nullable restore
#line 54 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                          string.IsNullOrWhiteSpace(ViewModel.SelectedProject) || !ViewModel.AccountsList.Any()

#line default
#line hidden
#nullable disable
                ));
                // The placeholder depends only on whether accounts exist. A disabled picker
                // waiting for a project still reads "SelectAccount" when the list is non-empty.
                __builder2.AddComponentParameter(45, "Placeholder", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 55 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                           ViewModel.AccountsList.Any() ? L["SelectAccount"] : L["NoAccountsAvailable"]

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(46, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 56 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                      ViewModel.SelectedAccount

#line default
#line hidden
#nullable disable
                ));
                // Stores the chosen account into the ViewModel and re-renders the page, which is
                // what re-evaluates the workflow picker's Disabled rule.
                __builder2.AddComponentParameter(47, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ViewModel.SelectedAccount = __value, ViewModel.SelectedAccount))));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
#nullable restore
#line 59 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                }

#line default
#line hidden
#nullable disable
            // Unlike projects and accounts, the workflow picker has no count check and always
            // renders inside the form, even when there is exactly one workflow.
            __builder.OpenElement(48, "div");
            __builder.AddAttribute(49, "class", "importdiv");
            __builder.OpenComponent<global::Brateria.Components.Components.EvviviaField.EvviviaField>(50);
            __builder.AddComponentParameter(51, "Label", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 62 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                     L["Workflow"]

#line default
#line hidden
#nullable disable
            ));
            __builder.AddComponentParameter(52, "ControlId", "SelectedWorkflow");
            __builder.AddAttribute(53, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::Brateria.Components.Components.EvviviaSelect.EvviviaSelect<string>>(54);
                __builder2.AddComponentParameter(55, "Options", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::Brateria.Components.Models.EvviviaOption<string>>>(
#nullable restore
#line 65 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                      Brateria.Enterprise.Portal.Shared.Components.PortalOptions.From(ViewModel.WorkflowsList)

#line default
#line hidden
#nullable disable
                ));
                // Third link in the chain: disabled until SelectedAccount holds non-blank text and
                // WorkflowsList has entries. Clearing the project does not clear SelectedAccount
                // here, so this test reads whatever account value is still stored.
                __builder2.AddComponentParameter(56, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(
#nullable restore
#line 66 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                          string.IsNullOrWhiteSpace(ViewModel.SelectedAccount) || !ViewModel.WorkflowsList.Any()

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(57, "Placeholder", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 67 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                           ViewModel.WorkflowsList.Any() ? L["SelectWorkflow"] : L["NoWorkflowsAvailable"]

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(58, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 68 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                      ViewModel.SelectedWorkflow

#line default
#line hidden
#nullable disable
                ));
                // Writes the chosen workflow back into the ViewModel. Like the other pickers, it
                // triggers a page re-render through the callback's receiver.
                __builder2.AddComponentParameter(59, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ViewModel.SelectedWorkflow = __value, ViewModel.SelectedWorkflow))));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(60, "\r\n\r\n                ");
            __builder.OpenElement(61, "div");
            __builder.AddAttribute(62, "class", "importdiv");
            __builder.OpenComponent<global::Brateria.Components.Components.EvviviaField.EvviviaField>(63);
            __builder.AddComponentParameter(64, "Label", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 74 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                     L["BatchDescription"]

#line default
#line hidden
#nullable disable
            ));
            // The description input is bound the same way as the selects: Value reads
            // ViewModel.BatchDescription and ValueChanged writes it back. UpdateOn is fixed to
            // Change for this input.
            __builder.AddAttribute(65, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::Brateria.Components.Components.EvviviaTextInput.EvviviaTextInput>(66);
                __builder2.AddComponentParameter(67, "UpdateOn", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brateria.Components.Styles.EvviviaUpdateOn>(
#nullable restore
#line 77 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                          Brateria.Components.Styles.EvviviaUpdateOn.Change

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(68, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 78 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                      ViewModel.BatchDescription

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(69, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ViewModel.BatchDescription = __value, ViewModel.BatchDescription))));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(70, "\r\n\r\n                ");
            __builder.OpenElement(71, "div");
            __builder.AddAttribute(72, "class", "import-extra-fields");
            // Hands ViewModel.FieldsViewModel to FieldsContainerI. Whatever fields it shows are
            // edited on that object, not on this page, so any values they hold must be read back
            // from FieldsViewModel.
            __builder.OpenComponent<global::Brateria.Enterprise.Portal.Pages.Import.Components.FieldsContainerI>(73);
            __builder.AddComponentParameter(74, "FieldsViewModel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels.ImportFieldsViewModel>(
#nullable restore
#line 83 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                              ViewModel.FieldsViewModel

#line default
#line hidden
#nullable disable
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(75, "\r\n\r\n                ");
            __builder.OpenElement(76, "div");
            __builder.AddAttribute(77, "class", "buttons");
            // The styled label is the visible "AddFiles" button. Its for value must equal the id
            // given to the InputFile below, because browsers open a file input's picker when its
            // linked label is clicked. Changing either string alone breaks that link.
            __builder.OpenElement(78, "label");
            __builder.AddAttribute(79, "for", "uploadFiles");
            __builder.AddAttribute(80, "class", "btn btnsecondary inputlabel");
            __builder.AddContent(81, 
#nullable restore
#line 87 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                                                           L["AddFiles"]

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(82, "\r\n                    ");
            // The id and multiple values go to InputFile as extra attributes on the underlying
            // input element, so the browser lets the user choose several files in one dialog.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.InputFile>(83);
            __builder.AddComponentParameter(84, "id", "uploadFiles");
            __builder.AddComponentParameter(85, "multiple", true);
            // Each selection raises OnChange with the chosen files, and HandleSelectionNew in the
            // base model receives them. Because the callback targets this component, the page
            // re-renders after it returns.
            __builder.AddComponentParameter(86, "OnChange", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>(this, HandleSelectionNew)));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(87, "div");
            __builder.AddAttribute(88, "class", "item-importright");
            // Arguments are passed to the helper in the order of its parameters, each paired with
            // its own sequence number. They are the file list as Data, multiple selection, full
            // height, CSS classes, in-cell editing, paging off, sorting off, SelectedFileItems
            // with a setter callback for two-way selection, the column fragment, and an action
            // that stores the grid instance in GridReference.
            global::__Blazor.Brateria.Enterprise.Portal.Pages.ImportBatch.TypeInference.CreateTelerikGrid_0(__builder, 89, 90, 
#nullable restore
#line 92 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                    FilesList

#line default
#line hidden
#nullable disable
            , 91, Telerik.Blazor.GridSelectionMode.Multiple, 92, "100%", 93, "bottomBorder usergrid", 94, Telerik.Blazor.GridEditMode.Incell, 95, 
#nullable restore
#line 100 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                              false

#line default
#line hidden
#nullable disable
            , 96, 
#nullable restore
#line 100 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                       false

#line default
#line hidden
#nullable disable
            , 97, 
#nullable restore
#line 101 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                                  SelectedFileItems

#line default
#line hidden
#nullable disable
            , 98, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Collections.Generic.IEnumerable<global::Brateria.Enterprise.Portal.Pages.FileUploadItem>>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => SelectedFileItems = __value, SelectedFileItems)), 99, __builder2 => {
                // The checkbox column with SelectAll enabled adds a header checkbox that selects
                // every row. Those selections reach SelectedFileItems through the
                // SelectedItemsChanged callback passed to the grid.
                __builder2.OpenComponent<global::Telerik.Blazor.Components.GridCheckboxColumn>(100);
                __builder2.AddComponentParameter(101, "SelectAll", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 105 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                               true

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(102, "Title", "Select");
                __builder2.AddComponentParameter(103, "Width", "45px");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(104, "\r\n                        ");
                // Field names are matched against FileUploadItem members by string, so renaming
                // Name, SizeString or Progress on that type without changing these literals leaves
                // the column unable to bind.
                __builder2.OpenComponent<global::Telerik.Blazor.Components.GridColumn>(105);
                __builder2.AddComponentParameter(106, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 106 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                             "Name"

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(107, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 106 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                                          L["FileName"]

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(108, "Width", "auto");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(109, "\r\n                        ");
                __builder2.OpenComponent<global::Telerik.Blazor.Components.GridColumn>(110);
                __builder2.AddComponentParameter(111, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 107 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                             "SizeString"

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(112, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 107 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                                               L["FileSize"]

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(113, "Width", "130px");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(114, "\r\n                        ");
                // The Progress column is bound by field name but draws its cell through the
                // template below instead of printing the raw number.
                __builder2.OpenComponent<global::Telerik.Blazor.Components.GridColumn>(115);
                __builder2.AddComponentParameter(116, "Field", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 108 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                             "Progress"

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(117, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 108 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                                                 L["FileState"]

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddComponentParameter(118, "Width", "200px");
                // Telerik passes each row as object, so the template casts the context to
                // FileUploadItem before reading the status fields.
                __builder2.AddAttribute(119, "Template", (Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => {
                    return (__builder3) => {
#nullable restore
#line 110 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                 // Only a Progress above -1 draws the status bar. A row whose
                                 // Progress is -1 or lower gets an empty cell, while a row at 0
                                 // already shows the bar with its ProgressString text.
                                 if ((context as FileUploadItem).Progress > -1)
                            {

#line default
#line hidden
#nullable disable
                        __builder3.OpenElement(120, "div");
                        __builder3.AddAttribute(121, "class", "statusbar");
                        // The inline style always sets the width to 100%, so the bar does not grow
                        // with Progress. State is shown through colours and text instead. For
                        // example, ColorBg "#eee" and Color "#333" give "width: 100%; background:
                        // #eee; color: #333;".
                        __builder3.AddAttribute(122, "style", "width: 100%; background: " + (context as FileUploadItem).ColorBg + "; color: " + (context as FileUploadItem).Color + ";");
                        __builder3.AddContent(123, (context as FileUploadItem).ProgressString);
                        __builder3.CloseElement();
#nullable restore
#line 114 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                            }

#line default
#line hidden
#nullable disable
                    };
                }
                ));
                __builder2.CloseComponent();
            }
            , 124, new Action<Telerik.Blazor.Components.TelerikGrid<FileUploadItem>>(__value => 
#nullable restore
#line 115 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                           GridReference

#line default
#line hidden
#nullable disable
            = __value));
            __builder.AddMarkupContent(125, "\r\n\r\n                ");
            __builder.OpenElement(126, "div");
            __builder.AddAttribute(127, "class", "action");
            // The Import button starts the upload through UploadFiles in the base model. Its
            // hidden parameter carries the same IsUploading flag that shows the spinner at the top
            // of the page.
            __builder.OpenComponent<global::Brateria.Components.Components.EvviviaButton.EvviviaButton>(128);
            __builder.AddComponentParameter(129, "ButtonText", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(
#nullable restore
#line 121 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                          L["Import"]

#line default
#line hidden
#nullable disable
            ));
            // The click callback targets this component, so the page re-renders after UploadFiles
            // is invoked, and a change in IsUploading shows up in both the spinner and the button.
            __builder.AddComponentParameter(130, "OnButtonClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => UploadFiles())));
            __builder.AddComponentParameter(131, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brateria.Components.Styles.EvviviaVariant>(
#nullable restore
#line 124 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                     Brateria.Components.Styles.EvviviaVariant.Primary

#line default
#line hidden
#nullable disable
            ));
            __builder.AddComponentParameter(132, "hidden", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
#nullable restore
#line 125 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
                                     ViewModel.IsUploading

#line default
#line hidden
#nullable disable
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            // This closes the right column. It still sits inside the ViewModel guard, which keeps
            // opens and closes balanced when the form is skipped.
            __builder.CloseElement();
#nullable restore
#line 128 "c:\Dev\enterprise\src\Brateria.Enterprise.Portal.Pages\Pages\ImportBatch.razor"
        }

#line default
#line hidden
#nullable disable
            // Closes the import container and then the outermost content div. Both run in every
            // case, matching the opens made before the ViewModel check.
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998
        /// <summary>
        /// The localizer is typed on Index, so IStringLocalizer looks up every key on this page,
        /// such as "Back", "Project" and "AddFiles", in the resources for Index rather than in
        /// resources named after this page. Adding a new text here means adding its key there.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::Microsoft.Extensions.Localization.IStringLocalizer<Index> L { get; set; }
    }
}
#pragma warning restore 1591
namespace __Blazor.Brateria.Enterprise.Portal.Pages.ImportBatch
{
    /// <summary>
    /// The helper the Razor compiler writes for the generic grid of this page: it takes the item
    /// type from the arguments.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Making the method generic lets TItem be inferred from the call: here the Action typed on
        /// TelerikGrid&lt;FileUploadItem&gt; fixes TItem as FileUploadItem. Data, SelectedItems,
        /// the selection callback and the reference action must then all use that same item type.
        /// The seq arguments carry the caller's numbering through, so the grid's frames keep stable
        /// positions between renders.
        /// </summary>
        public static void CreateTelerikGrid_0<TItem>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::Telerik.Blazor.GridSelectionMode __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.String __arg3, int __seq4, global::Telerik.Blazor.GridEditMode __arg4, int __seq5, global::System.Boolean __arg5, int __seq6, global::System.Boolean __arg6, int __seq7, global::System.Collections.Generic.IEnumerable<TItem> __arg7, int __seq8, global::Microsoft.AspNetCore.Components.EventCallback<global::System.Collections.Generic.IEnumerable<TItem>> __arg8, int __seq9, global::Microsoft.AspNetCore.Components.RenderFragment __arg9, int __seq10, global::System.Action<global::Telerik.Blazor.Components.TelerikGrid<TItem>> __arg10)
        {
        // Parameters are set by name string. Each name must match a public parameter of
        // TelerikGrid, and an unknown name makes the grid fail when Blazor assigns its parameters.
        __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikGrid<TItem>>(seq);
        __builder.AddAttribute(__seq0, "Data", __arg0);
        __builder.AddAttribute(__seq1, "SelectionMode", __arg1);
        __builder.AddAttribute(__seq2, "Height", __arg2);
        __builder.AddAttribute(__seq3, "Class", __arg3);
        __builder.AddAttribute(__seq4, "EditMode", __arg4);
        __builder.AddAttribute(__seq5, "Pageable", __arg5);
        __builder.AddAttribute(__seq6, "Sortable", __arg6);
        // SelectedItems and SelectedItemsChanged together form the grid's two-way selection
        // binding. The callback writes the new set back into SelectedFileItems, and the next
        // render passes that set in again here.
        __builder.AddAttribute(__seq7, "SelectedItems", __arg7);
        __builder.AddAttribute(__seq8, "SelectedItemsChanged", __arg8);
        // GridColumns receives the fragment built at the call site, which declares the checkbox,
        // name, size and status columns in the order they appear.
        __builder.AddAttribute(__seq9, "GridColumns", __arg9);
        // Blazor fills component references only after the grid has rendered, so GridReference
        // stays unset during the first pass of BuildRenderTree. The cast is needed because the
        // capture hands over the instance as a plain component.
        __builder.AddComponentReferenceCapture(__seq10, (__inst) => __arg10((global::Telerik.Blazor.Components.TelerikGrid<TItem>)__inst));
        __builder.CloseComponent();
        }
    }
}
