/*
 * Builds a CSS grid column style from the Widths parameter and opens named lookups on Form through
 * the Run delegate, then raises the Lookup callback with the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaDisclosure;
using Brateria.Components.Components.EvviviaTable;
using Brateria.Components.Styles;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Portal.Services.SelectionList;

namespace Brateria.Enterprise.Portal.Shared.SelectionList;

[Authorize]
public partial class SelectionListFormItems : ComponentBase
{
	[Parameter] public string Widths { get; set; } = "100";
	[Parameter] public SelectionListForm Form { get; set; }
	[Parameter] public IEnumerable<ValidationFormBaseItem> Items { get; set; }
	[Parameter] public Func<Action, Task> Run { get; set; }
	[Parameter] public EventCallback<SelectionListLookup> Lookup { get; set; }
	/// <summary>
	/// Splits on commas or semicolons and strips a trailing percent sign, so "30%;70" gives
	/// minmax(0,30fr) minmax(0,70fr); a zero, negative or unparsable entry becomes minmax(0,1fr).
	/// </summary>
	private string ColumnsStyle => "grid-template-columns:" + string.Join(" ", (Widths ?? "100").Split(',', ';').Select(s => double.TryParse(s.Trim().TrimEnd('%'), out var v) && v > 0 ? "minmax(0," + v.ToString(CultureInfo.InvariantCulture) + "fr)" : "minmax(0,1fr)"));

	private async Task OpenLookup(string name)
	{
		SelectionListLookup? lookup = null;
		// The lambda assigns the captured local, so the result is only seen here if Run invokes
		// the action.
		await Run(() => lookup = Form.OpenLookup(name));
		// A null result means no lookup was opened, so the callback is skipped.
		if (lookup is not null) await Lookup.InvokeAsync(lookup);
	}
}
