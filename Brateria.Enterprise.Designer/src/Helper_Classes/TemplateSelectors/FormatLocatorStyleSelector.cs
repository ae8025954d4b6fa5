/*
 * Picks a row style for format locator results by returning the style of the first rule whose
 * Value equals the result's IsResultValid, compared with object.Equals. A rule's Value must
 * therefore be boxed as the same type as IsResultValid to match. With no matching rule, or no
 * rules at all, it returns null, so the selector supplies no style.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

namespace Brateria.Enterprise.Designer.Helper_Classes.TemplateSelectors;

public class FormatLocatorStyleSelector : StyleSelector
{
    private List<ConditionalStyleRule> _Rules;
    private IValueConverter _ConditionConverter;

    public override Style SelectStyle(object item, DependencyObject container)
    {
        var resultViewModel = (LocatorFormatResultViewModel)item;

        foreach (var rule in Rules)
        {
            if (object.Equals(rule.Value, resultViewModel.IsResultValid))
            {
                return rule.Style;
            }
        }

        return null;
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
