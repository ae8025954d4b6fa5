/*
 * Holds the view models for one batch's import fields and builds them from API field definitions.
 * List rules get a combobox; date, regex and simple rules, or no rule at all, get a text box. Each
 * created field receives this object as its parent. Parent links back to the owning batch and is
 * null when the parameterless constructor is used.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Structures;
namespace Brateria.Enterprise.Portal.Data.ImportBatch.FieldsViewModels;

public class ImportFieldsViewModel(ImportBatchViewModel? parent)
{
    public ImportFieldsViewModel() : this(null) { }

    protected List<ImportFieldBaseViewModel>? fields;
    public ImportBatchViewModel? Parent { get; set; } = parent;
    public List<ImportFieldBaseViewModel> Fields
    {
        get
        {
            fields ??= [];
            return fields;
        }
    }

    internal void GenerateFields(List<ApiImportField> apiFields)
    {
        // Rebuilding replaces the previous fields, so calling this twice does not duplicate
        // entries.
        Fields.Clear();
        foreach (var item in apiFields)
        {
            if (item.ValidationRule != null)
            {
                switch (item.ValidationRule)
                {
                    case ValidationRuleList:
                        Fields.Add(new ImportFieldComboboxViewModel(item, this));
                        break;
                    case ValidationRuleDate:
                        Fields.Add(new ImportFieldTextboxViewModel(item, this));
                        break;
                    case ValidationRuleRegex:
                        Fields.Add(new ImportFieldTextboxViewModel(item, this));
                        break;
                    case ValidationRuleSimple:
                        Fields.Add(new ImportFieldTextboxViewModel(item, this));
                        break;
                    default:
                        // Any other rule type stops generation with an exception; fields added
                        // before it stay in the list.
                        throw new Exception("Unhandled validation rule type: " + item.ValidationRule.GetType());
                }
            }
            else
            {
                Fields.Add(new ImportFieldTextboxViewModel(item, this));

            }
        }
    }
}
