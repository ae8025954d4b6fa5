/*
 * Styles cells of a Telerik grid bound to a DataTable of test results. For each cell it looks up a
 * status code and returns the style of the first rule whose Value equals that code. The fourth
 * column from the end holds an error flag; depending on that flag, the codes are read as a
 * semicolon-separated list from the third or the second column from the end. The first displayed
 * column uses code 0, and other columns use the code at the index of the table column their header
 * names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Helper_Classes.TemplateSelectors
{

    public class TestSuiteStyleSelector : StyleSelector
    {
        private List<ConditionalStyleRule> _Rules;
        private IValueConverter _ConditionConverter;

        /// <summary>
        /// Expects a GridViewCell container with a data column and a DataRowView item; a malformed
        /// row throws, since bool.Parse, int.Parse and the split index all fail on missing or
        /// non-numeric parts.
        /// </summary>
        public override Style SelectStyle(object item, DependencyObject container)
        {
            GridViewCell thiscell = container as GridViewCell;
            var thiscolumn = thiscell.Column as GridViewDataColumn;
            DataRowView thisdataview = (DataRowView)item;
            if (thiscolumn.DisplayIndex == 0)
            {
                bool hasError = bool.Parse(thisdataview.Row.ItemArray[thisdataview.Row.ItemArray.Length - 4].ToString());
                string evaluateValue;
                if (!hasError)
                    evaluateValue = thisdataview.Row.ItemArray[thisdataview.Row.ItemArray.Length - 3].ToString();
                else
                    evaluateValue = thisdataview.Row.ItemArray[thisdataview.Row.ItemArray.Length - 2].ToString();
                foreach (ConditionalStyleRule CurrentConditionalStyleRule in Rules)
                {
                    // Object.Equals matches only a Value holding the same boxed int, so for the
                    // codes "2;0;1" this cell takes the first rule whose Value is 2.
                    if (Object.Equals(CurrentConditionalStyleRule.Value, int.Parse(evaluateValue.Split(';')[0])))
                    {
                        return CurrentConditionalStyleRule.Style;
                    }
                }

                return base.SelectStyle(item, container);
            }
            else
            {
                for (int i = 1; i < thisdataview.Row.Table.Columns.Count - 1; i++)
                {
                    if (thisdataview.Row.Table.Columns[i].ColumnName.Equals(thiscolumn.Header))
                    {
                        bool hasError = bool.Parse(thisdataview.Row.ItemArray[thisdataview.Row.ItemArray.Length - 4].ToString());
                        string evaluateValue;
                        if (!hasError)
                            evaluateValue = thisdataview.Row.ItemArray[thisdataview.Row.ItemArray.Length - 3].ToString();
                        else
                            evaluateValue = thisdataview.Row.ItemArray[thisdataview.Row.ItemArray.Length - 2].ToString();
                        // With 9 table columns, Count - 5 is 4, so headers matching columns 1 to 3
                        // use codes [1] to [3], and headers matching columns 4 to 7 get the base
                        // style.
                        if (i < thisdataview.Row.Table.Columns.Count - 5)
                        {
                            foreach (ConditionalStyleRule CurrentConditionalStyleRule in Rules)
                            {
                                if (Object.Equals(CurrentConditionalStyleRule.Value, int.Parse(evaluateValue.Split(';')[i])))
                                {
                                    return CurrentConditionalStyleRule.Style;
                                }
                            }

                        }
                        return base.SelectStyle(item, container);
                    }
                }
                return base.SelectStyle(item, container);
            }

        }
        /// <summary>
        /// Created on first read and never replaced, so rules are added to this list rather than
        /// assigned, and list order decides ties.
        /// </summary>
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
            get
            {
                return this._ConditionConverter;
            }
            set
            {
                this._ConditionConverter = value;
            }
        }
    }
}
