/*
 * Picks a grid cell style for classifier locator results by comparing the value the result expects
 * for a column with the value that was matched for it. The column name decides which result
 * property gives the expected value. The match list entry whose key equals that name, ignoring
 * case, gives the actual value. Rules is read by position: index 0 when both agree, 1 when they
 * differ, 2 when there is nothing to compare, so it must hold at least three entries before any
 * cell is styled.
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

public class ClassifierLocatorStyleSelector : StyleSelector
{
    private List<ConditionalStyleRule> _Rules;
    private IValueConverter _ConditionConverter;

    public override Style SelectStyle(object item, DependencyObject container)
    {
        var myCell = container as GridViewCell;
        var myColumn = myCell.Column as GridViewDataColumn;
        var resultViewModel = (LocatorClassResultViewModel)item;

        // With no matches at all there is nothing to compare against, so every column gets the
        // neutral style.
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
            case "confidence":
                // Confidence is scaled to a percentage with two decimals in the current culture so
                // it can be compared as text, e.g. 0.8765 becomes 87.65.
                expectedValue = (resultViewModel.Result.Confidence * 100).ToString("0.00");
                break;
        }

        var operativeValue =
            resultViewModel.MatchList.FirstOrDefault(p => p.Key.Equals(myColumn.Name, StringComparison.InvariantCultureIgnoreCase)).Value;

        // Without an expected value, an empty match is neutral and a filled one is a mismatch;
        // with one, an empty match is a mismatch.
        if (expectedValue == null && string.IsNullOrWhiteSpace(operativeValue)) return Rules[2].Style;
        if (expectedValue == null && !string.IsNullOrWhiteSpace(operativeValue)) return Rules[1].Style;
        if (!string.IsNullOrWhiteSpace(expectedValue) && string.IsNullOrWhiteSpace(operativeValue))
            return Rules[1].Style;
        // Case is ignored, so Invoice and INVOICE count as equal.
        if (expectedValue.Equals(operativeValue, StringComparison.InvariantCultureIgnoreCase)) return Rules[0].Style;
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
