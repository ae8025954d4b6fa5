/*
 * Edits a list validation rule whose values come from a dictionary. It wraps the rule's dictionary
 * list-type settings and lets the UI pick one of the shared dictionaries.
 */
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using ValidationRuleListType = Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleListType;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{
    public class ValidationRuleListTypeDictViewModel : ValidationRuleListTypeBaseViewModel
    {

        public ValidationRuleListTypeDictViewModel(TreeViewItemViewModel parent, ValidationRuleListType.ValidationRuleListTypeBase type) : base(parent, type)
        {
            // The 'as' cast yields null unless the passed object is a ValidationRuleListTypeDict,
            // so the caller has to build this view model only for the dictionary list type.
            Settings = type as ValidationRuleListType.ValidationRuleListTypeDict;
        }

        public ValidationRuleListType.ValidationRuleListTypeDict Settings { get; set; }

        public BaseDataset SelectedDictionary
        {
            get => Settings.Dictionary;
            set
            {
                if (Settings.Dictionary != value)
                {
                    // The binding works with BaseDataset, but only a Dictionary can be stored. Any
                    // other dataset is cast to null.
                    Settings.Dictionary = value as Dictionary;
                    OnPropertyChanged(nameof(SelectedDictionary));
                }
            }
        }

        public List<BaseDataset> DictionariesList
        {
            // Kept in the collection's own order and rebuilt on every read.
            get => DatabasesCollection.Dictionaries.ToList();
        }

    }
}
