/*
 * Styles cells of a database locator grid bound to DataRowView rows whose trailing cells carry
 * per-column codes packed into ';'-separated strings. The cell's column header is searched among
 * table columns 1 through Count-2, and the first column with that name decides the result. That
 * code entry is parsed as an int and compared with each rule's Value, and the first equal rule's
 * style wins. If table column 0 is named Confidence, the codes come from the second-to-last cell.
 * Otherwise a boolean in the fourth-to-last cell chooses between the third- and second-to-last
 * cells. Anything unmatched falls back to the base style.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Helper_Classes.TemplateSelectors;

public class DatabaseLocatorStyleSelector : StyleSelector
{
    private List<ConditionalStyleRule> _Rules;
    private IValueConverter _ConditionConverter;

    public override Style SelectStyle(object item, DependencyObject container)
    {
        var myCell = container as GridViewCell;
        var myColumn = myCell.Column as GridViewDataColumn;
        var resultViewModel = (DataRowView)item;

        // Column 0 and the last column are never styled, and i doubles as the offset into the
        // packed code string.
        for (var i = 1; i < resultViewModel.Row.Table.Columns.Count - 1; i++)
        {
            if (resultViewModel.Row.Table.Columns[i].ColumnName.Equals(myColumn.Header))
            {
                if (resultViewModel.Row.Table.Columns[0].ColumnName.Equals("Confidence"))
                {
                    // The second-to-last cell holds one code per column, starting at column 1.
                    // With codes "2;0", the column at index 1 reads 2 and the one at index 2 reads
                    // 0.
                    var confidence = (resultViewModel.Row.ItemArray[^2]).ToString();
                    // object.Equals compares against a boxed int, so a rule's Value must be an
                    // int, not the text "2", to match.
                    foreach (var rule in Rules.Where(rule =>
                                 object.Equals(rule.Value, int.Parse(confidence.Split(';')[i - 1]))))
                    {
                        return rule.Style;
                    }
                }
                else
                {
                    // The fourth-to-last cell must hold text bool.Parse accepts, True or False,
                    // ignoring case.
                    var isDate = bool.Parse((resultViewModel.Row.ItemArray[^4]).ToString());
                    var date = !isDate
                        ? (resultViewModel.Row.ItemArray[^3]).ToString()
                        : (resultViewModel.Row.ItemArray[^2]).ToString();
                    // Here only columns from index 2 up to Count-6 carry codes, and entry i-2 is
                    // used, so column 2 reads the first entry. With 10 columns, indexes 2 to 4 are
                    // coded.
                    if (i < resultViewModel.Row.Table.Columns.Count - 5 && i > 1)
                    {
                        foreach (var rule in Rules.Where(rule =>
                                     object.Equals(rule.Value, int.Parse(date.Split(';')[i - 2]))))
                        {
                            return rule.Style;
                        }
                    }
                }

                // The first header match ends the search even when no rule applied.
                return base.SelectStyle(item, container);
            }
        }

        return base.SelectStyle(item, container);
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
