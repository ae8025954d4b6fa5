/*
 * Serves as the shared base for ICR engine view models. It holds one engine settings object and
 * exposes that engine's supported languages as name/description pairs. From those pairs it builds
 * a checkable language list over the settings' Languages collection. Derived classes name their
 * engine type and add engine-specific properties on top of BaseSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.IcrSettingsViewModels
{
    public abstract class IcrEngineBaseViewModel : TreeViewItemViewModel
    {
        private IcrEngineSettings _selectedEngine;

        public IcrEngineBaseViewModel(IcrEngineSettings selectedEngine, TreeViewItemViewModel parent) : base(parent, false)
        {
            _selectedEngine = selectedEngine;
        }

        /// <summary>
        /// Engine type: [Description]
        /// </summary>
        public abstract IcrEngineTypes EngineType { get; }

        /// <summary>
        /// The list of languages supported by this engine
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> SupportedLanguages
        {
            get
            {
                // The key is the enum member's ToString text, which SetSelectedLanguages parses
                // back into OcrLanguages; the value is its Description text for display.
                return BaseSettings.SupportedLanguages.Select(e => { var value = e; return new KeyValuePair<string, string>(value.ToString(), e.Description()); });
            }
        }

        public List<CheckedListItem<OcrLanguages>> SelectedLanguages
        {
            // A new list is built on every read, so each binding refresh gets fresh items from the
            // current BaseSettings.
            get { return SetSelectedLanguages(); }
        }

        /// <summary>
        /// Gets or sets the ICR Settings
        /// </summary>
        public IcrEngineSettings BaseSettings
        {
            get { return _selectedEngine; }
            // Only BaseSettings is announced here; SupportedLanguages and SelectedLanguages pick
            // up the new object on their next read.
            set { _selectedEngine = value; OnPropertyChanged("BaseSettings"); }
        }

        private List<CheckedListItem<OcrLanguages>> SetSelectedLanguages()
        {
            var tmp = new List<CheckedListItem<OcrLanguages>>();
            foreach (var item in SupportedLanguages)
            {
                Enum.TryParse(item.Key, out OcrLanguages value);
                CheckedListItem<OcrLanguages> temp = new CheckedListItem<OcrLanguages>(BaseSettings.Languages, value, item.Value);
                tmp.Add(temp);
            }
            return tmp;
        }
    }
}
