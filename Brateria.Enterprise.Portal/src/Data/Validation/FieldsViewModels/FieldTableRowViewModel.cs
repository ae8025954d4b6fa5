/*
 * Groups the cells of one table row and derives two things from their state: the first cell that
 * still needs work and the row's border style. ParentTable supplies the current selection.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Structures;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels
{
    public class FieldTableRowViewModel
    {
        private List<FieldTableFieldViewModel> _fields;

        public FieldTableRowViewModel() { }

        public FieldTableRowViewModel(ValidationField field, FieldTableViewModel table)
        {
            ParentTable = table;
        }

        public FieldTableViewModel ParentTable { get; set; }

        /// <summary>
        /// Created on first access. The cells are added by FieldTableViewModel, either while
        /// generating the table or when a row is added to its Rows.
        /// </summary>
        public List<FieldTableFieldViewModel> Fields
        {
            get
            {
                if (_fields == null)
                {
                    _fields = new List<FieldTableFieldViewModel>();
                }
                return _fields;
            }
        }

        /// <summary>
        /// A cell needs work if it is invalid or has been edited but not yet validated. Forced and
        /// read-only cells are never picked.
        /// </summary>
        public FieldTableFieldViewModel FirstInvalidField
        {
            get
            {
                return Fields.FirstOrDefault(p => (!p.IsValid || p.IsModified) && !p.IsForced && !p.IsReadOnly);
            }
        }

        /// <summary>
        /// Selection is checked first, so a selected row that contains invalid cells still shows
        /// the blue border and not the red one.
        /// </summary>
        public string Style
        {
            get
            {
                if (ParentTable.SelectedRow == this)
                {
                    return "text-align: left; border: 1px solid #5A8DEE; margin-right: 8px;";
                }

                if (Fields.Any(p => p.IsModified) || Fields.Any(p => p.IsValid == false))
                {
                    return "text-align: left; margin-right: 8px; border: 1px solid Red;";
                }
                return "text-align: left; margin-right: 8px; border: 1px solid Green;";
            }
        }
    }
}
