/*
 * Builds the default state for a Telerik grid of ExternalProcessInfo rows from configuration. A
 * derived page supplies StateStorageKey, and with "StorageKey" removed it names a
 * "DefaultColumns:" entry whose comma-separated integers list the visible column numbers in
 * display order. Each of 17 fixed columns gets a state. Listed columns become visible at their
 * position in that list and get an empty two-part AND filter. Some columns also get fixed widths.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ValidationPreview.Shared;
using Brateria.Enterprise.ValidationPreview.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.Blazor.Components;
using Telerik.Blazor.Components.Common;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;

namespace Brateria.Enterprise.ValidationPreview.Pages;

public abstract class CompBaseWithGrid<TLocalize> : CompBase<TLocalize> where TLocalize : BaseComponent
{
    protected TelerikGrid<ExternalProcessInfo> theGridReference = null!;
    [Inject] protected IConfiguration Configuration { get; set; } = null!;

    
    GridState<ExternalProcessInfo>? OrgState { get; set; }
    protected GridState<ExternalProcessInfo> GetDefaultGridState()
    {
        GridState<ExternalProcessInfo> result = new GridState<ExternalProcessInfo> { ColumnStates = [] };
        // Example: key "BatchStorageKey" reads DefaultColumns:Batch, and the value "0, 2,1" yields
        // [0, 2, 1]. A missing entry or a non-numeric item throws here.
        List<int> gridColumnDisplay = Configuration.GetSection("DefaultColumns:" + StateStorageKey.Replace("StorageKey", "")).Value!.Split(',').Select(p => int.Parse(p.Trim())).ToList();
        result.FilterDescriptors = [];
        // Positions must match the column numbers 0 to 16 used in the loop, since fields[i] is the
        // filter member of column i.
        List<string> fields = ["ProcessId", "ActivityName", "ProcessTag1", "ProcessTag2", "ProcessTag3", "ProcessTag4", "ProcessTag5", "ExternalProcessNote", "Account", "Workflow", "User", "Priority", "DocumentCount", "ProcessTagDescription", "TypeString", "DateString", "ActivityStateString"];
        for (int i = 0; i <= 16; i++)
        {
            var index = gridColumnDisplay.IndexOf(i);
            var dS = new GridColumnState(i, null, false);
            if (index > -1)
            {
                dS.Visible = true;
                // Index is the position in the configured list, so with [0, 2, 1] column 2 gets
                // index 1 and column 1 gets index 2.
                dS.Index = index;
                FilterDescriptorBase? lf = null;
                FilterDescriptorBase? rf = null;
                // These columns are ProcessId, Priority and DocumentCount, which get integer
                // equality filters. Every other column gets a string Contains filter.
                if (i == 0 || i == 11 || i == 12)
                {
                    lf = new FilterDescriptor() { Member = fields[i], Operator = FilterOperator.IsEqualTo, Value = null, MemberType = typeof(int) };
                    rf = new FilterDescriptor() { Member = fields[i], Operator = FilterOperator.IsEqualTo, Value = null, MemberType = typeof(int) };
                }
                else
                {
                    lf = new FilterDescriptor() { Member = fields[i], Operator = FilterOperator.Contains, Value = null, MemberType = typeof(string) };
                    rf = new FilterDescriptor() { Member = fields[i], Operator = FilterOperator.Contains, Value = null, MemberType = typeof(string) };
                }
                // Filters are added in column-number order, not display order, and only for
                // visible columns.
                result.FilterDescriptors.Add(new CompositeFilterDescriptor() { FilterDescriptors = { lf, rf }, LogicalOperator = FilterCompositionLogicalOperator.And });
            }
            dS.Width = i switch
            {
                //Process-id
                0 => "100px",
                11 or 12 => "120px",
                16 => "144px",
                //rest
                _ => dS.Width
            };
            result.ColumnStates.Add(dS);
        }
        return result;
    }
    protected abstract string StateStorageKey { get; }

    protected override void Dispose(bool disposing)
    {
        if (isDisposed)
            return;
        if (disposing)
        {
            base.Dispose(disposing);
        }
    }
}
