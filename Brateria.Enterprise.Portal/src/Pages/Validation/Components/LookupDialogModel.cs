/*
 * Runs a lookup dialog. The search values typed into the dialog's column headers go to
 * SCLookupDialog.ExecuteLookup, and each result row's values are copied by position into a Row,
 * whose rows fill an observable collection shown by a grid. Picking a row maps its fields back to
 * the headers' binding names, passes them to the FieldsViewModel handler for the origin that
 * opened the dialog, then closes the dialog. NotifyStateHasChanged starts a search by itself when
 * non-blank initial values exist and InstantSearch is set. Each search flags one extra render,
 * which OnAfterRenderAsync performs and clears.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Validation;
using Brateria.Enterprise.Scripting.Objects;
using Serilog;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using Telerik.Blazor.Components;
namespace Brateria.Enterprise.Portal.Pages.Validation.Components
{
    public class LookupDialogModel : ComponentBase
    {
        #region props
        [Inject]
        private IJSRuntime jsRuntime { get; set; } = default!;
        [Parameter]
        public ValidationBatchViewModel ViewModel { get; set; } = default!;
        public bool? LoadingSignVisible { get; set; }
        private ObservableCollection<Row>? _rows;
        /// <summary>
        /// Created lazily on first access, so Rows is never null. The same instance is cleared and
        /// refilled rather than replaced, so anything bound to it keeps a live reference.
        /// </summary>
        protected ObservableCollection<Row> Rows
        {
            get
            {
                if (_rows == null)
                {
                    _rows = new ObservableCollection<Row>();
                }
                return _rows;
            }
        }
        /// <summary>
        /// Read through ViewModel on every access, with no null check, so the ViewModel parameter
        /// must be set before any handler runs.
        /// </summary>
        protected SCLookupDialog Dlg { get => ViewModel.LookupDialog; }
        #endregion
        #region events
        /// <summary>
        /// Columns are addressed by reflection as "Field" plus an index. Header and result indexes
        /// must stay below 25, because higher indexes have no matching property.
        /// </summary>
        public class Row
        {
            public string Field0 { get; set; } = "";
            public string Field1 { get; set; } = "";
            public string Field2 { get; set; } = "";
            public string Field3 { get; set; } = "";
            public string Field4 { get; set; } = "";
            public string Field5 { get; set; } = "";
            public string Field6 { get; set; } = "";
            public string Field7 { get; set; } = "";
            public string Field8 { get; set; } = "";
            public string Field9 { get; set; } = "";
            public string Field10 { get; set; } = "";
            public string Field11 { get; set; } = "";
            public string Field12 { get; set; } = "";
            public string Field13 { get; set; } = "";
            public string Field14 { get; set; } = "";
            public string Field15 { get; set; } = "";
            public string Field16 { get; set; } = "";
            public string Field17 { get; set; } = "";
            public string Field18 { get; set; } = "";
            public string Field19 { get; set; } = "";
            public string Field20 { get; set; } = "";
            public string Field21 { get; set; } = "";
            public string Field22 { get; set; } = "";
            public string Field23 { get; set; } = "";
            public string Field24 { get; set; } = "";
        }

        protected TelerikGrid<Row> LookupGrid = null!;
        /// <summary>
        /// An index inside ColumnHeaders returns that header's stored search value. A grid column
        /// past the header count starts blank.
        /// </summary>
        protected string GetInitSearchValue(int index)
        {
            if (index < ViewModel.LookupDialog.ColumnHeaders.Count)
            {
                return ViewModel.LookupDialog.ColumnHeaders[index].SearchValue;
            }
            return "";
        }

        /// <summary>
        /// Clears the initial values and the rows so the next opening starts empty, then hides the
        /// dialog and the loading sign.
        /// </summary>
        public void OnClose()
        {
            Dlg.InitialValues.Clear();
            Rows.Clear();
            ViewModel.IsLookupVisible = false;
            this.LoadingSignVisible = false;
        }
        /// <summary>
        /// A null row does nothing, and the dialog stays open.
        /// </summary>
        public void ItemSelectedHandler(Row row)
        {
            Dictionary<string, string> updatedValues = [];
            if (row != null)
            {
                for (int valueIndex = 0; valueIndex < Dlg.ColumnHeaders.Count; valueIndex++)
                {
                    // Values are matched by position. With headers bound to "Code" and "Name",
                    // Field0 goes under "Code" and Field1 under "Name". Duplicate binding names
                    // make Add throw.
                    updatedValues.Add(Dlg.ColumnHeaders[valueIndex].BindingName, row.GetType().GetProperty("Field" + valueIndex)!.GetValue(row, null)!.ToString()!);
                }
                // The origin decides which FieldsViewModel handler receives the result. Any other
                // origin value sends nothing, but the dialog still closes.
                switch (ViewModel.LookupDialogOrigin)
                {
                    case LookupDialogOrigins.Database:
                        ViewModel.FieldsViewModel.ExecuteLookupDatabaseClosed(new SCLookupResult(updatedValues));
                        break;
                    case LookupDialogOrigins.Script:
                        ViewModel.FieldsViewModel.ExecuteLookupScriptClosed(new SCLookupResult(updatedValues));
                        break;
                    case LookupDialogOrigins.ValidationRule:
                        ViewModel.FieldsViewModel.ExecuteLookupValidationRuleClosed(new SCLookupResult(updatedValues));
                        break;
                }
                this.OnClose();
            }
        }
        internal async Task OnLookupSearchRecords()
        {
            // The lookup and the reflection copy run on a thread-pool thread. Rows changes only
            // inside InvokeAsync, so the grid's collection is changed on the renderer's
            // dispatcher.
            await Task.Run(async () =>
            {
                try
                {
                    Dictionary<string, string> searchFields = new();
                    for (int valueIndex = 0; valueIndex < Dlg.ColumnHeaders.Count; valueIndex++)
                    {
                        // Blank or whitespace search values are left out. An all-blank search
                        // therefore passes an empty dictionary to ExecuteLookup.
                        if (!string.IsNullOrWhiteSpace(Dlg.ColumnHeaders[valueIndex].SearchValue))
                        {
                            searchFields.Add(Dlg.ColumnHeaders[valueIndex].BindingName, Dlg.ColumnHeaders[valueIndex].SearchValue);
                        }
                    }
                    var result = Dlg.ExecuteLookup(searchFields);
                    // Results are built into a local list first, so the bound collection is
                    // swapped in one dispatcher step and not row by row during the slow lookup.
                    List<Row> newRows = new();
                    foreach (Common.Structures.ResultRow row in result)
                    {
                        Row aRow = new();
                        for (int resultIndex = 0; resultIndex < row.Results.Count; resultIndex++)
                        {
                            // Result column 0 goes to Field0, column 1 to Field1, and so on.
                            // Fields past the returned count keep "".
                            aRow.GetType().GetProperty("Field" + resultIndex)!.SetValue(aRow, row.Results[resultIndex]);
                        }
                        newRows.Add(aRow);
                    }
                    await InvokeAsync(() =>
                    {
                        this.Rows.Clear();
                        foreach (Row newRow in newRows)
                        {
                            this.Rows.Add(newRow);
                        }
                    });
                }
                catch (Exception exc)
                {
                    // On failure the error is logged and shown to the user. The render below still
                    // runs, and the rows are left as they were.
                    Log.Error(exc, "Error performing lookup");
                    ViewModel.SendError(ViewModel.GetTranslation("Message_Error_Lookup"));
                }
                // A redraw is requested whether the lookup succeeded or failed.
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            });
            // Once the background work has finished, the dialog renders again and flags
            // RefreshLookup, so OnAfterRenderAsync adds one more render after this one lands.
            this.StateHasChanged();
            ViewModel.AfterRenderAction = AfterRenderActions.RefreshLookup;
        }
        public async Task NotifyStateHasChanged()
        {
            if (Dlg != null)
            {
                // Searches automatically only when at least one initial value is non-blank and
                // InstantSearch is on. Otherwise it only redraws.
                if (Dlg.InitialValues.Any(p => !string.IsNullOrWhiteSpace(p.Value)) && Dlg.InstantSearch)
                {
                    await OnLookupSearchRecords();
                }
            }
            await InvokeAsync(StateHasChanged);
        }
        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            if (ViewModel.AfterRenderAction == AfterRenderActions.RefreshLookup)
            {
                // The flag is reset before calling StateHasChanged, so the after-render pass of
                // that extra render does not trigger again. The refresh happens once per search.
                ViewModel.AfterRenderAction = AfterRenderActions.None;
                StateHasChanged();
            }
            return base.OnAfterRenderAsync(firstRender);
        }
        #endregion
    }
}
