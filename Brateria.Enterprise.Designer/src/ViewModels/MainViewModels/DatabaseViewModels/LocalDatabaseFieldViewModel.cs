/*
 * Edit model for the matching options of one local database column. Each option writes straight
 * through to the wrapped ILocalDatabaseField and notifies only on change. Substitutions are shown
 * and edited as a single text line of bracketed key and value pairs, which is parsed back into the
 * field's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels
{
    public class LocalDatabaseFieldViewModel : TreeViewItemViewModel
    {
        public LocalDatabaseFieldViewModel(ILocalDatabaseField field, TreeViewItemViewModel parent) : base(parent, false)
        {
            Field = field;
        }

        public ILocalDatabaseField Field { get; set; }

        /// <summary>
        /// Read-only here: the column name comes from the field and is not edited through this
        /// view.
        /// </summary>
        public override string Name
        {
            get { return Field.Name; }
        }

        public string IgnoreChars
        {
            get { return Field.IgnoreChars; }
            set
            {
                if (Field.IgnoreChars != value)
                {
                    Field.IgnoreChars = value;
                    OnPropertyChanged("IgnoreChars");
                }
            }
        }

        public bool IsFuzzySearch
        {
            get { return Field.IsFuzzySearch; }
            set
            {
                if (Field.IsFuzzySearch != value)
                {
                    Field.IsFuzzySearch = value;
                    OnPropertyChanged("IsFuzzySearch");
                }
            }
        }

        public bool IsIgnoreCase
        {
            get { return Field.IsIgnoreCase; }
            set
            {
                if (Field.IsIgnoreCase != value)
                {
                    Field.IsIgnoreCase = value;
                    OnPropertyChanged("IsIgnoreCase");
                }
            }
        }

        public bool IsIgnoreSpaces
        {
            get { return Field.IsIgnoreSpaces; }
            set
            {
                if (Field.IsIgnoreSpaces != value)
                {
                    Field.IsIgnoreSpaces = value;
                    OnPropertyChanged("IsIgnoreSpaces");
                }
            }
        }

        public string Substitutions
        {
            // Formats the pairs as "[key|value]" entries joined by single spaces, e.g. "[ae|a]
            // [oe|o]".
            get { return string.Join(" ", Field.Substitutions.Select(p => $"[{p.Key}|{p.Value}]")); }
            set
            {
                // Input is accepted only when its '|' count and the number of bracket matches both
                // equal its '[' count.
                var bracketsCount = value.Count(f => f == '[');
                // Each match runs from a '[' to the next ']' with no '[' in between, so "[a|b]
                // [c|d]" yields two matches. Text outside brackets is not matched.
                var matches = Regex.Matches(value.ToString(), @"\[[^\[]*\]", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));

                if (value.Count(f => f == '[') != bracketsCount || value.Count(f => f == '|') != bracketsCount || matches.Count != bracketsCount)
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_InvalidSubstitution_Title, Resources.Message_Error_InvalidSubstitution);
                }
                else
                {
                    // The old pairs are cleared only after validation, so rejected input leaves
                    // them as they were.
                    Field.Substitutions.Clear();
                    foreach (Match match in matches)
                    {
                        // For "[a|b]": removing '[' gives "a|b]", whose first part is "a";
                        // removing ']' gives "[a|b", whose second part is "b".
                        var key = match.Value.Replace("[", "").Split('|')[0];
                        var val = match.Value.Replace("]", "").Split('|')[1];
                        Field.Substitutions.Add(new KeyValuePair<string, string>(key, val));
                    }

                    OnPropertyChanged("Substitutions");
                }
            }
        }
    }
}
