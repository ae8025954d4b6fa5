/*
 * Pairs a value that a style selector compares against with the style that selector returns when
 * the value applies.
 */
using System;
using System.Windows;

namespace Brateria.Enterprise.Designer.Helper_Classes.TemplateSelectors;

public class ConditionalStyleRule
{
    private Object _Value;
    private Style _Style;

    public Object Value
    {
        get => _Value;
        set => _Value = value;
    }

    public Style Style
    {
        get => _Style;
        set => _Style = value;
    }
}
