/*
 * Edits the list of API import fields held by an IApiImportFieldsContainer, using an observable
 * collection of per-field view models that mirrors it. The CollectionChanged handler copies every
 * add, move and remove back into the container's list, so the container's order follows the
 * on-screen order. Commands add a field with an unused default name, remove the selected field,
 * and move a field up or down. Their can-execute state is refreshed whenever the selection
 * changes. Each field view model writes its properties straight to its ApiImportField and refuses
 * blank or duplicate names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountPropertiesViewModels;

public sealed class ApiImportFieldsViewModel : TreeViewItemViewModel
{
    private RadObservableCollection<ApiImportFieldViewModel> _fields;
    private ApiImportFieldViewModel _selectedField;

    private DelegateCommand _addFieldCommand;
    private DelegateCommand _removeFieldCommand;
    private DelegateCommand _moveUpFieldCommand;
    private DelegateCommand _moveDownFieldCommand;

    /// <summary>
    /// Settings must be set before RefreshFields, which reads the container's list.
    /// </summary>
    public ApiImportFieldsViewModel(IApiImportFieldsContainer settings, TreeViewItemViewModel parent) : base(parent)
    {
        Settings = settings;
        RefreshFields();
    }

    private void Fields_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Only the first item of each change is handled, so this relies on single-item operations.
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
            case NotifyCollectionChangedAction.Move:
            {
                // For Add and Move, the field is removed from the container list and reinserted at
                // its index in Fields, so both lists keep the same order. Example: moving the
                // third field to index 1 removes it and inserts it at index 1. A newly added field
                // is not yet in the list, so the Remove finds nothing and the Insert appends it.
                var newIndex = Fields.IndexOf((ApiImportFieldViewModel)e.NewItems[0]);
                Settings.ApiImportFields.Remove(((ApiImportFieldViewModel)e.NewItems[0]).Field);
                // If the item is not in Fields, IndexOf gives -1, and Math.Max puts the field at
                // the front instead of failing.
                Settings.ApiImportFields.Insert(Math.Max(newIndex, 0), ((ApiImportFieldViewModel)e.NewItems[0]).Field);
                goto case NotifyCollectionChangedAction.Reset;
            }
            case NotifyCollectionChangedAction.Remove:
                Settings.ApiImportFields.Remove(((ApiImportFieldViewModel)e.OldItems[0]).Field);
                goto case NotifyCollectionChangedAction.Reset;
            // Every handled action ends by raising a change for Name.
            case NotifyCollectionChangedAction.Reset:
                OnPropertyChanged(nameof(Name));
                break;
            default:
                // Replace, and any other action not listed above, throws.
                throw new Exception("Unhandled ApiImportField observablecollection action: " + e.Action);
        }
    }

    private IApiImportFieldsContainer Settings { get; set; }

    public RadObservableCollection<ApiImportFieldViewModel> Fields
    {
        get
        {
            // Created on first access, with the handler attached exactly once.
            if (_fields == null)
            {
                _fields = new RadObservableCollection<ApiImportFieldViewModel>();
                _fields.CollectionChanged += Fields_CollectionChanged;
            }

            return _fields;
        }
    }

    public ApiImportFieldViewModel SelectedField
    {
        get => _selectedField;
        set
        {
            // The default value and all three selection-based commands depend on SelectedField, so
            // each of them is refreshed here.
            if (_selectedField == value) return;
            _selectedField = value;
            OnPropertyChanged(nameof(SelectedField));
            OnPropertyChanged(nameof(SelectedFieldDefaultValue));
            RemoveFieldCommand.InvalidateCanExecute();
            MoveDownFieldCommand.InvalidateCanExecute();
            MoveUpFieldCommand.InvalidateCanExecute();
        }
    }

    public string SelectedFieldDefaultValue
    {
        get => _selectedField?.DefaultValue;
        set
        {
            // Ignored when nothing is selected, or when the value is unchanged.
            if (_selectedField == null || _selectedField.DefaultValue == value) return;
            _selectedField.DefaultValue = value;
            OnPropertyChanged(nameof(SelectedFieldDefaultValue));
        }
    }

    public DelegateCommand AddFieldCommand => _addFieldCommand ?? (_addFieldCommand = new DelegateCommand(p => { AddField(); }, p => true));
    public DelegateCommand RemoveFieldCommand => _removeFieldCommand ?? (_removeFieldCommand = new DelegateCommand(p => { RemoveField(); }, p => SelectedField != null));
    public DelegateCommand MoveUpFieldCommand => _moveUpFieldCommand ?? (_moveUpFieldCommand = new DelegateCommand(p => { MoveUpField(p as ApiImportFieldViewModel); }, p => SelectedField != null));
    public DelegateCommand MoveDownFieldCommand => _moveDownFieldCommand ?? (_moveDownFieldCommand = new DelegateCommand(p => { MoveDownField(p as ApiImportFieldViewModel); }, p => SelectedField != null));

    private void AddField()
    {
        var setting = new ApiImportField();
        // Names are checked case-sensitively. Because postfix++ yields the old value, a first loop
        // pass sets NewField1 again, and the next pass tries NewField2.
        var postfix = 1;
        setting.Name = "NewField" + postfix;
        while (Fields.Any(p => p.Name.Equals(setting.Name)))
        {
            setting.Name = "NewField" + postfix++;
        }

        // Adding fires the Add handler, which appends the new field to Settings.ApiImportFields.
        _fields.Add(new ApiImportFieldViewModel(setting, Settings.ApiImportFields, this));

        MessageHandler.SendMessage(Resources.Message_Account_Added);
    }

    private void RemoveField()
    {
        MessageHandler.SendMessage("Field removed: " + SelectedField.Name);

        if (SelectedField != null)
        {
            // Removing fires the Remove handler, which drops the field from the container list.
            _fields.Remove(SelectedField);
        }

        OnPropertyChanged(nameof(Fields));
    }

    private void MoveUpField(ApiImportFieldViewModel p)
    {
        // Uses the command parameter if one is given, otherwise the selected field. Nothing
        // happens at index 0 or when the item is not found (-1). Moving fires the Move handler,
        // which reorders the container list.
        var item = p ?? SelectedField;
        var currIndex = Fields.IndexOf(item);
        if (currIndex <= 0) return;

        Fields.Move(currIndex, currIndex - 1);
    }

    private void MoveDownField(ApiImportFieldViewModel p)
    {
        var item = p ?? SelectedField;
        var currIndex = Fields.IndexOf(item);
        // Stops at the last index.
        if (currIndex >= Fields.Count - 1) return;

        Fields.Move(currIndex, currIndex + 1);
    }

    private void RefreshFields()
    {
        // Notifications must stay suspended while filling. The Add handler removes and reinserts
        // items in Settings.ApiImportFields, which is the list this foreach enumerates, so
        // handling each Add would make the enumeration throw.
        Fields.SuspendNotifications();
        _fields.Clear();
        foreach (var setting in Settings.ApiImportFields)
        {
            Fields.Add(new ApiImportFieldViewModel(setting, Settings.ApiImportFields, this));
        }

        _fields.ResumeNotifications();
    }
}

/// <summary>
/// Wraps one ApiImportField and keeps the container's whole field list, so that renames can be
/// checked against every sibling.
/// </summary>
public sealed class ApiImportFieldViewModel : TreeViewItemViewModel
{
    public ApiImportFieldViewModel(ApiImportField field, List<ApiImportField> fields, TreeViewItemViewModel parent)
        : base(parent)
    {
        Field = field;
        Fields = fields;
    }

    public ApiImportField Field { get; set; }
    public List<ApiImportField> Fields { get; }

    public override string Name
    {
        get => Field.Name;
        set
        {
            // Refuses blank names and an unchanged name (compared case-sensitively). It also
            // refuses any name already in the list, compared ignoring case, and this includes the
            // field itself. Example: renaming Amount to AMOUNT is refused. A refused value leaves
            // the field unchanged.
            if (string.IsNullOrWhiteSpace(value)
                || Field.Name.Equals(value)
                || Fields.Any(p => p.Name.Equals(value, StringComparison.OrdinalIgnoreCase))) return;

            Field.Name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    public string Description
    {
        get => Field.Description;
        set
        {
            if (Field.Description == value) return;
            Field.Description = value;
            OnPropertyChanged(nameof(Description));
        }
    }

    public bool IsRequired
    {
        get => Field.IsRequired;
        set
        {
            if (Field.IsRequired == value) return;
            Field.IsRequired = value;
            OnPropertyChanged(nameof(IsRequired));
        }
    }

    public bool IsReadOnly
    {
        get => Field.IsReadOnly;
        set
        {
            if (Field.IsReadOnly == value) return;
            Field.IsReadOnly = value;
            OnPropertyChanged(nameof(IsReadOnly));
        }
    }

    public string DefaultValue
    {
        get => Field.DefaultValue;
        set
        {
            // A null current value is always overwritten. Otherwise an equal value is skipped.
            if (Field.DefaultValue != null && Field.DefaultValue.Equals(value)) return;
            Field.DefaultValue = value;
            OnPropertyChanged(nameof(DefaultValue));
        }
    }

    public IValidationRule SelectedValidationRule
    {
        get => Field.ValidationRule;
        set
        {
            if (Field.ValidationRule == value) return;
            // Choosing the <None> entry stores null and returns without raising a change
            // notification.
            if (value.Name.Equals("<None>"))
            {
                Field.ValidationRule = null;
                return;
            }
            Field.ValidationRule = value;
            OnPropertyChanged(nameof(SelectedValidationRule));
        }
    }

public List<ValidationRuleBase> ValidationRulesList
    {
        get
        {
            // Builds a new list on every read: all known rules sorted by name, with a <None>
            // placeholder inserted first. SelectedValidationRule maps that placeholder to null.
            var items = ValidationRulesCollection.AllItems.OrderBy(p => p.Name).ToList();
            items.Insert(0, new ValidationRuleSimple { Name = "<None>" });
            return items;
        }
    }

    public FieldTypes FieldType
    {
        get => Field.FieldType;
        set
        {
            if (Field.FieldType == value) return;
            Field.FieldType = value;
            OnPropertyChanged(nameof(FieldType));
        }
    }

    public static IEnumerable<KeyValuePair<string, string>> FieldTypesList => EnumHelper.GetAllValuesAndDescriptions<FieldTypes>();
}
