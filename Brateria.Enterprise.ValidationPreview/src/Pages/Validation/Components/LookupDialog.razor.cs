/*
 * Drives a lookup dialog for a validation batch: the dialog definition comes from
 * ViewModel.LookupDialog, searches run through its ExecuteLookup, and results show as Row objects
 * in a grid. OnLookupSearchRecords gathers the non-blank column search values and runs the lookup
 * off the render thread, then replaces Rows on the component's dispatcher. Choosing a row turns it
 * back into a name-to-value dictionary and passes it to the FieldsViewModel callback that matches
 * ViewModel.LookupDialogOrigin; OnClose then clears state and hides the dialog. Column i of the
 * dialog maps to Row property Field{i} through reflection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MBR = MatBlazor;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.ValidationPreview.Data;
using Brateria.Enterprise.ValidationPreview.Data.Validation;
using Serilog;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    public class LookupDialogModel : ComponentBase
    {
        #region Nested types

        /// <summary>
        /// Column index i is read and written through the property named "Field" + i by reflection,
        /// so columns 0 to 24 can be held; every field starts as an empty string.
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
        #endregion

        #region Fields
        #pragma warning disable CS0649

        /// <summary>
        /// Created on the first read of Rows; afterwards the grid's collection is cleared and
        /// refilled in place, never replaced.
        /// </summary>
        ObservableCollection<Row> _rows;
        protected TelerikGrid<Row>? LookupGrid;
        #pragma warning restore

        #endregion

        #region Locals

        [Parameter]
        public ValidationBatchViewModel ViewModel { get; set; }

        #endregion

        #region Methods

        [Inject]
        IJSRuntime jsRuntime { get; set; }

        /// <summary>
        /// Null until OnClose sets it to false; nothing else here assigns it.
        /// </summary>
        public bool? LoadingSignVisible
        {
            get;
            set;
        } = null;

        #endregion

        #region Properties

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
        /// Read from ViewModel on every access, so it follows whichever lookup definition the batch
        /// currently holds.
        /// </summary>
        protected SCLookupDialog? Dlg
        {
            get
            {
                return ViewModel.LookupDialog;
            }
        }
        #endregion

        #region Methods

        public void OnClose()
        {
            // Clearing InitialValues matters: NotifyStateHasChanged starts an automatic search
            // while any of them is non-blank, so leaving them set would let a later call search
            // again.
            Dlg.InitialValues.Clear();
            Rows.Clear();

            ViewModel.IsLookupVisible = false;
            LoadingSignVisible = false;
        }

        public void ItemSelectedHandler(Row row)
        {
            // A null selection does nothing and leaves the dialog open.
            if (row == null) return;
            var dict = new Dictionary<string, string>();
            // Header i pairs its BindingName with Row.Field{i}; e.g. headers Id and Name give {Id:
            // Field0, Name: Field1}. BindingName values must be unique, because Dictionary.Add
            // throws on a duplicate key.
            for (int i = 0, lenI = Dlg.ColumnHeaders.Count; i < lenI; i++)
            {
                dict.Add(Dlg.ColumnHeaders[i].BindingName, row.GetType().GetProperty("Field" + i).GetValue(row, null).ToString());
            }
            // For an origin not listed here no result is sent, but the dialog still closes.
            switch (ViewModel.LookupDialogOrigin)
            {
                case LookupDialogOrigins.Database:
                    ViewModel.FieldsViewModel.ExecuteLookupDatabaseClosed(new SCLookupResult(dict));
                    break;
                case LookupDialogOrigins.Script:
                    ViewModel.FieldsViewModel.ExecuteLookupScriptClosed(new SCLookupResult(dict));
                    break;
                case LookupDialogOrigins.ValidationRule:
                    ViewModel.FieldsViewModel.ExecuteLookupValidationRuleClosed(new SCLookupResult(dict));
                    break;
            }
            OnClose();
        }

        internal async Task OnLookupSearchRecords()
        {
            // The lookup runs on a thread-pool thread; the change to Rows and the re-render go
            // back through InvokeAsync so the grid's collection changes only on the component's
            // dispatcher.
            await Task.Run(async () =>
            {
                try
                {
                    var dict = new Dictionary<string, string>();
                    for (int i = 0, lenI = Dlg.ColumnHeaders.Count; i < lenI; i++)
                    {
                        // Blank or whitespace search boxes are left out, so with every box empty
                        // the lookup receives an empty dictionary.
                        if (string.IsNullOrWhiteSpace(Dlg.ColumnHeaders[i].SearchValue))
                            continue;
                        dict.Add(Dlg.ColumnHeaders[i].BindingName, Dlg.ColumnHeaders[i].SearchValue);
                    }

                    var lookupResults = Dlg.ExecuteLookup(dict);
                    var newRows = new List<Row>();

                    // Map results to row objects
                    foreach (var row in lookupResults)
                    {
                        var newrow = new Row();

                        // Result values are placed by position, Results[0] into Field0 and so on,
                        // so each result list must fit within the 25 fields.
                        for (int i = 0; i < row.Results.Count; i++)
                        {
                            newrow.GetType().GetProperty("Field" + i).SetValue(newrow, row.Results[i]);
                        }

                        newRows.Add(newrow);
                    }
                    await InvokeAsync(() =>
                    {
                        Rows.Clear();
                        foreach (var newrow in newRows)
                        {
                            Rows.Add(newrow);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and Rows keeps its previous contents; the
                    // re-render below still runs.
                    Log.Error(ex, "Error performing lookup");
                }

                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            });
            StateHasChanged();
            // Requests one more render: OnAfterRenderAsync picks up this flag and calls
            // StateHasChanged again.
            ViewModel.AfterRenderAction = AfterRenderActions.RefreshLookup;

        }

        public async Task NotifyStateHasChanged()
        {
            // Searches automatically only when the dialog exists, at least one initial value is
            // non-blank and InstantSearch is on; otherwise it only re-renders.
            if (Dlg != null && Dlg.InitialValues.Any(p => !string.IsNullOrWhiteSpace(p.Value)) && Dlg.InstantSearch)
            {
                await OnLookupSearchRecords();
            }

            await InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            if (ViewModel.AfterRenderAction == AfterRenderActions.RefreshLookup)
            {
                // The flag is reset before StateHasChanged so the render it triggers does not see
                // RefreshLookup again and loop.
                ViewModel.AfterRenderAction = AfterRenderActions.None;
                StateHasChanged();
            }

            return base.OnAfterRenderAsync(firstRender);
        }

        #endregion
    }
}
