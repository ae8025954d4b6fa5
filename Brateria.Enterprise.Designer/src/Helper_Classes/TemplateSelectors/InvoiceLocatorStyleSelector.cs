/*
 * Picks a grid cell style for invoice locator results, where each column name is also the name of
 * a result property holding an IAlternative, read through reflection. The actual value comes from
 * MatchList indexed by the same name. Rules is read by position: 0 for equal, 1 for different, 2
 * for nothing to compare. Columns starting with Invoice, and Currency, compare only as text. Other
 * columns compare as decimals when both sides parse, and as text otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Helper_Classes.TemplateSelectors;

public class InvoiceLocatorStyleSelector : StyleSelector
{
    private List<ConditionalStyleRule> _Rules;
    private IValueConverter _ConditionConverter;

    public override Style SelectStyle(object item, DependencyObject container)
    {
        var myCell = container as GridViewCell;
        var myColumn = myCell.Column as GridViewDataColumn;
        var resultViewModel = (LocatorInvoiceResultViewModel)item;

        if (!resultViewModel.MatchList.Any()) return Rules[2].Style;
        // Both lookups use the column name directly, so every styled column's name must be a
        // MatchList key and a public property of the result.
        var operativeValue = resultViewModel.MatchList[myColumn.Name];
        var expectedValue = resultViewModel.Result.GetType().GetProperty(myColumn.Name)
            .GetValue(resultViewModel.Result) as IAlternative;

        if (expectedValue == null && string.IsNullOrWhiteSpace(operativeValue)) return Rules[2].Style;
        if (expectedValue == null && !string.IsNullOrWhiteSpace(operativeValue)) return Rules[1].Style;
        if (!string.IsNullOrWhiteSpace(expectedValue.Value) && string.IsNullOrWhiteSpace(operativeValue))
            return Rules[1].Style;
        // Identifier-like columns skip numeric parsing, so 007 and 7 stay different here.
        if (myColumn.Name.StartsWith("Invoice") || myColumn.Name.Equals("Currency"))
        {
            if (string.Equals(expectedValue.Value, operativeValue, StringComparison.InvariantCultureIgnoreCase))
                return Rules[0].Style;
            return Rules[1].Style;
        }

        // Commas become dots before an invariant-culture parse, so 12,50 and 12.5 both read as
        // 12.5 and match. 1,234.50 becomes 1.234.50, fails to parse, and falls to the text
        // comparison.
        if (decimal.TryParse(expectedValue.Value?.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out var expectedNumber) &&
            decimal.TryParse(operativeValue?.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out var operativeNumber))
            return expectedNumber != operativeNumber ? Rules[1].Style : Rules[0].Style;
        // This is reached when either side is not a number. Text is then compared ignoring case.
        if (string.Equals(expectedValue.Value, operativeValue, StringComparison.InvariantCultureIgnoreCase))
            return Rules[0].Style;
        return Rules[1].Style;
    }

    public List<ConditionalStyleRule> Rules
    {
        get
        {
            if (_Rules == null)
            {
                _Rules = new List<ConditionalStyleRule>();
            }

            return _Rules;
        }
    }

    public IValueConverter ConditionConverter
    {
        get => _ConditionConverter;
        set => _ConditionConverter = value;
    }
}
