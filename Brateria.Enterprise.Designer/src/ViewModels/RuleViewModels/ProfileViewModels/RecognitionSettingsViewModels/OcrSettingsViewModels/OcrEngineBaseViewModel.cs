using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels
{
    /// <summary>
    /// Base view model for one OCR engine's settings. It wraps the engine settings object, and
    /// every property reads and writes that object directly.
    /// </summary>
    public abstract class OcrEngineBaseViewModel : TreeViewItemViewModel
    {
        private OcrEngineSettings _selectedEngine;

        public OcrEngineBaseViewModel(OcrEngineSettings selectedEngine, TreeViewItemViewModel parent) : base(parent, false)
        {
            _selectedEngine = selectedEngine;
        }

        /// <summary>
        /// Engine type: [Description]
        /// </summary>
        public abstract OcrEngineTypes OcrEngineType { get; }

        /// <summary>
        /// Use up to num cores in parallel.
        /// -1 = Automatically taken from the environment.
        /// 0,1 = No parallel computing.
        /// 
        /// Default: 0
        /// </summary>
        public int MaxProcessors
        {
            get { return Settings.MaxProcessors; }
            set
            {
                // The equality check stops a repeated value from raising PropertyChanged again.
                if (Settings.MaxProcessors != value)
                {
                    Settings.MaxProcessors = value;
                    OnPropertyChanged("MaxProcessors");
                }
            }
        }

        /// <summary>
        /// The list of languages supported by this engine
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> SupportedOcrLanguages
        {
            get
            {
                // The key is the enum name and the value is its description. SetSelectedLanguages
                // parses the key back into the enum.
                return Settings.SupportedLanguages.Select(e => { var value = e; return new KeyValuePair<string, string>(value.ToString(), e.Description()); });
            }
        }

        /// <summary>
        /// A new list is built on every read, so each binding gets fresh item instances.
        /// </summary>
        public List<CheckedListItem<OcrLanguages>> OcrSelectedLanguages
        {
            get { return SetSelectedLanguages(); }
        }

        /// <summary>
        /// Gets or sets the OCR Settings
        /// </summary>
        public OcrEngineSettings Settings
        {
            get { return _selectedEngine; }
            // Every wrapping property reads through this, so a new instance takes effect at once.
            // Only "Settings" is raised here.
            set { _selectedEngine = value; OnPropertyChanged("Settings"); }
        }

        /// <summary>
        /// Gets or sets the Excluded Characters to insert additional whitespaces. Only used when Wordsep Logic is set to ExcludeCharacters.
        /// </summary>
        public string WordSepExcludedChars
        {
            get { return Settings.WordSepExcludedChars; }
            // Surrounding whitespace is trimmed before the value is stored. Null stays null.
            set { Settings.WordSepExcludedChars = value?.Trim(); OnPropertyChanged("WordSepExcludedChars"); }
        }

        /// <summary>
        /// Gets or sets whether the OCR Engine is set to normalize the resulted text
        /// </summary>
        public bool IsNormalizeText
        {
            get { return Settings.IsNormalizeText; }
            set { Settings.IsNormalizeText = value; OnPropertyChanged("IsNormalizeText"); }
        }

        /// <summary>
        /// Gets the WordSep Logic
        /// </summary>
        public WordSepLogic WordSepLogic
        {
            get { return Settings.WordSepLogic; }
            set
            {
                Settings.WordSepLogic = value;
                OnPropertyChanged("WordSepLogic");
                // WordSepVisibility is derived from WordSepLogic, so it has to be raised here as
                // well or the bound element would not update.
                OnPropertyChanged("WordSepVisibility");
            }
        }

        /// <summary>
        /// Gets the WordSep Logic list of all types
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> WordSepLogicList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<WordSepLogic>(); }
        }

        /// <summary>
        /// Gets the Visibility of "WordSepExcludeCharacters" UI element.
        /// </summary>
        public Visibility WordSepVisibility
        {
            get { return WordSepLogic == WordSepLogic.ExcludeCharacters ? Visibility.Visible : Visibility.Collapsed; }
        }

        private List<CheckedListItem<OcrLanguages>> SetSelectedLanguages()
        {
            var tmp = new List<CheckedListItem<OcrLanguages>>();
            foreach (var item in SupportedOcrLanguages)
            {
                // Keys come from the enum's own ToString, so they parse back to the same value.
                Enum.TryParse(item.Key, out OcrLanguages value);
                // Each item is given the engine's Languages collection along with its own value
                // and description.
                CheckedListItem<OcrLanguages> temp = new CheckedListItem<OcrLanguages>(Settings.Languages, value, item.Value);
                tmp.Add(temp);
            }
            return tmp;
        }
    }
}
