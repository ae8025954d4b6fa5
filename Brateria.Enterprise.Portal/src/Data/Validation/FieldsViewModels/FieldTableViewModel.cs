/*
 * Table field made of rows of cells. Each row index lines up with the alternative at the same
 * index in every column field's extraction result. GenerateTable builds rows from existing
 * alternatives. After that, adding or removing a row through Rows adds or removes the matching
 * alternative in every field, through the collection handler. Table-level validity, modified and
 * confirmed states are derived from the cells, so the overrides here only read from or ignore
 * their inputs.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Structures;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels
{
    public class FieldTableViewModel : FieldBaseViewModel
    {
        private ObservableCollection<FieldTableRowViewModel> _rows;
        private FieldTableRowViewModel _selectedRow;

        public FieldTableViewModel() : base(null, null) { }
        public FieldTableViewModel(ValidationFormTable table, BaseFieldsViewModel parent) : base(null, parent)
        {
            ValidationFields = new List<ValidationField>();
            Settings = table;
        }

        public ValidationFormTable Settings { get; set; }
        public List<ValidationField> ValidationFields { get; set; }

        /// <summary>
        /// Keeps every field's alternative list in step with Rows. Move and Replace are rejected.
        /// </summary>
        private void Rows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            FieldTableRowViewModel row;
            int index;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Only the first new item is handled, so rows are expected to be added one at
                    // a time.
                    row = ((FieldTableRowViewModel)e.NewItems[0]);
                    foreach (var validationField in ValidationFields)
                    {
                        // Read-only fields start confirmed. The required and always-valid flags
                        // are copied from the field definition. The new alternative is appended,
                        // so positions match a row added to the end of the collection.
                        Alternative alt = new Alternative() { IsValidationConfirmed = validationField.IsReadOnly, IsValidationFieldRequired = validationField.IsRequired, IsValidationAlwaysValid = validationField.IsAlwaysValid };
                        row.Fields.Add(new FieldTableFieldViewModel(validationField, alt, row));
                        validationField.ExtractionResult.Alternatives.Add(alt);
                    }
                    goto case NotifyCollectionChangedAction.Reset;
                case NotifyCollectionChangedAction.Remove:
                    // The removed row's old index is used to drop the alternative at the same
                    // position in every field.
                    index = e.OldStartingIndex;
                    foreach (var validationField in ValidationFields)
                    {
                        validationField.ExtractionResult.Alternatives.RemoveAt(index);
                    }
                    goto case NotifyCollectionChangedAction.Reset;
                case NotifyCollectionChangedAction.Reset:
                    break;
                // Move, Replace and any other action throw, because they would break the
                // row-to-alternative alignment.
                default: throw new Exception("Unhandled validation grid observablecollection action: " + e.Action.ToString());
            }
        }

        /// <summary>
        /// The handler is attached when the collection is created, so later adds and removes,
        /// including those through _rows in the methods below, update the alternatives.
        /// </summary>
        public ObservableCollection<FieldTableRowViewModel> Rows
        {
            get
            {
                if (_rows == null)
                {
                    _rows = new ObservableCollection<FieldTableRowViewModel>();
                    _rows.CollectionChanged += Rows_CollectionChanged;
                }

                return _rows;
            }
        }

        public FieldTableRowViewModel SelectedRow
        {
            get
            {
                return _selectedRow;
            }
            set
            {
                _selectedRow = value;
            }
        }

        /// <summary>
        /// Builds one row per existing alternative. If AllowEmptyTable is set and every field has
        /// at most one alternative, all blank, those alternatives are cleared first. For example,
        /// three fields each holding a single "" alternative end up with zero rows.
        /// </summary>
        internal void GenerateTable()
        {
            // If table is allowed to be empty and there is only one row existing
            if (Settings.AllowEmptyTable)
            {
                if (!ValidationFields.Any(p => p.ExtractionResult.Alternatives.Count > 1 || !string.IsNullOrWhiteSpace(p.ExtractionResult.Alternatives.FirstOrDefault()?.Value)))
                {
                    // clear all alternatives from extraction result - should contain only one empty alternative
                    ValidationFields.ForEach(p => p.ExtractionResult.Alternatives.Clear());
                }
            }

            // The handler is detached while building, because otherwise each Rows.Add would append
            // one more alternative and one more cell per field for rows that already have both.
            Rows.CollectionChanged -= Rows_CollectionChanged;
            // The row count comes from the first field, which throws if there are none. Index i is
            // then read from every field, so each field needs at least that many alternatives.
            int alternativeCount = ValidationFields.First().ExtractionResult.Alternatives.Count;
            for (int i = 0; i < alternativeCount; i++)
            {
                FieldTableRowViewModel row = new FieldTableRowViewModel(null, this);
                foreach (var validationField in ValidationFields)
                {
                    row.Fields.Add(new FieldTableFieldViewModel(validationField, validationField.ExtractionResult.Alternatives[i] as Alternative, row));
                }
                Rows.Add(row);
            }
            Rows.CollectionChanged += Rows_CollectionChanged;
        }

        /// <summary>
        /// Scans rows in order and returns the row and cell index of the first cell needing work.
        /// It returns (0, 0) when there is none, which is the same as the first cell needing work.
        /// </summary>
        public (int rowindex, int cellindex) SelectedIndex
        {
            get
            {

                for (int i = 0; i < this.Rows.Count; i++)
                {
                    var @field = this.Rows[i].FirstInvalidField;
                    if (@field != null)
                    {
                        return (i, this.Rows[i].Fields.IndexOf(@field));
                    }
                }
                return (0, 0);
            }
        }

        public FieldTableFieldViewModel FirstInvalidField
        {
            get
            {
                for (int i = 0; i < this.Rows.Count; i++)
                {
                    var @field = this.Rows[i].FirstInvalidField;
                    if (@field != null)
                    {
                        return @field;
                    }
                }
                return null;
            }
        }

        public override string Value
        {
            get
            {
                return null;
            }
        }

        public override bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public override string ErrDescription
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// A table with no rows is valid only when AllowEmptyTable is set. Otherwise the table is
        /// valid when no row has a cell needing work.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                if (Settings.AllowEmptyTable || Rows.Any())
                    return Rows.Any(p => p.FirstInvalidField != null) == false;
                else
                    return false;
            }
        }

        /// <summary>
        /// Derived from the cells. The setter ignores its value.
        /// </summary>
        public override bool IsModified
        {
            get
            {
                return Rows.Any(p => p.Fields.Any(q => q.IsModified));
            }
            set { }
        }

        public override bool IsConfirmed
        {
            get
            {
                // True when no row has a cell that needs attention.
                return !Rows.Any(p => p.FirstInvalidField != null);
            }
        }

        /// <summary>
        /// A table is never forced, and assigning IsForced has no effect.
        /// </summary>
        public override bool IsForced
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        /// <summary>
        /// Removing the only row from a table that may not be empty appends a blank row.
        /// </summary>
        internal void RemoveRow()
        {
            // Nothing is removed when no row is selected. SelectedRow is not cleared after the
            // removal.
            if (SelectedRow != null)
            {
                if (this._rows.Count == 1 && this._rows.IndexOf(SelectedRow) == 0)
                {
                    if (Settings.AllowEmptyTable)
                    {
                        _rows.Remove(SelectedRow);
                    }
                    else
                    {
                        // The removal deletes the alternatives at index 0 through the handler.
                        // AddRow then appends a fresh row and fresh alternatives, so one blank row
                        // remains.
                        _rows.Remove(SelectedRow);
                        AddRow();
                    }
                }
                else
                    _rows.Remove(SelectedRow);
            }
        }

        internal void ClearTable()
        {
            // Removing from the last row to the first keeps each removal index valid for both the
            // rows and every field's alternatives.
            var tmpCount = this._rows.Count;
            for (int i = tmpCount - 1; i >= 0; i--)
            {
                this._rows.RemoveAt(i);
            }
            // A table that may not be empty gets one blank row, and each of its cells carries the
            // error text.
            if (!Settings.AllowEmptyTable)
            {
                AddRow();
                Rows[0].Fields.ForEach(p => p.Alternative.ErrDescription = "Table cannot be empty");
            }
        }

        internal void AddRow()
        {
            // The collection handler creates this row's cells and one empty alternative per field.
            this._rows.Add(new FieldTableRowViewModel(null, this));
        }
    }
}
