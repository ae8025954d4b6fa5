/*
 * Exposes the settings of an invoice validation rule to the designer UI by wrapping the rule
 * object kept in the base view model's Item. Every property reads from and writes straight through
 * to Settings, so an edit changes the rule object at once and raises a change notification for
 * binding. The choice lists come from the shared formatter, locator and database collections. The
 * formatter list gets a "<Default>" placeholder at its head that stands for a null Formatter in
 * the rule. All members expect Item to be a ValidationRuleInvoice, since Settings is only an 'as'
 * cast of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{
    public class ValidationRuleInvoiceViewModel : ValidationRuleBaseViewModel
    {
        /// <summary>
        /// Filled on the first read of AmountFormattersList and then reused, so the same list and
        /// the same "&lt;Default&gt;" placeholder object are returned for the life of this view
        /// model.
        /// </summary>
        private List<FieldFormatterBase> _amountFormattersList;

        public ValidationRuleInvoiceViewModel(ValidationRuleBase item)
            : base(item)
        {
        }

        public ValidationRuleInvoice Settings
        {
            get => Item as ValidationRuleInvoice;
        }

        /// <summary>
        /// The getter maps a null Formatter to the placeholder at index 0, so the UI shows
        /// "&lt;Default&gt;" rather than an empty selection.
        /// </summary>
        public FieldFormatterBase SelectedAmountFormatter
        {
            get
            {
                if(Settings.Formatter == null)
                    return AmountFormattersList.First();

                return Settings.Formatter;
            }
            set
            {
                if (Settings.Formatter != value)
                {
                    // The placeholder is matched by its Name and turned back into null, so the
                    // rule never stores the placeholder object itself. Any other selection is cast
                    // with 'as', which yields null for a formatter that is not a
                    // FieldFormatterAmount.
                    if (value.Name.Equals("<Default>"))
                    {
                        Settings.Formatter = null;
                    }
                    else
                    {
                        Settings.Formatter = value as FieldFormatterAmount;
                    }

                    OnPropertyChanged(nameof(SelectedAmountFormatter));
                }
            }
        }

        public List<FieldFormatterBase> AmountFormattersList
        {
            get
            {
                if (_amountFormattersList == null)
                {
                    _amountFormattersList = FieldFormattersCollection.AmountFieldFormatters.ToList();
                    // ToList copies the shared formatters first, so the insert leaves the shared
                    // collection as it was. The placeholder sits at index 0, which is the entry
                    // the SelectedAmountFormatter getter falls back to.
                    _amountFormattersList.Insert(0, new FieldFormatterAmount { Name = "<Default>" });
                }

                return _amountFormattersList;
            }
        }

        public ILocator SelectedLocatorAmounts
        {
            get => Settings.LocatorAmounts; 
            set
            {
                if (Settings.LocatorAmounts != value)
                {
                    Settings.LocatorAmounts = value;
                    OnPropertyChanged(nameof(SelectedLocatorAmounts));
                }
            }
        }

        public List<BaseLocator> LocatorsList
        {
            // Built anew on each read. Union drops locators found in both collections, using their
            // default equality, and the result is sorted by Name.
            get => LocatorsCollection.FormatLocators.Union(LocatorsCollection.ComboLocators).OrderBy(p => p.Name).ToList();
        }

        /// <summary>
        /// This setter and the plain setters below write and notify on every assignment, even when
        /// the value is unchanged. The selection setters compare first.
        /// </summary>
        public decimal Tolerance
        {
            get => Settings.Tolerance;
            set
            {
                Settings.Tolerance = value;
                OnPropertyChanged(nameof(Tolerance));
            }
        }

        public string FieldCountry
        {
            get => Settings.FieldCountry;
            set
            {
                Settings.FieldCountry = value;
                OnPropertyChanged(nameof(FieldCountry));
            }
        }

        public string FieldOverride
        {
            get => Settings.FieldOverride;
            set
            {
                Settings.FieldOverride = value;
                OnPropertyChanged(nameof(FieldOverride));
            }
        }

        public decimal ConfirmOnTotal
        {
            get => Settings.ConfirmOnTotal;
            set
            {
                Settings.ConfirmOnTotal = value;
                OnPropertyChanged(nameof(ConfirmOnTotal));
            }
        }

        public bool ConfirmOnSingleAmount
        {
            get => Settings.ConfirmOnSingleAmount;
            set
            {
                Settings.ConfirmOnSingleAmount = value;
                OnPropertyChanged(nameof(ConfirmOnSingleAmount));
            }
        }

        public bool AllowZeroTotal
        {
            get => Settings.AllowZeroTotal;
            set
            {
                Settings.AllowZeroTotal = value;
                OnPropertyChanged(nameof(AllowZeroTotal));
            }
        }

        public bool OverrideSubTotals 
        {
            get => Settings.OverrideSubTotals;
            set
            {
                Settings.OverrideSubTotals= value;
                OnPropertyChanged(nameof(OverrideSubTotals));
            }
        }

        public bool OverrideAmounts
        {
            get => Settings.OverrideAmounts;
            set
            {
                Settings.OverrideAmounts = value;
                OnPropertyChanged(nameof(OverrideAmounts));
            }
        }

        public bool AllowInvalidTaxRates
        {
            get => Settings.AllowInvalidTaxRates;
            set
            {
                Settings.AllowInvalidTaxRates = value;
                OnPropertyChanged(nameof(AllowInvalidTaxRates));
            }
        }

        public LocalDatabase SelectedTaxRatesDatabase
        {
            get => Settings.TaxRatesDatabase; 
            set
            {
                if (Settings.TaxRatesDatabase != value)
                {
                    Settings.TaxRatesDatabase = value;
                    OnPropertyChanged(nameof(SelectedTaxRatesDatabase));
                }
            }
        }

        /// <summary>
        /// The currency choice is a Dictionary object, yet it is stored in the rule's
        /// CurrencyDatabase property.
        /// </summary>
        public Dictionary SelectedCurrencyDictionary
        {
            get => Settings.CurrencyDatabase;
            set
            {
                if (Settings.CurrencyDatabase != value)
                {
                    Settings.CurrencyDatabase = value;
                    OnPropertyChanged(nameof(SelectedCurrencyDictionary));
                }
            }
        }

        public List<BaseDataset> DatabasesList
        {
            // Each read returns a fresh list sorted by Name. DictionariesList below does the same
            // for dictionaries.
            get => DatabasesCollection.LocalDatabases.OrderBy(p => p.Name).ToList();
        }

        public List<BaseDataset> DictionariesList
        {
            get => DatabasesCollection.Dictionaries.OrderBy(p => p.Name).ToList();
        }
    }
}
