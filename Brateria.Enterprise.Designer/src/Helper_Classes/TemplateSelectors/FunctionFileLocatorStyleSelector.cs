/*
 * Picks a grid cell style for function-file locator results by comparing the result's expected
 * Type or SubType with the value matched under the same column name, ignoring case. Rules is read
 * by position: index 0 when both agree, 1 when they differ, 2 when there is nothing to compare. It
 * therefore needs at least three entries before any cell is styled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Helper_Classes.TemplateSelectors;

public class FunctionFileLocatorStyleSelector : StyleSelector
{
    private List<ConditionalStyleRule> _Rules;
    private IValueConverter _ConditionConverter;

    public override Style SelectStyle(object item, DependencyObject container)
    {
        var myCell = container as GridViewCell;
        var myColumn = myCell.Column as GridViewDataColumn;
        var resultViewModel = (LocatorFunctionFileResultViewModel)item;

        // An empty match list leaves nothing to compare, so every column is neutral.
        if (!resultViewModel.MatchList.Any()) return Rules[2].Style;

        string expectedValue = null;
        switch (myColumn.Name.ToLower())
        {
            case "filename":
            case "":
                return Rules[2].Style;
            case "type":
                expectedValue = resultViewModel.Result.Type;
                break;
            // A subtype column is compared only when the result has a subtype. Otherwise it stays
            // neutral even if a subtype was matched.
            case "subtype":
                if (resultViewModel.HasSubType)
                    expectedValue = resultViewModel.Result.SubType;
                else
                    return Rules[2].Style;

                break;
        }

        var operativeValue =
            resultViewModel.MatchList.FirstOrDefault(p => p.Key.Equals(myColumn.Name, StringComparison.InvariantCultureIgnoreCase)).Value;

        // Columns outside the switch keep a null expected value. They are neutral when nothing was
        // matched and a mismatch when something was.
        if ((expectedValue == null) && string.IsNullOrWhiteSpace(operativeValue)) return Rules[2].Style;

        if ((expectedValue == null) && !string.IsNullOrWhiteSpace(operativeValue)) return Rules[1].Style;

        // An expected value with an empty match counts as a mismatch, not as neutral.
        if (!string.IsNullOrWhiteSpace(expectedValue) && string.IsNullOrWhiteSpace(operativeValue))
            return Rules[1].Style;

        // Case is ignored, so Type and TYPE count as equal.
        if (expectedValue.Equals(operativeValue, StringComparison.InvariantCultureIgnoreCase)) return Rules[0].Style;

        return Rules[1].Style;
    }

    public List<ConditionalStyleRule> Rules
    {
        get
        {
            if (_Rules == null) _Rules = new List<ConditionalStyleRule>();

            return _Rules;
        }
    }

    public IValueConverter ConditionConverter
    {
        get => _ConditionConverter;
        set => _ConditionConverter = value;
    }
}
