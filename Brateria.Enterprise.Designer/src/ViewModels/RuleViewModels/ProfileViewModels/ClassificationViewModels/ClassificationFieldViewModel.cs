/*
 * Wraps one document-type field as a tree node whose bindable properties read and write straight
 * through to that field's extraction settings and validation settings, keeping no copies of their
 * values. Each setter writes only when the value differs and then raises change notifications, so
 * the view can refresh. Choosing a search type narrows the locators offered and can clear the
 * chosen locator. Clearing the locator also clears the chosen locator field. The list properties
 * build fresh lists on every read from shared collections, sorted by name, and some of them add a
 * "<None>" placeholder at the top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels
{
    public sealed class ClassificationFieldViewModel : TreeViewItemViewModel
    {
        #region Constructor

        /// <summary>
        /// The fields list is kept only so that the Name setter can reject names already used by
        /// another field; the field and list are stored as given, without copying.
        /// </summary>
        public ClassificationFieldViewModel(DocumentTypeField field, List<DocumentTypeField> fields, TreeViewItemViewModel parent) : base(parent, false)
        {
            DocumentTypeField = field;
            DocumentTypeFields = fields;
        }

        #endregion

        #region Properties

        public DocumentTypeField DocumentTypeField { get; set; }
       
        /// <summary>
        /// An "as" cast, so this is null when the stored extraction settings are of another type;
        /// the extraction-backed members below use it without a null check and need it to be an
        /// ExtractionField.
        /// </summary>
        public ExtractionField ExtractionField { get { return DocumentTypeField.ExtractionField as ExtractionField; }  }
        
        /// <summary>
        /// Same pattern for the validation settings; the validation-backed members below need this
        /// to be a ValidationField.
        /// </summary>
        public ValidationField ValidationField { get { return DocumentTypeField.ValidationField as ValidationField; } }
        
        public List<Common.Structures.DocumentTypeField> DocumentTypeFields { get; }
        
        /// <summary>
        /// The getter returns the wrapped field's name, so renames made here show up on the field
        /// object itself.
        /// </summary>
        public override string Name
        {
            get
            {
                return DocumentTypeField.Name;
            }
            set
            {
                // Null, empty and whitespace-only names are ignored silently, so the old name
                // stays and no notification is raised.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (string.IsNullOrWhiteSpace(DocumentTypeField.Name) || !DocumentTypeField.Name.Equals(value))
                    {
                        // When the field has no name yet, any non-blank value is taken; otherwise
                        // the name must not match any field in the list, ignoring case. For
                        // example, with fields "Total" and "Date" and a current name of "Total",
                        // setting "date" is rejected and setting "Amount" is accepted.
                        if (string.IsNullOrWhiteSpace(DocumentTypeField.Name) || !DocumentTypeFields.Any(p => string.Equals(p.Name, value, StringComparison.OrdinalIgnoreCase)))
                        {
                            DocumentTypeField.Name = value;
                            OnPropertyChanged("Name");
                        }
                    }
                }
            }
        }
        
        public string Description
        {
            get
            {
                return ExtractionField.Description;
            }
            set
            {
                // Plain string equality is used here, so setting null over a null description does
                // nothing.
                if (ExtractionField.Description != value)
                {
                    ExtractionField.Description = value;
                    OnPropertyChanged("Description");
                }
            }
        }
        
        public String DefaultValue
        {
            get
            {
                return ExtractionField.DefaultValue;
            }
            set
            {
                // When the current default is null, the setter always writes and notifies, even if
                // the new value is null as well; otherwise it uses ordinary string equality.
                if (ExtractionField.DefaultValue == null || !ExtractionField.DefaultValue.Equals(value))
                {
                    ExtractionField.DefaultValue = value;
                    OnPropertyChanged("DefaultValue");
                }
            }
        }
        
        public String FixedValue
        {
            get
            {
                return ExtractionField.FixedValue;
            }
            set
            {
                // Follows the same null-first comparison as DefaultValue.
                if (ExtractionField.FixedValue == null || !ExtractionField.FixedValue.Equals(value))
                {
                    ExtractionField.FixedValue = value;
                    OnPropertyChanged("FixedValue");
                }
            }
        }
        
        /// <summary>
        /// Returns null when the stored locator is not a BaseLocator, which the list and visibility
        /// members treat as no locator chosen.
        /// </summary>
        public BaseLocator SelectedLocator
        {
            get
            {
                return ExtractionField.Locator as BaseLocator;
            }
            set
            {
                if (ExtractionField.Locator != value)
                {
                    ExtractionField.Locator = value;
                    // The old locator field belongs to the previous locator, so it is cleared
                    // through its own setter, which also notifies the view.
                    SelectedLocatorField = null;
                    OnPropertyChanged("SelectedLocator");
                    // The target type options depend on the locator's type, and the locator field
                    // options come from the locator, so the view must reread both.
                    OnPropertyChanged("TargetType");
                    OnPropertyChanged("TargetTypesList");
                    OnPropertyChanged("LocatorFieldsList");
                }
            }
        }
        
        public ILocatorField SelectedLocatorField
        {
            get
            {
                return ExtractionField.LocatorField;
            }
            set
            {
                if (ExtractionField.LocatorField != value)
                {
                    ExtractionField.LocatorField = value;
                    OnPropertyChanged("SelectedLocatorField");
                }
            }
        }
        
        /// <summary>
        /// Returns a new name-sorted list on each read; binding code should not rely on getting the
        /// same list object back.
        /// </summary>
        public List<BaseLocator> LocatorsList
        {
            get
            {
                switch (SearchType)
                {
                    case SearchTypes.SearchSelectionListClassification:
                        return LocatorsCollection.SelectionListModelLocators.OrderBy(p => p.Name).ToList();
                    
                    case SearchTypes.SearchOnnxClassifier:
                        return LocatorsCollection.OnnxClassifierLocators.OrderBy(p => p.Name).ToList();
                    
                    case SearchTypes.SearchSelectionList:
                        return LocatorsCollection.SelectionListLocators.OrderBy(p => p.Name).ToList();
                    
                    case SearchTypes.Format:
                    case SearchTypes.SearchTable:
                    case SearchTypes.SearchZone:
                    case SearchTypes.SearchDatabase:
                    case SearchTypes.Barcode:
                    case SearchTypes.SearchInvoice:
                    case SearchTypes.SearchTrainable:
                    case SearchTypes.SearchFunctionFile:
                    case SearchTypes.SearchClassifier:
                    case SearchTypes.SearchNlp:
                    case SearchTypes.SearchDatabaseUploadFile:
                    case SearchTypes.SearchMailHeader:
                        // Matches locators to the search type by comparing the integer values of
                        // two different enums, so these search types only find locators when the
                        // numbers of the two enums line up.
                        return LocatorsCollection.AllItems.Where(p => (int)p.LocatorType == (int)SearchType).OrderBy(p => p.Name).ToList();
                    
                    case SearchTypes.SearchFixedValue:
                    case SearchTypes.Disabled:
                        // No locator applies to these search types, so the view gets no list.
                        return null;

                    default:
                        // Any search type without a case here makes the getter throw rather than
                        // return an empty list.
                        throw new Exception("Unhandled search type: " + SearchType.ToString());
                }
            }
        }

        /// <summary>
        /// The fields come from the chosen locator and are given as ILocatorField. Each "as" cast
        /// expects the locator to be of the type that matches the search type, and a null locator
        /// yields null.
        /// </summary>
        public List<ILocatorField> LocatorFieldsList
        {
            get
            {
                switch (SearchType)
                {
                    case SearchTypes.SearchTable:
                        return SelectedLocator != null ? (SelectedLocator as TableLocator).TableLocatorFields.Select(p => (ILocatorField)p).ToList() : null;
                    
                    case SearchTypes.SearchZone:
                        return SelectedLocator != null ? (SelectedLocator as ZoneLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;
                    
                    case SearchTypes.SearchDatabase:
                        return SelectedLocator != null ? (SelectedLocator as DatabaseLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;
                    
                    case SearchTypes.SearchTrainable:
                        return SelectedLocator != null ? (SelectedLocator as TrainableLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;
                    
                    case SearchTypes.SearchInvoice:
                        return SelectedLocator != null ? (SelectedLocator as InvoiceLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;
                    
                    case SearchTypes.SearchFunctionFile:
                        return SelectedLocator != null ? (SelectedLocator as FunctionFileLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;
                    
                    case SearchTypes.SearchClassifier:
                        return SelectedLocator != null ? (SelectedLocator as ClassLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;

                    case SearchTypes.SearchOnnxClassifier:
                    case SearchTypes.SearchSelectionListClassification:
#pragma warning disable IDE0046
                        // A pattern match, so a locator that does not implement the classification
                        // interface yields null instead of throwing; these fields are copied into
                        // a list without a per-item cast.
                        if (!(SelectedLocator is IClassificationLocator iclassLocator))
                            return null;
#pragma warning restore IDE0046
                        
                        return iclassLocator.Fields.ToList();
                    
                    case SearchTypes.SearchSelectionList:
                        return SelectedLocator != null ? (SelectedLocator as SelectionListLocator).Fields.ToList() : null;
                    
                    case SearchTypes.SearchNlp:
                        return SelectedLocator != null ? (SelectedLocator as NlpLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;

                    case SearchTypes.SearchMailHeader:
                        return SelectedLocator != null ? (SelectedLocator as MailHeaderLocator).Fields.Select(p => (ILocatorField)p).ToList() : null;

                    case SearchTypes.Format:
                    case SearchTypes.SearchDatabaseUploadFile:
                    case SearchTypes.Barcode:
                    case SearchTypes.SearchFixedValue:
                    case SearchTypes.Disabled:
                        // These search types have no locator fields, so the view shows none.
                        return null;

                    default:
                        throw new Exception("Unhandled search type: " + SearchType.ToString());
                }
            }
        }

        public TargetTypes TargetType
        {
            get
            {
                return ExtractionField.TargetType;
            }
            set
            {
                if (ExtractionField.TargetType != value)
                {
                    ExtractionField.TargetType = value;
                    OnPropertyChanged("TargetType");
                }
            }
        }
        
        public IEnumerable<KeyValuePair<string, string>> TargetTypesList
        {
            get
            {
                // Document is always offered. The set and the returned "list" are the same object,
                // so what is added through hashSet is returned.
                var list = new HashSet<KeyValuePair<string, string>> { new KeyValuePair<string, string>(TargetTypes.Document.ToString(), TargetTypes.Document.ToString()) }; 
                
                var hashSet = list;

                // Only a format locator adds the seven subject, body, attachment file name and
                // combined targets; with any other locator or none, the set holds Document alone.
                if (SelectedLocator != null && SelectedLocator.LocatorType == LocatorTypes.FormatLocator)
                {
                    hashSet.Add(new KeyValuePair<string, string>(TargetTypes.Body.ToString(), TargetTypes.Body.ToString()));
                    hashSet.Add(new KeyValuePair<string, string>(TargetTypes.Subject.ToString(), TargetTypes.Subject.ToString()));
                    hashSet.Add(new KeyValuePair<string, string>(TargetTypes.SubjectBody.ToString(), TargetTypes.SubjectBody.ToString()));
                    hashSet.Add(new KeyValuePair<string, string>(TargetTypes.BodyHtml.ToString(), TargetTypes.BodyHtml.ToString()));
                    hashSet.Add(new KeyValuePair<string, string>(TargetTypes.AttachmentsFilename.ToString(), TargetTypes.AttachmentsFilename.ToString()));
                    hashSet.Add(new KeyValuePair<string, string>(TargetTypes.SubjectBodyAttachmentsFilename.ToString(), TargetTypes.SubjectBodyAttachmentsFilename.ToString()));
                    hashSet.Add(new KeyValuePair<string, string>(TargetTypes.SubjectBodyAttachmentsFilenameDocument.ToString(), TargetTypes.SubjectBodyAttachmentsFilenameDocument.ToString()));
                }

                return list;
            }
        }

        public FieldTypes FieldType
        {
            get
            {
                return ExtractionField.FieldType;
            }
            set
            {
                if (ExtractionField.FieldType != value)
                {
                    ExtractionField.FieldType = value;
                    OnPropertyChanged("FieldType");
                }
            }
        }
        
        /// <summary>
        /// Built from the FieldTypes values and their descriptions on every read.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> FieldTypesList { get { return EnumHelper.GetAllValuesAndDescriptions<FieldTypes>(); } }
        
        public bool IsRequired
        {
            get
            {
                return ValidationField.IsRequired;
            }
            set
            {
                if (ValidationField.IsRequired != value)
                {
                    ValidationField.IsRequired = value;
                    OnPropertyChanged("IsRequired");
                }
            }
        }
        
        public bool IsConfirm
        {
            get
            {
                return ValidationField.IsConfirm;
            }
            set
            {
                if (ValidationField.IsConfirm != value)
                {
                    ValidationField.IsConfirm = value;
                    OnPropertyChanged("IsConfirm");
                }
            }
        }
        
        public FieldFormatterBase SelectedFieldFormatter
        {
            get
            {
                return ValidationField.Formatter;
            }
            set
            {
                if (ValidationField.Formatter != value)
                {
                    // Choosing the "<None>" placeholder stores a null formatter. This branch
                    // returns before any change notification is raised.
                    if (value.Name.Equals("<None>"))
                    {
                        ValidationField.Formatter = null;
                        return;
                    }
                    
                    ValidationField.Formatter = value;
                    OnPropertyChanged("SelectedFieldFormatter");
                }
            }
        }

        public List<FieldFormatterBase> FieldFormattersList
        {
            get
            {
                var lst = FieldFormattersCollection.AllItems.OrderBy(p => p.Name).ToList();
                // A new placeholder named "<None>" is put at index 0, ahead of the sorted
                // formatters, so the user can choose no formatter.
                lst.Insert(0, new FieldFormatterSimple { Name = "<None>" });
                return lst;
            }
        }
        
        public ValidationRuleBase SelectedValidationRule
        {
            get
            {
                return ValidationField.ValidationRule;
            }
            set
            {
                if (ValidationField.ValidationRule != value)
                {
                    // The "<None>" entry is stored as no validation rule, and this branch returns
                    // without raising a notification.
                    if (value.Name.Equals("<None>"))
                    {
                        ValidationField.ValidationRule = null;
                        return;
                    }
                    
                    ValidationField.ValidationRule = value;
                    OnPropertyChanged("SelectedValidationRule");
                }
            }
        }

        public List<ValidationRuleBase> ValidationRulesList
        {
            get
            {
                var lst = ValidationRulesCollection.AllItems.OrderBy(p => p.Name).ToList();
                // Like the formatter list, it adds a fresh "<None>" placeholder at the top of the
                // sorted rules.
                lst.Insert(0, new ValidationRuleSimple { Name = "<None>" });
                return lst;
            }
        }
        
        public IValidationRuleField SelectedValidationRuleField
        {
            get
            {
                return ValidationField.ValidationRuleField;
            }
            set
            {
                if (ValidationField.ValidationRuleField != value)
                {
                    ValidationField.ValidationRuleField = value;
                    OnPropertyChanged("SelectedValidationRuleField");
                }
            }
        }
        
        /// <summary>
        /// Only Lookup and Invoice rules expose fields. The other listed rule types give null, and
        /// no rule gives null too.
        /// </summary>
        public List<IValidationRuleField> ValidationRuleFieldsList
        {
            get
            {
                if (ValidationField.ValidationRule == null)
                    return null;

                switch (ValidationField.ValidationRule.ValidationRuleType)
                {
                    case ValidationRuleTypes.Lookup:
                        // The cast follows the rule's own reported type, so a Lookup-typed rule
                        // must be a ValidationRuleLookup for this to work.
                        return (ValidationField.ValidationRule as ValidationRuleLookup).Fields.Select(p => (IValidationRuleField)p).ToList();
                    
                    case ValidationRuleTypes.Date:
                    case ValidationRuleTypes.Function:
                    case ValidationRuleTypes.Simple:
                    case ValidationRuleTypes.List:
                    case ValidationRuleTypes.Regex:
                    case ValidationRuleTypes.Script:
                        return null;
                    
                    case ValidationRuleTypes.Invoice:
                        return (ValidationField.ValidationRule as ValidationRuleInvoice).Fields.Select(p => (IValidationRuleField)p).ToList();
                                        
                    default:
                        // A rule type without a case here makes the getter throw.
                        throw new Exception("Unhandled validation rule type: " + ValidationField.ValidationRule.ValidationRuleType.ToString());
                }
            }
        }

        public SearchTypes SearchType
        {
            get
            {
                return ExtractionField.SearchType;
            }
            set
            {
                if (ExtractionField.SearchType != value)
                {
                    // The new search type is stored first, so the checks below and the getters
                    // notified afterwards all read the new value.
                    ExtractionField.SearchType = value;

                    // Under C# precedence this reads (locator set and its type number differs) or
                    // (new search type is negative). Clearing goes through the SelectedLocator
                    // setter, so the locator field is cleared and its notifications are raised as
                    // well.
                    if (SelectedLocator != null && (int)SelectedLocator.LocatorType != (int)value || (int)SearchType < 0)
                        SelectedLocator = null;

                    OnPropertyChanged("SearchType");
                    // Each of these properties is computed from SearchType, so the view must
                    // reread them.
                    OnPropertyChanged("LocatorsList");
                    OnPropertyChanged("SelectedLocator");
                    OnPropertyChanged("LocatorVisibility");
                    OnPropertyChanged("FixedValueVisibility");
                    OnPropertyChanged("SelectedValue");
                }
            }
        }

        /// <summary>
        /// A one-line summary for the tree. Fixed and disabled fields show their fixed value, and
        /// every other type shows the locator name, or an empty string when none is chosen.
        /// </summary>
        public string SelectedValue
        {
            get
            {
                switch (SearchType)
                {
                    case SearchTypes.SearchFixedValue:
                    case SearchTypes.Disabled:
                        return FixedValue;

                    default:
                        return SelectedLocator != null ? SelectedLocator.Name : "";
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> SearchTypesList
        {
            get
            {
                // Copied to a list so that entries can be removed without changing what the helper
                // gave back.
                var list = EnumHelper.GetAllValuesAndDescriptions<SearchTypes>().ToList();

                // Entries are removed by comparing each Key with the enum value's name text. These
                // six search types are not offered here, even though LocatorsList and
                // LocatorFieldsList still handle them.
                list.RemoveAll(p => p.Key.Equals(SearchTypes.SearchClassifier.ToString()));
                list.RemoveAll(p => p.Key.Equals(SearchTypes.SearchFunctionFile.ToString()));
                list.RemoveAll(p => p.Key.Equals(SearchTypes.SearchInvoice.ToString()));
                list.RemoveAll(p => p.Key.Equals(SearchTypes.SearchTrainable.ToString()));
                list.RemoveAll(p => p.Key.Equals(SearchTypes.SearchMailHeader.ToString()));
                list.RemoveAll(p => p.Key.Equals(SearchTypes.SearchDatabaseUploadFile.ToString()));

                return list;
            }
        }

        public Visibility LocatorVisibility
        {
            get
            {
                // A negative search type number hides the locator picker, and zero or any positive
                // number shows it.
                return (int)SearchType < 0 ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        
        public Visibility FixedValueVisibility
        {
            get
            {
                // This is the reverse of LocatorVisibility: the fixed-value input shows only for
                // negative search type numbers, so exactly one of the two is visible.
                return (int)SearchType > -1 ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        #endregion
    }
}
