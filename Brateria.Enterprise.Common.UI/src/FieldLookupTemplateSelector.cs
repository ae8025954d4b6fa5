/*
 * Row style selector for the lookup grid. SearchRow items get SearchRowStyle, and every other
 * item, including null, gets ResultRowStyle. Either style is null if it was not set.
 */
using System.Windows;
using System.Windows.Controls;

using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.UI.Gui;

public class FieldLookupTemplateSelector : StyleSelector
{
    public Style SearchRowStyle { get; set; }

    public Style ResultRowStyle { get; set; }

    public override Style SelectStyle(object item, DependencyObject container)
    {
        if (item is SearchRow)
        {
            return this.SearchRowStyle;
        }
        else
        {
            return this.ResultRowStyle;
        }
    }
}
