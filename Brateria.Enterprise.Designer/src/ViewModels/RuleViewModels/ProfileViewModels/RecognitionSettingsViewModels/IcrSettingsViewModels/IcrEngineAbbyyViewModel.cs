/*
 * Exposes an ICR engine's field-marking type, character set and pattern for editing. Each property
 * reads and writes straight through to the engine settings object held by the base view model, and
 * raises a change notification on every set. The field-marking choices are also supplied as
 * value/description pairs for a picker.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Recognition.Contracts.Configuration;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.IcrSettingsViewModels
{
    public class IcrEngineAbbyyViewModel : IcrEngineBaseViewModel
    {
        public IcrEngineAbbyyViewModel(IcrEngineAbbyySettings selectedEngine, TreeViewItemViewModel parent) : base(selectedEngine, parent) { }

        /// <summary>
        /// The ICR engine this view model represents
        /// </summary>
        public override IcrEngineTypes EngineType => IcrEngineTypes.Abbyy;

        /// <summary>
        /// Gets the Settings
        /// </summary>
        public IcrEngineAbbyySettings Settings => BaseSettings as IcrEngineAbbyySettings;

        /// <summary>
        /// Settings is an 'as' cast of BaseSettings, so these accessors need BaseSettings to be an
        /// IcrEngineAbbyySettings; otherwise Settings is null and each access throws.
        /// </summary>
        public RecognitionFieldMarkingType FieldMarkingType
        {
            get { return Settings.FieldMarkingType; }
            // The notification fires on every set, even when the value is unchanged.
            set { Settings.FieldMarkingType = value; OnPropertyChanged("FieldMarkingType"); }
        }

        public string CharSet
        {
            get { return Settings.CharSet; }
            set { Settings.CharSet = value; OnPropertyChanged("CharSet"); }
        }

        public string Pattern
        {
            get { return Settings.Pattern; }
            set { Settings.Pattern = value; OnPropertyChanged("Pattern"); }
        }

        public IEnumerable<KeyValuePair<string, string>> FieldMarkingTypesList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<RecognitionFieldMarkingType>(); }
        }
    }
}
