/*
 * Drives a dropdown for an import field that has a list validation rule. The constructor fills
 * Items from the values the rule generates, adds the extracted value if it is not among them, and
 * preselects a matching default. SelectedDisplayValue reads and writes the extraction result
 * through Items, matching display text case-insensitively, and keeps the first alternative's
 * display text in step with the stored value. OrgValue holds the display text from before the
 * first selection. ValidateField refreshes OrgValue and fills an empty Value from the display text
 * before base validation runs.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels;
using Brateria.Enterprise.Common.Interfaces;
using System.Linq;
using Brateria.Enterprise.Repository;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Inventory;

namespace Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels;

public class ImportFieldComboboxViewModel : ImportFieldBaseViewModel
{
    private System.Collections.ObjectModel.ObservableCollection<ValidationListItem>? _items;
    public ImportFieldComboboxViewModel(ApiImportField field, ImportFieldsViewModel parent) : base(field, parent)
    {
        // Fields without a list rule keep an empty Items list; the pattern match also binds vr for
        // the value generation below.
        if (Field.ValidationRule is not ValidationRuleList vr)
            return;
        var values = vr.ListTypeObject.GenerateValues(null, null, vr.AllowEmptyField);
        values.ForEach(p => { Items.Add(p); });


        // Keeps the currently extracted value selectable even when the list does not contain it;
        // the match on Value ignores case, so an extracted "abc" against a list entry "ABC" adds
        // nothing.
        if (!values.Any(p => p.Value.Equals(ExtractionResult.Value, StringComparison.InvariantCultureIgnoreCase)))
        {
            Items.Add(new(ExtractionResult.DisplayValue, ExtractionResult.Value));
        }

        if (!string.IsNullOrWhiteSpace(field.DefaultValue))
        {
            // Unlike the other lookups, this match is case-sensitive and accepts either the stored
            // value or the display text; a default that matches neither is ignored.
            ValidationListItem? def = Items.FirstOrDefault(p => p.Value.Equals(field.DefaultValue) || p.DisplayValue.Equals(field.DefaultValue));
            if (def != null)
            {
                // Goes through the setter, so the extraction result takes the default item's value
                // and OrgValue is captured.
                SelectedDisplayValue = def.DisplayValue;
            }
        }
    }

    private string? OrgValue { get; set; }
    public ValidationRuleList? Settings => Field.ValidationRule as ValidationRuleList;
    public System.Collections.ObjectModel.ObservableCollection<ValidationListItem> Items
    {
        get
        {
            // Created lazily so the constructor and getters can add to it without a null check.
            _items ??= [];
            return _items;
        }
    }
    public override string Class
    {
        get
        {
            // Selection styling wins over read-only, and read-only fields get no class, so
            // validity styling only appears on editable fields.
            if (IsSelection)
                return "field-combobox-selected";
            else if (IsReadOnly)
                return "";
            else
                return IsValid ? "field-combobox-valid" : "field-combobox-invalid";
        }
        // Writes go to the base property, but the getter above never reads it back, so an assigned
        // class does not change what this property returns.
        set => base.Class = value;
    }

    public string SelectedDisplayValue
    {
        get
        {
            // Reading can change Items: when the current display text is not listed and Value is
            // not blank, the extraction result is appended so the dropdown can show it.
            if (!Items.Any(p => p.DisplayValue.Equals(ExtractionResult.DisplayValue, StringComparison.InvariantCultureIgnoreCase)) && !string.IsNullOrWhiteSpace(Value))
            {
                Items.Add(new(ExtractionResult.DisplayValue, ExtractionResult.Value));
            }
            return ExtractionResult.DisplayValue;
        }
        set
        {
            // Only the first assignment records OrgValue, capturing the display text shown before
            // any selection.
            OrgValue ??= ExtractionResult.DisplayValue ?? "";

            int indexSelected = Items.ToList().FindIndex(p => p.DisplayValue.Equals(value, StringComparison.InvariantCultureIgnoreCase));

            if (indexSelected != -1)
            {
                // Flags the result as modified only when both the value and the display text
                // differ from the chosen item, ignoring case; matching either one leaves the flag
                // unchanged.
                if (!ExtractionResult.Value.Equals(Items[indexSelected].Value, StringComparison.InvariantCultureIgnoreCase) && !ExtractionResult.DisplayValue.Equals(Items[indexSelected].DisplayValue, StringComparison.InvariantCultureIgnoreCase))
                {
                    ExtractionResult.IsValidationModified = true;
                }
                ExtractionResult.Value = Items[indexSelected].Value;
                // Relies on Alternatives having at least one entry, since First() throws on an
                // empty sequence; a null display text falls back to the item's value.
                ExtractionResult.Alternatives.First().DisplayValue = Items[indexSelected].DisplayValue ?? Items[indexSelected].Value;
            }
            else
            {
                // Remove item, empty field //
                if (string.IsNullOrWhiteSpace(value))
                {
                    // A blank selection clears both the value and the first alternative's display
                    // text.
                    ExtractionResult.Value = "";
                    ExtractionResult.Alternatives.First().DisplayValue = "";
                }
                else
                {
                    throw new Exception("qsdqs");
                }
            }
        }
    }
    public ComboboxContentTypes ContentType { get; internal set; }

    internal override void ValidateField()
    {
        // Resyncs OrgValue to the current display text when OrgValue is blank or differs from it;
        // this comparison is case-sensitive.
        if ((string.IsNullOrWhiteSpace(OrgValue) && !string.IsNullOrWhiteSpace(ExtractionResult.DisplayValue)) || OrgValue?.Equals(ExtractionResult.DisplayValue) == false)
        {
            OrgValue = ExtractionResult.DisplayValue;
        }
        // Backfills Value from the display text, so a result that has only display text still
        // carries a value into base validation.
        if (string.IsNullOrWhiteSpace(ExtractionResult.Value) && !string.IsNullOrWhiteSpace(ExtractionResult.DisplayValue))
        {
            ExtractionResult.Value = ExtractionResult.DisplayValue;
        }

        base.ValidateField();
    }
}
