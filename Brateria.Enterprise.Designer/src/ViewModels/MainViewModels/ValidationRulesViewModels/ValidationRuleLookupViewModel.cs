/*
 * Edits validation rules that look values up in a database, and a single pattern entry with its
 * search text and its validation message. When it is built, the lookup view model compares the
 * rule's fields with the database's selected columns. On a mismatch it asks the user whether to
 * regenerate the fields, then copies the fields into an observable collection for the grid.
 * Changing the database regenerates the fields and refills that collection. The pattern view model
 * stores dictionary references in a collapsed "§§" form, expands them for display, and validates
 * the pattern after each edit of its text.
 */
using System;
using Telerik.Windows.Data;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using System.Text;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{
    public class ValidationRuleLookupViewModel : ValidationRuleBaseViewModel
    {
        /// <summary>
        /// Filled from Settings.Fields in the constructor and refilled whenever Database changes.
        /// It holds the same field objects as the rule, not copies.
        /// </summary>
        private RadObservableCollection<ValidationRuleLookupField> _fields;
        /// <summary>
        /// Built once on first read, with a "&lt;None&gt;" placeholder at index 0 that stands for
        /// no database.
        /// </summary>
        private List<BaseDataset> _databasesList;

        public ValidationRuleLookupViewModel(ValidationRuleBase item)
            : base(item)
        {
            var sb = new StringBuilder();
            foreach (var field in Settings.Fields)
            {
                // Quotes are stripped from a field name and case is ignored before it is matched
                // against the selected columns. For example, a field named 'Amount' wrapped in
                // double quotes matches a column named 'amount'.
                if (Settings.Database != null && !Settings.Database.SelectedColumns.Any(p => p.Equals(field.Name.Replace("\"", ""), StringComparison.InvariantCultureIgnoreCase)))
                {
                    sb.AppendLine($"Field '{field.Name}' has no corresponding field in the database");
                }
            }

            // Only the counts are compared here, so more selected columns than fields is a
            // mismatch even when every field matched. With no database, the null-conditional makes
            // the comparison false.
            if (Settings.Database?.SelectedColumns.Count > Settings.Fields.Count)
                sb.AppendLine("Database has new fields not mapped in this locator");

            if (sb.Length > 0)
            {
                // GenerateFields runs only when the user confirms. If the user declines, the
                // mismatched fields stay as they are.
                if (MessageHandler.SendConfirm("Database locator fields mismatch",
                    $"There is a mismatch between fields in the locator and database. Update mismatched fields?{Environment.NewLine}{Environment.NewLine}{sb}"))
                {
                    Settings.GenerateFields();
                }
            }

            // The copy runs after any regeneration, so the grid shows the fields as they stand
            // after the prompt.
            Settings.Fields?.ForEach(p => Fields.Add(p as ValidationRuleLookupField));
        }

        public ValidationRuleLookup Settings
        {
            get => Item as ValidationRuleLookup;
        }

        public RadObservableCollection<ValidationRuleLookupField> Fields
        {
            get
            {
                if (_fields == null)
                {
                    _fields = new RadObservableCollection<ValidationRuleLookupField>();
                }
                return _fields;
            }
        }

        public BaseDataset Database
        {
            get
            {
                // With no database set, the getter returns the "<None>" placeholder, so the
                // selector shows it instead of an empty choice.
                if(Settings.Database == null)
                    return DatabasesList.First();

                return Settings.Database;
            }

            set
            {
                if (Settings.Database != value)
                {
                    // The placeholder is matched by Name and stored as null. Any other dataset is
                    // cast to BaseDatabase, and one that is not a BaseDatabase is stored as null
                    // too.
                    if (value.Name.Equals("<None>"))
                    {
                        Settings.Database = null;
                    }
                    else
                    {
                        Settings.Database = value as BaseDatabase;
                    }

                    // The fields are regenerated for the new database before the grid collection
                    // is cleared and refilled, so the grid shows the fields of the new choice.
                    Settings.GenerateFields();
                    OnPropertyChanged(nameof(Database));
                    Fields.Clear();
                    Settings.Fields.ForEach(p => Fields.Add(p as ValidationRuleLookupField));
                    OnPropertyChanged(nameof(Fields));
                }
            }
        }

        public List<BaseDataset> DatabasesList
        {
            get
            {
                if (_databasesList == null)
                {
                    // Local and relational databases are merged with Union, which drops any
                    // dataset present in both.
                    _databasesList = DatabasesCollection.LocalDatabases.Union(DatabasesCollection.RelationalDatabases).ToList();
                    _databasesList.Insert(0, new LocalDatabase { Name = "<None>" });
                }
                return _databasesList;
            }
        }

        public bool IsShowDialogOnInvalid
        {
            get => Settings.IsShowDialogOnInvalid;
            set
            {
                if (Settings.IsShowDialogOnInvalid != value)
                {
                    Settings.IsShowDialogOnInvalid = value;
                    OnPropertyChanged(nameof(IsShowDialogOnInvalid));
                    // DialogVisibility is derived from this flag, so it is notified too.
                    OnPropertyChanged(nameof(DialogVisibility));
                }
            }
        }

        public string DialogCaption
        {
            get => Settings.DialogCaption;
            set
            {
                if (Settings.DialogCaption != value)
                {
                    Settings.DialogCaption = value;
                    OnPropertyChanged(nameof(DialogCaption));
                }
            }
        }
        public string DynamicDatabaseFieldName
        {
            get => Settings.DynamicDatabaseFieldName;
            set
            {
                if (Settings.DynamicDatabaseFieldName != value)
                {
                    Settings.DynamicDatabaseFieldName = value;
                    OnPropertyChanged(nameof(DynamicDatabaseFieldName));
                }
            }
        }
        public Visibility DialogVisibility
        {
            get
            {
                if (!IsShowDialogOnInvalid)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public MultiRecordHandling MultiRecordHandling
        {
            get => Settings.MultiRecordHandling;
            set
            {
                if (Settings.MultiRecordHandling != value)
                {
                    Settings.MultiRecordHandling = value;
                    OnPropertyChanged(nameof(MultiRecordHandling));
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> MultiRecordHandlingList
        {
            get => Common.EnumHelper.GetAllValuesAndDescriptions<MultiRecordHandling>();
        }

        public bool IsRequireWildcard
        {
            get => Settings.IsRequireWildcard;
            set
            {
                if (Settings.IsRequireWildcard != value)
                {
                    Settings.IsRequireWildcard = value;
                    OnPropertyChanged(nameof(IsRequireWildcard));
                }
            }
        }
    }

    /// <summary>
    /// Wraps one Pattern for editing. ErrDescription holds the first message from Pattern.Validate,
    /// or null when the pattern is valid. It is refreshed when the view model is built and after
    /// each change of the search text.
    /// </summary>
    public class ValidationRulePatternViewModel : Telerik.Windows.Controls.ViewModelBase
    {
        private string _errDescription;

        public ValidationRulePatternViewModel(Pattern pattern)
        {
            Pattern = pattern;
            ValidatePattern();
        }

        public Pattern Pattern { get; set; }

        public bool Enabled
        {
            get => Pattern.Enabled;
            set
            {
                Pattern.Enabled = value;
                OnPropertyChanged(nameof(Enabled));
            }
        }

        public bool IgnoreCase
        {
            get => Pattern.IgnoreCase;
            set
            {
                if (Pattern.IgnoreCase != value)
                {
                    Pattern.IgnoreCase = value;
                    OnPropertyChanged(nameof(IgnoreCase));
                }
            }
        }

        public bool IgnoreSpaces
        {
            get => Pattern.IgnoreSpaces;
            set
            {
                if (Pattern.IgnoreSpaces != value)
                {
                    Pattern.IgnoreSpaces = value;
                    OnPropertyChanged(nameof(IgnoreSpaces));
                }
            }
        }

        public string IgnoreChars
        {
            get => Pattern.IgnoreChars;
            set
            {
                // A null stored value always counts as a change, so the first assignment is stored
                // and notified.
                if (Pattern.IgnoreChars == null || !Pattern.IgnoreChars.Equals(value))
                {
                    Pattern.IgnoreChars = value;
                    OnPropertyChanged(nameof(IgnoreChars));
                }
            }
        }

        public string SearchPattern
        {
            get
            {
                // The stored text holds "§§" where a dictionary name goes, and the getter puts the
                // name of Pattern.Dictionary between the markers. For example, stored "a§§b" with
                // a dictionary named Cities reads as "a§Cities§b".
                if (Pattern.SearchPattern.Contains("§§"))
                {
                    if (Pattern.Dictionary != null)
                    {
                        return Pattern.SearchPattern.Replace("§§", "§" + Pattern.Dictionary.Name + "§");
                    }
                    else
                    {
                        // With no dictionary, the raw "§§" text is shown and an error message is
                        // set from within the getter.
                        ErrDescription = "Dictionary does not exist";
                        return Pattern.SearchPattern;
                    }
                }
                else
                {
                    return Pattern.SearchPattern;
                }
            }

            set
            {
                if (Pattern.SearchPattern == null || !Pattern.SearchPattern.Equals(value))
                {
                    // Any "§name§" reference typed in is collapsed back to "§§", so the dictionary
                    // name is not kept in the stored text. For example, "a§Cities§b" is stored as
                    // "a§§b". The regex runs with the shared timeout from
                    // Common.Global.RegexTimeout.
                    Pattern.SearchPattern = System.Text.RegularExpressions.Regex.Replace(value, "§[^§]+§", "§§", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(Common.Global.RegexTimeout));

                    OnPropertyChanged(nameof(SearchPattern));
                    ValidatePattern();
                }
            }
        }

        public string ErrDescription
        {
            get => _errDescription;
            set
            {
                // Null or empty messages are stored as given. Other messages lose the "Invalid
                // pattern: " prefix, so "Invalid pattern: unclosed group" is shown as "unclosed
                // group".
                if (string.IsNullOrEmpty(value))
                {
                    _errDescription = value;
                }
                else
                {
                    _errDescription = value.Replace("Invalid pattern: ", "");
                }
                OnPropertyChanged(nameof(ErrDescription));
            }
        }

        protected void ValidatePattern()
        {
            // Only the first validation result is shown. When there are no results, the message is
            // cleared to null.
            var results = Pattern.Validate();

            if (results.Count > 0)
            {
                ErrDescription = results[0].ErrString;
                return;
            }

            ErrDescription = null;
        }
    }
}
