/*
 * Wraps a ValidationField for the designer tree. The flag properties write through to the field
 * and notify only when the value actually changes. The formatter and rule pickers offer lists
 * sorted by name and headed by a "<None>" placeholder, which the setters turn back into null. The
 * sub-field lists depend on the rule type currently stored on the field, so they must be reread
 * after a rule changes. TableName asks the parent settings view model's templates for the field's
 * table, batch template first and document template second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.UI;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels
{
  public class ValidationFieldViewModel : TreeViewItemViewModel
  {
    #region Fields
    /// <summary>
    /// Backs IsApplicable; it lives only in the view model, is never written to Field, and starts
    /// as false.
    /// </summary>
    private bool _isApplicable;
    #endregion

    #region Constructors
    public ValidationFieldViewModel(ValidationField field, ValidationSettings settings, TreeViewItemViewModel parent)
      : base(parent, false)
    {
      Field = field;
      Settings = settings;
    }
    #endregion

    #region Properties

    public ValidationField Field { get; set; }
    public ValidationSettings Settings { get; set; }
    /// <summary>
    /// Read-only here; TableName uses this name as its lookup key.
    /// </summary>
    public override string Name => Field.Name;


    /// <summary>
    /// Each flag setter compares first, so assigning the current value raises no notification.
    /// </summary>
    public bool IsRequired
    {
      get { return Field.IsRequired; }
      set
      {
        if (Field.IsRequired != value)
        {
          Field.IsRequired = value;
          OnPropertyChanged("IsRequired");
        }
      }
    }

    public bool IsConfirm
    {
      get { return Field.IsConfirm; }
      set
      {
        if (Field.IsConfirm != value)
        {
          Field.IsConfirm = value;
          OnPropertyChanged("IsConfirm");
        }
      }
    }

    public bool IsReadOnly
    {
      get { return Field.IsReadOnly; }
      set
      {
        if (Field.IsReadOnly != value)
        {
          Field.IsReadOnly = value;
          OnPropertyChanged("IsReadOnly");
        }
      }
    }

    public bool IsConfirmUntrained
    {
      get { return Field.IsConfirmUntrained; }
      set
      {
        if (Field.IsConfirmUntrained != value)
        {
          Field.IsConfirmUntrained = value;
          OnPropertyChanged("IsConfirmUntrained");
        }
      }
    }

    public bool IsAlwaysValid
    {
      get { return Field.IsAlwaysValid; }
      set
      {
        if (Field.IsAlwaysValid != value)
        {
          Field.IsAlwaysValid = value;
          OnPropertyChanged("IsAlwaysValid");
        }
      }
    }


    /// <summary>
    /// Read-only pass-throughs; the view cannot change them.
    /// </summary>
    public bool IsVisible => Field.IsVisible;

    public FieldTypes FieldType => Field.FieldType;

    public bool IsApplicable
    {
      get { return _isApplicable; }
      set
      {
        if (_isApplicable != value)
        {
          _isApplicable = value;
          OnPropertyChanged("IsApplicable");
        }
      }
    }

    /// <summary>
    /// The "&lt;None&gt;" entry is matched by its Name, not by reference, because
    /// FieldFormattersList creates a new placeholder on every read; picking it stores null, so the
    /// getter then returns null.
    /// </summary>
    public FieldFormatterBase SelectedFieldFormatter
    {
      get { return Field.Formatter; }
      set
      {
        if (!ReferenceEquals(Field.Formatter, value))
        {
          if (value.Name.Equals("<None>"))
          {
            Field.Formatter = null;
          }
          else
          {
            Field.Formatter = value;
            OnPropertyChanged("SelectedFieldFormatter");
          }
        }
      }
    }

    /// <summary>
    /// Builds a new list on every read: all formatters sorted by name, with a fresh
    /// FieldFormatterSimple named "&lt;None&gt;" inserted at index 0.
    /// </summary>
    public List<FieldFormatterBase> FieldFormattersList
    {
      get
      {
        var code = new List<FieldFormatterBase>(FieldFormattersCollection.AllItems.OrderBy(p => p.Name).ToList());
        code.Insert(0, new FieldFormatterSimple() { Name = "<None>" });
        return code;
      }
    }

    /// <summary>
    /// Follows the same "&lt;None&gt;" rule as the formatter; the stored rule also decides what
    /// ValidationRuleFieldsList returns.
    /// </summary>
    public ValidationRuleBase SelectedValidationRule
    {
      get { return Field.ValidationRule; }
      set
      {
        if (!ReferenceEquals(Field.ValidationRule, value))
        {
          if (value.Name.Equals("<None>"))
          {
            Field.ValidationRule = null;
          }
          else
          {
            Field.ValidationRule = value;
            OnPropertyChanged("SelectedValidationRule");
          }
        }
      }
    }

    /// <summary>
    /// A second, independent rule slot with the same "&lt;None&gt;" handling; it drives
    /// ValidationRuleFieldsList2.
    /// </summary>
    public ValidationRuleBase SelectedValidationRule2
    {
      get { return Field.ValidationRule2; }
      set
      {
        if (!ReferenceEquals(Field.ValidationRule2, value))
        {
          if (value.Name.Equals("<None>"))
          {
            Field.ValidationRule2 = null;
          }
          else
          {
            Field.ValidationRule2 = value;
            OnPropertyChanged("SelectedValidationRule2");
          }
        }
      }
    }

    /// <summary>
    /// Builds a new list on every read, sorted by name, with a fresh ValidationRuleSimple named
    /// "&lt;None&gt;" at index 0.
    /// </summary>
    public List<ValidationRuleBase> ValidationRulesList
    {
      get
      {
        var code = new List<ValidationRuleBase>(ValidationRulesCollection.AllItems.OrderBy(p => p.Name));
        code.Insert(0, new ValidationRuleSimple() { Name = "<None>" });
        return code;
      }
    }

    /// <summary>
    /// There is no placeholder handling here, so null or any item from ValidationRuleFieldsList is
    /// stored as given.
    /// </summary>
    public IValidationRuleField SelectedValidationRuleField
    {
      get { return Field.ValidationRuleField; }
      set
      {
        if (!ReferenceEquals(Field.ValidationRuleField, value))
        {
          Field.ValidationRuleField = value;
          OnPropertyChanged("SelectedValidationRuleField");
        }
      }
    }

    public IValidationRuleField SelectedValidationRuleField2
    {
      get { return Field.ValidationRuleField2; }
      set
      {
        if (!ReferenceEquals(Field.ValidationRuleField2, value))
        {
          Field.ValidationRuleField2 = value;
          OnPropertyChanged("SelectedValidationRuleField2");
        }
      }
    }

    /// <summary>
    /// Only lookup and invoice rules expose sub-fields. Every other listed type, or having no rule,
    /// gives null, and any type not listed throws. For example, a Regex rule yields null and a
    /// Lookup rule yields its Fields.
    /// </summary>
    public List<IValidationRuleField> ValidationRuleFieldsList
    {
      get
      {
        switch (Field.ValidationRule?.ValidationRuleType)
        {
          case ValidationRuleTypes.Lookup:
            // Select then ToList returns a new list, so adding to or removing from it leaves the
            // rule's own Fields unchanged.
            return ((ValidationRuleLookup)Field.ValidationRule).Fields.Select(p => p).ToList();

          case ValidationRuleTypes.Invoice:
            return ((ValidationRuleInvoice)Field.ValidationRule).Fields.Select(p => p).ToList();

          case ValidationRuleTypes.Simple:
          case ValidationRuleTypes.Regex:
          case ValidationRuleTypes.List:
          case ValidationRuleTypes.Date:
          case ValidationRuleTypes.Function:
          case ValidationRuleTypes.Script:
          case null:
            return null;

          default:
            throw new Exception("Unhandled validation rule type: " + Field.ValidationRule.ValidationRuleType);
        }
      }
    }

    /// <summary>
    /// Mirrors ValidationRuleFieldsList, but reads ValidationRule2.
    /// </summary>
    public List<IValidationRuleField> ValidationRuleFieldsList2
    {
      get
      {
        switch (Field.ValidationRule2?.ValidationRuleType)
        {
          case ValidationRuleTypes.Lookup:
            return ((ValidationRuleLookup)Field.ValidationRule2).Fields.Select(p => p).ToList();

          case ValidationRuleTypes.Invoice:
            return ((ValidationRuleInvoice)Field.ValidationRule2).Fields.Select(p => p).ToList();

          case ValidationRuleTypes.Simple:
          case ValidationRuleTypes.Regex:
          case ValidationRuleTypes.List:
          case ValidationRuleTypes.Date:
          case ValidationRuleTypes.Function:
          case ValidationRuleTypes.Script:
          case null:
            return null;

          default:
            throw new Exception("Unhandled validation rule type: " + Field.ValidationRule2.ValidationRuleType);
        }
      }
    }

    /// <summary>
    /// Parent must be a ValidationSettingsViewModel. If the batch template finds no table for Name,
    /// or finds one with an empty name, the document template is asked instead; if both fail, the
    /// result is null.
    /// </summary>
    public string TableName
    {
      get
      {
        var tableName = (Parent as ValidationSettingsViewModel).Settings.BatchTemplate.GetFieldTable(Name)?.Name;
        return string.IsNullOrEmpty(tableName)
          ? (Parent as ValidationSettingsViewModel).Settings.DocumentTemplate.GetFieldTable(Name)?.Name
          : tableName;
      }
    }
    #endregion
  }
}
